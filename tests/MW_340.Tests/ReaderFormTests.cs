/*
 * Runs the device jobs through the main window's buttons against ReaderStub and checks the toast
 * each click ends in, the fields it fills and the status line. Most tests open their own
 * ReaderLine with ReaderStub options; the first uses the line named by READER_PORT. Settings and
 * card tests pair a write with a read, so the stub's kept state proves the write, and an ID change
 * carries over to the commands after it.
 */
using System;
using System.Linq;

namespace MW_340.Tests
{
    /// <summary>
    /// The device jobs as the user runs them: through MainForm and FormEventBinder, against the
    /// reader stand-in.
    /// </summary>
    public class ReaderFormTests
    {
        /// <summary>
        /// {0} takes the model name, such as MW340 or MW8840.
        /// </summary>
        private const string Connected = "Cihaza başarıyla bağlanıldı: {0}, SDK seri profiliyle.";

        /// <summary>
        /// The status line is the only label whose text starts with ●.
        /// </summary>
        private static string Status(FormHarness harness) =>
            FormHarness.Descendants(harness.Form).OfType<Label>().Single(l => l.Text.StartsWith("●")).Text;

        [Fact]
        public void ConnectFindsTheReaderOnTheListedPortAndDisconnectCloses()
        {
            var port = Environment.GetEnvironmentVariable("READER_PORT");
            Assert.False(string.IsNullOrEmpty(port), "run the tests under stubs/reader-line.sh");
            using var harness = new FormHarness();
            var view = harness.Form.viewGeneral;
            // The port must already be in the list the form fills on its own, since SelectPort is
            // not used here.
            Assert.Contains(port, view.cmbPorts.Items.Cast<string>());

            harness.Connect(port!, string.Format(Connected, "MW340"));

            // The reader on READER_PORT runs with the stub's defaults, ID 001 and model 0, and
            // answers %DVV, so version V1.0 is shown and the sound panel stays visible.
            Assert.Equal($"● Bağlı: {port} · IXTADOR-340 · 38400", Status(harness));
            Assert.Equal(("001", "001", "V1.0"), (view.txtDeviceId.Text, view.txtNewDeviceId.Text, view.txtVersion.Text));
            Assert.True(view.rbMW340.Checked);
            Assert.True(view.pnlSound.Visible);

            FormHarness.ClickAndExpect(view.btnDisconnect, "Cihaz bağlantısı kesildi.");
            Assert.Equal("● Cihaz bağlı değil", Status(harness));
            Assert.False(harness.Form.DeviceService.IsPortOpen);
        }

        [Fact]
        public void ManualConnectUsesTheTickedModelsBaud()
        {
            using var reader = new ReaderLine("--model 2");
            using var harness = new FormHarness();
            // Ticking MW8840 before connecting makes the connect use that model's baud, 19200,
            // which the status and the baud box then show.
            harness.Form.viewGeneral.rbMW8840.Checked = true;

            harness.Connect(reader.Port, string.Format(Connected, "MW8840"));

            Assert.Equal($"● Bağlı: {reader.Port} · IXTADOR-8840 · 19200", Status(harness));
            Assert.Equal("19200", harness.Form.viewGeneral.cmbBaudRate.SelectedItem);
        }

        [Fact]
        public void AutoConnectKeepsTheBaudThatAnsweredWhenTheModelsDefaultDiffers()
        {
            using var reader = new ReaderLine("--model 2");
            using var harness = new FormHarness();

            // No model is ticked here. Detection finds model 2, and the box keeps 38400, the baud
            // that got the answer, rather than the 19200 used when MW8840 is ticked.
            harness.Connect(reader.Port, string.Format(Connected, "MW8840"));

            Assert.True(harness.Form.viewGeneral.rbMW8840.Checked);
            Assert.Equal("38400", harness.Form.viewGeneral.cmbBaudRate.SelectedItem);
        }

        [Fact]
        public void CancelStopsAConnectThatGetsNoAnswer()
        {
            // A legacy stub stays silent on %DVV and %DVC, and with ID 200 it also ignores frames
            // for any other ID, so the connect gets no answer.
            using var reader = new ReaderLine("--legacy --id 200");
            using var harness = new FormHarness();
            var view = harness.Form.viewGeneral;
            harness.SelectPort(reader.Port);

            FormHarness.Click(view.btnConnectAndFind);
            Assert.True(view.btnCancelConnection.Visible);
            // The first wait lets the attempt get under way before the cancel; the 2500 ms after
            // it gives the attempt time to stop before the checks.
            FormHarness.PumpUntil(() => false, 700);
            FormHarness.ClickAndExpect(view.btnCancelConnection, "Bağlantı işlemi iptal edildi.");
            FormHarness.PumpUntil(() => false, 2500);

            Assert.Equal("● Cihaz bağlı değil", Status(harness));
            Assert.False(harness.Form.DeviceService.IsPortOpen);
            Assert.False(view.btnDisconnect.Visible);
            Assert.Equal("", view.txtVersion.Text);
        }

