/*
 * A borderless, topmost notification that fades in, stays on screen for a fixed time, then fades
 * out and closes itself. The constructor colours the window by toast type, builds the icon and
 * message labels and sizes the window to fit the wrapped message. OnLoad places it near the
 * top-right of the first open form, or of the primary screen, and starts a single timer. Each tick
 * either raises opacity, counts down the hold time or lowers opacity until the form closes. A
 * click or ForceClose ends it early.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MW_340.UI
{
    public class ToastForm : Form
    {
        private Timer lifeTimer;
        /// <summary>
        /// Hold time in milliseconds, reduced by animationSpeed on each tick at full opacity, so
        /// 1300 / 10 gives 130 hold ticks.
        /// </summary>
        private int duration = 1300;
        private int animationSpeed = 10;
        /// <summary>
        /// Switches the tick handler from fade-in and hold to fade-out; set when the countdown ends
        /// or on a click.
        /// </summary>
        private bool isClosing = false;

        private Label lblMessage;
        private Label lblIcon;
        private System.ComponentModel.IContainer components = null;

        public enum ToastType
        {
            Info,
            Warning,
            Error
        }

        public ToastForm(string message, ToastType type)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.TopMost = true;
            this.ShowInTaskbar = false;

            // Starts fully transparent so the timer can fade it in.
            this.Opacity = 0;

            int width = 350;
            int height = 50;

            switch (type)
            {
                case ToastType.Info:
                    this.BackColor = Color.FromArgb(46, 204, 113);
                    break;
                case ToastType.Warning:
                    this.BackColor = Color.FromArgb(243, 156, 18);
                    break;
                case ToastType.Error:
                    this.BackColor = Color.FromArgb(231, 76, 60);
                    break;
            }

            lblIcon = new Label();
            // Info gets a check mark, Warning gets "!", and any other value falls through to "X".
            lblIcon.Text = type == ToastType.Info ? "✓" : type == ToastType.Warning ? "!" : "X";
            lblIcon.Font = new Font("Segoe UI", 15, FontStyle.Bold);
            lblIcon.ForeColor = Color.White;
            lblIcon.AutoSize = false;
            lblIcon.Size = new Size(50, 50);
            lblIcon.TextAlign = ContentAlignment.MiddleCenter;
            this.Controls.Add(lblIcon);

            lblMessage = new Label();
            lblMessage.Text = message;
            lblMessage.ForeColor = Color.White;
            lblMessage.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            lblMessage.AutoSize = true;
            // A height of 0 leaves height unlimited, so long text wraps at 280 pixels and the
            // label grows downward instead of overflowing the 350-wide window.
            lblMessage.MaximumSize = new Size(280, 0);
            lblMessage.Location = new Point(60, 10);
            this.Controls.Add(lblMessage);

            // A one-line label about 20 high gives 45, so the 50 minimum applies; a wrapped label
            // 60 high gives a window 85 high.
            int dynamicHeight = lblMessage.Height + 25; // 动态高度
            this.Size = new Size(width, Math.Max(height, dynamicHeight));

            // 垂直方向居中布局
            int iconY = (this.Height - lblIcon.Height) / 2;
            // Centres the 50-high icon vertically: in a 50-high window it sits at y 0, in an
            // 85-high one at y 17.
            lblIcon.Location = new Point(5, iconY);

            int msgY = (this.Height - lblMessage.Height) / 2;
            lblMessage.Location = new Point(60, msgY);

            lifeTimer = new Timer();
            lifeTimer.Interval = animationSpeed;
            lifeTimer.Tick += LifeTimer_Tick;


        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            var mainForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;

            if (mainForm != null && !mainForm.IsDisposed && mainForm.Visible)
            {
                // 主窗体右上角附近
                int x = mainForm.Location.X + mainForm.Width - this.Width - 25;
                // Aligns the toast's right edge 25 pixels inside the form's right edge and 36
                // pixels below its top.
                int y = mainForm.Location.Y + 36;

                this.Location = new Point(x, y);
            }
            else
            {
                // 屏幕右上角
                Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
                this.Location = new Point(workingArea.Right - this.Width - 20, workingArea.Top + 20);
            }

            lifeTimer.Start();
        }

        private void LifeTimer_Tick(object? sender, EventArgs e)
        {
            if (!isClosing)
            {
                if (this.Opacity < 1)
                {
                    // Reaches full opacity in about seven ticks; 0.15 × 7 overshoots 1, and Form
                    // clamps Opacity to 1.
                    this.Opacity += 0.15;
                }
                else
                {
                    duration -= animationSpeed;
                    if (duration <= 0)
                        isClosing = true;
                }
            }
            else
            {
                if (this.Opacity > 0)
                {
                    // Fades out in about ten ticks, more slowly than the fade-in.
                    this.Opacity -= 0.1;
                }
                else
                {
                    // The timer is stopped before Close so no further tick runs against a closed
                    // form.
                    lifeTimer.Stop();
                    this.Close();
                }
            }
        }

        public void ForceClose()
        {
            // 强制停止计时器并立即销毁
            lifeTimer.Stop();
            if (!this.IsDisposed && this.Visible)
            {
                this.Dispose();
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Skips any remaining hold time; the next tick starts fading out from the current
            // opacity, even mid fade-in.
            isClosing = true;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                const int WS_EX_TOOLWINDOW = 0x00000080;
                // A tool window is kept out of the Alt+Tab list, which together with ShowInTaskbar
                // = false keeps the toast out of window switching.
                cp.ExStyle |= WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);

            // The two fonts were made for this toast alone, and a label does not dispose its font.
            if (disposing)
            {
                lblIcon.Font.Dispose();
                lblMessage.Font.Dispose();
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "ToastForm";
        }
    }
}
