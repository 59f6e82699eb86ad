using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MW_340.Views;

public static class DarkModeHelper
{
    [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetWindowTheme(IntPtr hwnd, string pszSubAppName, string? pszSubIdList);

    /// <summary>
    /// Reading Handle creates the native window if it does not exist yet. The SetWindowTheme result
    /// is ignored, so a theme the system rejects fails silently.
    /// </summary>
    public static void SetDarkMode(Control control, bool enable)
    {
        try
        {
            if (enable)
            {
                // "DarkMode_Explorer" gives a standard dark-theme scrollbar and style
                SetWindowTheme(control.Handle, "DarkMode_Explorer", null);
            }
            else
            {
                // Revert to standard explorer theme
                SetWindowTheme(control.Handle, "Explorer", null);
            }
        }
        catch
        {
            // Ignore if nothing works on this Windows version
        }
    }
}
