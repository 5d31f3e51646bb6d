using System;

namespace SteamSaver {
// Vectors, unit quaternions, the pose of a cell and closed curves, as Choreo uses them.
internal struct V3 {
    public float X, Y, Z;
    public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static V3 operator *(V3 a, float k) { return new V3(a.X * k, a.Y * k, a.Z * k); }
    public float Len { get { return (float)Math.Sqrt(Dot(this, this)); } }
    public V3 Norm { get { return this * (1f / Len); } }
    public static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
    public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
}

internal struct Q {
    public float X, Y, Z, W;
    public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public static readonly Q Id = new Q(0, 0, 0, 1);
    // A turn by angle (radians) about the axis, which need not be of unit length.
    public static Q Axis(V3 axis, float angle) {
        V3 a = axis.Norm * (float)Math.Sin(angle / 2);
        return new Q(a.X, a.Y, a.Z, (float)Math.Cos(angle / 2));
    }
    // The Hamilton product: a * b turns by b first, then by a.
    public static Q operator *(Q a, Q b) {
        return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                     a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                     a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                     a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    }
    // Along the shorter arc; nearly equal turns are blended straight and made unit again.
    public static Q Slerp(Q a, Q b, float t) {
        float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W, s = 1f;
        if (d < 0) { d = -d; s = -1f; }
        float wa = 1 - t, wb = t;
        if (d < .9995f) {
            float th = (float)Math.Acos(d), sn = (float)Math.Sin(th);
            wa = (float)Math.Sin((1 - t) * th) / sn; wb = (float)Math.Sin(t * th) / sn;
        }
        wb *= s;
        Q q = new Q(wa * a.X + wb * b.X, wa * a.Y + wb * b.Y, wa * a.Z + wb * b.Z, wa * a.W + wb * b.W);
        float l = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        return new Q(q.X / l, q.Y / l, q.Z / l, q.W / l);
    }
}

internal struct Pose { public V3 P; public Q R; public float S, Glow, Calm, A, Tint; }

// A closed Catmull-Rom curve through x,y pairs, scaled and then moved by dy in y.
internal class Curve {
    readonly V3[] pts;
    public Curve(float[] xy, float scale, float dy) {
        pts = new V3[xy.Length / 2];
        for (int i = 0; i < pts.Length; i++) pts[i] = new V3(xy[2 * i] * scale, xy[2 * i + 1] * scale + dy, 0);
    }
    // One lap of the curve per whole unit of u, for any u.
    public V3 At(float u) {
        int n = pts.Length;
        float f = (u - (float)Math.Floor(u)) * n, s = f - (float)Math.Floor(f);
        int i = (int)f;
        V3 p0 = pts[(i + n - 1) % n], p1 = pts[i % n], p2 = pts[(i + 1) % n], p3 = pts[(i + 2) % n];
        return (p1 * 2f + (p2 - p0) * s + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * (s * s)
                + (p1 * 3f - p0 - p2 * 3f + p3) * (s * s * s)) * .5f;
    }
}
}
