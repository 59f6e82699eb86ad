using MW_340.UI; // ThemeManager
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace MW_340.Views
{
    /// <summary>
    /// Settings and connection screen. All inputs and buttons are public fields, so the owning code
    /// wires the events and reads the values. Only input clamping and a few mutual exclusions are
    /// handled here.
    /// </summary>
    public class ConnectionView : UserControl
    {
        // ========= DIŞA AÇILANLAR =========
        public ComboBox cmbPorts, cmbBaudRate, cmbParity;
        public CheckBox chkUsb9600, chkUsb38400;

        public TextBox txtVersion, txtDeviceId, txtNewDeviceId, txtRelayTime, txtMasterCard;
        public RadioButton rbModeReadOnly, rbModeStandalone, rbModeOnline;
        public RadioButton rbWiegand26, rbWiegand34;

        public RadioButton rbMW340, rbMW341, rbMW8840, rbMW8040, rbAutoModel;

        public Button btnConnectAndFind, btnDisconnect, btnRefreshPorts, btnCancelConnection;
        public Button btnTriggerRelay, btnSendSettings, btnGetSettings;
        public Button btnMute, btnUnmute;
        public FlowLayoutPanel pnlSound;

        public System.Threading.CancellationTokenSource cancellationTokenSource;

        // ========= DÜZEN PANELLERİ =========
        private Panel pnlLeft, pnlVerticalLine, pnlRight;

        public ConnectionView()
        {
            Dock = DockStyle.Fill;
            Padding = new Padding(0);
            // The controls must exist before ApplyTheme runs, because the theme walks the child
            // tree and needs txtVersion and pnlVerticalLine to be set.
            InitializeComponent();
            ApplyTheme();
        }

        /// <summary>
        /// UI teması uygular.
        /// </summary>
        public void ApplyTheme()
        {
            BackColor = ThemeManager.BackColor;
            // The generic pass gives every TextBox the input colours. The read-only version box is
            // recoloured only after this pass, otherwise the pass would overwrite its own shade.
            UpdateControlsRecursively(this);

            // özel kutular
            if (txtVersion != null)
            {
                txtVersion.BackColor = ThemeManager.IsDarkMode ? Color.FromArgb(50, 50, 50) : Color.WhiteSmoke;
                txtVersion.ForeColor = ThemeManager.InputForeColor;
            }
            if (pnlVerticalLine != null)
                pnlVerticalLine.BackColor = ThemeManager.BorderColor;

            // DarkModeHelper ile panel scrollbar stilleri
            foreach (Control c in this.Controls)
                ApplyScrollThemeRecursively(c);
        }

        private void ApplyScrollThemeRecursively(Control parent)
        {
            // Recursion reaches nested layout panels too, so the inner flow and table panels also
            // get the scroll bar style.
            if (parent is FlowLayoutPanel || parent is Panel)
                DarkModeHelper.SetDarkMode(parent, ThemeManager.IsDarkMode);

            foreach (Control child in parent.Controls)
                ApplyScrollThemeRecursively(child);
        }

        private void UpdateControlsRecursively(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                // Buttons are not in this chain, so they keep the fixed colours set when they were
                // created. Label colours given at creation are overwritten here.
                if (c is Label lbl) lbl.ForeColor = ThemeManager.TextColor;
                else if (c is CheckBox chk) chk.ForeColor = ThemeManager.TextColor;
                else if (c is RadioButton rb) rb.ForeColor = ThemeManager.TextColor;
                else if (c is TextBox txt)
                {
                    txt.BackColor = ThemeManager.InputBackColor;
                    txt.ForeColor = ThemeManager.InputForeColor;
                }
                else if (c is ComboBox cmb)
                {
                    cmb.BackColor = ThemeManager.InputBackColor;
                    cmb.ForeColor = ThemeManager.InputForeColor;
                }
                // Recursion runs only for controls that have children, so panels inside panels are
                // themed at every depth.
                if (c.HasChildren) UpdateControlsRecursively(c);
            }
        }

        // ========= UI =========
        private void InitializeComponent()
        {
            // Ana kök
            Panel mainContainer = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // --- SOL PANEL ---
            pnlLeft = new Panel
            {
                Dock = DockStyle.Left,
                Width = 448,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            FlowLayoutPanel flowLeft = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(25, 20, 20, 20),
                Margin = new Padding(0)
            };

            // --- AYIRAÇ ---
            pnlVerticalLine = new Panel
            {
                Dock = DockStyle.Left,
                Width = 2,
                BackColor = ThemeManager.BorderColor,
                Margin = new Padding(0, 20, 0, 20),
                Padding = new Padding(0)
            };

            // --- SAĞ PANEL ---
            pnlRight = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            FlowLayoutPanel flowRight = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(30, 20, 20, 20),
                Margin = new Padding(0)
            };

            ConfigureVerticalScroll(flowLeft);
            ConfigureVerticalScroll(flowRight);

            // ========== SOL: Cihaz Modeli ==========
            flowLeft.Controls.Add(CreateHeader("Cihaz Modeli"));

            FlowLayoutPanel modelPanel = new FlowLayoutPanel
            {
                Width = 380,
                Height = 65,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 5)
            };
            modelPanel.Controls.AddRange(new Control[]
            {
                rbAutoModel = CreateRb("Otomatik", true),
                rbMW340 = CreateRb("MW340", false),
                rbMW341 = CreateRb("MW341", false),
                rbMW8840 = CreateRb("MW8840", false),
                rbMW8040 = CreateRb("MW8040", false)
            });
            flowLeft.Controls.Add(modelPanel);

            // --- SOL: Bağlantı Ayarları ---
            flowLeft.Controls.Add(CreateDivider());
            flowLeft.Controls.Add(CreateHeader("Bağlantı Ayarları"));

            TableLayoutPanel tblConn = new TableLayoutPanel
            {
                Width = 380,
                Height = 60,
                Margin = new Padding(0, 0, 0, 10)
            };
            tblConn.ColumnCount = 3;
            tblConn.RowCount = 1;
            tblConn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tblConn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tblConn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));

            Panel pnlPort = new Panel
            {
                Height = 60,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0)
            };
            Label lblPort = new Label
            {
                Text = "COM Port:",
                Dock = DockStyle.Top,
                Height = 20,
                ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            TableLayoutPanel tblPortInner = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            tblPortInner.ColumnCount = 2;
            tblPortInner.RowCount = 1;
            tblPortInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tblPortInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28f));

            btnRefreshPorts = new Button
            {
                Height = 30,
                Width = 25,
                Dock = DockStyle.Fill,
                Image = MW_340.Properties.Resources.reset,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                UseCompatibleTextRendering = true,
                Padding = new Padding(0, 0, 1, 0),
                Margin = new Padding(5, 0, 0, 0)
            };
            btnRefreshPorts.FlatAppearance.BorderSize = 0;
            btnRefreshPorts.Click += (s, e) => RefreshPortList();

            cmbPorts = CreateCmb(SerialPort.GetPortNames());
            cmbPorts.Dock = DockStyle.Fill;
            cmbPorts.Margin = new Padding(0);

            tblPortInner.Controls.Add(cmbPorts, 0, 0);
            tblPortInner.Controls.Add(btnRefreshPorts, 1, 0);
            pnlPort.Controls.Add(lblPort);
            pnlPort.Controls.Add(tblPortInner);

            Panel pnlBaud = CreateInputPanelSmall("Baud Rate:", cmbBaudRate = CreateCmb(new[] { "9600", "19200", "38400", "57600", "115200" }));
            pnlBaud.Dock = DockStyle.Fill;
            pnlBaud.Margin = new Padding(8, 0, 8, 0);
            cmbBaudRate.SelectedItem = "38400";

            Panel pnlParity = CreateInputPanelSmall("Parity:", cmbParity = CreateCmb(new[] { "Yok", "Tek", "Çift" }));
            pnlParity.Dock = DockStyle.Fill;
            pnlParity.Margin = new Padding(8, 0, 0, 0);
            cmbParity.SelectedItem = "Yok";

            tblConn.Controls.Add(pnlPort, 0, 0);
            tblConn.Controls.Add(pnlBaud, 1, 0);
            tblConn.Controls.Add(pnlParity, 2, 0);
            flowLeft.Controls.Add(tblConn);

            FlowLayoutPanel usbPanel = new FlowLayoutPanel
            {
                Width = 380,
                Height = 30,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 5, 0, 10)
            };
            chkUsb9600 = new CheckBox
            {
                Text = "USB (9600)",
                AutoSize = true,
                Font = new Font("Segoe UI", 11F),
                ForeColor = Color.DimGray,
                Margin = new Padding(0, 0, 15, 0)
            };
            chkUsb38400 = new CheckBox
            {
                Text = "USB (38400)",
                AutoSize = true,
                Font = new Font("Segoe UI", 11F),
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };
            chkUsb9600.CheckedChanged += (s, e) => {
                if (chkUsb9600.Checked)
                {
                    chkUsb38400.Checked = false;
                    cmbBaudRate.SelectedItem = "9600";
                    cmbBaudRate.Enabled = false;
                }
                else if (!chkUsb38400.Checked)
                {
                    cmbBaudRate.Enabled = true;
                }
            };
            chkUsb38400.CheckedChanged += (s, e) => {
                if (chkUsb38400.Checked)
                {
                    chkUsb9600.Checked = false;
                    cmbBaudRate.SelectedItem = "38400";
                    cmbBaudRate.Enabled = false;
                }
                else if (!chkUsb9600.Checked)
                {
                    cmbBaudRate.Enabled = true;
                }
            };
            usbPanel.Controls.Add(chkUsb9600);
            usbPanel.Controls.Add(chkUsb38400);
            flowLeft.Controls.Add(usbPanel);

            // --- SOL: Cihaz Parametreleri ---
            flowLeft.Controls.Add(CreateDivider());
            flowLeft.Controls.Add(CreateHeader("Cihaz Parametreleri"));

            TableLayoutPanel tblIds = new TableLayoutPanel
            {
                Width = 380,
                Height = 120,
                Margin = new Padding(0, 0, 0, 10)
            };
            tblIds.ColumnCount = 2;
            tblIds.RowCount = 2;
            tblIds.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tblIds.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            Panel pnlIdCur = CreateInputPanelSmall("Mevcut Cihaz ID:", txtDeviceId = CreateTxt());
            pnlIdCur.Dock = DockStyle.Fill;
            pnlIdCur.Margin = new Padding(0, 0, 8, 5);

            txtNewDeviceId = CreateTxt();
            txtNewDeviceId.MaxLength = 3;
            txtNewDeviceId.KeyPress += (s, e) => {
                if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                    e.Handled = true;
            };
            txtNewDeviceId.TextChanged += (s, e) => {
                if (txtNewDeviceId.Text == "") return;
                if (int.TryParse(txtNewDeviceId.Text, out int val) && val > 255)
                {
                    txtNewDeviceId.Text = "255";
                    txtNewDeviceId.SelectionStart = txtNewDeviceId.Text.Length;
                }
                else if (!int.TryParse(txtNewDeviceId.Text, out _))
                {
                    txtNewDeviceId.Text = "";
                }
            };

            Panel pnlIdNew = CreateInputPanelSmall("Yeni Cihaz ID:", txtNewDeviceId);
            pnlIdNew.Dock = DockStyle.Fill;
            pnlIdNew.Margin = new Padding(8, 0, 0, 5);

            SetupDeviceIdField(txtDeviceId);
            SetupDeviceIdField(txtNewDeviceId);

            txtRelayTime = CreateTxt();
            txtRelayTime.KeyPress += (s, e) => {
                if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                    e.Handled = true;
            };
            txtRelayTime.TextChanged += (s, e) => {
                if (txtRelayTime.Text == "") return;
                if (int.TryParse(txtRelayTime.Text, out int val))
                {
                    if (val < 1) { txtRelayTime.Text = "1"; txtRelayTime.SelectionStart = txtRelayTime.Text.Length; }
                    else if (val > 30) { txtRelayTime.Text = "30"; txtRelayTime.SelectionStart = txtRelayTime.Text.Length; }
                }
                else
                {
                    txtRelayTime.Text = "";
                }
            };

            Panel pnlRelay = CreateInputPanelSmall("Röle Süresi (sn):", txtRelayTime);
            pnlRelay.Dock = DockStyle.Fill;
            pnlRelay.Margin = new Padding(0, 5, 8, 5);

            Panel pnlMaster = CreateInputPanelSmall("Master Kart ID:", txtMasterCard = CreateTxt());
            pnlMaster.Dock = DockStyle.Fill;
            pnlMaster.Margin = new Padding(8, 5, 0, 5);

            tblIds.Controls.Add(pnlIdCur, 0, 0);
            tblIds.Controls.Add(pnlIdNew, 1, 0);
            tblIds.Controls.Add(pnlRelay, 0, 1);
            tblIds.Controls.Add(pnlMaster, 1, 1);

            flowLeft.Controls.Add(tblIds);

            // Çalışma Modu
            flowLeft.Controls.Add(CreateHeaderSmall("Çalışma Modu"));
            FlowLayoutPanel modePanel = new FlowLayoutPanel
            {
                Width = 380,
                Height = 30,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 0, 0, 10)
            };
            modePanel.Controls.AddRange(new Control[]
            {
                rbModeStandalone = CreateRb("Stand-Alone", true),
                rbModeReadOnly = CreateRb("Read-Only", false),
                rbModeOnline = CreateRb("Online", false)
            });
            flowLeft.Controls.Add(modePanel);

            // Wiegand Tipi
            flowLeft.Controls.Add(CreateHeaderSmall("Wiegand Tipi"));
            FlowLayoutPanel wgPanel = new FlowLayoutPanel
            {
                Width = 380,
                Height = 30,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0)
            };
            wgPanel.Controls.AddRange(new Control[]
            {
                rbWiegand26 = CreateRb("Wiegand 26", true),
                rbWiegand34 = CreateRb("Wiegand 34", false)
            });
            flowLeft.Controls.Add(wgPanel);

            // ========== SAĞ: Bağlantı ve Kontrol ==========
            flowRight.Controls.Add(CreateHeader("Bağlantı ve Kontrol"));

            btnConnectAndFind = new Button
            {
                Text = "CİHAZA BAĞLAN",
                Width = 380,
                Height = 60,
                BackColor = Color.SeaGreen,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 10),
                Image = MW_340.Properties.Resources.connect,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText
            };
            btnConnectAndFind.FlatAppearance.BorderSize = 0;
            flowRight.Controls.Add(btnConnectAndFind);

            btnDisconnect = new Button
            {
                Text = "BAĞLANTIYI KES",
                Width = 380,
                Height = 40,
                BackColor = Color.IndianRed,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 10),
                Enabled = false,
                Visible = false,
                Image = MW_340.Properties.Resources.minus,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText
            };
            btnDisconnect.FlatAppearance.BorderSize = 0;
            flowRight.Controls.Add(btnDisconnect);

            btnCancelConnection = new Button
            {
                Text = "İPTAL ET",
                Width = 380,
                Height = 40,
                BackColor = Color.IndianRed,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 5, 0, 10),
                Visible = false
            };
            btnCancelConnection.FlatAppearance.BorderSize = 0;
            flowRight.Controls.Add(btnCancelConnection);

            txtVersion = CreateTxt();
            txtVersion.ReadOnly = true;
            txtVersion.BackColor = Color.WhiteSmoke;
            var pnlVer = CreateInputPanel("Cihaz Versiyonu:", txtVersion);
            pnlVer.Width = 380;
            flowRight.Controls.Add(pnlVer);
            flowRight.Controls.Add(new Panel { Height = 20, Width = 10 });

            btnTriggerRelay = CreateWideBtn("Röle Tetikle", Color.Orange);
            btnTriggerRelay.Image = MW_340.Properties.Resources.relay;
            btnTriggerRelay.ImageAlign = ContentAlignment.MiddleLeft;
            btnTriggerRelay.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnTriggerRelay.Width = 380;
            flowRight.Controls.Add(btnTriggerRelay);
            flowRight.Controls.Add(new Panel { Height = 10, Width = 10 });

            btnGetSettings = CreateWideBtn("Ayarları Cihazdan Oku", Color.SteelBlue);
            btnGetSettings.Image = MW_340.Properties.Resources.down;
            btnGetSettings.ImageAlign = ContentAlignment.MiddleLeft;
            btnGetSettings.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnGetSettings.Width = 380;
            flowRight.Controls.Add(btnGetSettings);

            btnSendSettings = CreateWideBtn("Ayarları Cihaza Gönder", Color.SteelBlue);
            btnSendSettings.Image = MW_340.Properties.Resources.up;
            btnSendSettings.ImageAlign = ContentAlignment.MiddleLeft;
            btnSendSettings.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnSendSettings.Width = 380;
            flowRight.Controls.Add(btnSendSettings);

            pnlSound = new FlowLayoutPanel { Width = 380, Height = 55, Margin = new Padding(0, 0, 0, 10), Padding = new Padding(0) };
            btnMute = CreateHalfBtn("Sessiz Mod", Color.Gray);
            btnMute.Image = MW_340.Properties.Resources.mute;
            btnMute.ImageAlign = ContentAlignment.MiddleLeft;
            btnMute.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnMute.Width = 185;
            btnMute.Margin = new Padding(0, 0, 10, 0);
            btnUnmute = CreateHalfBtn("Sesli Mod", Color.Gray);
            btnUnmute.Image = MW_340.Properties.Resources.unmute;
            btnUnmute.ImageAlign = ContentAlignment.MiddleLeft;
            btnUnmute.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnUnmute.Width = 185;
            btnUnmute.Margin = new Padding(0);

            pnlSound.Controls.Add(btnMute);
            pnlSound.Controls.Add(btnUnmute);
            flowRight.Controls.Add(pnlSound);

            // Sol & sağ flow panellerini ilgili sarıcılara yerleştir
            pnlLeft.Controls.Add(flowLeft);
            pnlRight.Controls.Add(flowRight);

            // Ana konteynerde yerleşim düzeni (önce dolgu, sonra ayraç ve sol panel)
            mainContainer.Controls.Add(pnlRight);
            mainContainer.Controls.Add(pnlVerticalLine);
            mainContainer.Controls.Add(pnlLeft);

            Controls.Add(mainContainer);
        }

        private Panel CreateInputPanelSmall(string labelText, Control input)
        {
            Panel p = new Panel { Width = 180, Height = 55, Margin = new Padding(0) };
            Label l = new Label
            {
                Text = labelText,
                Dock = DockStyle.Top,
                Height = 20,
                ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };
            input.Dock = DockStyle.Bottom;
            p.Controls.Add(l);
            p.Controls.Add(input);
            return p;
        }

        private Label CreateHeaderSmall(string text)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80),
                AutoSize = true,
                Margin = new Padding(0, 5, 0, 5)
            };
        }

        private Panel CreateDivider()
        {
            return new Panel
            {
                Width = 380,
                Height = 2,
                BackColor = ThemeManager.BorderColor,
                Margin = new Padding(0, 15, 0, 15)
            };
        }

        private void RefreshPortList()
        {
            // The selection is read before Clear, since clearing the items also drops the selected
            // item.
            string currentSelection = cmbPorts.SelectedItem?.ToString();

            cmbPorts.Items.Clear();
            cmbPorts.Items.AddRange(SerialPort.GetPortNames());

            // A port that still exists stays selected. Otherwise the first port is chosen. With no
            // ports at all, the box is left empty and nothing is selected.
            if (!string.IsNullOrEmpty(currentSelection) && cmbPorts.Items.Contains(currentSelection))
            {
                cmbPorts.SelectedItem = currentSelection;
            }
            else if (cmbPorts.Items.Count > 0)
            {
                cmbPorts.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Used for both the current and the new device ID: at most three digits, kept to the range
        /// 0 to 255.
        /// </summary>
        private void SetupDeviceIdField(TextBox txt)
        {
            txt.MaxLength = 3;
            txt.KeyPress += (s, e) => {
                // Control keys pass so that Backspace and the clipboard shortcuts still work.
                // Pasted text is not filtered here, which is why TextChanged validates again.
                if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                    e.Handled = true;
            };
            txt.TextChanged += (s, e) => {
                // An empty box is allowed while typing. Padding to three digits happens only on
                // Leave.
                if (txt.Text == "") return;
                if (!int.TryParse(txt.Text, out int val)) { txt.Text = ""; return; }
                // For example "300" becomes "255". The caret is moved to the end because setting
                // Text puts it at the start.
                if (val > 255) { txt.Text = "255"; txt.SelectionStart = txt.Text.Length; }
            };
            txt.Leave += (s, e) => {
                // Pads when focus leaves: "7" becomes "007", and an empty box becomes "000".
                if (txt.Text == "") { txt.Text = "000"; return; }
                if (int.TryParse(txt.Text, out int val))
                    txt.Text = val.ToString("D3");
                else
                    txt.Text = "000";
            };
        }

        private Label CreateHeader(string text)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(64, 64, 64),
                AutoSize = true,
                Margin = new Padding(0, 10, 0, 5)
            };
        }

        // ========= flow scroll yardımcıları =========
        private static void ConfigureVerticalScroll(FlowLayoutPanel panel)
        {
            // The range is recomputed after every layout, so adding, removing or resizing children
            // updates the scroll height.
            panel.Layout += (_, _) => UpdateVerticalScrollRange(panel);
            UpdateVerticalScrollRange(panel);
        }

        private static void UpdateVerticalScrollRange(FlowLayoutPanel panel)
        {
            // For example, flowLeft has top and bottom padding of 20 each, so it starts at 40. A
            // divider of height 2 with margins 15 and 15 adds 32.
            int totalHeight = panel.Padding.Vertical;
            foreach (Control child in panel.Controls)
            {
                totalHeight += child.Height + child.Margin.Vertical;
            }

            // Width is 0, so the content never asks for a horizontal scroll bar.
            Size autoScrollMinSize = new Size(0, totalHeight);
            // The value is assigned only when it changes, so the new scroll size does not start
            // further layout passes that come back into this handler.
            if (panel.AutoScrollMinSize != autoScrollMinSize)
                panel.AutoScrollMinSize = autoScrollMinSize;
        }

        // ===== small control creators =====
        private TextBox CreateTxt()
        {
            TextBox t = new TextBox { Width = 360, Height = 30 };
            t.BorderStyle = BorderStyle.FixedSingle;
            t.Font = new Font("Segoe UI", 11F);
            t.BackColor = Color.White;
            return t;
        }

        private RadioButton CreateRb(string t, bool check)
        {
            return new RadioButton
            {
                Text = t,
                Checked = check,
                AutoSize = true,
                Margin = new Padding(0, 0, 15, 0),
                Font = new Font("Segoe UI", 12F),
                ForeColor = Color.FromArgb(50, 50, 50)
            };
        }

        private ComboBox CreateCmb(string[] items)
        {
            ComboBox c = new ComboBox
            {
                Width = 175,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 10F)
            };
            if (items != null) c.Items.AddRange(items);
            // A drop-down list starts with its first item instead of a blank. If the item array is
            // empty, for example when no serial ports exist, nothing is selected.
            if (c.Items.Count > 0) c.SelectedIndex = 0;
            return c;
        }

        private Panel CreateInputPanel(string labelText, Control input)
        {
            Panel p = new Panel { Width = 360, Height = 55, Margin = new Padding(0, 0, 0, 5) };
            Label l = new Label
            {
                Text = labelText,
                Dock = DockStyle.Top,
                Height = 20,
                ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };
            input.Dock = DockStyle.Bottom;
            p.Controls.Add(l);
            p.Controls.Add(input);
            return p;
        }

        private Panel CreateComboPanel(string labelText, Control input)
        {
            Panel p = new Panel { Width = 180, Height = 60, Margin = new Padding(0, 0, 0, 5) };
            Label l = new Label
            {
                Text = labelText,
                Dock = DockStyle.Top,
                Height = 20,
                ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };
            input.Dock = DockStyle.Bottom;
            p.Controls.Add(l);
            p.Controls.Add(input);
            return p;
        }

        private Button CreateWideBtn(string t, Color c)
        {
            Button b = new Button
            {
                Text = t,
                Width = 360,
                Height = 50,
                BackColor = c,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 0, 15),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            return b;
        }

        private Button CreateHalfBtn(string t, Color c)
        {
            Button b = new Button
            {
                Text = t,
                Width = 175,
                Height = 50,
                BackColor = c,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            return b;
        }
    }
}
