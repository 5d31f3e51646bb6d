using System;

namespace SteamSaver {
// ---------------------------------------------------------------------------
// Choreography. Three scenes in a cycle: lanes with a signal flock, a dance of
// bands around a core, and a quilt that parts into a ring. Each scene has its
// own palette, and each hands over to the next in a cross-blend.
// ---------------------------------------------------------------------------
internal class Choreo {
    /// <summary>
    /// Camera distance; the flock sizes its sweep by (3 - z) / 3, which matches this value.
    /// </summary>
    public const float CAM_D = 3f;
    public const int KINDS = 10;
    const float TRANS = 4.5f;                 // scene cross-blend seconds
    public const float BAR = 2;               // musical bar (seconds)
    public float Aspect;
    readonly float dens, sceneLen;            // density scale, scene length
    static Curve airshipShape;
    const int LANE_HEROES = 5, DANCE_HEROES = 3;  // hero counts of the lanes and the dance
    const float CYC = 19f;
    Pose[] A = new Pose[0], B = new Pose[0];
    public int[] Kind = new int[0];

    /// <summary>
    /// The airship curve is static and built once, shared by every instance.
    /// </summary>
    public Choreo(float aspect, Settings st) { Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds; BuildCurves(); }

    // ------------------------------------------------------------- helpers --
    static float Hash(int i, int salt) {
        // Returns the fractional part, so the result is always in [0, 1) and the same for the same
        // index and salt.
        double h = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
        return (float)(h - Math.Floor(h));
    }
    static float Smooth(float x) {
        // Clamped first, so inputs outside 0..1 hold at 0 or 1 instead of overshooting.
        x = Math.Max(0f, Math.Min(1f, x));
        return x * x * (3f - 2f * x);
    }
    static float Sin(double x) { return (float)Math.Sin(x); }
    static float Cos(double x) { return (float)Math.Cos(x); }
    static float Mod(float x, float m) {
        // C# % keeps the sign of x, so a negative remainder is moved up by m. For positive m the
        // result is in [0, m).
        float r = x % m;
        return r < 0f ? r + m : r;
    }
    /// <summary>
    /// Rises over 0.04 s and decays with a 0.2 s time constant. Zero before the hit.
    /// </summary>
    static float Env(float x) { return x < 0f ? 0f : Smooth(x / .04f) * (float)Math.Exp(-x / .2f); }
    static float Env2(float x) { return x < 0f ? 0f : Smooth(x / .6f) * (float)Math.Exp(-x / 1.1f); }

    // A strong beat at the start of each bar and a weaker one halfway.
    public static float Beat(float t) {
        // With BAR at 2 s, the weaker hit at b - 1 falls exactly halfway through the bar.
        float b = Mod(t, BAR);
        return Env(b) + .5f * Env(b - 1f);
    }

    /// <summary>
    /// h is expected in [0, 1). The weights add up to 1, but float rounding can leave the running
    /// sum just under 1, so the last kind is the fallback.
    /// </summary>
    static int PickKind(float h) {
        float acc = 0f;
        for (int k = 0; k < KINDS; k++) {
            acc += KWEIGHT[k];
            if (h < acc) return k;
        }
        return 9;
    }

    // Kinds that face their direction of travel, and kinds that stand upright.
    static bool Facing(int k) { return k == 0 || k == 4 || k == 7 || k == 8; }
    static bool Upright(int k) { return k == 3 || k == 5 || k == 6; }

    // Grows the pose buffers and gives each new cell its kind.
    void Ensure(int n) {
        // Growth at least doubles the buffers, so repeated small increases stay cheap.
        if (A.Length >= n) return;
        int s = Math.Max(n, A.Length * 2);
        Array.Resize(ref A, s); Array.Resize(ref B, s);
        int o = Kind.Length;
        Array.Resize(ref Kind, s);
        // Kinds hash from the index alone, so a cell keeps its kind across regrowth and between
        // runs.
        for (int i = o; i < s; i++) Kind[i] = PickKind(Hash(i, 1));
        // Reset on every growth. Scenes rely on cell 0 being kind 2.
        Kind[0] = 2;                        // the first cell is always kind 2
    }

    // ------------------------------------------------------------- timeline --
    public void Timeline(double t, out int scene, out float local, out float blend) {
        float L = sceneLen;
        // Example with a 30 s scene: t = 65 gives k = 2, so scene 2 at local 5 s. At local 27 the
        // blend is Smooth(1.5 / 4.5), about 0.26.
        double u = t / L; int k = (int)Math.Floor(u);
        scene = k % 3;                      // lanes · dance · quilt, in cycles
        local = (float)(t - Math.Floor(u) * L);
        // The blend runs over the last TRANS seconds of each scene and reaches 1 exactly at the
        // cut, where the next scene starts at blend 0.
        blend = local > L - TRANS
            ? Smooth((local - (L - TRANS)) / TRANS) : 0f;
    }

