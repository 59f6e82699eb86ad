/*
 * Starts the app by enabling visual styles and GDI-based default text rendering, then runs the
 * message loop with a new MainForm until it closes.
 */
using System;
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
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
