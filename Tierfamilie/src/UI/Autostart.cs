using System.Runtime.InteropServices;

namespace Tierfamilie.UI;

/// <summary>
/// "Start with Windows: on / off". Here it is the Run key, which is
/// what every desktop switch uses and which works without administrator.
/// Inside the Microsoft Store package that key is not writable at all: there
/// Windows has "Autostart" under Apps in its own settings. The switch then
/// says so instead of pretending to work.
/// </summary>
internal static class Autostart
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "Tierfamilie";
    public const string TaskId = "TierfamilieStartup";

    /// <summary>Packaged under this account: there the manifest decides, not the key.</summary>
    public static bool CanSwitch => !Packaged;

    public static bool Enabled
    {
        get
        {
            if (Packaged) return false;
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
                // Only a string value counts as enabled. Any other value kind reads as off.
                return k?.GetValue(Name) is string;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Returns whether the key could really be written.</summary>
    public static bool Set(bool on)
    {
        if (Packaged) return false;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key)!;
            // Quoted so that a path containing spaces is read as one program when Windows runs the
            // entry.
            if (on) k.SetValue(Name, $"\"{Environment.ProcessPath}\"");
            else k.DeleteValue(Name, throwOnMissingValue: false);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Points the existing entry at the copy we are running right now — but
    /// only if it is ours. Never writes one from scratch:
    /// whoever has not asked for it does not get it. And it never appears
    /// inside the Store package, where "enabled" is something else.
    /// </summary>
    public static void Repair()
    {
        if (Packaged || Environment.ProcessPath is not { } path) return;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key, writable: true);
            // A missing entry, or one that is not a string, means autostart was never asked for,
            // so nothing is written.
            if (k?.GetValue(Name) is not string current) return;
            var ours = $"\"{path}\"";
            // Paths compare case-insensitively, so an entry that differs only in letter case is
            // left untouched.
            if (!string.Equals(current, ours, StringComparison.OrdinalIgnoreCase))
                k.SetValue(Name, ours);
        }
        catch (Exception) { }
    }

    public static void OpenWindowsSettings() => Ui.Open("ms-settings:startupapps");

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int length, char[]? name);
    const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// Evaluated once, when the type is first used, so the answer stays the same for the life of
    /// the process.
    /// </summary>
    public static bool Packaged { get; } = IsPackaged();

    static bool IsPackaged()
    {
        try
        {
            int len = 0;
            // With a zero length and no buffer, a packaged process gets a buffer-too-small error
            // and an unpackaged one gets 15700, so any other result counts as packaged. If the
            // function cannot be called at all, the app counts as unpackaged.
            return GetCurrentPackageFullName(ref len, null) != AppModelErrorNoPackage;
        }
        catch (Exception) { return false; }
    }
}
