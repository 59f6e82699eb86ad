/*
 * Lays out a two-column control: on the left, a list of string entries drawn by hand with a row
 * number and a clickable check box; on the right, two text boxes, action buttons, a hidden
 * progress bar and a status label. Check state lives in a string set rather than in the ListBox,
 * so a click toggles the row's text in the set and each repaint reads the set back. The controls
 * are public and no button handlers are set here; the owning code fills lstUsers, calls
 * UpdateCardCount after changing it, and uses GetCheckedItems and RemoveCheckedOnly for checked
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MW_340.UI;

namespace MW_340.Views
{
    public class UsersView : UserControl
    {
        public ListBox lstUsers;
        public TextBox txtUserId;
        public TextBox txtUserName;
        public Button btnAddUser, btnDelUser, btnFileImport, btnFileExport, btnDevGet, btnDevSend, btnClearList, btnDelAllDev;
        
        private Label lblListHeader;
        private Label lblInputHeader;
        private Label lblUserNameDesc;
        private Label lblBulkHeader;
        public Label lblStatus;
        public Label lblCardCount;
        public ProgressBar progressBar;

        /// <summary>
        /// Rows are tracked by their text, not their index, so a check survives inserts and
        /// reordering, and two entries with the same text share one check state. The set is
        /// separate from lstUsers.Items: only a click or RemoveCheckedOnly changes it.
        /// </summary>
        private HashSet<string> _checkedItems = new HashSet<string>();

        public UsersView()
        {
            this.Dock = DockStyle.Fill;
            this.Padding = new Padding(30);
            // SetupUI must run first, because ApplyTheme and UpdateCardCount dereference the
            // controls it creates.
            SetupUI();
            ApplyTheme();
            UpdateCardCount();
        }

        /// <summary>
        /// Can be called again after the theme changes. Every colour is re-read from ThemeManager,
        /// and the owner-drawn rows take the new palette only when they are repainted.
        /// </summary>
        public void ApplyTheme()
        {
            this.BackColor = ThemeManager.BackColor;
            lstUsers.BackColor = ThemeManager.InputBackColor;
            lstUsers.ForeColor = ThemeManager.InputForeColor;
            lblListHeader.ForeColor = ThemeManager.TextColor;
            lblInputHeader.ForeColor = ThemeManager.TextColor;
            lblBulkHeader.ForeColor = ThemeManager.TextColor;
            lblUserNameDesc.ForeColor = ThemeManager.TextColor;
            txtUserId.BackColor = ThemeManager.InputBackColor;
            txtUserId.ForeColor = ThemeManager.InputForeColor;
            txtUserName.BackColor = ThemeManager.InputBackColor;
            txtUserName.ForeColor = ThemeManager.InputForeColor;
            lblStatus.ForeColor = ThemeManager.TextColor;
            lblCardCount.ForeColor = ThemeManager.TextColor;

            // Apply dark scrollbars to the ListBox
            DarkModeHelper.SetDarkMode(lstUsers, ThemeManager.IsDarkMode);

            // Force list redraw to adapt to theme
            this.Invalidate();
            // this.Invalidate() on its own does not repaint child controls, so the list is
            // invalidated too, which reruns LstUsers_DrawItem with the new colours.
            lstUsers.Invalidate();
        }

        private void SetupUI()
        {
            // Ana TableLayoutPanel (2 Sütunlu)
            TableLayoutPanel mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            // Two equal percentage columns give the list the left half and the input controls the
            // right half at any width.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // --- SOL PANEL ---
            Panel pnlLeft = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0) };

            FlowLayoutPanel pnlListHeader = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, FlowDirection = FlowDirection.LeftToRight };
            this.lblListHeader = new Label { Text = "Kayıtlı Kartlar", Font = new Font("Segoe UI", 12F, FontStyle.Bold), AutoSize = true, Padding = new Padding(0, 5, 0, 0) };
            this.lblCardCount = new Label { Text = "(0)", Font = new Font("Segoe UI", 12F, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 5, 10, 0) };
            pnlListHeader.Controls.Add(lblListHeader);
            pnlListHeader.Controls.Add(lblCardCount);
            
            // With OwnerDrawFixed the ListBox paints no rows itself; each 35-pixel row is drawn by
            // LstUsers_DrawItem. Selection stays at one row and is independent of the check marks.
            this.lstUsers = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12F), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 35, SelectionMode = SelectionMode.One };
            this.lstUsers.DrawItem += LstUsers_DrawItem;
            this.lstUsers.MouseDown += LstUsers_MouseDown;

            // The Fill-docked list is added before the Top-docked header, so it is laid out last
            // and takes only the space below the header's 30 pixels.
            pnlLeft.Controls.Add(lstUsers);
            pnlLeft.Controls.Add(pnlListHeader);


            // --- SAĞ PANEL ---
            FlowLayoutPanel rightFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20, 0, 0, 0) };

            lblInputHeader = new Label { Text = "Kart ID:", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            rightFlow.Controls.Add(lblInputHeader);
            this.txtUserId = new TextBox { Width = 300, Font = new Font("Segoe UI", 12F), BorderStyle = BorderStyle.FixedSingle }; rightFlow.Controls.Add(txtUserId);

            lblUserNameDesc = new Label { Text = "Kullanıcı Adı:", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 10, 0, 0) };
            rightFlow.Controls.Add(lblUserNameDesc);
            this.txtUserName = new TextBox { Width = 300, Font = new Font("Segoe UI", 12F), BorderStyle = BorderStyle.FixedSingle }; rightFlow.Controls.Add(txtUserName);
            
            rightFlow.Controls.Add(new Panel { Height = 5 });

            // Two 145-wide buttons, each with a 10-pixel right margin, need (145 + 10) * 2 = 310
            // pixels, which fits the 400 width on one row.
            FlowLayoutPanel btnRow1 = new FlowLayoutPanel { AutoSize = true, Width = 400 };
            btnAddUser = CreateBtn("Ekle", Color.SeaGreen, 145); btnDelUser = CreateBtn("Sil", Color.IndianRed, 145);
            btnAddUser.Image = MW_340.Properties.Resources.plus; btnAddUser.ImageAlign = ContentAlignment.MiddleLeft; btnAddUser.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnDelUser.Image = MW_340.Properties.Resources.minus; btnDelUser.ImageAlign = ContentAlignment.MiddleLeft; btnDelUser.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnRow1.Controls.Add(btnAddUser); btnRow1.Controls.Add(btnDelUser);
            rightFlow.Controls.Add(btnRow1);

            FlowLayoutPanel btnRow2 = new FlowLayoutPanel { AutoSize = true, Width = 400, Margin = new Padding(0) };
            btnFileImport = CreateBtn("Yükle", Color.Gray, 145); btnFileExport = CreateBtn("Kaydet", Color.Gray, 145);
            btnFileImport.Image = MW_340.Properties.Resources.openedFolder; btnFileImport.ImageAlign = ContentAlignment.MiddleLeft; btnFileImport.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnFileExport.Image = MW_340.Properties.Resources.saveL; btnFileExport.ImageAlign = ContentAlignment.MiddleLeft; btnFileExport.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnRow2.Controls.Add(btnFileImport); btnRow2.Controls.Add(btnFileExport);
            rightFlow.Controls.Add(btnRow2);

            lblBulkHeader = new Label { Text = "Toplu İşlemler", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 30, 0, 10) };
            rightFlow.Controls.Add(lblBulkHeader);

            btnDevGet = CreateBtn("Listeyi Cihazdan Al", Color.SteelBlue, 300);
            btnDevGet.Image = MW_340.Properties.Resources.down; btnDevGet.ImageAlign = ContentAlignment.MiddleLeft; btnDevGet.TextImageRelation = TextImageRelation.ImageBeforeText;

            btnDevSend = CreateBtn("Listeyi Cihaza Gönder", Color.SteelBlue, 300);
            btnDevSend.Image = MW_340.Properties.Resources.up; btnDevSend.ImageAlign = ContentAlignment.MiddleLeft; btnDevSend.TextImageRelation = TextImageRelation.ImageBeforeText;

            btnClearList = CreateBtn("Ekran Listesini Temizle", Color.Orange, 300);
            btnClearList.Image = MW_340.Properties.Resources.delete; btnClearList.ImageAlign = ContentAlignment.MiddleLeft; btnClearList.TextImageRelation = TextImageRelation.ImageBeforeText;
            
            btnDelAllDev = CreateBtn("Tüm Kullanıcıları\nCihazdan Sil", Color.Red, 300); 
            // The text contains a line break, so the height is raised from CreateBtn's 45 to 60 to
            // show both lines.
            btnDelAllDev.Height = 60; 
            btnDelAllDev.TextAlign = ContentAlignment.MiddleCenter;
            btnDelAllDev.Image = MW_340.Properties.Resources.delete; btnDelAllDev.ImageAlign = ContentAlignment.MiddleLeft; btnDelAllDev.TextImageRelation = TextImageRelation.ImageBeforeText;
            
            rightFlow.Controls.AddRange(new Control[] { btnDevGet, btnDevSend, btnClearList, btnDelAllDev });

            // Progress bar & Status
            progressBar = new ProgressBar
            {
                Width = 300,
                Height = 25,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Margin = new Padding(0, 5, 0, 0),
                Visible = false
            };
            this.lblStatus = new Label { Text = "", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 5, 0, 0) };
            // The bar starts hidden at 0 in a 0 to 100 range, and the status label below it starts
            // empty.
            rightFlow.Controls.Add(progressBar);
            progressBar.Style = ProgressBarStyle.Blocks;
            rightFlow.Controls.Add(lblStatus);

            mainLayout.Controls.Add(pnlLeft, 0, 0);
            mainLayout.Controls.Add(rightFlow, 1, 0);
            this.Controls.Add(mainLayout);
        }

        /// <summary>
        /// Paints one row from left to right: the background, the selection fill if selected, the
        /// row number in a 42-pixel strip, a 28-pixel check box, then the item text in the
        /// remaining width.
        /// </summary>
        private void LstUsers_DrawItem(object sender, DrawItemEventArgs e)
        {
            // DrawItem can be raised with Index -1, for example for an empty list, and then there
            // is no item to read.
            if (e.Index < 0) return;

            // The background is filled on every paint, so whatever was drawn in the row before,
            // such as a selection, is covered.
            using (SolidBrush bgBrush = new SolidBrush(ThemeManager.InputBackColor))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            if (isSelected)
            {
                using (SolidBrush selBrush = new SolidBrush(ThemeManager.IsDarkMode ? Color.FromArgb(80, 80, 80) : Color.FromArgb(220, 220, 220)))
                {
                    e.Graphics.FillRectangle(selBrush, e.Bounds);
                }
            }

            // Draw Index
            int sequenceWidth = 42;
            // Numbers are 1-based: the item at index 0 shows 1.
            string sequenceStr = (e.Index + 1).ToString();
            Rectangle seqRect = new Rectangle(e.Bounds.X, e.Bounds.Y, sequenceWidth, e.Bounds.Height);
            using (Font seqFont = new Font("Segoe UI", 10F, FontStyle.Regular))
            {
                TextRenderer.DrawText(e.Graphics, sequenceStr, seqFont, seqRect, ThemeManager.TextColorSecondary, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.LeftAndRightPadding);
            }

            // Draw Checkbox
            string item = lstUsers.Items[e.Index].ToString();
            bool isChecked = _checkedItems.Contains(item);
            
            int checkBoxSize = 28;
            int checkX = e.Bounds.X + sequenceWidth + 5;
            // Centres the box vertically: with a 35-pixel row, (35 - 28) / 2 = 3 in integer
            // division, so the box spans from 3 to 31 within the row.
            int checkY = e.Bounds.Y + (e.Bounds.Height - checkBoxSize) / 2;
            Rectangle checkRect = new Rectangle(checkX, checkY, checkBoxSize, checkBoxSize);
            
            using (Pen pen = new Pen(isChecked ? Color.FromArgb(52, 152, 219) : Color.Gray, 2))
            {
                e.Graphics.DrawRectangle(pen, checkRect);
            }
            if (isChecked)
            {
                using (SolidBrush checkBrush = new SolidBrush(Color.FromArgb(52, 152, 219)))
                {
                    // A checked box is filled solid, and then the success image is scaled into the
                    // same rectangle on top.
                    e.Graphics.FillRectangle(checkBrush, checkRect);
                }
                e.Graphics.DrawImage(MW_340.Properties.Resources.success, checkRect);
            }

            // Draw Text
            Rectangle textRect = new Rectangle(checkRect.Right + 10, e.Bounds.Y, e.Bounds.Width - checkRect.Right - 10, e.Bounds.Height);
            // With Bounds.X at 0, the box ends at 0 + 42 + 5 + 28 = 75, so the text starts at 85
            // and its width is the row width minus 85.
            TextRenderer.DrawText(e.Graphics, item, e.Font, textRect, ThemeManager.InputForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Toggles the check of the row under the cursor. IndexFromPoint returns -1 when the point
        /// is not on an item, and then nothing changes.
        /// </summary>
        private void LstUsers_MouseDown(object sender, MouseEventArgs e)
        {
            int index = lstUsers.IndexFromPoint(e.Location);
            if (index != -1)
            {
                string item = lstUsers.Items[index].ToString();
                if (_checkedItems.Contains(item))
                    _checkedItems.Remove(item);
                else
                    _checkedItems.Add(item);
                // The whole list is repainted because the check box exists only in what
                // LstUsers_DrawItem draws.
                lstUsers.Invalidate();
            }
        }

        /// <summary>
        /// Returns a new list copied from the set, so the caller can change it or pass it to
        /// RemoveCheckedOnly without disturbing the set while iterating. The order follows the
        /// HashSet, not the rows.
        /// </summary>
        public List<string> GetCheckedItems()
        {
            return _checkedItems.ToList();
        }

        /// <summary>
        /// Unchecks each given text; HashSet.Remove ignores texts that are not in the set. The list
        /// is repainted once at the end, and the rows themselves stay in lstUsers.
        /// </summary>
        public void RemoveCheckedOnly(List<string> list)
        {
            foreach (var item in list)
                _checkedItems.Remove(item);
            lstUsers.Invalidate();
        }

        /// <summary>
        /// All right-column buttons share this style. The 10-pixel right and bottom margins space
        /// them apart inside the flow panels.
        /// </summary>
        private Button CreateBtn(string t, Color c, int w) { 
            return new Button { 
                Text = t, 
                Width = w, 
                Height = 45, 
                BackColor = c, 
                ForeColor = Color.White, 
                FlatStyle = FlatStyle.Flat, 
                Margin = new Padding(0, 0, 10, 10), 
                Cursor = Cursors.Hand, 
                Font = new Font("Segoe UI", 11F, FontStyle.Bold) 
            }; 
        }

        /// <summary>
        /// Shows the current item count in parentheses, so three entries give "(3)". The label does
        /// not update by itself; it changes only when this is called after lstUsers changes.
        /// </summary>
        public void UpdateCardCount()
        {
            if (lblCardCount != null)
            {
                int count = lstUsers.Items.Count;
                lblCardCount.Text = $"({count})";
            }
        }
    }
}