    // The palette of the current scene, blended toward the next one during the
    // transition.
    public float[] Palette(double t) {
        int sc; float local, bl;
        Timeline(t, out sc, out local, out bl);
        float[][] ps = {
            new float[] { 1f,   .6f,  .2f,  .2f,  .7f,  .65f, .03f, .018f, .01f }, // the work
            new float[] { .95f, .4f,  .2f,  .45f, .35f, .95f, .014f,.01f,  .03f  }, // aloft
            new float[] { 1f,   .78f, .3f,  .15f, .75f, .7f,  .006f,.016f,.022f }, // the light
        };
        // Each palette has 9 entries. The next scene's palette is the blend target, so the colour
        // at the cut matches the new scene.
        float[] a = ps[sc], b = ps[(sc + 1) % 3], x = new float[9];
        for (int i = 0; i < 9; i++) x[i] = a[i] + (b[i] - a[i]) * bl;
        return x;
    }

    // The airship outline used by the ring in the quilt scene.
    static void BuildCurves() {
        // Built once. Later instances reuse the same curve.
        if (airshipShape != null) return;
        airshipShape = new Curve(new float[] {
            1.35f, .2f, 1.2f, .45f, .8f, .62f, .2f, .7f, -.4f, .66f, -.85f, .52f, -1.05f, .85f,
            -1.4f, .9f, -1.35f, .4f, -1.25f, .2f, -1.4f, -.05f, -1.35f, -.45f, -1.05f, -.35f,
            -.85f, -.12f, -.4f, -.25f, -.25f, -.32f, -.3f, -.65f, .45f, -.65f, .4f, -.3f,
            .8f, -.2f, 1.2f, -.05f }, .82f, -.05f);
    }

    // Which part of the sun figure a quilt cell lies in: 2 the core, 1 the ring,
    // the rays and the spokes, 0 none.
    static int SunCell(V3 g, float t) {
        float r = (float)Math.Sqrt(g.X * g.X + g.Y * g.Y);
        float an = (float)Math.Atan2(g.Y, g.X) - t * .3f;
        if (r < .26f) return 2;
        if (r > .55f && r < .8f) return 1;
        // cos(6 an) > 0.25 splits the outer band into six rays. Subtracting t * 0.3 from the angle
        // turns the figure.
        if (r >= .8f && r < 1.06f && Math.Cos(6f * an) > .25) return 1;
        if (r < .55f) {
            // Folds the angle into a 120-degree sector centred on 0, giving three spokes of
            // half-width 0.11 inside the ring.
            float sector = Mod(an + 1.0471976f, 2.0943952f) - 1.0471976f;
            if (Math.Abs(r * Math.Sin(sector)) < .11f) return 1;
        }
        return 0;
    }

    // Rotation from three orthonormal basis vectors.
    static Q FromBasis(V3 x, V3 y, V3 z) {
        float xx = x.X, xy = x.Y, xz = x.Z;
        float yx = y.X, yy = y.Y, yz = y.Z;
        float zx = z.X, zy = z.Y, zz = z.Z;
        float tr = xx + yy + zz;
        float s;
        // Each branch divides by the largest of the four candidates, so s never gets close to
        // zero. The inputs must be orthonormal.
        if (tr > 0f) {
            s = (float)Math.Sqrt(tr + 1f) * 2f;
            return new Q((yz - zy) / s, (zx - xz) / s, (xy - yx) / s, .25f * s);
        }
        if (xx > yy && xx > zz) {
            s = (float)Math.Sqrt(1f + xx - yy - zz) * 2f;
            return new Q(.25f * s, (yx + xy) / s, (zx + xz) / s, (yz - zy) / s);
        }
        if (yy > zz) {
            s = (float)Math.Sqrt(1f + yy - xx - zz) * 2f;
            return new Q((yx + xy) / s, .25f * s, (zy + yz) / s, (zx - xz) / s);
        }
        s = (float)Math.Sqrt(1f + zz - xx - yy) * 2f;
        return new Q((zx + xz) / s, (zy + yz) / s, .25f * s, (xy - yx) / s);
    }

    // Orientation of something flying through three neighbouring points: facing
    // along the path and banking into the curve. Level flight banks and climbs less.
    static Q Fly(V3 pm, V3 p0, V3 pp, float e, out V3 T, out float flap) {
        return Fly(pm, p0, pp, e, out T, out flap, false);
    }
    static Q Fly(V3 pm, V3 p0, V3 pp, float e, out V3 T, out float flap, bool level) {
        T = (pp - pm).Norm;
        if (level) T = new V3(T.X, T.Y * .35f, T.Z).Norm;
        // The second difference over step e estimates acceleration. Its sideways part sets the
        // bank.
        V3 acc = (pp - p0 * 2f + pm) * (1f / (e * e));
        V3 up = new V3(0, 1, 0) - T * T.Y;
        // Near-vertical travel leaves almost no up component, so a fixed axis stands in.
        up = up.Len < .2f ? new V3(0, 0, 1) : up.Norm;
        V3 side = V3.Cross(T, up);
        // The bank is clamped to ±1.1 rad, and level flyers get 35 % of it.
        float bank = Math.Max(-1.1f, Math.Min(1.1f, (float)Math.Atan(V3.Dot(acc, side) / 1.1f))) * (level ? .35f : 1f);
        V3 u = up * Cos(bank) + side * Sin(bank);
        // Flap is 0.3 when heading down and eases to 1 as the path climbs.
        flap = .3f + .7f * Smooth((T.Y + .1f) / .35f);
        return FromBasis(T, u, V3.Cross(T, u));
    }