        [Fact]
        public void LegacyReaderHidesSoundAndFixesWiegand26()
        {
            using var reader = new ReaderLine("--legacy");
            using var harness = new FormHarness();
            var view = harness.Form.viewGeneral;
            // Wiegand 34 is ticked first, so the check below proves the connect moves it back to
            // 26.
            view.rbWiegand34.Checked = true;

            harness.Connect(reader.Port, string.Format(Connected, "MW340"));

            // Without a %DVV reply, the version field shows the message for a missing version.
            Assert.Equal("Sürüm bilgisi alınamadı", view.txtVersion.Text);
            Assert.False(view.pnlSound.Visible);
            Assert.True(view.rbWiegand26.Checked);
            Assert.Equal("Wiegand 26 (bu cihazda değiştirilemez)", view.rbWiegand26.Text);
        }

        [Fact]
        public void SettingsAreReadIntoTheFieldsAndWrittenUnderANewId()
        {
            using var reader = new ReaderLine();
            using var harness = new FormHarness();
            var view = harness.Form.viewGeneral;
            harness.Connect(reader.Port, string.Format(Connected, "MW340"));

            FormHarness.ClickAndExpect(view.btnGetSettings, "Ayarlar alındı.");
            // These are the stub's defaults read back: relay 3 seconds, master card 0, standalone
            // mode and Wiegand 26.
            Assert.Equal(("3", "0"), (view.txtRelayTime.Text, view.txtMasterCard.Text));
            Assert.True(view.rbModeStandalone.Checked && view.rbWiegand26.Checked);

            view.txtRelayTime.Text = "12";
            view.txtMasterCard.Text = "305419896";
            view.txtNewDeviceId.Text = "042";
            view.rbModeReadOnly.Checked = true;
            view.rbWiegand34.Checked = true;
            FormHarness.ClickAndExpect(view.btnSendSettings, "Ayarlar gönderildi.");
            // After the write, the current ID field takes the new ID, so the read and relay below
            // go to 042, the only ID the stub now answers.
            Assert.Equal("042", view.txtDeviceId.Text);

            // Setting the field to 1 first proves that the read overwrites it with the 12 the stub
            // kept.
            view.txtRelayTime.Text = "1";
            FormHarness.ClickAndExpect(view.btnGetSettings, "Ayarlar alındı.");
            Assert.Equal(("12", "305419896"), (view.txtRelayTime.Text, view.txtMasterCard.Text));
            Assert.True(view.rbModeReadOnly.Checked && view.rbWiegand34.Checked);
            FormHarness.ClickAndExpect(view.btnTriggerRelay, "Röle tetiklendi.");
        }

        [Fact]
        public void CardListGoesToTheReaderComesBackWithSavedNamesAndIsErased()
        {
            using var reader = new ReaderLine();
            using var harness = new FormHarness();
            harness.Connect(reader.Port, string.Format(Connected, "MW340"));
            var users = harness.Form.viewUsers;
            harness.AddCard("305419896", "Ali Veli");
            harness.AddCard("255");
            // The reader keeps only card numbers, so the names seen after the read must come from
            // this saved list.
            FormHarness.ClickAndExpect(users.btnFileExport, "Liste kaydedildi.\n(C:/Program Files/RalsaLor MW-340/Kart Listesi)");

            // Sending asks for confirmation in a modal box, which ConfirmNext answers with Yes
            // once it appears.
            FormHarness.ConfirmNext();
            FormHarness.ClickAndExpect(users.btnDevSend, "Liste başarıyla cihaza gönderildi.");
            // An entry the reader lacks is added so the check shows that the read replaces the
            // list instead of adding to it.
            users.lstUsers.Items.Add("999 - Eski");
            FormHarness.ClickAndExpect(users.btnDevGet, "Kart listesi cihazdan alındı.");
            Assert.Equal(new[] { "305419896 - Ali Veli", "255" }, users.lstUsers.Items.Cast<string>());

            FormHarness.ConfirmNext();
            // Deleting all asks for confirmation too; the read after it finds no cards and empties
            // the list.
            FormHarness.ClickAndExpect(users.btnDelAllDev, "Tüm kartlar silindi.");
            FormHarness.ClickAndExpect(users.btnDevGet, "Kart listesi cihazdan alındı.");
            Assert.Empty(users.lstUsers.Items);
        }
    }
}
