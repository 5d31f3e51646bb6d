using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SteamSaver {
// The start, as Windows starts a screensaver: /s shows it, /c (or nothing) edits its
// settings, /p would draw into the preview pane.
static class Program {
    [STAThread]
    static void Main(string[] args) {
        // Windows also sends "/c:1234" and "/p 1234", so the mode is the first two characters.
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (mode.Length > 2) mode = mode.Substring(0, 2);
        if (mode == "/p") return;                 // there is no preview pane to draw into here
        Application.EnableVisualStyles();
        if (mode != "/s") { Application.Run(new SettingsForm()); return; }
        // One window a screen; the show ends when any of them closes.
        foreach (Screen s in Screen.AllScreens) {
            SaverForm f = new SaverForm(s.Bounds);
            f.FormClosed += delegate { Application.Exit(); };
            f.Show();
        }
        Application.Run();
    }
}

// A full-screen window that plays the choreography until a key, a click or a real mouse move.
class SaverForm : Form {
    readonly Choreo choreo;
    readonly Renderer renderer;
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly Timer timer = new Timer();
    Point? mouseAt;

    public SaverForm(Rectangle screen) {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = screen;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        choreo = new Choreo((float)screen.Width / screen.Height, Settings.Load());
        renderer = new Renderer(choreo);
        timer.Interval = 33;                      // about 30 frames a second
        timer.Tick += delegate { Invalidate(); };
        Shown += delegate { Cursor.Hide(); timer.Start(); };
        KeyDown += delegate { Close(); };
        MouseDown += delegate { Close(); };
        // The first move only says where the mouse is; a few pixels of jitter are not a move.
        MouseMove += (s, e) => {
            if (mouseAt == null) mouseAt = e.Location;
            else if (Math.Abs(e.X - mouseAt.Value.X) + Math.Abs(e.Y - mouseAt.Value.Y) > 8) Close();
        };
    }

    protected override void OnPaint(PaintEventArgs e) { Frame(e.Graphics, clock.Elapsed.TotalSeconds); }

    // One frame at t seconds: the poses, their kinds, the palette and the swoop go to the renderer.
    internal void Frame(Graphics g, double t) {
        Pose[] poses; float swoop;
        int n = choreo.Evaluate(t, out poses, out swoop);
        renderer.Draw(g, ClientSize, poses, n, choreo.Kind, choreo.Palette(t), swoop);
    }
}

// The settings dialog: the two values that Choreo reads.
class SettingsForm : Form {
    readonly NumericUpDown density = new NumericUpDown(), seconds = new NumericUpDown();

    public SettingsForm() {
        Settings st = Settings.Load();
        Text = "Brass & Steam settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        // Density scales the cell counts down and the grid spacing up; scenes stay well above the
        // 4.5 s cross-blend.
        density.DecimalPlaces = 2; density.Increment = .1m; density.Minimum = .5m; density.Maximum = 2m;
        seconds.Minimum = 10; seconds.Maximum = 600;
        density.Value = Math.Max(density.Minimum, Math.Min(density.Maximum, (decimal)st.DensityScale));
        seconds.Value = Math.Max(seconds.Minimum, Math.Min(seconds.Maximum, (decimal)st.SceneSeconds));

        TableLayoutPanel t = new TableLayoutPanel();
        t.ColumnCount = 2;
        t.AutoSize = true;
        t.Controls.Add(new Label { Text = "Density scale", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
        t.Controls.Add(density);
        t.Controls.Add(new Label { Text = "Seconds per scene", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
        t.Controls.Add(seconds);
        Button ok = new Button { Text = "OK", AutoSize = true };
        Button cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // OK writes both values; Cancel writes nothing.
        ok.Click += delegate {
            new Settings { DensityScale = (float)density.Value, SceneSeconds = (float)seconds.Value }.Save();
            Close();
        };
        t.Controls.Add(ok);
        t.Controls.Add(cancel);
        Controls.Add(t);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
}
