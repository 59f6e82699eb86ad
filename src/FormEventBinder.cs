/*
 * Connects the main form's connection, user-list and tools controls to handlers that drive an
 * access-control device through one shared DeviceService and load or save card lists through
 * UserFileService. The constructor builds both services, gives the DeviceService to the form, then
 * subscribes the button and model-radio handlers. Each device handler reads the communication
 * address from the connection view's device ID box and runs the device call inside Task.Run, then
 * reports through DialogService after the await. Connecting tries baud/parity profiles until one
 * answers, and writes the detected model, ID and version back into the connection view. User-list
 * entries are kept as "id" or "id - name", and the add, send and export handlers split them back
 * into parts.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MW_340.Enums;
using MW_340.Models;
using MW_340.Services;
using MW_340.Views;
using OfficeOpenXml;

namespace MW_340
{
    /// <summary>
    /// Holds no device state of its own: the port state lives in the shared DeviceService, and the
    /// card list lives in the users view's list box.
    /// </summary>
    public class FormEventBinder
    {
        /// <summary>
        /// Kept so handlers can update the status bar and marshal progress callbacks back onto the
        /// UI thread through Invoke.
        /// </summary>
        private readonly MainForm form;

        private readonly ConnectionView connView;
        private readonly UsersView usersView;
        private readonly ToolsView toolsView;

        /// <summary>
        /// The same instance is also assigned to the form, so the form and these handlers see one
        /// port. IsPortOpen on it decides whether the disconnect button is shown.
        /// </summary>
        private readonly DeviceService device;
        /// <summary>
        /// Reads and writes card lists on disk. The local list also supplies names for card IDs
        /// read from the device.
        /// </summary>
        private readonly UserFileService userFileService;

        public FormEventBinder(MainForm form)
        {
            this.form = form;

            connView = form.viewGeneral;
            usersView = form.viewUsers;
            toolsView = form.viewTools;

            userFileService = new UserFileService();
            // Default: MW340, actual model will be detected later
            device = new DeviceService(DeviceModel.MW340);

            // Share the same DeviceService instance with the MainForm
            form.DeviceService = device;

            // Button handlers are bound first, then the model radios, whose CheckedChanged
            // handlers reset the baud combo when a model is picked.
            BindEvents();
            BindModelEvents();
        }

        private void BindEvents()
        {
            // CONNECTION
            connView.btnCancelConnection.Click += BtnCancelConnection_Click;
            connView.btnDisconnect.Click += BtnDisconnect_Click;
            connView.btnConnectAndFind.Click += BtnConnect;
            connView.btnGetSettings.Click += BtnGetSettings;
            connView.btnSendSettings.Click += BtnSendSettings;

            connView.btnTriggerRelay.Click += BtnTriggerRelay;
            connView.btnMute.Click += BtnMute;
            connView.btnUnmute.Click += BtnUnmute;

            // USERS

            usersView.btnAddUser.Click += BtnAddUser;
            usersView.btnDelUser.Click += BtnDelUser;
            usersView.btnDevGet.Click += BtnDevGet;
            usersView.btnDevSend.Click += BtnDevSend;
            usersView.btnDelAllDev.Click += BtnDelAllDev;

            usersView.btnFileImport.Click += BtnFileImport;
            usersView.btnFileExport.Click += BtnFileExport;

            usersView.btnClearList.Click += BtnClearList;

            toolsView.btnChangeMode.Click += BtnChangeMode;
            toolsView.btnSetAntenna.Click += BtnSetAntenna;
            toolsView.btnMuteAntenna.Click += BtnMuteAntenna;
            toolsView.btnUnmuteAntenna.Click += BtnUnmuteAntenna;
        }

        /// <summary>
        /// Disables connect, shows cancel, validates port and baud, then runs the profile search
        /// off the UI thread. On success it copies the answering profile and the detected info into
        /// the view. The finally block restores the buttons from the real port state, so every
        /// return path leaves them consistent.
        /// </summary>
        private async void BtnConnect(object sender, EventArgs e)
        {
            // ------------------------------------------------------
            // UI'YI KİLİTLE + İPTAL BUTONUNU GÖSTER
            // ------------------------------------------------------
            connView.btnConnectAndFind.Enabled = false;
            connView.btnDisconnect.Enabled = false;
            connView.btnDisconnect.Visible = false;
            connView.btnCancelConnection.Visible = true;

            // İptal işlemi için yeni bir CancellationTokenSource oluştur.
            connView.cancellationTokenSource = new CancellationTokenSource();

            // The wait cursor is reset in the finally block, including on the early validation
            // returns.
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // An empty combo gives a null SelectedItem, which is caught here together with
                // blank text.
                string? port = connView.cmbPorts.SelectedItem?.ToString();
                if (string.IsNullOrWhiteSpace(port))
                {
                    DialogService.Warn("COM port seçilmedi.");
                    return;
                }

                // Maps the Turkish combo captions back to Parity. Any other caption, or no
                // selection, gives Parity.None. ToParityCaption performs the reverse mapping.
                device.Parity = (connView.cmbParity.SelectedItem as string) switch
                {
                    "Tek" => Parity.Odd,
                    "Çift" => Parity.Even,
                    _ => Parity.None
                };

                // The USB checkboxes override the combo. If both are checked, 9600 wins because it
                // is tested first. The combo is parsed only when neither is checked.
                int baud;
                if (connView.chkUsb9600.Checked)
                    baud = 9600;
                else if (connView.chkUsb38400.Checked)
                    baud = 38400;
                else if (!int.TryParse(connView.cmbBaudRate.SelectedItem?.ToString(), out baud))
                {
                    DialogService.Warn("Geçerli bir baud rate seçilmedi.");
                    return;
                }

                // In auto-model mode the search also tries several baud rates, hence the different
                // message.
                DialogService.Info(
                    connView.rbAutoModel.Checked ? "Cihaz aranıyor..." : "Cihaza bağlanılıyor...");

                // ------------------------------------------------------
                // ASYNCHRONOUS CONNECTION
                // ------------------------------------------------------
                string knownDeviceId = connView.txtDeviceId.Text;
                // The search runs on the thread pool because every attempt opens the port and
                // waits up to 600 ms for a reply. The cancel button sets the token passed here.
                var connectionResult = await Task.Run(() =>
                    TryConnectWithCompatibilityProfiles(
                        port,
                        baud,
                        device.Parity,
                        knownDeviceId,
                        connView.rbAutoModel.Checked,
                        connView.cancellationTokenSource.Token
                    )
                );

                // Cancellation is seen only between attempts, so this result arrives after the
                // attempt in progress has finished.
                if (connectionResult.Cancelled)
                {
                    form.SetDisconnectedStatus();
                    DialogService.Info("Bağlantı işlemi iptal edildi.");
                    return;
                }

                // On failure the search has already closed the port. Only the status bar and the
                // message are left to handle here.
                if (!connectionResult.Success || connectionResult.Connection == null)
                {
                    form.SetDisconnectedStatus();
                    DialogService.Error(
                        "Cihaza bağlanılamadı. COM portu, bağlantı ayarları ve cihaz beslemesini kontrol edin.");
                    return;
                }

                // Info is the model, ID and version tuple that the device reported during
                // detection.
                var (detectedModel, detectedId, detectedVersion) = connectionResult.Connection.Info;

                // Checking a model radio raises its CheckedChanged handler, which puts that
                // model's default baud into the combo.
                SelectModelRadio(detectedModel);

                // The combos are set to the profile that actually answered, so a later manual
                // connect starts from it. This comes after the radio, whose change puts the
                // model's default baud in the combo.
                connView.cmbBaudRate.SelectedItem = connectionResult.Connection.BaudRate.ToString();
                // Round-trips through ToParityCaption so the combo holds a caption that the parity
                // switch in this method can read back.
                connView.cmbParity.SelectedItem = ToParityCaption(connectionResult.Connection.Parity);
                // Both the active address and the editable new address start from the ID the
                // device reported.
                connView.txtDeviceId.Text = detectedId;
                connView.txtNewDeviceId.Text = detectedId;
                connView.txtVersion.Text = detectedVersion;
                // Runs after detection so the Wiegand, relay-time and sound controls match the
                // capabilities of the detected model.
                UpdateWiegandAvailability();

                form.SetConnectionStatus(port, detectedModel, connectionResult.Connection.BaudRate);

                // Bağlandıktan sonra butonu aktif yap
                connView.btnDisconnect.Enabled = true;
                connView.btnDisconnect.Visible = true;

                // A profile without parity is reported as the standard SDK profile. Any other
                // parity is reported as a compatibility profile that names the parity.
                string profile = connectionResult.Connection.Parity == Parity.None
                    ? "SDK seri profiliyle"
                    : $"uyumluluk profiliyle (Parity {ToParityCaption(connectionResult.Connection.Parity)})";

                DialogService.Info($"Cihaza başarıyla bağlanıldı: {detectedModel}, {profile}.");
            }
            catch (OperationCanceledException)
            {
                form.SetDisconnectedStatus();
                DialogService.Info("Bağlantı işlemi iptal edildi.");
            }
            catch (Exception ex)
            {
                // Unexpected exceptions may leave the port open mid-attempt, so it is closed
                // before the status is reset.
                device.ClosePort();
                form.SetDisconnectedStatus();
                DialogService.Error($"Cihaza bağlanılamadı:\n{ex.Message}");
            }
            finally
            {
                // ------------------------------------------------------
                // UI'YI BİR FORM KAPANMIŞ GİBİ DÜZELT
                // ------------------------------------------------------
                connView.btnConnectAndFind.Enabled = true;
                // Reads the real port state rather than assuming success. For example, after an
                // early return for a missing port, the disconnect button reflects whatever
                // connection existed before.
                connView.btnDisconnect.Enabled = device.IsPortOpen;
                connView.btnDisconnect.Visible = device.IsPortOpen;
                connView.btnCancelConnection.Visible = false;
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Tries every baud candidate in the outer loop and every parity candidate in the inner
        /// loop, and returns at the first profile whose device-info request is answered, leaving
        /// the port open. Example: auto mode with Even selected tries 38400/Even, 38400/None,
        /// 38400/Odd, then 19200 and 9600 in the same order, up to 9 attempts. In manual mode with
        /// None selected it tries 3 attempts at the chosen baud. Every failed attempt closes the
        /// port. The last open or detect error is appended to the failure message.
        /// </summary>
        private ConnectionAttemptResult TryConnectWithCompatibilityProfiles(
            string portName,
            int selectedBaud,
            Parity selectedParity,
            string knownDeviceId,
            bool autoDetectBaud,
            CancellationToken cancellationToken)
        {
            // Auto-detect ignores the selected baud and walks a fixed list from fastest to
            // slowest.
            int[] baudCandidates = autoDetectBaud
                ? new[] { 38400, 19200, 9600 }
                : new[] { selectedBaud };

            Parity[] parityCandidates = GetParityProfiles(selectedParity);
            string? lastError = "Cihaz denenen seri haberleşme profillerinin hiçbirinde yanıt vermedi.";

            foreach (int baud in baudCandidates)
            {
                foreach (Parity parity in parityCandidates)
                {
                    // Checked before each attempt, so a cancel request never interrupts an open or
                    // a read in progress.
                    if (cancellationToken.IsCancellationRequested)
                        return ConnectionAttemptResult.CancelledResult;

                    // Closing first makes each attempt start from a fresh port with the baud and
                    // parity set while it is closed.
                    device.ClosePort();
                    device.ForceBaudRateForManual(baud);
                    device.Parity = parity;

                    // If the port cannot open, the next profile is still tried, because the error
                    // text is kept only for the final message.
                    if (!device.TryOpen(portName, out string openError))
                    {
                        lastError = openError;
                        continue;
                    }

                    // One try with a short timeout per profile keeps the full search bounded, at
                    // about 600 ms per answered open.
                    if (device.TryGetDeviceInfo(
                        knownDeviceId,
                        attempts: 1,
                        responseTimeoutMs: 600,
                        out var detected,
                        out string? detectError))
                    {
                        return new ConnectionAttemptResult(
                            true,
                            false,
                            string.Empty,
                            new ConnectionAttempt(baud, parity, detected));
                    }

                    // Replaces any earlier error, so the final message shows only the most recent
                    // failure.
                    lastError = detectError;
                    device.ClosePort();
                }
            }

            return new ConnectionAttemptResult(
                false,
                false,
                "Cihaz denenen seri haberleşme profillerinin hiçbirinde yanıt vermedi. COM portu, USB/RS485 dönüştürücüsü ve cihazın beslemesini doğrulayın.\n" +
                lastError,
                null);
        }

        /// <summary>
        /// The user's choice comes first, and the remaining parities are tried after it. Distinct
        /// drops the repeat. For example, Odd gives Odd, None, Even, and None gives None, Odd,
        /// Even.
        /// </summary>
        private static Parity[] GetParityProfiles(Parity preferred)
        {
            return new[] { preferred, Parity.None, Parity.Odd, Parity.Even }
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Inverse of the caption switch in BtnConnect. Parities without a caption, such as Mark or
        /// Space, become "Yok", which reads back as None.
        /// </summary>
        private static string ToParityCaption(Parity parity)
        {
            return parity switch
            {
                Parity.Odd => "Tek",
                Parity.Even => "Çift",
                _ => "Yok"
            };
        }

        /// <summary>
        /// The serial profile that answered, together with the model, ID and version detected on
        /// it.
        /// </summary>
        private sealed record ConnectionAttempt(
            int BaudRate,
            Parity Parity,
            (DeviceModel Model, string DeviceId, string Version) Info);

        /// <summary>
        /// Cancelled is kept separate from Success so the caller can show a cancel message instead
        /// of an error. Connection is non-null only on success.
        /// </summary>
        private sealed record ConnectionAttemptResult(
            bool Success,
            bool Cancelled,
            string Error,
            ConnectionAttempt? Connection)
        {
            /// <summary>
            /// One shared instance serves all cancellations because it carries no per-attempt data.
            /// </summary>
            public static readonly ConnectionAttemptResult CancelledResult = new(false, true, string.Empty, null);
        }

        /// <summary>
        /// Sets the token and closes the port at once. The background search notices the token only
        /// before its next attempt, after which BtnConnect's finally block runs and sets the
        /// buttons again.
        /// </summary>
        private void BtnCancelConnection_Click(object sender, EventArgs e)
        {
            try
            {
                // İptal token'ını tetikle
                connView.cancellationTokenSource?.Cancel();
                
                // Portu kapat
                device.ClosePort();
                
                // UI'ı göster
                form.SetDisconnectedStatus();
                connView.btnCancelConnection.Visible = false;
                connView.btnConnectAndFind.Enabled = true;
                connView.btnDisconnect.Enabled = false;
                connView.btnDisconnect.Visible = false;

                DialogService.Info("Bağlantı işlemi iptal edildi.");
            }
            catch (Exception ex)
            {
                DialogService.Error("İptal sırasında hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the port is closed. The ID, version and model fields keep their values for the next
        /// connect.
        /// </summary>
        private void BtnDisconnect_Click(object sender, EventArgs e)
        {
            try
            {
                device.ClosePort();
                form.SetDisconnectedStatus();
                connView.btnDisconnect.Enabled = false;
                connView.btnDisconnect.Visible = false;
                DialogService.Info("Cihaz bağlantısı kesildi.");
            }
            catch
            {
                DialogService.Error("Cihaz bağlantısı kesilemedi.");
            }
        }

        /// <summary>
        /// Selects the radio button of the detected device model
        /// </summary>
        private void SelectModelRadio(DeviceModel model)
        {
            // Clearing auto mode first means a later manual connect uses the selected baud, not
            // the auto-detect list.
            connView.rbAutoModel.Checked = false;

            // A model outside these four cases leaves every model radio as it was.
            switch (model)
            {
                case DeviceModel.MW340:
                    connView.rbMW340.Checked = true;
                    break;
                case DeviceModel.MW341:
                    connView.rbMW341.Checked = true;
                    break;
                case DeviceModel.MW8840:
                    connView.rbMW8840.Checked = true;
                    break;
                case DeviceModel.MW8040:
                    connView.rbMW8040.Checked = true;
                    break;
            }
        }

        /// <summary>
        /// Needs an open port. It reads the settings in the background and fills the relay time,
        /// master card, mode, Wiegand and new-ID fields from the reply.
        /// </summary>
        private async void BtnGetSettings(object sender, EventArgs e)
        {
            if (!device.IsPortOpen)
            {
                DialogService.Warn("Önce cihaza bağlanmalısınız.");
                return;
            }

            string devId = connView.txtDeviceId.Text;
            // The settings read is returned as a tuple, because out parameters cannot cross the
            // Task.Run lambda boundary.
            var result = await Task.Run(() =>
            {
                bool ok = device.TryGetSettings(devId, out DeviceSettings? settings, out string? error);
                return (ok, settings, error);
            });

            if (!result.ok || result.settings == null)
            {
                DialogService.Error("Cihaz ayarları okunamadı. Bağlantı ayarlarını ve cihaz ID'sini kontrol edin.");
                return;
            }

            var s = result.settings;
            connView.txtRelayTime.Text = s.RelayTime.ToString();
            connView.txtMasterCard.Text = s.MasterCard;

            // Mode chars '0', '1' and '2' select standalone, online and read-only. Any other value
            // leaves the mode radios unchanged. BtnSendSettings writes the same codes back.
            if (s.Mode == '0')
            {
                connView.rbModeStandalone.Checked = true;
            }
            else if (s.Mode == '1')
            {
                connView.rbModeOnline.Checked = true;
            }
            else if (s.Mode == '2')
            {
                connView.rbModeReadOnly.Checked = true;
            }

            // '0' means Wiegand 26 and '1' means Wiegand 34. Other values leave both radios as
            // they were.
            if (s.Wiegand == '0')
                connView.rbWiegand26.Checked = true;
            else if (s.Wiegand == '1')
                connView.rbWiegand34.Checked = true;

            // Only the new-ID box is filled. The active address stays the one used for this read.
            connView.txtNewDeviceId.Text = s.DeviceId;
            // Runs after the Wiegand radios are set, because on devices without Wiegand support it
            // forces the 26 radio back on.
            UpdateWiegandAvailability();
            DialogService.Info("Ayarlar alındı.");
        }

        /// <summary>
        /// Applies the connected model's capabilities to the connection view. It shows the sound
        /// panel, enables the relay-time box, and locks or unlocks the Wiegand radios without
        /// disabling them.
        /// </summary>
        private void UpdateWiegandAvailability()
        {
            bool supportsWiegand = device.SupportsWiegandConfiguration;
            bool supportsRelayTime = device.SupportsRelayTimeConfiguration;

            connView.pnlSound.Visible = device.SupportsSoundModeConfiguration;

            // Keep the visible stored value readable, but only RB26 can be persisted.
            connView.rbWiegand26.Enabled = true;
            connView.rbWiegand34.Enabled = true;
            // With AutoCheck off, clicking a radio no longer changes its check state, so the user
            // cannot select an unsupported format.
            connView.rbWiegand26.AutoCheck = supportsWiegand;
            connView.rbWiegand34.AutoCheck = supportsWiegand;
            connView.rbWiegand26.TabStop = supportsWiegand;
            connView.rbWiegand34.TabStop = supportsWiegand;
            connView.txtRelayTime.Enabled = supportsRelayTime;

            if (supportsWiegand)
            {
                connView.rbWiegand26.Text = "Wiegand 26";
                connView.rbWiegand34.Text = "Wiegand 34";
            }
            else
            {
                // On devices that cannot change the format, the 26 radio is forced on, so
                // BtnSendSettings always sends '0' for them.
                connView.rbWiegand26.Checked = true;
                connView.rbWiegand26.Text = "Wiegand 26 (bu cihazda değiştirilemez)";
                connView.rbWiegand34.Text = "Wiegand 34 (bu cihazda değiştirilemez)";
            }
        }

        /// <summary>
        /// Validates the relay time and master card, builds a DeviceSettings from the view, and
        /// sends it in the background. On success it moves the active address to the new ID.
        /// </summary>
        private async void BtnSendSettings(object sender, EventArgs e)
        {
            try
            {
                if (!device.IsPortOpen)
                {
                    DialogService.Warn("Önce cihaza bağlanmalısınız.");
                    return;
                }

                // This check makes the later int.Parse of the same text unable to fail.
                if (!int.TryParse(connView.txtRelayTime.Text, out _))
                {
                    DialogService.Warn("Röle süresi geçerli bir sayı olmalıdır.");
                    return;
                }

                // A blank master card is rejected separately from a non-numeric one, so the
                // message can suggest entering 0 when there is no card.
                if (string.IsNullOrWhiteSpace(connView.txtMasterCard.Text))
                {
                    DialogService.Warn("Master Kart ID boş bırakılamaz. Eğer\nkart yoksa 0 yazın.");
                    return;
                }
                // The value only has to parse as a 64-bit integer. For example, "12345678" passes,
                // and "12A" or a 20-digit number fails.
                if (!long.TryParse(connView.txtMasterCard.Text, out _))
                {
                    DialogService.Warn("Master Kart ID sadece rakamlardan oluşmalıdır.");
                    return;
                }

                // Read-only is '2' and standalone is '0'. Any other radio state, including online,
                // sends '1'.
                char mode =
                    connView.rbModeStandalone.Checked ? '0' :
                    connView.rbModeReadOnly.Checked   ? '2' :
                    '1'; 

                var settings = new DeviceSettings
                {
                    DeviceId = connView.txtDeviceId.Text,
                    NewDeviceId = connView.txtNewDeviceId.Text,
                    RelayTime = int.Parse(connView.txtRelayTime.Text),
                    Mode = mode,
                    Wiegand = connView.rbWiegand34.Checked ? '1' : '0',
                    MasterCard = connView.txtMasterCard.Text
                };

                // SetSettings reports only success or failure. The detailed reason is read from
                // LastError below.
                bool ok = await Task.Run(() => device.SetSettings(settings));

                if (ok)
                {
                    // Ensure the active communication address follows a successful address change.
                    connView.txtDeviceId.Text = connView.txtNewDeviceId.Text;

                    // This delay protects get/upload/delete operations after saving an address.
                    await Task.Delay(1000);
                    DialogService.Info("Ayarlar gönderildi.");
                    return;
                }

                DialogService.Error(device.LastError ?? "Ayarlar kaydedilemedi.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
        }

        /// <summary>
        /// Updates the default baud rate according to the selected device model
        /// </summary>
        private void UpdateBaudRateByModel()
        {
            // Sets the combo to the default baud for the checked model: 38400 for MW340 and MW341,
            // 19200 for MW8840, 9600 for MW8040. If no model radio is checked, it stays 38400.
            int newBaud = 38400;

            if (connView.rbMW340.Checked)
                newBaud = 38400;
            else if (connView.rbMW341.Checked)
                newBaud = 38400;
            else if (connView.rbMW8840.Checked)
                newBaud = 19200;
            else if (connView.rbMW8040.Checked)
                newBaud = 9600;

            connView.cmbBaudRate.SelectedItem = newBaud.ToString();
        }

        /// <summary>
        /// Event bindings for model radio buttons
        /// </summary>
        private void BindModelEvents()
        {
            // CheckedChanged also fires on the radio that becomes unchecked, so each handler acts
            // only for the newly checked radio and the combo is set once per change.
            connView.rbMW340.CheckedChanged += (s, e) =>
            {
                if (connView.rbMW340.Checked) UpdateBaudRateByModel();
            };

            connView.rbMW341.CheckedChanged += (s, e) =>
            {
                if (connView.rbMW341.Checked) UpdateBaudRateByModel();
            };

            connView.rbMW8840.CheckedChanged += (s, e) =>
            {
                if (connView.rbMW8840.Checked) UpdateBaudRateByModel();
            };

            connView.rbMW8040.CheckedChanged += (s, e) =>
            {
                if (connView.rbMW8040.Checked) UpdateBaudRateByModel();
            };
        }

        /// <summary>
        /// Sends the relay trigger to the address in the device ID box and reports the returned
        /// success flag.
        /// </summary>
        private async void BtnTriggerRelay(object sender, EventArgs e)
        {
            try
            {
                string devId = connView.txtDeviceId.Text;
                bool ok = await Task.Run(() => device.TriggerRelay(devId));

                if (ok)
                {
                    DialogService.Info("Röle tetiklendi.");
                    return;
                }

                DialogService.Error("Röle tetiklenemedi.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
        }

        /// <summary>
        /// Mute and Unmute follow the same pattern: a background call with the current address,
        /// then a message chosen from the bool result.
        /// </summary>
        private async void BtnMute(object sender, EventArgs e)
        {
            try
            {
                string devId = connView.txtDeviceId.Text;
                bool ok = await Task.Run(() => device.Mute(devId));

                if (ok)
                {
                    DialogService.Info("Cihaz sessize alındı.");
                    return;
                }

                DialogService.Error("Sessize alma başarısız.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
        }

        private async void BtnUnmute(object sender, EventArgs e)
        {
            try
            {
                string devId = connView.txtDeviceId.Text;
                bool ok = await Task.Run(() => device.Unmute(devId));

                if (ok)
                {
                    DialogService.Info("Cihaz sesi açıldı.");
                    return;
                }

                DialogService.Error("Ses açma başarısız.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
        }

        /// <summary>
        /// Adds an entry built from the trimmed ID and optional name to the local list only.
        /// Nothing is sent to the device until BtnDevSend runs.
        /// </summary>
        private void BtnAddUser(object sender, EventArgs e)
        {
            try
            {
                string id = usersView.txtUserId.Text.Trim();
                string name = usersView.txtUserName.Text.Trim();

                if (string.IsNullOrWhiteSpace(id))
                {
                    DialogService.Warn("ID boş olamaz.");
                    return;
                }

                // Any non-digit character, including a space inside the ID, rejects it.
                if (!id.All(char.IsDigit))
                {
                    DialogService.Warn("ID sadece rakamlardan oluşmalıdır.");
                    return;
                }

                // This format is the one that BtnDevSend and BtnFileExport parse back by
                // splitting.
                string entry = string.IsNullOrWhiteSpace(name)
                    ? id
                    : $"{id} - {name}";

                // Catches an exact duplicate entry first, so its message differs from the one for
                // an ID clash.
                if (usersView.lstUsers.Items.Contains(entry))
                {
                    DialogService.Warn("Bu kullanıcı zaten listede.");
                    return;
                }

                // Compares ID parts only. For example, if "123 - A" is in the list, adding 123
                // with no name gives entry "123", which passes the exact check but is rejected
                // here.
                bool idExists = usersView.lstUsers.Items
                    .Cast<string>()
                    .Select(x => x.Split('-')[0].Trim())
                    .ToList()
                    .Contains(id);


                if (idExists)
                {
                    DialogService.Warn("Bu ID zaten listede.");
                    return;
                }


                usersView.lstUsers.Items.Add(entry);
                usersView.txtUserId.Clear();
                usersView.txtUserName.Clear();
                usersView.UpdateCardCount();
            }
            catch (Exception ex)
            {
                DialogService.Error("Kullanıcı ekleme hatası:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Removes the checked entries from the list box by value, then tells the view which
        /// entries were removed and refreshes the count.
        /// </summary>
        private void BtnDelUser(object sender, EventArgs e)
        {
            try
            {
                List<string> checkedItems = usersView.GetCheckedItems();

                if (checkedItems.Count == 0)
                {
                    DialogService.Warn("Silinecek kullanıcı seçilmedi.");
                    return;
                }

                // Copy the selected cards before touching the UI list.
                List<string> removedItems = new List<string>(checkedItems);

                foreach (var item in removedItems)
                    usersView.lstUsers.Items.Remove(item);

                usersView.RemoveCheckedOnly(removedItems);

                usersView.UpdateCardCount();

                DialogService.Info($"{removedItems.Count} kullanıcı listeden silindi.");
            }
            catch (Exception ex)
            {
                DialogService.Error("Silme sırasında hata oluştu: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the settings first to learn the card count, then clears the list and streams card
        /// IDs from the device into it. Each ID is shown with a name if the local saved list knows
        /// it.
        /// </summary>
        private async void BtnDevGet(object sender, EventArgs e)
        {
            try
            {
                usersView.progressBar.Visible = true;
                usersView.lblStatus.Visible = true;

                // The early return still runs the finally block, which only re-enables buttons.
                // The progress bar and label are left visible.
                if (!device.IsPortOpen)
                {
                    DialogService.Warn("Önce cihaza bağlanmalısınız.");
                    return;
                }

                string devId = connView.txtDeviceId.Text;

                var settingsResult = await Task.Run(() =>
                {
                    bool ok = device.TryGetSettings(devId, out DeviceSettings? settings, out string? error);
                    return (ok, settings, error);
                });

                if (!settingsResult.ok || settingsResult.settings == null)
                {
                    DialogService.Error("Kart listesini okumak için cihaz ayarları alınamadı. Bağlantıyı ve cihaz ID'sini kontrol edin.");
                    return;
                }

                // CardCount is used only to scale the progress bar. The loop itself stops when
                // TryReadUserList returns.
                int totalCards = settingsResult.settings.CardCount;

                usersView.lstUsers.Items.Clear();
                usersView.progressBar.Value = 0;
                usersView.lblStatus.Text = "Cihazdan liste alınıyor...";

                usersView.btnDevGet.Enabled = false;
                usersView.btnDevSend.Enabled = false;
                usersView.btnDelAllDev.Enabled = false;
                usersView.btnClearList.Enabled = false;

                // Loaded once before the read, so each callback looks up names in memory.
                var knownUsers = userFileService.LoadLocal();
                int realIndex = 0;

                var result = await Task.Run(() =>
                {
                    bool ok = device.TryReadUserList(
                        devId,
                        (index, id) =>
                        {
                            // The counter is incremented on the worker thread. Invoke is
                            // synchronous, so each UI update finishes before the next card is
                            // counted.
                            realIndex++;
                            form.Invoke(() =>
                            {
                                // Example: with 50 cards, the 10th callback gives 20%. A count of
                                // 0 is treated as 1 to avoid dividing by zero, and Min caps the
                                // bar at 100 when the device returns more cards than it reported.
                                int percent = (int)(realIndex * 100.0 / Math.Max(1, totalCards));
                                usersView.progressBar.Value = Math.Min(100, percent);

                                string name = knownUsers.FirstOrDefault(x => x.Id == id)?.Name ?? "";
                                string display = string.IsNullOrWhiteSpace(name) ? id : $"{id} - {name}";

                                usersView.lblStatus.Text = $"Alınan kart ID: {display}";
                                usersView.lstUsers.Items.Add(display);
                            });
                        },
                        out var cards,
                        out bool completedByDeviceTerminator,
                        out string? error
                    );

                    return (ok, cards, completedByDeviceTerminator, error);
                });

                // The list was cleared before the read, so on failure it keeps whatever cards
                // arrived before the error.
                if (!result.ok)
                {
                    DialogService.Error("Kart listesi cihazdan alınamadı. Bağlantıyı ve cihaz ID'sini kontrol edin.");
                    return;
                }

                usersView.progressBar.Value = 100;
                usersView.UpdateCardCount();

                // A read that ends without the device's end marker still counts as a result, but
                // it is reported as a warning with the number of cards received.
                if (result.completedByDeviceTerminator)
                {
                    usersView.lblStatus.Text = "Cihazdan liste alındı.";
                    DialogService.Info("Kart listesi cihazdan alındı.");
                    return;
                }

                int receivedCount = result.cards?.Count ?? 0;
                usersView.lblStatus.Text = $"{receivedCount} kart alındı; cihaz liste sonunu teyit etmedi.";
                DialogService.Warn($"Kart listesi alındı, ancak cihaz liste sonunu teyit etmedi. {receivedCount} kart kaydedildi.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
            finally
            {
                usersView.btnDevGet.Enabled = true;
                usersView.btnDevSend.Enabled = true;
                usersView.btnDelAllDev.Enabled = true;
                usersView.btnClearList.Enabled = true;
            }
        }

        /// <summary>
        /// Replaces the device's card list with the ID parts of the local list. It first deletes
        /// all cards on the device, then uploads each ID, showing per-card progress.
        /// </summary>
        private async void BtnDevSend(object sender, EventArgs e)
        {
            try
            {
                usersView.progressBar.Visible = true;
                usersView.lblStatus.Visible = true;
                string devId = connView.txtDeviceId.Text;

                // LISTBOX'TAKİ KARTLAR
                List<string> cards = usersView.lstUsers.Items
                    .Cast<string>()
                    .Select(line => line.Split('-')[0].Trim())
                    .ToList();

                if (cards.Count == 0)
                {
                    DialogService.Warn("Gönderilecek liste boş.");
                    return;
                }

                // The upload is preceded by a full delete, so any card on the device that is
                // missing from this list is lost. The prompt asks the user to read the device list
                // first.
                if (!DialogService.Confirm(
                        "Listeyi göndermeden önce cihazdan listeyi alın.\n" +
                        "Yoksa cihazın içindeki önceki kartlar silinecektir.",
                        "Onay"))
                {
                    return;
                }
                usersView.btnDevSend.Enabled = false;
                usersView.btnDevGet.Enabled = false;
                usersView.btnDelAllDev.Enabled = false;
                usersView.btnClearList.Enabled = false;

                // ----------------------------------------------------
                // 1) ÖNCE CİHAZDAKİ TÜM KARTLARI SİL
                // ----------------------------------------------------

                usersView.progressBar.Visible = true;
                usersView.progressBar.Style = ProgressBarStyle.Marquee;
                usersView.progressBar.MarqueeAnimationSpeed = 40;

                usersView.lblStatus.Visible = true;
                usersView.lblStatus.Text = "Cihazdaki tüm kullanıcılar siliniyor...";

                // If the delete fails, the upload is skipped, and the device keeps whatever
                // remained after the delete attempt.
                bool deleteDone = await Task.Run(() => device.DeleteAllUsers(devId));

                if (!deleteDone)
                {
                    DialogService.Error(device.LastError ?? "Cihazdaki kartlar silinemedi.");
                    return;
                }

                usersView.lblStatus.Text = "Cihazdaki tüm kullanıcılar silindi";

                // Bir sonraki adım için progress bar'ı sıfırla
                usersView.progressBar.Style = ProgressBarStyle.Blocks;
                usersView.progressBar.MarqueeAnimationSpeed = 0;
                usersView.progressBar.Value = 100;
                usersView.progressBar.Value = 0;

                usersView.lblStatus.Text = "Gönderme başlıyor...";
                await Task.Delay(350); // Text’in okunabilmesi için kısa bir bekleme

                // ----------------------------------------------------
                // 2) ŞİMDİ LİSTEDEKİ KARTLARI GÖNDER
                // ----------------------------------------------------
                var result = await Task.Run(() =>
                {
                    // The callback supplies a percent and the ID just sent. Invoke runs the UI
                    // update on the form's thread before the upload continues.
                    bool ok = device.TrySendUserList(
                        devId,
                        cards,
                        (percent, id) =>
                        {
                            form.Invoke(() =>
                            {
                                usersView.progressBar.Value = percent;
                                usersView.lblStatus.Text = $"Gönderilen kart ID: {id}";
                            });
                        },
                        out List<string>? failed,
                        out string? error
                    );
                    return (ok, failed, error);
                });

                // A null failed list is treated as a total failure. An empty list means every card
                // was sent.
                if (!result.ok || result.failed == null)
                {
                    DialogService.Error("Kart listesi cihaza gönderilemedi. Bağlantıyı ve cihaz ID'sini kontrol edin.");
                    return;
                }

                if (result.failed.Count == 0)
                {
                    usersView.lblStatus.Text = "Liste başarıyla cihaza gönderildi.";
                    DialogService.Info("Liste başarıyla cihaza gönderildi.");
                }
                else
                {
                    usersView.lblStatus.Text = "Bazı kartlar gönderilemedi";
                    DialogService.Warn("Bazı kartlar gönderilemedi");
                }
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
            finally
            {
                usersView.btnDelAllDev.Enabled = true;
                usersView.btnDevGet.Enabled = true;
                usersView.btnDevSend.Enabled = true;
                usersView.btnClearList.Enabled = true;
            }

        }

        /// <summary>
        /// Asks for confirmation, then deletes every card stored on the device. The local list box
        /// is left untouched.
        /// </summary>
        private async void BtnDelAllDev(object sender, EventArgs e)
        {
            try
            {

                if (!DialogService.Confirm("Cihazdaki tüm kartlar silinsin mi?", "Onay"))
                    return;

                usersView.btnDelAllDev.Enabled = false;
                usersView.btnDevGet.Enabled = false;
                usersView.btnDevSend.Enabled = false;
                usersView.btnClearList.Enabled = false;

                usersView.progressBar.Visible = true;
                usersView.progressBar.Style = ProgressBarStyle.Marquee;
                usersView.progressBar.MarqueeAnimationSpeed = 40;

                usersView.lblStatus.Visible = true;
                usersView.lblStatus.Text = "Cihazdaki tüm kullanıcılar siliniyor...";

                string devId = connView.txtDeviceId.Text;
                bool done = await Task.Run(() => device.DeleteAllUsers(devId));

                usersView.lblStatus.Text = done ? "Cihazdaki tüm kullanıcılar silindi" : "Cihazdaki kullanıcılar silinemedi";

                usersView.progressBar.Style = ProgressBarStyle.Blocks;
                usersView.progressBar.MarqueeAnimationSpeed = 0;

                usersView.progressBar.Value = 100;
                // The buttons are re-enabled here before the message box and again in the finally
                // block. The second pass covers the exception path.
                usersView.btnDelAllDev.Enabled = true;
                usersView.btnDevGet.Enabled = true;
                usersView.btnDevSend.Enabled = true;
                usersView.btnClearList.Enabled = true;

                if (done)
                {
                    DialogService.Info("Tüm kartlar silindi.");
                    usersView.UpdateCardCount();
                }
                else
                {
                    DialogService.Error(device.LastError ?? "Kartlar silinemedi.");
                }
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
            finally
            {
                usersView.btnDelAllDev.Enabled = true;
                usersView.btnDevGet.Enabled = true;
                usersView.btnDevSend.Enabled = true;
                usersView.btnClearList.Enabled = true;
            }
        }

        /// <summary>
        /// Loads a .txt or .xlsx file through UserFileService and replaces the whole list box with
        /// its cards, using the same "id - name" format as manual entry.
        /// </summary>
        private void BtnFileImport(object sender, EventArgs e)
        {
            try
            {
                using var ofd = new OpenFileDialog
                {
                    Filter = "Desteklenen Dosyalar|*.txt;*.xlsx"
                };

                if (ofd.ShowDialog() != DialogResult.OK)
                    return;

                // A failed load leaves the current list as it was, because the list is cleared
                // only after the load succeeds.
                if (!userFileService.TryLoadFromFile(ofd.FileName, out List<UserCard>? cards, out string? error) || cards == null)
                {
                    DialogService.Error(error);
                    return;
                }

                usersView.lstUsers.Items.Clear();

                foreach (var card in cards)
                {
                    string display = string.IsNullOrWhiteSpace(card.Name)
                        ? card.Id
                        : $"{card.Id} - {card.Name}";

                    usersView.lstUsers.Items.Add(display);
                }

                DialogService.Info("Dosya başarıyla yüklendi.");
                usersView.UpdateCardCount();
            }
            catch (Exception ex)
            {
                DialogService.Error("Yükleme hatası:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Parses each list entry back into a UserCard and saves the collection as the local list,
        /// which BtnDevGet later uses to look up names.
        /// </summary>
        private void BtnFileExport(object sender, EventArgs e)
        {
            try
            {
                var cards = usersView.lstUsers.Items
                    .Cast<string>()
                    .Select(line =>
                    {
                        string id;
                        string name;

                        if (line.Contains(" - "))
                        {
                            // Splitting into at most two parts keeps any later " - " inside the
                            // name. For example, "123 - A - B" gives ID "123" and name "A - B".
                            var p = line.Split(new[] { " - " }, 2, StringSplitOptions.None);
                            id = p[0].Trim();
                            name = p[1].Trim();
                        }
                        else
                        {
                            // Entries without the separator split at the first space. For example,
                            // "123" gives ID "123" and an empty name.
                            var p = line.Split(new[] { ' ' }, 2);
                            id = p[0].Trim();
                            name = p.Length > 1 ? p[1].Trim() : "";
                        }

                        return new UserCard
                        {
                            Id = id,
                            Name = name
                        };
                    })
                    .ToList();

                userFileService.SaveLocal(cards);

                DialogService.Info("Liste kaydedildi.\n(C:/Program Files/RalsaLor MW-340/Kart Listesi)");
            }
            catch (Exception ex)
            {
                DialogService.Error("Kaydetme hatası:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Clears only the local list box. The device's stored cards are not affected.
        /// </summary>
        private void BtnClearList(object sender, EventArgs e)
        {
            try
            {
                usersView.lstUsers.Items.Clear();
                DialogService.Info("Liste temizlendi.");
                usersView.UpdateCardCount();
            }
            catch (Exception ex)
            {
                DialogService.Error("Liste temizlenemedi:\n" + ex.Message);
            }
        }

        private async void BtnChangeMode(object sender, EventArgs e)
        {
            try
            {
                // The combo index itself is sent as the mode string. For example, the third entry
                // sends "2".
                int mode = toolsView.cmbDeviceMode.SelectedIndex;
                string devId = connView.txtDeviceId.Text;
                bool ok = await Task.Run(() => device.SetDeviceMode(devId, mode.ToString()));

                if (ok)
                {
                    DialogService.Info("Mod değiştirildi.");
                    return;
                }

                DialogService.Error("Mod değiştirilemedi.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
        }

        private async void BtnSetAntenna(object sender, EventArgs e)
        {
            try
            {
                // The antenna number is one-based, so the first combo entry sends "1".
                int index = toolsView.cmbAntenna.SelectedIndex + 1;
                string devId = connView.txtDeviceId.Text;
                bool ok = await Task.Run(() => device.SetAntenna(devId, index.ToString()));

                if (ok)
                {
                    DialogService.Info("Anten ayarı gönderildi.");
                    return;
                }

                DialogService.Error("Anten ayarı başarısız.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
        }

        /// <summary>
        /// Antenna mute and unmute send only the current address. The command is fixed by the
        /// method called.
        /// </summary>
        private async void BtnMuteAntenna(object sender, EventArgs e)
        {
            try
            {
                string devId = connView.txtDeviceId.Text;
                bool ok = await Task.Run(() => device.MuteAntenna(devId));

                if (ok)
                {
                    DialogService.Info("Anten sesi kapatıldı.");
                    return;
                }

                DialogService.Error("Anten sesi kapatılamadı.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
        }

        private async void BtnUnmuteAntenna(object sender, EventArgs e)
        {
            try
            {
                string devId = connView.txtDeviceId.Text;
                bool ok = await Task.Run(() => device.UnmuteAntenna(devId));

                if (ok)
                {
                    DialogService.Info("Anten sesi açıldı.");
                    return;
                }

                DialogService.Error("Anten sesi açılamadı.");
            }
            catch (Exception ex)
            {
                DialogService.Error(ex.Message);
            }
        }
    }
}