    // Time that advances in surges, one per bar.
    static float Surge(float t) {
        // Each 2 s bar adds 1.15 in total (0.8 + 0.35). Both eases are complete by q = 2, so the
        // value is continuous at bar edges.
        float n = (float)Math.Floor(t / BAR), q = t - n * BAR;
        return n * 1.15f + .8f * Smooth(q / .8f) + .35f * Smooth((q - .6f) / .6f);
    }

    // Picks a cell of each wanted kind as a hero; where none is left, the first
    // cells fill in.
    static void PickHeroes(int[] kind, int from, int count, int[] hero, int[] want) {
        int got = 0;
        for (int i = from; i < count && got < hero.Length; i++) {
            // Heroes are filled in the order given by want. After each hit the scan restarts from
            // `from`, so a kind found earlier is not skipped for the next slot.
            if (kind[i] != want[got]) continue;
            bool taken = false;
            for (int j = 0; j < got; j++) if (hero[j] == i) taken = true;
            if (!taken) { hero[got++] = i; i = from - 1; }
        }
        // Any slots still empty take consecutive cells from `from`.
        for (int i = from; got < hero.Length; i++) hero[got++] = i;
    }

    static V3 HeroPath(int h, float s, float asp) {
        float p1 = Hash(h, 71) * 6.28f, p2 = Hash(h, 72) * 6.28f;
        // Heroes 0 to 2 fly lower and flatter. The others swing more in height.
        return new V3((1.05f + .35f * Hash(h, 74)) * asp * Sin(s + p1),
            h < 3 ? .2f + .25f * Sin(2f * s + p2) + .4f * (Hash(h, 75) - .5f)
                  : .1f + .55f * Sin(2f * s + p2) + .2f * Sin(3f * s + p1),
            -.4f + 1.2f * Cos(s + p1));
    }

    static float HeroS(int h, float t) {
        float speed = h < 3 ? .12f + .05f * Hash(h, 73) : .24f + .08f * Hash(h, 73);
        // Each hero has its own speed, direction and phase. The surge is added to plain time, so
        // the pace pulses without ever stopping.
        return speed * (Hash(h, 76) < .5f ? -1f : 1f) * (t + Surge(t + Hash(h, 77) * .3f)) + Hash(h, 78) * 6.28f;
    }

    // --------------------------------------------------------------- lanes --
    // Five hero machines on their paths, most other cells chased along behind
    // them in fanned-out lines, and the rest a flock of tiny symbols far behind.
    int SceneLanes(bool toB, float t) {
        float asp = Aspect;
        // At density 1 this gives 170 cells, and never fewer than 90 at high density.
        int n = Math.Max(90, (int)Math.Round(170.0 / dens));
        Ensure(n);
        Pose[] X = toB ? B : A;

        int[] hero = new int[LANE_HEROES];
        PickHeroes(Kind, 0, n, hero, LANE_HERO_KINDS);
        for (int j = 0; j < LANE_HEROES; j++) {
            int id = hero[j];
            float s = HeroS(j, t);
            X[id].P = HeroPath(j, s, asp);
            X[id].R = Fly(HeroPath(j, s - .004f, asp), X[id].P, HeroPath(j, s + .004f, asp),
                .004f, out _, out float flap, j < 3);
            X[id].S = j < 3 ? .4f + .06f * Hash(j, 79) : .26f; X[id].Glow = .4f + 1f * Beat(t); X[id].Calm = 1;
            X[id].A = flap;
        }

        // 70 % of the non-hero cells trail the heroes and the rest form the flock. Example: n =
        // 170 gives 115 trailers.
        int nSig = (int)((n - LANE_HEROES) * 0.7f), si = 0;
        for (int i = 0; i < n; i++) {
            bool isH = false;
            for (int j = 0; j < LANE_HEROES; j++) if (hero[j] == i) { isH = true; break; }
            if (isH) continue;
            int k = Kind[i];
            float r = Hash(i, 81), d = Hash(i, 82), v = Hash(i, 83);

            if (si < nSig) {
                // A signal point: chased along a hero path in a short,
                // fanned-out line, circling the path as it goes.
                int h = si % 4; if (h == 3) h = 3 + (si / 4) % 2;
                // li counts lines behind the hero. Each further line sits later on the path and on
                // a wider circle.
                int li = si / 4 + 1;
                float heroS = HeroS(h, t);
                float dir = Hash(h, 76) < .5f ? -1f : 1f;
                // Stepping against the hero's direction places the trailer behind it, not ahead.
                float sm = heroS - dir * (.13f + .05f * li + .02f * r);
                V3 p = HeroPath(h, sm, asp);
                V3 step = HeroPath(h, sm + dir * .004f, asp) - p;
                V3 fwd = step.Norm;
                V3 side = V3.Cross(fwd, new V3(0, 1, 0)).Norm;
                V3 up = V3.Cross(side, fwd);
                float ph = d * 6.28f + t * (1.2f + 1.3f * v) * (v < .5f ? -1f : 1f);
                float disc = .04f + .02f * li * (.7f + .6f * r);
                X[i].P = p + (side * (float)Math.Cos(ph) + up * (float)Math.Sin(ph)) * disc;
                if (Facing(k)) { X[i].R = Fly(p - step, p, p + step, .004f, out _, out float flap, k == 0);
                    X[i].A = flap; }
                else { X[i].R = Q.Axis(new V3(r - .5f, d - .5f, v - .5f).Norm, t * (1 + 1.6f * d) + v * 6); }
                X[i].S = .1f / dens * Math.Max(.35f, 1.05f - .035f * li) * (.85f + .3f * v);
                X[i].Glow = .3f + 1.1f * Beat(t - .07f * li); X[i].Calm = .15f;
                si++;
            } else {
                // The flock: tiny symbols far behind the lines, drifting across.
                float depth = -2.2f - 1.2f * r;
                // The half-width grows with depth, so the sweep spans the visible width at that z.
                // Positions wrap within [-sw, sw).
                float sw = asp * (CAM_D - depth) / CAM_D + .3f, per = 2 * sw;
                float x = Mod(d * per + t * (0.03f + 0.05f * v), per) - sw;
                X[i].P = new V3(x, (2 * v - 1) * (CAM_D - depth) / CAM_D * .95f + .1f * (float)Math.Sin(t * .3 + i), depth);
                X[i].R = Q.Axis(new V3(0, 1, 0), t * .3f + i) * Q.Axis(new V3(0, 0, 1), .3f * (float)Math.Sin(t * .4 + i));
                X[i].S = .08f / dens * (.8f + .4f * d); X[i].Glow = .2f + .6f * Beat(t - .3f * r); X[i].Calm = .6f;
            }
        }
        return n;
    }

