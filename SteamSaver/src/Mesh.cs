/*
 * Bundles three uint handles, an int count and a float; it has no behaviour of its own.
 */
namespace SteamSaver {
internal class Mesh { public uint Vao, Vbo, Ibo; public int Verts; public float Norm; }
}
