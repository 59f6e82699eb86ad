/*
 * Builds a padded panel with two sections stacked top to bottom, each a bold header followed by a
 * drop-down list and flat buttons: the first has four fixed entries and one button, the second has
 * two entries and three buttons. The lists and buttons are public fields and no click handlers are
 * attached here, so the owning code reads the selections and wires the buttons. The constructor
 * builds the controls before ApplyTheme runs, because ApplyTheme touches both combo boxes and the
 * headers collected while building.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using MW_340.UI;

namespace MW_340.Views
{
    public class ToolsView : UserControl
    {
        public ComboBox cmbDeviceMode;
        public ComboBox cmbAntenna;
        public Button btnChangeMode;
        public Button btnSetAntenna;
        public Button btnMuteAntenna;
        public Button btnUnmuteAntenna;

        /// <summary>
        /// Filled by CreateHeader so ApplyTheme can recolour every header without a field for each
        /// one.
        /// </summary>
        private List<Label> _headers = new List<Label>();

        public ToolsView()
        {
            this.Dock = DockStyle.Fill;
            this.Padding = new Padding(40);
            InitializeComponent();
            ApplyTheme();
        }

        public void ApplyTheme()
        {
            this.BackColor = ThemeManager.BackColor;
            foreach(var l in _headers) l.ForeColor = ThemeManager.TextColor;
            
            cmbDeviceMode.BackColor = ThemeManager.InputBackColor;
            cmbDeviceMode.ForeColor = ThemeManager.InputForeColor;
            cmbAntenna.BackColor = ThemeManager.InputBackColor;
            cmbAntenna.ForeColor = ThemeManager.InputForeColor;
        }

        private void InitializeComponent()
        {
            FlowLayoutPanel mainFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };

            mainFlow.Controls.Add(CreateHeader("Cihaz Modu Değiştirme"));
            var devPanel = new FlowLayoutPanel { AutoSize = true, Width = 800, Padding = new Padding(0, 10, 0, 30) };
            cmbDeviceMode = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F), FlatStyle = FlatStyle.Flat };
            cmbDeviceMode.Items.AddRange(new object[] { "MW340", "MW341", "MW8840", "MW8040" });
            if (cmbDeviceMode.Items.Count > 0) cmbDeviceMode.SelectedIndex = 0;

            btnChangeMode = CreateActionBtn("Modu Uygula");

            devPanel.Controls.Add(cmbDeviceMode); devPanel.Controls.Add(btnChangeMode);
            mainFlow.Controls.Add(devPanel);

            mainFlow.Controls.Add(CreateHeader("Anten Konfigürasyonu"));
            var antPanel = new FlowLayoutPanel { AutoSize = true, Width = 800, Padding = new Padding(0, 10, 0, 0) };
            cmbAntenna = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F), FlatStyle = FlatStyle.Flat };
            cmbAntenna.Items.AddRange(new object[] { "Anten 1", "Anten 2" });
            if (cmbAntenna.Items.Count > 0) cmbAntenna.SelectedIndex = 0;

            btnSetAntenna = CreateActionBtn("Anteni Seç");
            btnMuteAntenna = CreateActionBtn("Anten Sesini Kapat");
            btnMuteAntenna.BackColor = Color.Gray;
            btnUnmuteAntenna = CreateActionBtn("Anten Sesini Aç");
            btnUnmuteAntenna.BackColor = Color.Gray;
            
            antPanel.Controls.Add(cmbAntenna); antPanel.Controls.Add(btnSetAntenna); antPanel.Controls.Add(btnUnmuteAntenna); antPanel.Controls.Add(btnMuteAntenna);
            mainFlow.Controls.Add(antPanel);

            this.Controls.Add(mainFlow);
        }

        private Label CreateHeader(string text)
        {
            var header = new Label { Text = text, Font = new Font("Segoe UI", 14F, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
            _headers.Add(header);
            return header;
        }

        private Button CreateActionBtn(string t)
        {
            var b = new Button { Text = t, AutoSize = true, MinimumSize = new Size(150, 32), Height = 32, BackColor = Color.SteelBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(20, 0, 0, 0), Cursor = Cursors.Hand };
            b.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            return b;
        }
    }
}
