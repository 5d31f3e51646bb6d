using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Win32;
using SteamSaver;
using Xunit;

// Setup's tests change the working folder and both write the user's registry: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SaverTests {
    static Choreo Make(float aspect = 1.78f) { return new Choreo(aspect, new Settings()); }

    [Theory]
    [InlineData(10, 170)]    // lanes
    [InlineData(40, 121)]    // dance
    [InlineData(70, 144)]    // quilt
    [InlineData(28, 170)]    // lanes blending into the dance
    [InlineData(88, 170)]    // the quilt blending into the lanes
    public void EachSceneHasItsCellsInSight(double t, int cells) {
        Pose[] p; float swoop;
        Assert.Equal(cells, Make().Evaluate(t, out p, out swoop));
        for (int i = 0; i < cells; i++) {
            // Written so that NaN fails too.
            Assert.True(Math.Abs(p[i].P.X) < 10 && Math.Abs(p[i].P.Y) < 10 && Math.Abs(p[i].P.Z) < 10, "cell " + i);
            Assert.True(p[i].S >= 0 && p[i].S < 1, "size of cell " + i);
        }
    }

    [Fact]
    public void TimelinePaletteTintAndSwoopKeepTheirRules() {
        Choreo c = Make();
        int scene; float local, blend;
        c.Timeline(65, out scene, out local, out blend);
        Assert.Equal(2, scene); Assert.Equal(5f, local, 3); Assert.Equal(0f, blend);
        c.Timeline(27, out scene, out local, out blend);
        Assert.Equal(0, scene); Assert.Equal(.26f, blend, 2);
        // The palette blends into the next scene's and meets it at the cut.
        float[] before = c.Palette(59.999), at = c.Palette(60);
        for (int i = 0; i < 9; i++) Assert.Equal(at[i], before[i], 3);
        Assert.Equal(4.425f, Choreo.TintScale(4.85f, .5f), 4);
        Assert.Equal(0f, Choreo.TintScale(1.5f, 1f));
        Assert.Equal(0f, c.SwoopAmount(1)); Assert.Equal(1f, c.SwoopAmount(10)); Assert.Equal(0f, c.SwoopAmount(18));
        Assert.InRange(c.SwoopAmount(4), .1f, .9f);
        Assert.Equal(1f, c.SwoopAmount(19 + 10));
    }

    // The show: a frame drawn as the window draws it is cells over the palette's dark background.
    [Fact]
    public void AFrameShowsCellsOverTheBackground() {
        using (SaverForm f = new SaverForm(new Rectangle(0, 0, 320, 180)))
        using (Bitmap bmp = new Bitmap(320, 180)) {
            using (Graphics g = Graphics.FromImage(bmp)) f.Frame(g, 40);
            Dictionary<Color, int> counts = new Dictionary<Color, int>();
            for (int y = 0; y < 180; y++) for (int x = 0; x < 320; x++) {
                Color c = bmp.GetPixel(x, y);
                counts[c] = counts.TryGetValue(c, out int k) ? k + 1 : 1;
            }
            Color bg = default(Color); int most = 0, lit = 0;
            foreach (KeyValuePair<Color, int> e in counts) {
                if (e.Value > most) { bg = e.Key; most = e.Value; }
                if (e.Key.R > 120) lit += e.Value;
            }
            Assert.True(bg.R < 20 && bg.G < 20 && bg.B < 20, "background " + bg);
            Assert.True(most > 320 * 180 / 3 && lit > 320 * 180 / 50, most + " background, " + lit + " lit pixels");
        }
    }

    // The settings: what the dialog saves is what the next Choreo uses.
    [Fact]
    public void SavedSettingsReachTheNextChoreo() {
        try {
            new Settings { DensityScale = 2, SceneSeconds = 12 }.Save();
            Choreo c = new Choreo(1.78f, Settings.Load());
            Pose[] p; float swoop;
            Assert.Equal(90, c.Evaluate(1, out p, out swoop));       // lanes at density 2
            int scene; float local, blend;
            c.Timeline(13, out scene, out local, out blend);
            Assert.Equal(1, scene);
        } finally {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\BrassSteamSaver", false);
        }
    }
}
