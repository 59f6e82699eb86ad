/*
 * Shows messages to the user as toast windows, and asks yes/no questions through a modal message
 * box. Each toast text is first rewritten: an empty message, or one containing protocol-looking
 * text, becomes a fixed generic sentence. Only one toast is kept at a time, since showing a new
 * one force-closes the previous one. When a form exists and the caller is on another thread, the
 * toast is created through the first open form's Invoke.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MW_340.UI;

namespace MW_340.Services
{
    public static class DialogService
    {
        /// <summary>
        /// Tracks the single visible toast so the next ShowToastInternal call can close it first.
        /// </summary>
        private static ToastForm? _currentToast;

        public static void Info(string message, string title = "")
            => ShowToast(message, ToastForm.ToastType.Info);

        public static void Warn(string message, string title = "")
            => ShowToast(message, ToastForm.ToastType.Warning);

        public static void Error(string message, string title = "")
            => ShowToast(message, ToastForm.ToastType.Error);

        public static bool Confirm(string message, string title = "Onay")
            => MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

        private static void ShowToast(string msg, ToastForm.ToastType type)
        {
            msg = ToUserMessage(msg);

            // Without any open form there is nothing to marshal through, so the toast is created
            // on the calling thread.
            if (Application.OpenForms.Count > 0)
            {
                var mainForm = Application.OpenForms[0];
                if (mainForm.InvokeRequired)
                {
                    // Invoke blocks the caller until the toast has been created on the form's
                    // thread.
                    mainForm.Invoke(new MethodInvoker(() => ShowToastInternal(msg, type)));
                    return;
                }

                ShowToastInternal(msg, type);
            }
            else
            {
                ShowToastInternal(msg, type);
            }
        }

        private static void ShowToastInternal(string msg, ToastForm.ToastType type)
        {
            if (_currentToast != null && !_currentToast.IsDisposed)
            {
                _currentToast.ForceClose();
                _currentToast = null;
            }

            _currentToast = new ToastForm(msg, type);
            _currentToast.Show();
        }

        private static string ToUserMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return "İşlem tamamlanamadı.";

            // Matches codes such as "$US" or "%NC", a "**", the word CR, or the frame-timeout
            // phrase, ignoring case. Since ActiveConnectionDescription contains "CR",
            // DeviceService's open and retry errors are also replaced by the generic sentence.
            if (Regex.IsMatch(
                message,
                @"(?:[$%][A-Z]{2,3}|\*{2}|\bCR\b|cevap çerçevesi)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return "Cihazdan beklenen yanıt alınamadı. Bağlantı ayarlarını ve cihaz ID'sini kontrol edin.";
            }

            return message;
        }
    }
}
