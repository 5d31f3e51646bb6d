// Stand-in for the GPU renderer that Mesh was made for; that renderer is not here. It draws
// every cell with GDI+ as a blank placeholder polygon, in Choreo's own projection and palette.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SteamSaver {
internal class Renderer {
    readonly Mesh[] meshes = new Mesh[Choreo.KINDS];

    // One mesh a kind: a polygon of Verts corners, sized by the kind's Norm.
    public Renderer(Choreo c) {
        for (int k = 0; k < meshes.Length; k++) meshes[k] = new Mesh { Verts = 3 + k, Norm = c.KindSize(k) };
    }

    static int Byte(float x) { return (int)(255 * Math.Max(0f, Math.Min(1f, x))); }

    // The camera sits at z = CAM_D; at z = 0 the view spans -1..1 up and the aspect across.
    public void Draw(Graphics g, Size size, Pose[] poses, int n, int[] kind, float[] pal, float swoop) {
        float lift = .04f * swoop;
        g.Clear(Color.FromArgb(Byte(pal[6] + lift), Byte(pal[7] + lift), Byte(pal[8] + lift)));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float half = size.Height / 2f;
        int[] order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        Array.Sort(order, (a, b) => poses[a].P.Z.CompareTo(poses[b].P.Z));   // far to near
        foreach (int i in order) {
            Pose p = poses[i];
            Mesh m = meshes[kind[i]];
            if (p.P.Z >= Choreo.CAM_D - .05f) continue;                       // at or behind the camera
            float persp = Choreo.CAM_D / (Choreo.CAM_D - p.P.Z);
            float cx = size.Width / 2f + p.P.X * persp * half, cy = half - p.P.Y * persp * half;
            float r = p.S * m.Norm * persp * half;
            V3 ax = Choreo.Rot(p.R, new V3(1, 0, 0));
            double an = Math.Atan2(ax.Y, ax.X);
            PointF[] pts = new PointF[m.Verts];
            for (int c = 0; c < m.Verts; c++) {
                double a = an + c * 2 * Math.PI / m.Verts;
                pts[c] = new PointF(cx + r * (float)Math.Cos(a), cy - r * (float)Math.Sin(a));
            }
            // A quilt cell's tint moves the first colour toward the second; the glow brightens it.
            float tint = p.Tint > 2 ? Math.Min(1f, p.Tint % 2) : 0, glow = .4f + .6f * p.Glow;
            Func<int, int> ch = j => Byte((pal[j] + (pal[j + 3] - pal[j]) * tint) * glow);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(ch(0), ch(1), ch(2)))) g.FillPolygon(b, pts);
        }
    }
}
}
