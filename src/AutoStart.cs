/*
 * Reads and flips the current user's Run-key start entry, reporting the resulting state even when
 * the registry call fails.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace Zalveno;

// Start-with-Windows via the per-user Run key: a value that invokes the
// packaged exe with --tray.
internal sealed class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "Zalveno";

    public static bool Enabled()
    {
        // A missing key gives null, so a missing key and any error both read as disabled.
        try { using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue(ValueName) is not null; }
        catch { return false; }
    }

    public static bool Toggle()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
            // An existing value is deleted and reports false; otherwise the quoted exe path is
            // written and reports true.
            if (k.GetValue(ValueName) is not null) { k?.DeleteValue(ValueName, false); return false; }
            k?.SetValue(ValueName, $"\"{Application.ExecutablePath}\" --tray");
            return true;
        }
        catch { return Enabled(); }
    }
}
