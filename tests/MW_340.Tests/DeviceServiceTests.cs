/*
 * Runs each DeviceService job against ReaderStub, opened through ReaderLine with ReaderStub's own
 * options, and checks the results against what the stub keeps and answers. Each test opens its own
 * line, so the stub starts from its defaults: ID 001, model 0, relay 3 seconds and no cards.
 * Settings and card tests write and then read back, so the stub's kept state is what proves each
 * write.
 */
using System.Collections.Generic;
using MW_340.Enums;
using MW_340.Models;

namespace MW_340.Tests
{
    /// <summary>
    /// Each device job through the program's DeviceService, over a pseudo-terminal to the reader
    /// stand-in.
    /// </summary>
    public class DeviceServiceTests
    {
        [Fact]
        public void DetectionReadsModelIdAndVersion()
        {
            // Model digit 2 is DeviceModel.MW8840 by enum order, and the %DVV reply reads
            // $DVV0072V1.0**, which carries ID 007, model 2 and version V1.0.
            using var reader = new ReaderLine("--model 2 --id 7");
            var device = reader.Open();

            Assert.True(device.TryGetDeviceInfo(null, 1, 600, out var info, out var error), error);

            Assert.Equal((DeviceModel.MW8840, "007", "V1.0"), info);
            // This holds true here and false for the legacy reader below, which does not answer
            // %DVV.
            Assert.True(device.SupportsWiegandConfiguration);
            device.ClosePort();
            Assert.False(device.IsPortOpen);
        }

        [Fact]
        public void LegacyReaderIsFoundThroughTheSettingsReadAndTakesTheLegacyWrite()
        {
            // A legacy stub answers neither %DVV nor %DVC, so the info must come from the settings
            // reply. The ID is passed as "9" and reads back as 009.
            using var reader = new ReaderLine("--legacy --id 9");
            var device = reader.Open();

            Assert.True(device.TryGetDeviceInfo("9", 1, 600, out var info, out var error), error);
            // With no version reply, the version slot holds the message for a missing version, and
            // model digit 0 gives MW340.
            Assert.Equal((DeviceModel.MW340, "009", "Sürüm bilgisi alınamadı"), info);
            Assert.False(device.SupportsWiegandConfiguration);
            Assert.False(device.SupportsSoundModeConfiguration);

            var written = new DeviceSettings { DeviceId = "009", NewDeviceId = "009", RelayTime = 12, Mode = '1', Wiegand = '1', MasterCard = "255" };
            Assert.True(device.SetSettings(written), device.LastError);
            Assert.True(device.TryGetSettings("009", out var settings, out error), error);
            // The legacy %DS frame has no Wiegand field, so the Wiegand '1' that was written is
            // dropped and '0' reads back. The master card 255 travels as 000000FF and returns as
            // "255".
            Assert.Equal((12, '1', '0', "255"), (settings!.RelayTime, settings.Mode, settings.Wiegand, settings.MasterCard));
        }

        [Fact]
        public void SettingsWriteIsReadBackUnderTheNewId()
        {
            using var reader = new ReaderLine();
            var device = reader.Open();
            Assert.True(device.TryGetSettings("001", out var before, out var error), error);
            // These are the stub's defaults: relay 3, mode '0', Wiegand '0', master card 0 and no
            // cards.
            Assert.Equal((3, '0', '0', "0", 0), (before!.RelayTime, before.Mode, before.Wiegand, before.MasterCard, before.CardCount));

            // 305419896 is 0x12345678, so the master card goes to the stub as the eight hex digits
            // 12345678.
            var written = new DeviceSettings { DeviceId = "001", NewDeviceId = "042", RelayTime = 7, Mode = '2', Wiegand = '1', MasterCard = "305419896" };
            // The stub acknowledges under the old ID 001 and only then takes 042.
            Assert.True(device.SetSettings(written), device.LastError);

            // From here on the stub answers only frames addressed to 042, so a read under 001
            // would get no reply.
            Assert.True(device.TryGetSettings("042", out var after, out error), error);
            Assert.Equal((7, '2', '1', "305419896"), (after!.RelayTime, after.Mode, after.Wiegand, after.MasterCard));
            Assert.True(device.TriggerRelay("042"), device.LastError);
        }

