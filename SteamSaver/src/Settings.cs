using System;
using System.Globalization;
using Microsoft.Win32;

namespace SteamSaver {
// The two values Choreo reads, kept per user under the key that setup's Paths.SettingsKey
// names (setup deletes it on uninstall).
internal class Settings {
    const string Key = @"Software\BrassSteamSaver";
    public float DensityScale = 1f, SceneSeconds = 30f;

    // A missing key or value keeps its default.
    public static Settings Load() {
        Settings s = new Settings();
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) {
            if (k == null) return s;
            s.DensityScale = Convert.ToSingle(k.GetValue("DensityScale", s.DensityScale), CultureInfo.InvariantCulture);
            s.SceneSeconds = Convert.ToSingle(k.GetValue("SceneSeconds", s.SceneSeconds), CultureInfo.InvariantCulture);
        }
        return s;
    }

    public void Save() {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) {
            k.SetValue("DensityScale", DensityScale.ToString(CultureInfo.InvariantCulture));
            k.SetValue("SceneSeconds", SceneSeconds.ToString(CultureInfo.InvariantCulture));
        }
    }
}
}
