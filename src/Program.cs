using System.Windows.Forms;
using MW_340.Enums;

namespace MW_340
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Must run before the first window is created, or it has no effect.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        }
    }
}
