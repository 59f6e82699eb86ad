using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using MW_340;
using MW_340.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MW_340.Tests
{
    /// <summary>
    /// Shows the program's main window for one test and drives it as a user would: clicks go
    /// through the controls' own OnClick, and the message loop is pumped while the handlers run.
    /// </summary>
    internal sealed class FormHarness : IDisposable
    {
        public MainForm Form { get; } = new MainForm();

        public FormHarness()
        {
            Form.Show();
            Application.DoEvents();
        }

        public void SelectPort(string port)
        {
            var ports = Form.viewGeneral.cmbPorts;
            if (!ports.Items.Contains(port))
                ports.Items.Add(port);
            ports.SelectedItem = port;
        }

        /// <summary>
        /// Connects on the port and waits for the toast that ends the attempt.
        /// </summary>
        public void Connect(string port, string expectedToast)
        {
            var view = Form.viewGeneral;
            SelectPort(port);
            Click(view.btnConnectAndFind);
            PumpUntil(() => view.btnConnectAndFind.Enabled && Toast() != "Cihaz aranıyor..." && Toast() != "Cihaza bağlanılıyor...");
            Assert.Equal(expectedToast, Toast());
        }

        public void AddCard(string id, string name = "")
        {
            Form.viewUsers.txtUserId.Text = id;
            Form.viewUsers.txtUserName.Text = name;
            Click(Form.viewUsers.btnAddUser);
        }

        public static System.Collections.Generic.IEnumerable<Control> Descendants(Control root) =>
            root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        public static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(control, new object[] { EventArgs.Empty });

        /// <summary>
        /// The message of the toast on screen, or null when none is shown.
        /// </summary>
        public static string? Toast() =>
            Application.OpenForms.OfType<ToastForm>().LastOrDefault(t => !t.IsDisposed)?.Controls.OfType<Label>().Last().Text;

        public static void PumpUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Clicks and waits for the toast that the click shows.
        /// </summary>
        public static void ClickAndExpect(Control control, string expectedToast)
        {
            CloseToasts();
            Click(control);
            PumpUntil(() => Toast() != null);
            Assert.Equal(expectedToast, Toast());
        }

        /// <summary>
        /// Answers the next confirmation box with Yes once it is on screen.
        /// </summary>
        public static void ConfirmNext()
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box == null)
                    return;
                timer.Dispose();
                box.DialogResult = DialogResult.Yes;
            };
            timer.Start();
        }

        private static void CloseToasts()
        {
            foreach (var toast in Application.OpenForms.OfType<ToastForm>().ToList())
                toast.Dispose();
        }

        public void Dispose()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            // Each MainForm subscribes to the static theme event; the closed one must not hear it.
            typeof(ThemeManager).GetField(nameof(ThemeManager.OnThemeChanged), BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, null);
            ThemeManager.IsDarkMode = false;
        }
    }
}
