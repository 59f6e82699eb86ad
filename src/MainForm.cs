/*
 * Builds the main window by hand, with a left sidebar holding a logo and three navigation buttons,
 * a header with the page title, connection status, theme toggle and date, and a content panel that
 * shows one of three views at a time. Clicking a navigation button swaps its view into the content
 * panel and marks that button active by making its font bold, which is the only record of the
 * selected page. Theme changes from ThemeManager rerun ApplyTheme, which recolours the shell, the
 * navigation buttons and all three views. Connection state is held in isDeviceConnected and shown
 * in the header label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MW_340.Enums;
using MW_340.Properties;
using MW_340.Services;
using MW_340.UI;
using MW_340.Views;

namespace MW_340
{
    public partial class MainForm : Form
    {
        private Panel sidebarPanel;
        private Panel headerPanel;
        private Panel contentPanel;
        private Label lblDate;
        private Label lblTitle;
        private Label lblConnectionStatus;
        /// <summary>
        /// Drives the status label colour and is kept apart from the label text, so ApplyTheme can
        /// recolour the label after a theme change.
        /// </summary>
        private bool isDeviceConnected;

        /// <summary>
        /// Each navigation button is made by CreateMenuButton, and which one is active is read back
        /// from whether its font is bold.
        /// </summary>
        private Button btnNavGeneral;
        private Button btnNavUsers;
        private Button btnNavTools;
        private Button btnThemeToggle;

        // Non-nullable referansları programlarken new ile oluşturarak çözdük
        public ConnectionView viewGeneral;
        public UsersView viewUsers;
        public ToolsView viewTools;

        public DeviceService deviceService;
        private FormEventBinder binder;


        /// <summary>
        /// MainForm_FormClosing closes the port through this property; it stays null, and nothing
        /// is closed, until other code assigns it.
        /// </summary>
        public DeviceService DeviceService { get; set; }

        /// <summary>
        /// Ana uygulama penceresini başlatır ve menü bindinglerini yapar.
        /// </summary>
        public MainForm()
        {
            // Scales controls by screen DPI against a 96 DPI baseline, so on a 144 DPI screen
            // sizes grow by a factor of 1.5.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);

            this.Text = "RalsaLor IXTADOR-340, IXTADOR-341, IXTADOR-8840, IXTADOR-8040 Okuyucu Konfigürasyon";
            this.Size = new Size(1150, 750);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 10f, FontStyle.Regular);
            // Subscribed once here, so every later theme change reruns ApplyTheme for this form.
            ThemeManager.OnThemeChanged += ApplyTheme;

            // Must run before the binder, SwitchView, SetActiveButton and ApplyTheme, because all
            // of them use the panels, buttons and views it creates.
            InitializeUI();
            this.Icon = Resources.ralsalor;
            // Binder setup
            binder = new FormEventBinder(this);

            // Varsayılan ekran
            SwitchView(viewGeneral, "Genel Ayarlar ve Bağlantı");
            // Makes the general button bold, so GetActiveButton reports it and ApplyTheme colours
            // it as active.
            SetActiveButton(btnNavGeneral);

            // İlk Tema
            ApplyTheme();
            // Ties window closing to closing the device port.
            this.FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Arayüz panellerini ve menü butonlarını tasarlarlar.
        /// </summary>
        private void InitializeUI()
        {
            sidebarPanel = new Panel { Dock = DockStyle.Left, Width = 240 };
            // The three views are created once and kept in fields, so switching pages reuses them
            // and keeps whatever state they hold.
            viewGeneral = new ConnectionView { Dock = DockStyle.Fill };
            viewUsers = new UsersView { Dock = DockStyle.Fill };
            viewTools = new ToolsView { Dock = DockStyle.Fill };

            // Menü Butonları (Sıralama Önemli: Dock="Top" olduğu için aşağıdan yukarı eklenmeli veya büyükten küçüğe)
            // WinForms'da en alta eklenen en üstte görünür bu durumda DOCK YUKARI olmalı.

            btnNavTools = CreateMenuButton("Cihaz Değiştirme Ayarları", () => {
                SwitchView(viewTools, "Cihaz Değiştirme Ayarları");
            });
            sidebarPanel.Controls.Add(btnNavTools); // En Alta (Tools)

            btnNavUsers = CreateMenuButton("Kullanıcı Ayarları", () => {
                SwitchView(viewUsers, "Kullanıcı Ayarları");
            });
            sidebarPanel.Controls.Add(btnNavUsers); // Ortaya (Users)

            btnNavGeneral = CreateMenuButton("Bağlantı Ayarları", () => {
                SwitchView(viewGeneral, "Bağlantı Ayarları");
            });
            sidebarPanel.Controls.Add(btnNavGeneral); // En Üste (General)

            // Logo Alanı (Sidebar En Üst kısım)
            var logoContainer = new Panel { Dock = DockStyle.Top, Height = 120, Padding = new Padding(10) };
            var pbLogo = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            
            // The logo is optional: when the file is missing from the Resources folder beside the
            // executable, the picture box stays empty and the layout is unchanged.
            string logoPath = System.IO.Path.Combine(Application.StartupPath, "Resources", "ralsalor-logo.png");
            if (System.IO.File.Exists(logoPath))
            {
                pbLogo.Image = Image.FromFile(logoPath);
            }
            logoContainer.Controls.Add(pbLogo);
            // Added after the buttons, so it docks first and sits above all three of them.
            sidebarPanel.Controls.Add(logoContainer);

            // Header & Content
            headerPanel = new Panel { Dock = DockStyle.Top, Height = 60 };
            // Placed at a fixed position rather than docked, so it stays at the left of the header
            // while headerMeta docks to the right.
            lblTitle = new Label { Text = "Sayfa Başlığı", Location = new Point(20, 15), AutoSize = true, Font = new Font("Segoe UI", 16f, FontStyle.Bold) };

            // A right-docked, auto-sized single row of three auto-sized cells: status label, theme
            // toggle and date.
            var headerMeta = new TableLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                RowCount = 1,
                ColumnCount = 3,
                Padding = new Padding(0, 15, 20, 0)
            };
            headerMeta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerMeta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerMeta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            lblConnectionStatus = new Label
            {
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Margin = new Padding(0, 5, 16, 0)
            };
            // Called once the label exists, so the header starts with the disconnected text and
            // colour.
            SetDisconnectedStatus();

            // The date is set once, when the UI is built, with the day shown without a leading
            // zero and the month as two digits.
            lblDate = new Label
            {
                Text = DateTime.Now.ToString("d.MM.yyyy"),
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 11f),
                Margin = new Padding(10, 5, 0, 0)
            };

            headerMeta.Controls.Add(lblConnectionStatus, 0, 0);

            btnThemeToggle = new Button
            {
                Width = 40,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 0)
            };
            btnThemeToggle.FlatAppearance.BorderSize = 0;
            // The click only calls ThemeManager.ToggleTheme; the form itself is recoloured in
            // ApplyTheme, which runs on OnThemeChanged.
            btnThemeToggle.Click += (s, e) => ThemeManager.ToggleTheme();

            headerMeta.Controls.Add(btnThemeToggle, 1, 0);
            headerMeta.Controls.Add(lblDate, 2, 0);

            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(headerMeta);

            // Starts empty; SwitchView fills it with the current view.
            contentPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };

            // Add direkt olarak MainForm'a:
            this.Controls.Add(contentPanel);
            // Controls added later are docked first, so the sidebar takes the full left height and
            // the header spans only the area to its right, above the content.
            this.Controls.Add(headerPanel);
            this.Controls.Add(sidebarPanel);
        }

        /// <summary>
        /// Seçili olan temaya göre arayüz renklerini (Acık, Koyu) belirler ve günceller.
        /// </summary>
        private void ApplyTheme()
        {
            // Genel Form
            sidebarPanel.BackColor = ThemeManager.SidebarColor;
            headerPanel.BackColor = ThemeManager.SurfaceColor;
            contentPanel.BackColor = ThemeManager.BackColor;
            
            lblTitle.ForeColor = ThemeManager.TextColor;
            lblDate.ForeColor = ThemeManager.TextColorSecondary;
            // Also recolours the status label, because its connected green depends on the
            // dark-mode flag.
            UpdateConnectionStatusAppearance();

            // Toggle Button
            btnThemeToggle.BackColor = ThemeManager.IsDarkMode 
                ? Color.FromArgb(60, 60, 60) // Dark Mode: Slightly lighter gray border
                : Color.FromArgb(230, 230, 230); // Light Mode: Slightly darker gray

            // The toggle shows the icon of the mode it would switch to: the light image in dark
            // mode and the dark image in light mode.
            if (ThemeManager.IsDarkMode)
            {
                btnThemeToggle.Image = Resources.light;
            }
            else
            {
                btnThemeToggle.Image = Resources.dark;
            }

            // Sidebar Butonları
            UpdateNavButtonColors(btnNavGeneral, btnNavGeneral == GetActiveButton());
            // Active state comes from GetActiveButton, so the bold button keeps the accent colour
            // while the others take the new sidebar colour.
            UpdateNavButtonColors(btnNavUsers, btnNavUsers == GetActiveButton());
            UpdateNavButtonColors(btnNavTools, btnNavTools == GetActiveButton());

            // Views
            viewGeneral.ApplyTheme();
            // All three views are recoloured, not only the one shown, so a hidden view is already
            // correct when SwitchView brings it back.
            viewUsers.ApplyTheme();
            viewTools.ApplyTheme();
        }

        /// <summary>
        /// Mevcut olarak sistemde aktif olan sekme düğmesini bulur.
        /// </summary>
        /// <returns>Aktif durumdaki Button objesi</returns>
        private Button GetActiveButton()
        {
            // Yardımcı metod: Hangi buton aktif (kalın yazı tipine bak)
            if (btnNavGeneral.Font.Bold) return btnNavGeneral;
            if (btnNavUsers.Font.Bold) return btnNavUsers;
            if (btnNavTools.Font.Bold) return btnNavTools;
            // With no bold button, General is treated as active; this happens before
            // SetActiveButton has run for the first time.
            return btnNavGeneral;
        }

        /// <summary>
        /// Bir navigasyon düğmesinin aktif ya da pasif durumunu gösteren renklerini temadan dönüştürür.
        /// </summary>
        /// <param name="btn">Güncellenecek düğme</param>
        /// <param name="isActive">Seçili mi?</param>
        private void UpdateNavButtonColors(Button? btn, bool isActive)
        {
            // A null button is skipped, so callers need not check whether each button exists yet.
            if (btn == null) return;
            if (isActive)
            {
                // The active button gets a fixed blue accent in both themes, and text is white in
                // both states, so only the background marks the selection.
                btn.BackColor = Color.FromArgb(52, 152, 219);
                btn.ForeColor = Color.White;
            }
            else
            {
                btn.BackColor = ThemeManager.SidebarColor;
                btn.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// İstenen içerik sayfasına sayfa geçisi yapar.
        /// </summary>
        /// <param name="view">Gösterilecek View Instance</param>
        /// <param name="title">Sekme başlık bilgisi</param>
        private void SwitchView(UserControl view, string title)
        {
            // Clearing removes the previous view from the panel without disposing it, so its field
            // still holds a live control for the next switch.
            contentPanel.Controls.Clear();
            contentPanel.Controls.Add(view);
            lblTitle.Text = title;

            // İçerik tipine göre ApplyTheme çağır
            if (view is ConnectionView cv) cv.ApplyTheme();
            // Only the view being shown is re-themed; a UserControl of any other type gets no
            // theme call.
            if (view is UsersView uv) uv.ApplyTheme();
            if (view is ToolsView tv) tv.ApplyTheme();
        }

        /// <summary>
        /// Tıklanan oturum seçim butonunun bold yazısını gösterip de aktif stil ayarlar.
        /// </summary>
        /// <param name="activeBtn">Seçilmiş düğme</param>
        private void SetActiveButton(Button activeBtn)
        {
            // Reset all
            UpdateNavButtonColors(btnNavGeneral, false);
            UpdateNavButtonColors(btnNavUsers, false);
            UpdateNavButtonColors(btnNavTools, false);

            // Fonts are reset to regular before the chosen button is made bold, so at most one
            // button is bold afterwards and GetActiveButton finds it.
            if (btnNavGeneral != null)
                btnNavGeneral.Font = new Font("Segoe UI", 11f, FontStyle.Regular);
            if (btnNavUsers != null)
                btnNavUsers.Font = new Font("Segoe UI", 11f, FontStyle.Regular);
            if (btnNavTools != null)
                btnNavTools.Font = new Font("Segoe UI", 11f, FontStyle.Regular);

            if (activeBtn != null)
            {
                UpdateNavButtonColors(activeBtn, true);
                activeBtn.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Navigasyon butonu yaratıcı fonksiyonu.
        /// </summary>
        /// <param name="text">Düğme metni</param>
        /// <param name="onClick">Tıklandığında çalışacak metot</param>
        /// <returns>Oluşturulan düğme nesnesi referansı</returns>
        private Button CreateMenuButton(string text, Action onClick)
        {
            // The text gets two leading spaces and a 20-pixel left padding to inset it, and Dock
            // Top stacks the buttons in reverse order of adding.
            var btn = new Button
            {
                Text = "  " + text,
                Dock = DockStyle.Top,
                Height = 60,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = ThemeManager.SidebarColor,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(20, 0, 0, 0),
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 11f, FontStyle.Regular)
            };
            btn.FlatAppearance.BorderSize = 0;
            // The lambda captures btn, so a click first switches the view through onClick and then
            // marks this same button active.
            btn.Click += (s, e) => { onClick(); SetActiveButton(btn); };
            return btn;
        }

        public void SetConnectionStatus(string portName, DeviceModel model, int baudRate)
        {
            // The flag is set before the appearance update below, so the update picks the
            // connected green.
            isDeviceConnected = true;
            // For example, COM3, MW340 and 9600 give "● Bağlı: COM3 · IXTADOR-340 · 9600".
            lblConnectionStatus.Text = $"● Bağlı: {portName} · {FormatDeviceModel(model)} · {baudRate}";
            UpdateConnectionStatusAppearance();
        }

        public void SetDisconnectedStatus()
        {
            isDeviceConnected = false;
            // The flag is cleared even when the label does not exist yet, so the first appearance
            // update after the label is created uses the disconnected colour.
            if (lblConnectionStatus == null) return;
            
            lblConnectionStatus.Text = "● Cihaz bağlı değil";
            UpdateConnectionStatusAppearance();
        }

        private void UpdateConnectionStatusAppearance()
        {
            if (lblConnectionStatus == null) return;
            
            if (isDeviceConnected)
            {
                // The connected colour differs by theme, while the disconnected state reuses the
                // secondary text colour, the same one the date uses.
                lblConnectionStatus.ForeColor = ThemeManager.IsDarkMode ? Color.MediumSpringGreen : Color.SeaGreen;
            }
            else
            {
                lblConnectionStatus.ForeColor = ThemeManager.TextColorSecondary;
            }
        }

        private static string FormatDeviceModel(DeviceModel model)
        {
            // Maps the four known models to display names; any other value falls back to the enum
            // name.
            return model switch
            {
                DeviceModel.MW340 => "IXTADOR-340",
                DeviceModel.MW341 => "IXTADOR-341",
                DeviceModel.MW8840 => "IXTADOR-8840",
                DeviceModel.MW8040 => "IXTADOR-8040",
                _ => model.ToString()
            };
        }

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // The null-conditional call does nothing when the DeviceService property was never
            // set.
            DeviceService?.ClosePort();
        }
    }
}
