/*
 * Tests the setup program's install and uninstall steps, the per-user screensaver choice, the
 * elevated step's exit codes and its OneDrive path check. The constructor moves into a fresh
 * temporary working folder and puts the setup log inside it. Dispose moves back, deletes that
 * folder, and clears the uninstall entry, the desktop SCRNSAVE.EXE value and the settings key, so
 * each test starts from the same state. Tests that install first extract the embedded screensaver
 * and hand its path to Admin.Install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using SteamSetup;
using Xunit;

// Under Mono the system and Program Files folders are empty paths, so setup's files land in the
// working folder: each test gets a fresh one and leaves nothing behind.
public class SetupTests : IDisposable {
    /// <summary>
    /// home is read by the field initializer before the constructor changes the working folder, so
    /// Dispose can restore it; the GUID keeps each test's folder distinct.
    /// </summary>
    readonly string home = Environment.CurrentDirectory, dir = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The assembly holding Admin is the setup exe: Install copies it to AppSetup, and the
    /// elevated-step test launches it.
    /// </summary>
    static readonly string SetupExe = typeof(Admin).Assembly.Location;

    public SetupTests() {
        Directory.CreateDirectory(dir);
        Environment.CurrentDirectory = dir;
        // Keeping the log in the test folder lets Dispose's recursive delete remove it too.
        Log.FilePath = Path.Combine(dir, "steam_setup.log");
    }

    public void Dispose() {
        Environment.CurrentDirectory = home;
        Directory.Delete(dir, true);
        // Each cleanup passes false, so a test that never wrote the key or value does not throw;
        // CreateSubKey makes sure the desktop key is there before a value is deleted from it.
        Registry.LocalMachine.DeleteSubKeyTree(Paths.UninstallKey, false);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey)) k.DeleteValue("SCRNSAVE.EXE", false);
        Registry.CurrentUser.DeleteSubKeyTree(Paths.SettingsKey, false);
    }

    // The screensaver as DoInstall extracts it, installed as the elevated step installs it.
    static string InstallEmbedded() {
        string tmp = Path.GetFullPath("extracted.scr");
        using (Stream s = typeof(Admin).Assembly.GetManifestResourceStream(Paths.ScrName))
        using (FileStream f = File.Create(tmp)) s.CopyTo(f);
        Admin.Install(tmp, SetupExe);
        return tmp;
    }

    static object Desktop(string name) {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey)) return k == null ? null : k.GetValue(name);
    }

    [Fact]
    public void InstallCopiesBothWritesTheEntryAndMakesItCurrent() {
        string tmp = InstallEmbedded();
        Assert.Equal(File.ReadAllBytes(tmp), File.ReadAllBytes(Paths.SystemScr));
        Assert.Equal(new FileInfo(SetupExe).Length, new FileInfo(Paths.AppSetup).Length);
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Paths.UninstallKey)) {
            // The estimate is the screensaver's size in KiB plus 600: a 2,048,000-byte file gives
            // 2000 + 600 = 2600.
            Assert.Equal((int)(new FileInfo(tmp).Length / 1024 + 600), k.GetValue("EstimatedSize"));
            Assert.Equal("\"" + Paths.AppSetup + "\" /uninstall", k.GetValue("UninstallString"));
        }
        User.MakeCurrent(Paths.SystemScr, 5);
        Assert.Equal(Paths.SystemScr, Desktop("SCRNSAVE.EXE"));
    }

    [Fact]
    public void UninstallRemovesFilesEntryFolderAndTheUsersChoice() {
        InstallEmbedded();
        User.MakeCurrent(Paths.SystemScr, 5);
        new SteamSaver.Settings().Save();
        Admin.Uninstall();
        User.Remove();
        Assert.False(File.Exists(Paths.SystemScr));
        Assert.Null(Registry.LocalMachine.OpenSubKey(Paths.UninstallKey));
        Assert.Null(Desktop("SCRNSAVE.EXE"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Paths.SettingsKey));
        // The setup folder goes a moment later, by the detached cmd.exe.
        for (int i = 0; i < 100 && Directory.Exists(Paths.AppDir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(Paths.AppDir));
    }

    [Fact]
    public void RemoveLeavesAnotherScreensaverAlone() {
        // Another screensaver is the current choice here, so Remove must keep it while still
        // deleting the settings key.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey)) k.SetValue("SCRNSAVE.EXE", "Bubbles.scr");
        new SteamSaver.Settings().Save();
        User.Remove();
        Assert.Equal("Bubbles.scr", Desktop("SCRNSAVE.EXE"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Paths.SettingsKey));
    }

    [Theory]
    [InlineData("/elevated-repair", 3)]     // an unknown mode
    [InlineData("/elevated-install", 2)]    // without the setup and screensaver paths
    public void ElevatedStepAnswersWithItsExitCode(string mode, int code) {
        // The mode and the log path go to a separate mono process, so the exit code comes from the
        // setup exe's own entry point.
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + SetupExe + "\" " + mode + " \"" + Log.FilePath + "\"") { UseShellExecute = false })) {
            p.WaitForExit();
            Assert.Equal(code, p.ExitCode);
        }
    }

    [Fact]
    public void OneDriveCountsOnlyItsOwnFolder() {
        MethodInfo inOneDrive = typeof(SetupForm).GetMethod("InOneDrive", BindingFlags.NonPublic | BindingFlags.Static);
        string old = Environment.GetEnvironmentVariable("OneDrive");
        try {
            // OneDriveBackup shares the OneDrive folder's prefix, so only paths inside the folder
            // itself may count.
            Environment.SetEnvironmentVariable("OneDrive", @"C:\Users\me\OneDrive");
            Assert.True((bool)inOneDrive.Invoke(null, new object[] { @"C:\Users\me\OneDrive\setup.exe" }));
            Assert.False((bool)inOneDrive.Invoke(null, new object[] { @"C:\Users\me\OneDriveBackup\setup.exe" }));
        } finally {
            // This restores the variable even when an assertion fails, since every test shares one
            // process environment.
            Environment.SetEnvironmentVariable("OneDrive", old);
        }
    }
}
