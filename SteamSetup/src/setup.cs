/*
 * Installs and removes a screensaver that is embedded in the executable as a manifest resource,
 * using one executable in two roles. A normal run shows SetupForm. Its Install or Uninstall button
 * relaunches the same executable with a "/elevated-" mode and the "runas" verb, waits for it and
 * checks its exit code. That elevated child does the machine-wide work through Admin, and the
 * unelevated form then applies the per-user settings through User. Both processes append to one
 * log file, whose path the parent passes as the child's second argument; Paths holds the file
 * locations and registry keys both roles share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SteamSetup
{

/// <summary>
/// Win32 entry points. SPIF_UPDATE's value 0x3 combines the write-to-user-profile and
/// broadcast-change flags, so a setting persists and running programs are told about it.
/// </summary>
static class Native
{
    [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint action, uint param, IntPtr pv, uint winIni);
    // display scaling: read real pixels, not the blurry coordinates
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    /// <summary>
    /// With a null destination and the delay-until-reboot flag, MoveFileEx queues the file for
    /// deletion at the next restart instead of moving it.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "MoveFileEx", CharSet = CharSet.Unicode)]
    public static extern bool MoveFileEx(string from, string to, int flags);
    public const uint SPI_SETSCREENSAVEACTIVE = 0x0011;
    public const uint SPI_SETSCREENSAVETIMEOUT = 0x000F;
    public const uint SPIF_UPDATE = 0x0003;
}

static class Paths
{
    public const string ScrName = "BrassSteam.scr";
    public const string Version = "1.0.0";
    /// <summary>
    /// Under HKLM, this key is what makes the screensaver appear in the Windows list of installed
    /// programs.
    /// </summary>
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BrassSteamSaver";
    public const string DesktopKey = @"Control Panel\Desktop";
    public const string SettingsKey = @"Software\BrassSteamSaver";

    public static string SystemScr
    {
        get { return Path.Combine(Environment.SystemDirectory, ScrName); }
    }
    public static string AppDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BrassSteamSaver"); }
    }
    public static string AppSetup
    {
        get { return Path.Combine(AppDir, "BrassSteamSetup.exe"); }
    }
}

// Every step of setup writes where it is, and the elevated step writes into the same
// log file, so after a failed install there is something to send instead of a
// screenshot of a disappeared window.
static class Log
{
    /// <summary>
    /// Mutable so the elevated child can replace it with the parent's path from args[1], keeping
    /// one log even if the two processes see different temp folders.
    /// </summary>
    public static string FilePath = Path.Combine(Path.GetTempPath(), "steam_setup.log");
    public static void Write(string msg)
    {
        // Every error is swallowed so that logging can never abort setup. Lines carry only the
        // time of day, plus an [admin] tag from the elevated child.
        try { File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss") + (Program.Elevated ? " [admin] " : " ") + msg + Environment.NewLine); } catch { }
    }
}

// The part that needs the administrator password: it runs only in the elevated child
// process.
static class Admin
{
    // dst may be locked by the screensaver still holding it open
    static void Replace(string src, string dst)
    {
        // Clears a read-only or similar attribute first, because an overwriting copy fails on a
        // read-only target.
        if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
        try { File.Copy(src, dst, true); return; }
        catch (Exception e)
        {
            Log.Write("copy over " + dst + " failed (" + e.GetType().Name + ": " + e.Message + "), moving old copy aside");
        }
        // busy: move the old copy aside, goes away at the next reboot
        string aside = dst + ".old-" + DateTime.Now.Ticks;
        // The Ticks suffix makes each aside name unique, so repeated installs before a reboot
        // don't collide. If this move or the copy after it throws, the exception reaches Main and
        // the child exits with code 2.
        File.Move(dst, aside);
        Native.MoveFileEx(aside, null, 0x4);       // MOVEFILE_DELAY_UNTIL_REBOOT
        File.Copy(src, dst, true);
    }

    /// <summary>
    /// Called in the elevated child with tmpScr from args[3] and setupExe from args[2]. The
    /// screensaver is copied before the uninstall entry is written, because EstimatedSize reads the
    /// size of the copied file.
    /// </summary>
    public static void Install(string tmpScr, string setupExe)
    {
        string dest = Paths.SystemScr;
        Log.Write("copying " + tmpScr + " -> " + dest);
        Replace(tmpScr, dest);
        Log.Write("copying setup -> " + Paths.AppSetup);
        // Does nothing if the folder already exists, which happens on a reinstall.
        Directory.CreateDirectory(Paths.AppDir);
        // Already running from the installed copy: nothing to copy
        if (!string.Equals(Path.GetFullPath(setupExe), Path.GetFullPath(Paths.AppSetup), StringComparison.OrdinalIgnoreCase))
            Replace(setupExe, Paths.AppSetup);
        Log.Write("writing uninstall entry");
        // UninstallString points at the installed setup with /uninstall, which Main treats
        // specially so that the folder can later be removed.
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Paths.UninstallKey))
        {
            k.SetValue("DisplayName", "Brass & Steam Screensaver");
            k.SetValue("DisplayVersion", Paths.Version);
            k.SetValue("Publisher", "Example Publisher (publisher.example)");
            k.SetValue("URLInfoAbout", "https://www.publisher.example/brasssteam/");
            k.SetValue("DisplayIcon", Paths.AppSetup);
            k.SetValue("InstallLocation", Paths.AppDir);
            k.SetValue("UninstallString", "\"" + Paths.AppSetup + "\" /uninstall");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size in KB: the screensaver's size plus a fixed 600 KB. For example, a
            // 3,145,728-byte file gives 3072 + 600 = 3672.
            k.SetValue("EstimatedSize", (int)(new FileInfo(dest).Length / 1024 + 600), RegistryValueKind.DWord);
            // The uninstall entry keeps this date as yyyyMMdd.
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
        Log.Write("admin step done");
    }

    /// <summary>
    /// Runs in the elevated child. It removes the screensaver file, the HKLM uninstall entry and
    /// the setup folder, in that order; per-user settings are left to User.Remove in the parent.
    /// </summary>
    public static void Uninstall()
    {
        string scr = Paths.SystemScr;
        if (File.Exists(scr))
        {
            try { File.Delete(scr); }
            catch (Exception)
            {
                // The screensaver is running right now and holding its file open
                string aside = scr + ".old-" + DateTime.Now.Ticks;
                File.Move(scr, aside);
                Native.MoveFileEx(aside, null, 0x4);
            }
        }
        // Passing false means a missing key is ignored rather than thrown.
        Registry.LocalMachine.DeleteSubKeyTree(Paths.UninstallKey, false);
        // A running setup cannot delete itself, so a detached command waits
        // a moment and removes the setup folder afterwards.
        if (Directory.Exists(Paths.AppDir))
        {
            // The three pings take about two seconds, giving this process time to exit before
            // rmdir removes the setup folder.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Paths.AppDir + "\"");
            // The command runs hidden and is never waited for, so this process can return 0 at
            // once and release the folder.
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
    }
}

// Everything in this class affects only the signed-in user.
static class User
{
    /// <summary>
    /// Sets the idle timeout in seconds (5 minutes gives 300), switches the screensaver on, and
    /// then points SCRNSAVE.EXE at scrPath. The logged value is read back from the registry rather
    /// than echoed.
    /// </summary>
    public static void MakeCurrent(string scrPath, int minutes)
    {
        Native.SystemParametersInfo(Native.SPI_SETSCREENSAVETIMEOUT, (uint)(minutes * 60), IntPtr.Zero, Native.SPIF_UPDATE);
        Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, Native.SPIF_UPDATE);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
        {
            k.SetValue("SCRNSAVE.EXE", scrPath);
            Log.Write("screensaver path now: " + k.GetValue("SCRNSAVE.EXE") + ", wait " + minutes + " min");
        }
    }

    /// <summary>
    /// Any SCRNSAVE.EXE path containing "BRASSSTEAM" in any case counts, for example a path ending
    /// in BrassSteam.scr. A missing key or value gives false.
    /// </summary>
    public static bool IsCurrent()
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey))
        {
            string v = k == null ? null : k.GetValue("SCRNSAVE.EXE") as string;
            return v != null && v.IndexOf("BRASSSTEAM", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static void Remove()
    {
        // The choice is cleared only when it points at this screensaver, so a screensaver chosen
        // by the user is left untouched.
        if (IsCurrent())
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
                k.DeleteValue("SCRNSAVE.EXE", false);
            Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero, Native.SPIF_UPDATE);
        }
        // Passing false means a missing settings key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(Paths.SettingsKey, false);
    }
}

/// <summary>
/// One dialog serves both modes. In uninstall mode the makeCurrent, wait, preview and settings
/// controls are never created and stay null; only DoInstall uses them.
/// </summary>
class SetupForm : Form
{
    readonly bool uninstallMode;
    Label status;
    CheckBox makeCurrent;
    NumericUpDown wait;
    Button primary, preview, settings, close;

    public SetupForm(bool uninstall)
    {
        uninstallMode = uninstall;
        Text = uninstall ? "Uninstall Brass & Steam" : "Brass & Steam Screensaver Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Scales by DPI, which works together with the SetProcessDPIAware call that Main makes
        // before any window exists.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        // If extraction fails, the form keeps the default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        TableLayoutPanel t = new TableLayoutPanel();
        t.ColumnCount = 1;
        t.AutoSize = true;
        t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        t.Dock = DockStyle.Fill;

        Label title = new Label();
        title.UseMnemonic = false;      // the "&" in "Brass & Steam" would hide a letter
        title.Text = "Brass & Steam";
        title.Font = new System.Drawing.Font(Font.FontFamily, Font.Size * 1.8f, System.Drawing.FontStyle.Bold);
        title.AutoSize = true;
        t.Controls.Add(title);

        Label body = new Label();
        body.UseMnemonic = false;
        body.AutoSize = true;
        // A width of 440 with height 0 makes the label wrap at 440 pixels and grow downward as
        // needed.
        body.MaximumSize = new System.Drawing.Size(440, 0);
        body.Margin = new Padding(3, 6, 3, 12);
        body.Text = uninstall
            ? "This removes the Brass & Steam screensaver from this PC."
            : "Airships, clockwork birds, cog gears, pocket watches, top hats with goggles, " +
              "hot-air balloons, tesla coils, spyglasses, skeleton keys and pressure gauges sweep " +
              "through a smoky dusk over a steampunk city, tick round a great pocket watch like " +
              "an orrery and lock into turning gears that become an airship, with 2000-nit " +
              "HDR10 lamplight on HDR screens.\n\n" +
              "Setup copies the screensaver into Windows and makes it your screensaver. " +
              "Windows will ask once for permission.";
        t.Controls.Add(body);

        if (!uninstall)
        {
            // The wait time is only offered together with making it the screensaver.
            makeCurrent = new CheckBox();
            makeCurrent.Text = "Make it my screensaver";
            makeCurrent.Checked = true;
            makeCurrent.AutoSize = true;
            FlowLayoutPanel w = new FlowLayoutPanel();
            w.AutoSize = true;
            w.Margin = new Padding(20, 2, 3, 6);
            Label l1 = new Label();
            l1.UseMnemonic = false;
            l1.Text = "Start after";
            l1.AutoSize = true;
            l1.Margin = new Padding(0, 6, 4, 0);
            wait = new NumericUpDown();
            // The range of 1 to 120 minutes becomes 60 to 7200 seconds in User.MakeCurrent.
            wait.Minimum = 1;
            wait.Maximum = 120;
            wait.Value = 5;
            wait.Width = 60;
            Label l2 = new Label();
            l2.UseMnemonic = false;
            l2.Text = "minutes of idle time";
            l2.AutoSize = true;
            l2.Margin = new Padding(4, 6, 0, 0);
            w.Controls.Add(l1);
            w.Controls.Add(wait);
            w.Controls.Add(l2);
            // Unchecking the box greys out the whole wait-time row.
            makeCurrent.CheckedChanged += delegate { w.Enabled = makeCurrent.Checked; };
            t.Controls.Add(makeCurrent);
            t.Controls.Add(w);
        }

        status = new Label();
        status.UseMnemonic = false;
        status.AutoSize = true;
        status.MaximumSize = new System.Drawing.Size(440, 0);
        status.Margin = new Padding(3, 8, 3, 8);
        status.ForeColor = System.Drawing.Color.FromArgb(0, 110, 50);
        t.Controls.Add(status);

        FlowLayoutPanel buttons = new FlowLayoutPanel();
        // RightToLeft means the first button added sits rightmost: Close, then the primary button,
        // then Screen saver settings and Preview.
        buttons.FlowDirection = FlowDirection.RightToLeft;
        buttons.AutoSize = true;
        buttons.Dock = DockStyle.Fill;
        buttons.Margin = new Padding(0, 8, 0, 0);
        close = new Button();
        close.Text = "Close";
        close.AutoSize = true;
        close.MinimumSize = new System.Drawing.Size(84, 0);
        close.DialogResult = DialogResult.Cancel;
        primary = new Button();
        primary.Text = uninstall ? "Uninstall"
            : (File.Exists(Paths.SystemScr) ? "Reinstall" : "Install");
        primary.AutoSize = true;
        primary.MinimumSize = new System.Drawing.Size(100, 0);
        buttons.Controls.Add(close);
        buttons.Controls.Add(primary);

        if (!uninstall)
        {
            settings = new Button();
            settings.Text = "Screen saver settings";
            settings.AutoSize = true;
            // Preview and settings stay hidden until DoInstall succeeds.
            settings.Visible = false;
            preview = new Button();
            preview.Text = "Preview";
            preview.AutoSize = true;
            preview.Visible = false;
            buttons.Controls.Add(settings);
            buttons.Controls.Add(preview);
            // "/s" is the standard screensaver argument for showing it full screen.
            preview.Click += delegate { Launch(Path.GetFullPath(Paths.SystemScr), "/s"); };
            // Opens the Control Panel page for screen saver settings.
            settings.Click += delegate { Launch("control.exe", "desk.cpl,,@screensaver"); };
        }

        t.Controls.Add(buttons);
        Controls.Add(t);
        // Enter triggers the primary button, and Esc triggers Close.
        AcceptButton = primary;
        CancelButton = close;

        primary.Click += delegate
        {
            if (uninstallMode) DoUninstall(); else DoInstall();
        };
    }

    /// <summary>
    /// Failures are ignored. Without the shell, the file must itself be an executable, which holds
    /// for control.exe and for the .scr file.
    /// </summary>
    static void Launch(string file, string args)
    {
        try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }); }
        catch { }
    }

    // If setup is running from a OneDrive folder, it copies itself to a local temp
    // file once and launches that copy for the elevated step.
    static bool InOneDrive(string path)
    {
        // Each OneDrive variable is compared with a trailing backslash added, so a root of
        // C:\Users\a\OneDrive doesn't match C:\Users\a\OneDriveOld\setup.exe.
        string full = Path.GetFullPath(path);
        string[] vars = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
        foreach (string v in vars)
        {
            string root = Environment.GetEnvironmentVariable(v);
            if (string.IsNullOrEmpty(root)) continue;
            string rootFull = Path.GetFullPath(root).TrimEnd('\\');
            if (full.StartsWith(rootFull + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // Runs the elevated step. Returns false if the user refuses the permission prompt.
    bool RunElevated(string mode, string extraArgs)
    {
        // The child's arguments are the mode, the log path, the executable path and then
        // extraArgs. Main reads them as args[0] to args[3], so extraArgs has to begin with a
        // space.
        string self = Application.ExecutablePath;
        string stagedCopy = null;
        if (InOneDrive(self))
        {
            stagedCopy = Path.Combine(Path.GetTempPath(), "BrassSteamSetup-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(self, stagedCopy, true);
            Log.Write("in OneDrive, running a copy from " + stagedCopy);
        }
        string exe = stagedCopy ?? self;
        string args = mode + " \"" + Log.FilePath + "\" \"" + exe + "\"" + extraArgs;
        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        // The runas verb brings up the Windows permission prompt, and it only works with
        // UseShellExecute set to true.
        psi.Verb = "runas";
        psi.UseShellExecute = true;
        psi.WorkingDirectory = Path.GetTempPath();
        try
        {
            Log.Write("asking for admin: " + mode);
            using (Process p = Process.Start(psi))
            {
                // Blocks the UI thread until the child exits; Busy has already set the wait cursor
                // and disabled the primary button.
                p.WaitForExit();
                Log.Write("admin step exit code " + p.ExitCode);
                // The child exits with 2 when it throws and 3 for an unknown mode. Either code
                // becomes this exception, and the caller shows its message in the status label.
                if (p.ExitCode != 0) throw new Exception("the admin step failed (code " + p.ExitCode + "). Details are in " + Log.FilePath);
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Write("elevation error " + e.NativeErrorCode + ": " + e.Message);
            // Any other Win32 failure is rethrown to the caller's catch.
            if (e.NativeErrorCode == 1223) return false;   // declined
            throw;
        }
        finally
        {
            // Runs after the child has exited or failed to start, so the staged copy is no longer
            // in use.
            if (stagedCopy != null) { try { File.Delete(stagedCopy); } catch { } }
        }
    }

    /// <summary>
    /// DoEvents lets the cursor and button change paint before RunElevated blocks the UI thread.
    /// </summary>
    void Busy(bool on)
    {
        UseWaitCursor = on;
        primary.Enabled = !on;
        Application.DoEvents();
    }

    void DoInstall()
    {
        Busy(true);
        string tmp = Path.Combine(Path.GetTempPath(), "BrassSteam-" + Guid.NewGuid().ToString("N") + ".scr");
        try
        {
            Log.Write("install from " + Application.ExecutablePath);
            // The resource name must match ScrName exactly. If it doesn't, the stream is null,
            // CopyTo throws, and the catch below shows the error.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Paths.ScrName))
            using (FileStream f = File.Create(tmp)) s.CopyTo(f);
            // The extra argument becomes args[3] in the child, which copies the screensaver from
            // this temp file.
            if (!RunElevated("/elevated-install", " \"" + tmp + "\""))
            {
                status.ForeColor = System.Drawing.Color.DarkRed;
                status.Text = "Setup needs your permission to copy the screensaver into Windows. " +
                              "Click Install again and choose Yes.";
                return;
            }
            // Runs in the unelevated process so that the HKCU changes land on the signed-in user
            // and not on the account that approved the prompt.
            if (makeCurrent.Checked) User.MakeCurrent(Paths.SystemScr, (int)wait.Value);
            Log.Write("install complete");
            status.ForeColor = System.Drawing.Color.FromArgb(0, 110, 50);
            status.Text = makeCurrent.Checked
                ? "Installed. Brass & Steam is your screensaver and starts after " +
                  wait.Value + " idle minute" + (wait.Value == 1 ? "" : "s") + ". Click Preview to see it now."
                : "Installed. Pick \"BrassSteam\" in Screen saver settings whenever you like.";
            primary.Text = "Reinstall";
            preview.Visible = true;
            settings.Visible = true;
        }
        catch (Exception e)
        {
            Log.Write("install failed: " + e);
            status.ForeColor = System.Drawing.Color.DarkRed;
            status.Text = "Install failed: " + e.Message + "\nDetails: " + Log.FilePath;
        }
        finally
        {
            // The child has already exited by now, so its copy is finished and the temp file can
            // be deleted.
            try { File.Delete(tmp); } catch { }
            Busy(false);
        }
    }

    /// <summary>
    /// Unlike DoInstall, this method ends without calling Busy(false), because a successful
    /// uninstall hides the primary button and it must not be re-enabled.
    /// </summary>
    void DoUninstall()
    {
        Busy(true);
        try
        {
            Log.Write("uninstall from " + Application.ExecutablePath);
            if (!RunElevated("/elevated-uninstall", ""))
            {
                status.ForeColor = System.Drawing.Color.DarkRed;
                status.Text = "Uninstall needs your permission to remove the screensaver from " +
                              "Windows. Click Uninstall again and choose Yes.";
                return;
            }
            // Runs only after the elevated step has succeeded, in the user's own process, so it
            // clears that user's HKCU settings.
            User.Remove();
            status.ForeColor = System.Drawing.Color.FromArgb(0, 110, 50);
            status.Text = "Brass & Steam has been removed.";
            primary.Enabled = false;
            primary.Visible = false;
        }
        catch (Exception e)
        {
            Log.Write("uninstall failed: " + e);
            status.ForeColor = System.Drawing.Color.DarkRed;
            status.Text = "Uninstall failed: " + e.Message + "\nDetails: " + Log.FilePath;
        }
        finally
        {
            UseWaitCursor = false;
            if (primary.Visible) primary.Enabled = true;
        }
    }
}

/// <summary>
/// The entry point for both roles: either the elevated child doing one admin task, or the dialog.
/// </summary>
static class Program
{
    // True in the child process that was relaunched elevated; its log lines are tagged.
    public static bool Elevated;

    [STAThread]
    static int Main(string[] args)
    {
        // The mode is lowercased, so switches match in any case.
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (mode.StartsWith("/elevated-"))
        {
            Elevated = true;
            if (args.Length > 1) Log.FilePath = args[1];
            try
            {
                Log.Write("started " + mode);
                if (mode == "/elevated-install")
                {
                    // Missing arguments throw IndexOutOfRangeException, which the catch turns into
                    // exit code 2.
                    Admin.Install(args[3], args[2]);
                    return 0;
                }
                if (mode == "/elevated-uninstall")
                {
                    Admin.Uninstall();
                    return 0;
                }
                // Exit codes are 0 for success, 2 for any exception and 3 for an unrecognised
                // "/elevated-" mode.
                return 3;
            }
            catch (Exception e)
            {
                Log.Write("FAILED: " + e);
                return 2;
            }
        }

        // Any failure is ignored, and the form then simply runs without DPI awareness.
        try { Native.SetProcessDPIAware(); } catch { }
        // The installed setup would hold its folder until the form closes, after the delayed
        // removal has run, so uninstall goes on from a copy in the temp folder.
        string self = Application.ExecutablePath;
        // This matches a run started from the uninstall entry, which runs the setup installed in
        // AppDir.
        if (mode == "/uninstall" && string.Equals(Path.GetFullPath(self), Path.GetFullPath(Paths.AppSetup), StringComparison.OrdinalIgnoreCase))
        {
            string copy = Path.Combine(Path.GetTempPath(), "BrassSteamSetup-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(self, copy, true);
            // The temp copy has a different path, so it skips this branch and shows the uninstall
            // dialog, while this process exits and leaves AppDir removable.
            Process.Start(copy, "/uninstall");
            return 0;
        }
        Application.EnableVisualStyles();
        Application.Run(new SetupForm(mode == "/uninstall"));
        return 0;
    }
}

}