    // --------------------------------------------------------------- dance --
    // The orbit of a dance hero around the core; the pace surges, not a metronome.
    static V3 Orbit(int d, float t, float asp) {
        float s = t + Surge(t + .2f * d);                     // a surge, not a metronome
        float sp = d == 2 ? .55f : .22f + .05f * d;
        float an = -s * sp + d * 2.1f;
        float r = (1.55f + .25f * (float)Math.Sin(s * .31 + d * 2)) * Math.Min(1.2f, asp / 1.3f);
        float y = d == 2 ? .1f + .6f * (float)Math.Sin(2 * an + 1)
                         : (d == 0 ? .55f : -.45f) + .12f * (float)Math.Sin(s * .4 + d);
        return new V3(r * (float)Math.Cos(an), y, .9f * r * (float)Math.Sin(an) - .3f);
    }
    // A step of the given size every half second, each eased in.
    static float Tick(float t, float step) {
        float n = (float)Math.Floor(t / .5f), q = t - n * .5f;
        return (n + Smooth(q / .16f)) * step;
    }

    int SceneDance(bool toB, float t) {
        // A core at the centre, three hero machines orbiting it, and the rest of
        // the company in three tilted bands that step around it.
        float asp = Aspect;
        // At density 1 this gives 120 band cells, and never fewer than 60.
        int n = Math.Max(60, (int)Math.Round(120.0 / dens));
        // One extra cell for the core at index 0, so heroes and bands start at 1.
        int m = 1 + n;
        Ensure(m);
        Pose[] X = toB ? B : A;
        float g = Beat(t);
        X[0].P = new V3(0, 0.02f, -0.25f);
        X[0].R = Q.Axis(new V3(0, 1, 0), .25f * (float)Math.Sin(t * .21)) * Q.Axis(new V3(1, 0, 0), .1f * (float)Math.Sin(t * .17));
        X[0].S = .5f; X[0].Glow = .3f + g; X[0].Calm = 1;

        int[] hero = new int[DANCE_HEROES];
        // The search starts at 1 so the core is never taken as a hero.
        PickHeroes(Kind, 1, m, hero, DANCE_HERO_KINDS);
        // The three lead machines on their orbits.
        for (int j = 0; j < DANCE_HEROES; j++) {
            int id = hero[j];
            X[id].P = Orbit(j, t, asp);
            X[id].R = Fly(Orbit(j, t - .01f, asp), X[id].P, Orbit(j, t + .01f, asp),
                .01f, out _, out float flap, j < 2);
            X[id].S = j < 2 ? .3f : .2f; X[id].Glow = .4f + 1f * g; X[id].Calm = 1;
            X[id].A = flap;
        }
        // The bands: radius, tilt, turn and step of each; the cells are shared out
        // among them by their radius.
        float fit = Math.Min(1.2f, asp / 1.3f);
        float[] radius = { .78f, 1.12f, 1.46f };
        float[] tilt = { 1.2f, 1.3f, 1.1f };
        float[] turn = { .3f, -.35f, .05f };
        float[] step = { .16f, -.12f, .09f };
        float radiusSum = radius[0] + radius[1] + radius[2];
        // nr counts band cells, the non-heroes after the core. With n at least 60, nr - 1 is never
        // zero.
        int nr = m - 3, slot = 0;
        for (int i = 1; i < m; i++) {
            bool isH = false; for (int j = 0; j < DANCE_HEROES; j++) if (hero[j] == i) { isH = true; break; }
            if (isH) continue;
            float f = (float)slot / (nr - 1); slot++;
            // The cells are split in proportion to band radius, so the outer bands, being longer,
            // get more cells. Example: 0.78 / 3.36 puts about 23 % in the inner band.
            int b = f < radius[0] / radiusSum ? 0 : (f < (radius[0] + radius[1]) / radiusSum ? 1 : 2);
            float a0 = b == 0 ? 0f : (b == 1 ? radius[0] / radiusSum : (radius[0] + radius[1]) / radiusSum);
            float a1 = b == 0 ? radius[0] / radiusSum : (b == 1 ? (radius[0] + radius[1]) / radiusSum : 1f);
            // w2 is the cell's fraction of the way around its own band, 0..1.
            float w2 = (f - a0) / (a1 - a0);
            float r = radius[b] * fit * (1 + .08f * Beat(t - .25f * b));   // pause and surge, together
            float a = w2 * 2 * (float)Math.PI + Tick(t + .11f * b, step[b]);  // a step, then a beat
            Q rot = Q.Axis(new V3(0, 0, 1), turn[b]) * Q.Axis(new V3(1, 0, 0), tilt[b]);
            V3 p = Rot(rot, new V3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), 0)) + new V3(0, 0.02f, -0.25f);
            // Multiplying by the sign of the band's step turns the facing kinds toward the way the
            // band moves.
            V3 toward = Rot(rot, new V3(-(float)Math.Sin(a), (float)Math.Cos(a), 0)) * (step[b] < 0 ? -1f : 1f);
            int k = Kind[i];
            X[i].P = p;
            if (Facing(k)) { X[i].R = Fly(p - toward * .01f, p, p + toward * .01f, .01f, out _, out float flap, true);
                X[i].A = flap; }
            else         { X[i].R = Q.Axis(new V3(0, 1, 0), .4f * (float)Math.Sin(a + t * .3)) *
                                    Q.Axis(new V3(0, 0, 1), .15f * (float)Math.Sin(t * .5 + i)); }   // back and forth, and around
            X[i].S = .1f / dens;
            X[i].Glow = .3f + 1.2f * Beat(t - .25f * b - .3f * w2); X[i].Calm = .6f;
        }
        return m;
    }

    public static V3 Rot(Q q, V3 v) {
        // Rotates v by a unit quaternion using v + 2w(u×v) + 2u×(u×v). A non-unit q would also
        // scale v.
        V3 u = new V3(q.X, q.Y, q.Z), t = V3.Cross(u, v) * 2;
        return v + t * q.W + V3.Cross(u, t);
    }

    // A point on the ring at angle th, morphed toward the airship outline and
    // swaying less once it is the airship.
    static V3 Loop(float th, float morph, float t) {
        float sin = (float)Math.Sin(th), cos = (float)Math.Cos(th);
        V3 ring = new V3(1.55f * cos, .62f * sin * (1f + .2f * (float)Math.Sin(2f * th + t * .6))
                                       + .1f * (float)Math.Sin(3f * th - t * .8),
                             .42f * (float)Math.Sin(2f * th) + .15f * (float)Math.Cos(3f * th + t * .5));
        // th over 2π maps one turn of the ring onto one pass of the airship curve.
        V3 airship = airshipShape.At(th / (2f * (float)Math.PI));
        V3 air = new V3(airship.X, airship.Y, .12f * (float)Math.Sin(3f * th));
        V3 P = V3.Lerp(ring, air, morph);
        return Rot(
            Q.Axis(new V3(.3f, 1, .1f), .3f * (float)Math.Sin(t * .17) * (1 - .7f * morph)) *
            Q.Axis(new V3(1, 0, 0), .2f * (float)Math.Sin(t * .13 + 1) * (1 - .7f * morph)) *
            Q.Axis(new V3(0, 0, 1), .06f * (float)Math.Sin(t * .8) * morph), P);
    }
    // How far the ring has turned into the airship at this point of the cycle.
    static float Morph(float c) { return c < 8f ? 0f : (c < 10.5f ? Smooth((c - 8f) / 2.5f) : 1f); }
    // How much of the quilt is thrown up into the ring at this point of the cycle:
    // 1 is all of it, 0 is none of it.
    public float SwoopAmount(float lt) {
        // Over a 19 s cycle: flat until 2.5 s, rises until 5.5, full until 13.5, falls until 16.5,
        // then flat.
        float c = Mod(lt, CYC);
        if (c < 2.5f) return 0f;
        if (c < 5.5f) return Smooth((c - 2.5f) / 3f);
        if (c < 13.5f) return 1f;
        if (c < 16.5f) return 1f - Smooth((c - 13.5f) / 3f);
        return 0f;
    }

    // ---------------------------------------------------------- shock waves -
    // Ripples of twist across the quilt, a new one every two seconds, rotating the
    // cells about axes that run across the direction of the ripple. A cell under a
    // passing ripple turns right over and lifts a little on the way.
    static Q Shock(V3 g, float t, float asp, out float lift) {
        // Only the current wave and the one before it are used. A wave older than about 4 s has no
        // effect.
        float p = (float)Math.Floor(t / 2f), ph = t - p * 2f;
        Q rot = Q.Id;
        lift = 0;
        for (int i = 0; i < 2; i++) {
            int k = (int)p - i; float age = ph + i * 2f;
            V3 c = new V3((2f * Hash(k, 91) - 1f) * 0.8f * asp, (2f * Hash(k, 92) - 1f) * 0.6f, 0);
            V3 rr = g - c;
            // The front moves out at 1.7 units per second with a 0.55-wide edge. Cells the front
            // has passed sit at w = 1.
            float w = Smooth((age * 1.7f - rr.Len) / 0.55f);
            V3 axis = rr.Len < 1e-3f ? new V3(1, 0, 0) : new V3(-rr.Y, rr.X, 0).Norm;
            // w going 0 to 1 is one full turn, so after the front passes the cell is back at its
            // start orientation.
            rot = rot * Q.Axis(axis, w * 2 * (float)Math.PI);
            lift += 0.28f * (float)Math.Sin(Math.PI * w);
        }
        return rot;
    }

    // ---------------------------------------------------------------- quilt -
    // A grid over the whole screen showing a turning sun figure, rippled by the
    // shock waves. Over the cycle the cells are thrown up into three lines along
    // the ring, which turns into the airship and back, and then come down again.
    int SceneQuilt(bool toB, float t, float lt) {
        Pose from = new Pose(), to = new Pose();
        float asp = Aspect;
        float fy = 1f;
        float sp = 0.235f * dens;  // the grid spacing follows the density
        // The grid spans [-asp, asp] × [-1, 1]. Example: asp 1.78 at density 1 gives 16 × 9 = 144
        // cells.
        int cols = (int)Math.Ceiling(2f * asp / sp);
        int rows = (int)Math.Ceiling(2f * fy / sp);
        int n = cols * rows;
        Ensure(n);
        Pose[] X = toB ? B : A;

        // Rounded up, so the three lines cover every cell. Example: 144 cells gives 48 per line.
        int perLane = (n + 3 - 1) / 3;             // cells on each of the three lines of the ring
        float ph = Mod(lt, CYC);
        float mor = Morph(ph);
        float diag = (float)Math.Sqrt(asp * asp + fy * fy);

        for (int i = 0; i < n; i++) {
            int cx = i % cols, cy = i / cols;
            V3 g = new V3((cx - (cols - 1) * 0.5f) * sp, (cy - (rows - 1) * 0.5f) * sp, 0);
            float R = g.Len / diag;

            int sun = SunCell(g, t);
            bool here = sun > 0;                      // part of the sun figure
            bool sig = sun == 0 && Hash(i, 61) > .86f;   // a light instrument here and there
            float bp = Beat(t - g.Len * .6f);
            float fx = (g.X + asp) / (2f * asp);
            float wave = (float)Math.Sin(fx * 6.0 - t * 1.0 + g.Y * 1.7);
            float waveC = (float)Math.Cos(fx * 6.0 - t * 1.0 + g.Y * 1.7);

            // The quilt as it lies: rippling, the sun figure raised and pulsing on
            // the beat, the light instruments flashing now and then.
            float lift;
            Q shock = Shock(g, t, asp, out lift);
            from.P = g + new V3(0, .02f * wave, (here ? .12f : 0) + .08f * wave + .05f * bp + lift);
            from.R = shock * Q.Axis(new V3(0, 1, 0), -.3f * waveC + (Facing(Kind[i]) ? .35f : 0)) *
                               Q.Axis(new V3(1, 0, 0), .1f * (float)Math.Sin(t * .5 + i));
            from.S = .105f / dens * (here ? 1.04f + .08f * bp : .92f + .12f * (sig ? (float)Math.Pow(.5 + .5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0));
            from.Glow = here ? .45f + .5f * bp : .15f + .9f * (sig ? (float)Math.Pow(.5 + .5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0);
            from.A = 1f;
            float step = sun == 2 ? 2f : (sun == 1 ? 1f : (sig ? 4f : 3f));
            // Steps 2, 1, 4 and 3 give tints 4.85, 2.85, 8.85 and 6.85. TintScale later scales
            // only the 0.85 part.
            from.Tint = step * 2 + .85f;                   // tint step by the cell's part

            // The ring: three lines of cells, two of them winding around it.
            int L = i % 3;
            // Cells alternate lines by i % 3. Their place along the ring comes from i / 3, spread
            // over one turn.
            float u = (float)((float)(i / 3) / perLane * 2f * Math.PI + t * .3f);
            int k = Kind[i];
            V3 pos = Loop(u, mor, t);
            V3 tap = Loop(u + .01f, mor, t) - pos;
            V3 tt = tap.Norm;
            V3 side = V3.Cross(tt, new V3(0, 0, 1)).Norm;
            V3 up = V3.Cross(tt, side);
            if (L < 2) {
                float ang = u * 6 + t * .8f + L * 3.14159f;      // the two lit ones, beads on the ring
                pos = pos + (side * (float)Math.Cos(ang) + up * (float)Math.Sin(ang)) * (.18f - .15f * mor);
            }
            to.P = new V3(pos.X * 1.05f, pos.Y, pos.Z - .15f);
            if (Facing(k)) {
                // Bank follows the slope of the path, clamped to ±0.6 rad. Cells moving left are
                // turned half around so they still face forward.
                float bank = Math.Max(-.6f, Math.Min(.6f, (float)Math.Atan2(tt.Y, Math.Abs(tt.X))));
                to.R = Q.Axis(new V3(0, 0, 1), tt.X < 0 ? -bank : bank) * Q.Axis(new V3(0, 1, 0), tt.X < 0 ? (float)Math.PI : 0);
            } else {
                to.R = Q.Axis(new V3(0, 0, 1), -.2f * (float)Math.Atan2(tt.Y, tt.X) * (1f - mor)) *
                       Q.Axis(new V3(0, 1, 0), .4f * (float)Math.Sin(u * 2 + t * .4)) * Q.Axis(new V3(1, 0, 0), .15f * (float)Math.Sin(t * .5 + i));
            }
            to.S = (L < 2 ? .12f : .105f) * (1f - .28f * mor) / dens;
            to.Glow = .35f + .65f * (float)Math.Pow(.5 + .5 * Math.Sin(u * 4 - t * 1.6 + L), 4);
            to.A = 1f;
            to.Tint = 0f;                                  // only the quilt is tinted

            // How far the cell has been thrown: outward from the centre on the way
            // up, in a scattered order on the way down.
            float p;
            // The order matches SwoopAmount: throw-up starts at 2.5 s, with cells further out
            // lagging up to 1.4 s, and return starts at 13.5 s in hashed order.
            if (ph < 2.5f) p = 0;                          // on the quilt; nothing done yet
            else if (ph < 13.5f) p = Smooth((ph - 2.5f - 1.4f * R) / 1.6f);
            else p = 1f - Smooth((ph - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);

            // The sine arc lifts cells 0.6 toward the camera midway, so they arch over the grid
            // rather than sliding through it.
            X[i].P = V3.Lerp(from.P, to.P, p) + new V3(0, 0, .6f * (float)Math.Sin(Math.PI * p));
            X[i].R = Q.Slerp(from.R, to.R, p);
            X[i].S = from.S + (to.S - from.S) * p;
            X[i].Glow = from.Glow + (to.Glow - from.Glow) * p;
            X[i].Calm = .5f;
            // The tint fades as a cell leaves the quilt and is gone once it is fully on the ring.
            X[i].Tint = TintScale(from.Tint, 1 - p);
        }
        return n;
    }

    // Keeps the whole tint step and scales the fraction above it by k.
    public static float TintScale(float w, float k) {
        // Tints below 2 come back as 0. Example: w = 4.85 and k = 0.5 give 4 + 0.425 = 4.425.
        float f = (float)Math.Floor(w / 2f);
        return f <= 0 ? 0 : f * 2 + (w - f * 2) * Math.Max(0, Math.Min(1, k));
    }

    // --------------------------------------------------- evaluate + cross-fade -
    int Scene(int id, bool toB, float t, float lt) {
        Pose[] X = toB ? B : A;
        // Tint and A are reset across the whole buffer, since a scene writes them only for some
        // cells.
        for (int i = 0; i < X.Length; i++) { X[i].Tint = 0; X[i].A = 1; }
        if (id == 0) return SceneLanes(toB, t);
        if (id == 1) return SceneDance(toB, t);
        return SceneQuilt(toB, t, lt);
    }

    public int Evaluate(double time, out Pose[] outp, out float swoop) {
        int sid; float local, bl;
        Timeline(time, out sid, out local, out bl);
        float t = (float)time;
        int nxt = (sid + 1) % 3;

        // Quilt time starts when the quilt begins blending in and then carries on past the cut.
        // Both expressions agree there, so the swoop cycle does not jump.
        float d0 = sid == 2 ? local + TRANS : 0;
        float d1 = nxt == 2 ? Math.Max(0, local - (sceneLen - TRANS)) : 0;
        int na = Scene(sid, false, t, d0);
        // Non-quilt scenes hold a fixed swoop of 0.55.
        float sa = sid == 2 ? SwoopAmount(d0) : .55f;
        float sb = nxt == 2 ? SwoopAmount(d1) : .55f;
        swoop = sa + (sb - sa) * bl;
        // Outside a transition only buffer A is evaluated. It is also the buffer returned.
        if (bl <= 0) { Finish(na, t); outp = A; return na; }

        int nb = Scene(nxt, true, t, d1);

        int n = Math.Max(na, nb);
        Ensure(n);
        for (int i = 0; i < n; i++) {
            // A cell missing on one side has no size there, so it grows or shrinks
            // rather than popping.
            Pose a = i < na ? A[i] : B[i],
                 b = i < nb ? B[i] : A[i];
            float za = i < na ? a.S : 0f,
                 zb = i < nb ? b.S : 0f;
            // Each cell starts up to 0.35 of the blend late. Since (1 - 0.35h) / 0.65 is at least
            // 1, every cell still arrives by the cut.
            float w = Smooth((bl - 0.35f * Hash(i, 17)) / 0.65f);
            float arc = (float)Math.Sin(Math.PI * w);
            // The mid-flight arc lifts cells and pulls them forward so the two scenes do not pass
            // through each other.
            A[i].P = V3.Lerp(a.P, b.P, w) + new V3(0, .16f * arc * arc, .5f * arc);
            A[i].R = Q.Slerp(a.R, b.R, w);
            A[i].S = za + (zb - za) * w;
            A[i].Glow = a.Glow + (b.Glow - a.Glow) * w + .6f * arc * arc;     // threads alight in transit
            A[i].Calm = a.Calm + (b.Calm - a.Calm) * w;
            A[i].A = a.A + (b.A - a.A) * w;
            // The tint fades out on the first half of the way and in on the second.
            float ta = i < na ? a.Tint : 0, tb = i < nb ? b.Tint : 0;
            A[i].Tint = w < .5f ? TintScale(ta, 1 - 2 * w) : TintScale(tb, 2 * w - 1);
        }
        Finish(n, t);
        outp = A; return n;
    }

    // ----------------------------------------------------------- pose overlay -
    // A gentle sway of each cell, and now and then a full turn about its upright.
    static Q Spin(int i, float t) {
        Q s = Q.Axis(new V3(0, 1, 0), .32f * (float)Math.Sin(t * (.4 + .3 * Hash(i, 21)) + i)) *
              Q.Axis(new V3(1, 0, 0), .1f * (float)Math.Sin(t * (.36 + .26 * Hash(i, 22)) + 2 * i)) *
              Q.Axis(new V3(0, 0, 1), .07f * (float)Math.Sin(t * (.31 + .26 * Hash(i, 31)) + 3 * i));
        // Each cell's turn cycle lasts 12 to 22 s, with its own phase.
        float ph = 12 + 10 * Hash(i, 26);
        float lt = t / ph + Hash(i, 27) * 7f;
        int k = (int)Math.Floor(lt); float tt = lt - k;
        int g = k * 7919 + i * 31;
        float dwell = (3 + 1.5f * Hash(g, 28)) / ph;
        // About 30 % of cycles open with a full eased turn lasting 3 to 4.5 s. The direction is
        // hashed per cycle.
        if (Hash(g, 29) < .3f && tt < dwell) {
            float a = 0.5f - 0.5f * (float)Math.Cos(Math.PI * tt / dwell);
            s = s * Q.Axis(new V3(0, 1, 0), a * 2 * (float)Math.PI * (Hash(g, 34) < .5f ? -1 : 1));
        }
        return s;
    }

    // Adds the sway to every cell (less to calm ones), steps the kind-1 cells
    // round on the beat, and sets each animated kind's animation value.
    void Finish(int n, float t) {
        for (int i = 0; i < n; i++) {
            int k = Kind[i];
            // Calm 1 removes the sway entirely. There is always at least 30 % damping, and 75 %
            // for upright or facing kinds.
            float calm = Math.Max(A[i].Calm, .3f);
            if (Upright(k) || Facing(k)) calm = Math.Max(calm, .75f);
            if (i == 0 && k == 0) calm = 1f;
            A[i].R = A[i].R * Q.Slerp(Spin(i, t), Q.Id, calm);
            float ph = Hash(i, 61) * 6.28f;
            if (k == 1) A[i].R = A[i].R *
                Q.Axis(new V3(0, 0, 1), Tick(t + ph, Hash(i, 62) < .5f ? .26f : -.26f));
            // Kind 4 scales the flap set by the scene. Other kinds overwrite A.
            if (k == 4) A[i].A = A[i].A * (float)Math.Sin(t * 7.0 + ph);
            else if (k == 0) A[i].A = Mod(t * 14f + ph, 75.398224f);
            else if (k == 2) A[i].A = Mod(t * .9f + ph * 4f, 75.398224f);
            else if (k == 9) A[i].A = Mod(t * 1.7f + ph, 75.398224f);
            else A[i].A = 0f;
        }
    }

    public float KindSize(int k) { return KSIZE[k]; }

    // Relative size of each kind.
    static readonly float[] KSIZE = { 1.5f, .75f, .7f, .7f, .8f, .9f, .8f, .85f, .75f, .65f };
    // Share of each kind when cells are given their kinds.
    static readonly float[] KWEIGHT = { .08f, .14f, .11f, .09f, .1f, .09f, .08f, .09f, .11f, .11f };
    // The kinds wanted as heroes in the lanes and in the dance.
    static readonly int[] LANE_HERO_KINDS = { 0, 0, 0, 4, 4 };
    static readonly int[] DANCE_HERO_KINDS = { 0, 0, 4 };
}
}
