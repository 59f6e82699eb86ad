/*
 * Holds one process-wide light/dark flag and computes each palette colour from it every time it is
 * read, so nothing is cached and a view only has to re-read these properties to pick up a change.
 * ToggleTheme flips the flag and then raises OnThemeChanged. Assigning IsDarkMode directly changes
 * the colours without raising the event.
 */
using System;
using System.Drawing;

namespace MW_340.UI
{
    public static class ThemeManager
    {
        public static bool IsDarkMode { get; set; } = false;

        public static event System.Action OnThemeChanged;

        public static Color BackColor => IsDarkMode ? Color.FromArgb(32, 33, 36) : Color.FromArgb(240, 240, 240);
        public static Color SurfaceColor => IsDarkMode ? Color.FromArgb(45, 45, 48) : Color.White;
        public static Color TextColor => IsDarkMode ? Color.FromArgb(230, 230, 230) : Color.FromArgb(64, 64, 64);
        public static Color TextColorSecondary => IsDarkMode ? Color.FromArgb(180, 180, 180) : Color.Gray;
        public static Color BorderColor => IsDarkMode ? Color.FromArgb(80, 80, 80) : Color.Gray;
        public static Color SidebarColor => IsDarkMode ? Color.FromArgb(25, 25, 25) : Color.FromArgb(35, 40, 50);
        
        public static Color InputBackColor => IsDarkMode ? Color.FromArgb(60, 60, 60) : Color.White;
        public static Color InputForeColor => IsDarkMode ? Color.White : Color.Black;
        
        public static void ToggleTheme()
        {
            IsDarkMode = !IsDarkMode;
            // With no subscribers the flag is still flipped and nothing is raised.
            OnThemeChanged?.Invoke();
        }
    }
}
