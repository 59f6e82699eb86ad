/*
 * Checks the main window's device buttons when no reader answers: a connect to a port with nothing
 * behind it, and each device button clicked with no connection.
 */
namespace MW_340.Tests
{
    /// <summary>
    /// The device buttons with no reader on the line: each ends in its own message.
    /// </summary>
    public class NoReaderTests
    {
        [Fact]
        public void ConnectingToAPortWithoutReaderEndsInItsError()
        {
            using var harness = new FormHarness();

            // SelectPort adds this port to the list, so the attempt runs and must end in the
            // connection error toast.
            harness.Connect("/dev/ttyNoReader", "Cihaza bağlanılamadı. COM portu, bağlantı ayarları ve cihaz beslemesini kontrol edin.");

            Assert.False(harness.Form.DeviceService.IsPortOpen);
            // A failed connect leaves the port closed and the disconnect button hidden.
            Assert.False(harness.Form.viewGeneral.btnDisconnect.Visible);
        }

        [Fact]
        public void DeviceButtonsAnswerWithTheirOwnMessages()
        {
            using var harness = new FormHarness();
            var form = harness.Form;

            // Some buttons answer with the message asking for a connection first, while the relay,
            // sound, mode and antenna buttons answer with their own failure text.
            FormHarness.ClickAndExpect(form.viewGeneral.btnGetSettings, "Önce cihaza bağlanmalısınız.");
            FormHarness.ClickAndExpect(form.viewGeneral.btnSendSettings, "Önce cihaza bağlanmalısınız.");
            FormHarness.ClickAndExpect(form.viewGeneral.btnTriggerRelay, "Röle tetiklenemedi.");
            FormHarness.ClickAndExpect(form.viewGeneral.btnMute, "Sessize alma başarısız.");
            FormHarness.ClickAndExpect(form.viewGeneral.btnUnmute, "Ses açma başarısız.");
            FormHarness.ClickAndExpect(form.viewUsers.btnDevGet, "Önce cihaza bağlanmalısınız.");
            // No card has been added, so the send stops on the empty list; its message replaces
            // the one asking for a connection.
            FormHarness.ClickAndExpect(form.viewUsers.btnDevSend, "Gönderilecek liste boş.");
            FormHarness.ClickAndExpect(form.viewTools.btnChangeMode, "Mod değiştirilemedi.");
            FormHarness.ClickAndExpect(form.viewTools.btnSetAntenna, "Anten ayarı başarısız.");
            FormHarness.ClickAndExpect(form.viewTools.btnMuteAntenna, "Anten sesi kapatılamadı.");
            FormHarness.ClickAndExpect(form.viewTools.btnUnmuteAntenna, "Anten sesi açılamadı.");
        }
    }
}