        [Fact]
        public void ReaderThatEchoesEachCommandIsAnsweredByItsReply()
        {
            // With --echo, every command frame comes back before its reply, so each job below must
            // get past its own echo.
            using var reader = new ReaderLine("--echo");
            var device = reader.Open();

            Assert.True(device.TryGetDeviceInfo(null, 1, 600, out var info, out var error), error);
            Assert.Equal((DeviceModel.MW340, "001", "V1.0"), info);
            Assert.True(device.TryGetSettings("001", out _, out error), error);
            Assert.True(device.TriggerRelay("001"), device.LastError);
            Assert.True(device.TrySendUserList("001", new List<string> { "255" }, (_, _) => { }, out var failed, out error), error);
            Assert.Empty(failed!);
            Assert.True(device.TryReadUserList("001", null, out var cards, out var complete, out error), error);
            // 255 goes out as NC000000FF and comes back from the UC list as decimal "255".
            Assert.Equal(new[] { "255" }, cards);
            Assert.True(complete);
            Assert.True(device.DeleteAllUsers("001"), device.LastError);
        }

        [Fact]
        public void CommandToAnotherIdGetsNoReplyAndEndsInTheError()
        {
            using var reader = new ReaderLine();
            var device = reader.Open();

            // The stub stays silent on frames for any ID but its own 001, so the relay command
            // gets no answer at all.
            Assert.False(device.TriggerRelay("007"));

            // The message names the three attempts made before giving up.
            Assert.StartsWith("Röle tetiklenemedi: Cihazdan yanıt alınamadı (3 deneme", device.LastError);
            Assert.False(device.TryGetSettings("007", out _, out _));
        }

        [Fact]
        public void RelayAndSoundAreAcknowledged()
        {
            using var reader = new ReaderLine();
            var device = reader.Open();

            // ReaderStub acknowledges only a fixed set of codes and values and is silent on any
            // other, so each true result means the frame matched one of them.
            Assert.True(device.TriggerRelay("001"), device.LastError);
            Assert.True(device.Mute("001"), device.LastError);
            Assert.True(device.Unmute("001"), device.LastError);
        }

        [Fact]
        public void CardListIsWrittenReadToItsEndFrameAndErased()
        {
            using var reader = new ReaderLine();
            var device = reader.Open();
            var progress = new List<int>();

            Assert.True(device.TrySendUserList("001", new List<string> { "305419896", "255" }, (percent, _) => progress.Add(percent), out var failed, out var error), error);
            Assert.Empty(failed!);
            // Progress is reported per card as a share of the list: 1 of 2 gives 50, and 2 of 2
            // gives 100.
            Assert.Equal(new[] { 50, 100 }, progress);

            Assert.True(device.TryReadUserList("001", null, out var cards, out var complete, out error), error);
            // The stub lists cards in the order they were added, one UC frame each, and ends with
            // a UF frame, which is what makes complete true.
            Assert.Equal(new[] { "305419896", "255" }, cards);
            Assert.True(complete);
            Assert.True(device.TryGetSettings("001", out var settings, out _));
            // The settings read counts the cards the stub holds, two here.
            Assert.Equal(2, settings!.CardCount);

            Assert.True(device.DeleteAllUsers("001"), device.LastError);
            Assert.True(device.TryReadUserList("001", null, out cards, out complete, out error), error);
            // After %EC the UC reply is the UF end frame alone, so the list is empty yet complete.
            Assert.Empty(cards!);
            Assert.True(complete);
        }

        [Fact]
        public void ModeAntennaAndAntennaSoundAreAcknowledged()
        {
            using var reader = new ReaderLine();
            var device = reader.Open();

            // As with relay and sound, each true result means the stub accepted both the code and
            // the value sent.
            Assert.True(device.SetDeviceMode("001", "3"), device.LastError);
            Assert.True(device.SetAntenna("001", "2"), device.LastError);
            Assert.True(device.MuteAntenna("001"), device.LastError);
            Assert.True(device.UnmuteAntenna("001"), device.LastError);
        }
    }
}
