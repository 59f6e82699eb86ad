/*
 * Drives an RFID reader over a serial port by exchanging ASCII frames: commands start with '%',
 * end with "**" and are sent followed by a CR, and replies are cut out of polled input by their
 * two- or three-letter code. One lock guards the port across opening, closing and each whole
 * write-and-read exchange, so two callers' requests and replies never interleave. TryOpen must
 * succeed before any command. Detection (TryGetDeviceInfo) and settings reads record a protocol
 * variant, which later selects the SetSettings command layout and the Supports* flags. Most public
 * methods catch failures, store a message in LastError and return false, while the private helpers
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MW_340.Enums;
using MW_340.Models;
using MW_340.UI;

namespace MW_340.Services
{
    /// <summary>
    /// MW-3xx / RFID seri cihaz protokol ve yardımcı işlemleri.
    /// </summary>
    public class DeviceService
    {
        /// <summary>
        /// Unknown until a detection or settings read runs. Legacy switches SetSettings to the
        /// shorter command and turns the Supports* flags off.
        /// </summary>
        private enum ProtocolVariant
        {
            Unknown,
            Legacy,
            Current
        }

        /// <summary>
        /// Held for a full request and reply, not just the write, so a second caller waits until
        /// the first caller's frame has been read.
        /// </summary>
        private readonly object _portLock = new();
        private SerialPort? _port;
        private ProtocolVariant _protocolVariant = ProtocolVariant.Unknown;
        /// <summary>
        /// Replaced by each successful detection. GetLegacyDeviceInfo keeps this stored value when
        /// the settings reply carries no usable model code.
        /// </summary>
        private DeviceModel _model;
        private const string CommandTerminator = "\r";
        /// <summary>
        /// Both commands and replies end with this pair, and every reader finds a frame's end by
        /// searching for it.
        /// </summary>
        private const string FrameTerminator = "**";
        private const int DefaultResponseTimeoutMs = 1500;
        /// <summary>
        /// Pause between attempts in SendWithRetry; it is skipped after the final attempt.
        /// </summary>
        private const int RetryDelayMs = 150;

        /// <summary>
        /// Read only when TryOpen builds a new port, so changing it has no effect on a port that is
        /// already open.
        /// </summary>
        public int BaudRate { get; set; } = 38400;
        public int UsbBaudRate { get; set; } = 9600;
        public int? ManualBaudRate { get; set; }
        public Parity Parity { get; set; } = Parity.None;
        public bool UseUsb { get; set; }

        public DeviceService(DeviceModel model)
        {
            _model = model;
        }

        /// <summary>
        /// Takes the lock so it never observes _port half-way through being replaced by TryOpen or
        /// ClosePort.
        /// </summary>
        public bool IsPortOpen
        {
            get
            {
                lock (_portLock)
                    return _port?.IsOpen ?? false;
            }
        }

        /// <summary>
        /// Built from the BaudRate and Parity properties, not from the open port. For example,
        /// 38400 with Parity.Odd gives "38400 baud, 8O1, ...". It appears in open and timeout error
        /// texts.
        /// </summary>
        public string ActiveConnectionDescription =>
            $"{BaudRate} baud, 8{ParityToProtocolName(Parity)}1, akış kontrolü yok, CR";

        /// <summary>
        /// Cleared by the public wrappers on success and set by them on failure. The private
        /// helpers only throw and never touch it.
        /// </summary>
        public string? LastError { get; private set; }
        /// <summary>
        /// These three flags test only for Legacy, so they are also true while the variant is still
        /// Unknown.
        /// </summary>
        public bool SupportsWiegandConfiguration => _protocolVariant != ProtocolVariant.Legacy;
        public bool SupportsRelayTimeConfiguration => _protocolVariant != ProtocolVariant.Legacy;
        public bool SupportsSoundModeConfiguration => _protocolVariant != ProtocolVariant.Legacy;

        /// <summary>
        /// Parity is copied from the property at call time. The timeouts bound the blocking Write
        /// calls, while replies are read through ReadExisting inside the callers' own stopwatch
        /// loops.
        /// </summary>
        private void ConfigurePort(SerialPort port)
        {
            // 8 veri biti, 1 stop biti, DTR/RTS kapalı. Satır sonu olarak CR kullanılır.
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            port.Parity = Parity;
            port.Handshake = Handshake.None;
            port.DtrEnable = false;
            port.RtsEnable = false;
            port.NewLine = CommandTerminator;
            port.Encoding = System.Text.Encoding.ASCII;
            port.ReadTimeout = DefaultResponseTimeoutMs;
            port.WriteTimeout = DefaultResponseTimeoutMs;
        }

        /// <summary>
        /// Any port already held is closed and disposed before the new one is tried. After a failed
        /// call no port is open, even if one was connected before.
        /// </summary>
        public bool TryOpen(string portName, out string error)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                error = "COM port adı boş olamaz.";
                LastError = error;
                return false;
            }

            lock (_portLock)
            {
                ClosePortCore();

                var newPort = new SerialPort
                {
                    PortName = portName.Trim(),
                    BaudRate = BaudRate
                };

                try
                {
                    ConfigurePort(newPort);
                    newPort.Open();
                    // Drops whatever the driver buffered before the open, so stale bytes are not
                    // matched as a reply to the first command.
                    newPort.DiscardInBuffer();
                    newPort.DiscardOutBuffer();
                    // _port is assigned only after Open succeeds. On failure the new instance is
                    // disposed and _port stays null from ClosePortCore.
                    _port = newPort;
                    LastError = null;
                    error = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    newPort.Dispose();
                    // The text includes the configured line settings and the exception message, so
                    // it names the baud rate and parity that were tried.
                    error =
                        $"{portName} açılamadı ({ActiveConnectionDescription}). " +
                        $"Portun başka bir uygulama tarafından kullanılmadığını ve seçimin doğru olduğunu kontrol edin. {ex.Message}";
                    LastError = error;
                    return false;
                }
            }
        }

        public void ClosePort()
        {
            lock (_portLock)
            {
                ClosePortCore();
            }
        }

        /// <summary>
        /// The finally block disposes and nulls the port even if Close throws, so a failing close
        /// still leaves IsPortOpen false.
        /// </summary>
        private void ClosePortCore()
        {
            try
            {
                if (_port?.IsOpen == true)
                    _port.Close();
            }
            finally
            {
                _port?.Dispose();
                _port = null;
            }
        }

        /// <summary>
        /// Normalizes the command, then under the lock writes it with a CR and reads one reply
        /// frame, trying again after a timeout, I/O or invalid-operation error. Each attempt clears
        /// both buffers first, so leftovers from a failed attempt cannot be matched. With the
        /// defaults (3 attempts, 1500 ms), the worst case is about 3 × 1500 + 2 × 150 = 4800 ms
        /// before the final TimeoutException, which wraps the last caught error.
        /// </summary>
        private string SendWithRetry(string command, int attempts = 3, int responseTimeoutMs = DefaultResponseTimeoutMs)
        {
            if (attempts < 1)
                throw new ArgumentOutOfRangeException(nameof(attempts));

            // A malformed command throws ArgumentException here, before the lock is taken, and is
            // never retried.
            var normalizedCommand = NormalizeCommand(command);
            // For example, "%US001**" waits for "US" frames, while the two detection commands keep
            // their three-letter codes.
            var responseCode = GetResponseCode(normalizedCommand);
            Exception? lastError = null;

            lock (_portLock)
            {
                // GetOpenPort throws outside the retry loop, so a closed port fails at once with
                // InvalidOperationException instead of being retried.
                var port = GetOpenPort();

                for (var attempt = 1; attempt <= attempts; attempt++)
                {
                    try
                    {
                        port.DiscardInBuffer();
                        port.DiscardOutBuffer();
                        port.Write(normalizedCommand + CommandTerminator);
                        return ReadResponseFrame(port, normalizedCommand, responseCode, responseTimeoutMs);
                    }
                    catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.IO.IOException)
                    {
                        lastError = ex;
                    }

                    if (attempt < attempts)
                        Thread.Sleep(RetryDelayMs);
                }
            }

            // Reached only after every attempt ended in one of the three caught exception types.
            // Any other exception leaves the loop unchanged.
            throw new TimeoutException(
                $"Cihazdan yanıt alınamadı ({attempts} deneme, {ActiveConnectionDescription}). " +
                "SDK profili 38400/8N1/Parity None'dır. " +
                "Termite'de yalnız Odd parity ile yanıt alınıyorsa uygulamadaki Parity seçimini 'Tek' yapın.",
                lastError);
        }

        /// <summary>
        /// Tries three detection steps in turn: the version query, the basic query, then the
        /// settings read. Each step falls through only on TimeoutException or
        /// InvalidOperationException. A bad model code or malformed reply also throws
        /// InvalidOperationException, so it moves on to the next step as well. If all three steps
        /// fail, their errors are combined in an AggregateException inside the thrown exception.
        /// The first two steps set the variant to Current, and the settings step decides the
        /// variant itself.
        /// </summary>
        private (DeviceModel Model, string DeviceId, string Version) GetDeviceInfo(
            string? knownDeviceId = null,
            int attempts = 3,
            int responseTimeoutMs = DefaultResponseTimeoutMs)
        {
            try
            {
                var info = ParseDeviceInfo(SendWithRetry("%DVV**", attempts, responseTimeoutMs), hasVersion: true);
                _model = info.Model;
                _protocolVariant = ProtocolVariant.Current;
                return info;
            }
            catch (Exception currentError) when (currentError is TimeoutException or InvalidOperationException)
            {
                try
                {
                    var info = ParseDeviceInfo(SendWithRetry("%DVC**", attempts, responseTimeoutMs), hasVersion: false);
                    _model = info.Model;
                    _protocolVariant = ProtocolVariant.Current;
                    return info;
                }
                catch (Exception basicError) when (basicError is TimeoutException or InvalidOperationException)
                {
                    try
                    {
                        return GetLegacyDeviceInfo(knownDeviceId, attempts, responseTimeoutMs);
                    }
                    catch (Exception legacyError) when (
                        legacyError is TimeoutException or InvalidOperationException)
                    {
                        throw new InvalidOperationException(
                            "Cihaz sürüm, temel tespit veya ayar okuma komutlarına yanıt vermedi.",
                            new AggregateException(currentError, basicError, legacyError));
                    }
                }
            }
        }

        /// <summary>
        /// Turns any exception from GetDeviceInfo into a false result carrying the exception's
        /// message. On failure, info is the default tuple.
        /// </summary>
        public bool TryGetDeviceInfo(
            string? knownDeviceId,
            int attempts,
            int responseTimeoutMs,
            out (DeviceModel Model, string DeviceId, string Version) info,
            out string error)
        {
            try
            {
                info = GetDeviceInfo(knownDeviceId, attempts, responseTimeoutMs);
                LastError = null;
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                info = default;
                error = ex.Message;
                LastError = error;
                return false;
            }
        }

        /// <summary>
        /// Detects the device through the settings command. A missing known ID, or one outside
        /// 0–255, becomes "001". The reply must start with "$US" and hold at least 28 characters,
        /// and its device ID is read from positions 3–5. Any reply of 33 or more characters marks
        /// the Current variant. Character 30 sets the model only when it is '0' to '3'; otherwise
        /// the stored _model is kept. A 28-character reply therefore keeps the previous model and
        /// marks Legacy.
        /// </summary>
        private (DeviceModel Model, string DeviceId, string Version) GetLegacyDeviceInfo(
            string? knownDeviceId,
            int attempts,
            int responseTimeoutMs)
        {
            var requestedDeviceId = NormalizeDeviceId(knownDeviceId, "001");
            var response = SendWithRetry("%US" + requestedDeviceId + FrameTerminator, attempts, responseTimeoutMs);

            if (!response.StartsWith("$US", StringComparison.Ordinal) || response.Length < 28)
                throw new InvalidOperationException("Cihazdan gelen ayar cevabı beklenen biçimde değil.");

            var deviceId = response.Substring(3, 3);
            var model = response.Length >= 33 && response[30] is >= '0' and <= '3'
                ? ParseDeviceModel(response[30])
                : _model;
            _model = model;
            _protocolVariant = response.Length >= 33 ? ProtocolVariant.Current : ProtocolVariant.Legacy;
            return (model, deviceId, "Sürüm bilgisi alınamadı");
        }

        /// <summary>
        /// Fixed layout: a four-character prefix, a three-digit ID at positions 4–6 and the model
        /// code at 7. For "$DVV", the version text runs from position 8 up to the last two
        /// characters, which drops the "**". For example, "$DVV0120V1.2**" gives ID "012", model
        /// code '0' and version "V1.2".
        /// </summary>
        private static (DeviceModel Model, string DeviceId, string Version) ParseDeviceInfo(string response, bool hasVersion)
        {
            var expectedPrefix = hasVersion ? "$DVV" : "$DVC";
            if (!response.StartsWith(expectedPrefix, StringComparison.Ordinal) || response.Length < 9)
                throw new InvalidOperationException("Cihazdan geçerli bir tespit cevabı alınamadı.");

            // The ID must parse as an integer from 0 to 255. It is then reformatted to three
            // digits, so it always comes back zero-padded.
            var invalidId = int.TryParse(response.Substring(4, 3), out var rawId) == false || rawId is < 0 or > 255;
            if (invalidId)
                throw new InvalidOperationException("Cihaz tespit cevabındaki cihaz ID'si geçersiz.");

            var model = ParseDeviceModel(response[7]);
            var version = hasVersion
                ? response.Substring(8, response.Length - 10).Trim()
                : "Sürüm bilgisi cihaz tarafından gönderilmedi";

            // A blank version is replaced by a fixed text, so the returned Version is never empty.
            return (model, rawId.ToString("D3"), string.IsNullOrWhiteSpace(version) ? "Sürüm bilgisi boş" : version);
        }

        /// <summary>
        /// Codes '0' to '3' map to the four models. Any other character throws
        /// InvalidOperationException, which GetDeviceInfo treats as a failed step.
        /// </summary>
        private static DeviceModel ParseDeviceModel(char value) => value switch
        {
            '0' => DeviceModel.MW340,
            '1' => DeviceModel.MW341,
            '2' => DeviceModel.MW8840,
            '3' => DeviceModel.MW8040,
            _ => throw new InvalidOperationException($"Cihaz tespit cevabındaki model kodu geçersiz: '{value}'.")
        };

        private SerialPort GetOpenPort()
        {
            if (_port?.IsOpen != true)
                throw new InvalidOperationException("COM port açık değil. Önce cihaza bağlanın.");

            return _port;
        }

        /// <summary>
        /// Trailing CR/LF are stripped. The rest must be exactly one frame: it starts with '%',
        /// ends with "**" and has no inner line breaks. For example, "%DT001**\r\n" becomes
        /// "%DT001**", while "DT001**" throws ArgumentException.
        /// </summary>
        private static string NormalizeCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                throw new ArgumentException("Boş komut gönderilemez.", nameof(command));

            var normalized = command.TrimEnd('\r', '\n');
            if (normalized.Contains('\r') || normalized.Contains('\n') ||
                !normalized.StartsWith("%", StringComparison.Ordinal) || !normalized.EndsWith(FrameTerminator, StringComparison.Ordinal))
                throw new ArgumentException("Komut yalnız tek bir protokol çerçevesi olmalı ve '**' ile bitmelidir.", nameof(command));

            return normalized;
        }

        /// <summary>
        /// Apart from the detection commands, the two letters after '%' name the expected reply.
        /// For example, "%MB0011**" waits for an "MB" frame.
        /// </summary>
        private static string GetResponseCode(string command)
        {
            if (command.StartsWith("%DVV", StringComparison.Ordinal))
                return "DVV";
            if (command.StartsWith("%DVC", StringComparison.Ordinal))
                return "DVC";
            return command.Substring(1, 2);
        }

        /// <summary>
        /// Polls every 10 ms until a frame from its prefix through the next "**" has arrived. The
        /// timeout counts from the call, not from the last byte, and text before the prefix is
        /// ignored. So is an echo of the command itself, which arrives before the reply.
        /// </summary>
        private static string ReadResponseFrame(SerialPort port, string command, string responseCode, int responseTimeoutMs)
        {
            var buffer = new System.Text.StringBuilder();
            var stopwatch = Stopwatch.StartNew();

            while (stopwatch.ElapsedMilliseconds < responseTimeoutMs)
            {
                var chunk = port.ReadExisting();
                if (!string.IsNullOrEmpty(chunk))
                {
                    buffer.Append(chunk);
                    // The whole buffer is rebuilt on each chunk and every exact copy of the
                    // command is removed. An echo split across chunks is therefore dropped once
                    // its last part arrives.
                    var text = buffer.ToString().Replace(command, string.Empty);
                    var start = FindFrameStart(text, responseCode);
                    if (start >= 0)
                    {
                        // The end search starts at the frame start, so a "**" left over from
                        // earlier noise cannot end the frame early.
                        var end = text.IndexOf(FrameTerminator, start, StringComparison.Ordinal);
                        if (end >= 0)
                            return NormalizeResponse(text.Substring(start, end - start + FrameTerminator.Length));
                    }
                }

                // Polling continues until the stopwatch passes the timeout, whether or not data
                // arrived, so a slow trickle of bytes cannot extend the wait.
                Thread.Sleep(10);
            }

            throw new TimeoutException($"'{responseCode}' cevap çerçevesi {responseTimeoutMs} ms içinde tamamlanmadı.");
        }

        /// <summary>
        /// Both the device reply "$XX" and a "%XX" frame count as a frame start. The earlier of the
        /// two wins. An exact echo of the command has already been taken out.
        /// </summary>
        private static int FindFrameStart(string value, string responseCode)
        {
            var deviceResponseIndex = value.IndexOf("$" + responseCode, StringComparison.Ordinal);
            var echoIndex = value.IndexOf("%" + responseCode, StringComparison.Ordinal);

            if (deviceResponseIndex >= 0)
                return echoIndex >= 0 ? Math.Min(deviceResponseIndex, echoIndex) : deviceResponseIndex;

            // -1 when neither prefix is present yet, which makes ReadResponseFrame keep polling.
            return echoIndex;
        }

        /// <summary>
        /// Removes CR and LF anywhere in the value, not only at its ends, then trims surrounding
        /// spaces.
        /// </summary>
        private static string NormalizeResponse(string value)
        {
            return value.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
        }

        /// <summary>
        /// Accepts only integers from 0 to 255 and pads them to three digits, so "7" becomes "007".
        /// Null, non-numeric or out-of-range input yields the fallback.
        /// </summary>
        private static string NormalizeDeviceId(string? value, string fallback)
        {
            if (int.TryParse(value, out var parsed) && parsed is >= 0 and <= 255)
                return parsed.ToString("D3");

            return fallback;
        }

        /// <summary>
        /// Produces the parity letter for the "8N1"-style description. Parity values without a
        /// letter show their enum name.
        /// </summary>
        private static string ParityToProtocolName(Parity parity) => parity switch
        {
            Parity.None => "N",
            Parity.Odd => "O",
            Parity.Even => "E",
            _ => parity.ToString()
        };

        /// <summary>
        /// Sends "%US" with the ID exactly as given and reads fixed positions: relay time at 6–7,
        /// mode at 13, card count at 14–17, and the master card as eight hex digits at 18–25,
        /// stored as decimal (for example "0000ABCD" becomes "43981"). It also resets the variant.
        /// Current applies only when the reply has 33 or more characters and character 27 is '0' or
        /// '1', which is then the Wiegand value; otherwise the variant is Legacy with Wiegand '0'.
        /// Every failure is rethrown as a plain Exception with a prefixed message.
        /// </summary>
        private DeviceSettings GetSettings(string devId)
        {
            try
            {
                var response = SendWithRetry("%US" + devId + FrameTerminator);
                if (!response.StartsWith("$US", StringComparison.Ordinal) || response.Length < 28)
                    throw new Exception("Geçersiz cevap");

                var relayTime = int.Parse(response.Substring(6, 2));
                var mode = response[13];
                var cardCount = int.Parse(response.Substring(14, 4));
                var masterCard = Convert.ToInt64(response.Substring(18, 8), 16);
                var currentPayloadLayout = response.Length >= 33 && response[27] is '0' or '1';
                _protocolVariant = currentPayloadLayout ? ProtocolVariant.Current : ProtocolVariant.Legacy;
                var wiegand = currentPayloadLayout ? response[27] : '0';

                return new DeviceSettings
                {
                    DeviceId = devId,
                    RelayTime = relayTime,
                    Mode = mode,
                    Wiegand = wiegand,
                    MasterCard = masterCard.ToString(),
                    CardCount = cardCount,
                };
            }
            catch (Exception ex)
            {
                throw new Exception("Ayarlar alınamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Non-throwing wrapper around GetSettings. On failure, settings is null.
        /// </summary>
        public bool TryGetSettings(string devId, out DeviceSettings? settings, out string error)
        {
            try
            {
                settings = GetSettings(devId);
                LastError = null;
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                settings = null;
                error = ex.Message;
                LastError = error;
                return false;
            }
        }

        /// <summary>
        /// Sends new settings and confirms them by reading them back. Relay times outside 1–30 are
        /// rejected before anything is sent. The Current layout appends "0", the Wiegand character
        /// and "00", while Legacy omits them. For example, ID "001", relay 5, new ID "002", mode 1,
        /// master "43981" and Wiegand '0' give "%DS001050002010000ABCD0000**". Parse errors, such
        /// as a non-numeric master card, end in the catch with false.
        /// </summary>
        public bool SetSettings(DeviceSettings s)
        {
            try
            {
                if (s.RelayTime < 1 || s.RelayTime > 30)
                {
                    LastError = "Röle süresi 1 ile 30 saniye arasında olmalıdır.";
                    return false;
                }

                // "X8" yields at least eight uppercase hex digits, so 43981 becomes "0000ABCD".
                var masterCardHex = long.Parse(s.MasterCard).ToString("X8").PadLeft(8, '0');
                var command = _protocolVariant == ProtocolVariant.Legacy
                    ? $"%DS{s.DeviceId}{s.RelayTime:00}0{s.NewDeviceId}0{s.Mode}{masterCardHex}**"
                    : $"%DS{s.DeviceId}{s.RelayTime:00}0{s.NewDeviceId}0{s.Mode}{masterCardHex}0{s.Wiegand}00**";
                var response = SendWithRetry(command);

                // Since && binds tighter than ||, this rejects a reply that has neither a "$DS"
                // nor a "%DS" prefix, or one that contains no 'O' at all.
                if (!response.StartsWith("$DS", StringComparison.Ordinal) &&
                    !response.StartsWith("%DS", StringComparison.Ordinal) ||
                    !response.Contains('O'))
                {
                    LastError = "Cihaz ayar değişikliğini kabul etmedi.";
                    return false;
                }

                // The read-back addresses NewDeviceId, the ID the command asked the device to
                // take, and it also refreshes the protocol variant.
                var saved = GetSettings(s.NewDeviceId);
                // Wiegand is compared only when the variant just refreshed by GetSettings is not
                // Legacy.
                if (saved.RelayTime != s.RelayTime || (SupportsWiegandConfiguration && saved.Wiegand != s.Wiegand))
                {
                    LastError = "Girilen ayar cihazda kaydedilemedi.";
                    return false;
                }

                LastError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Ayarlar gönderilemedi: " + ex.Message;
                return false;
            }
        }

        public bool TriggerRelay(string deviceId)
        {
            // Success means the reply frame contains an 'O' anywhere. The device ID is sent as
            // given, without normalization.
            try { return SendWithRetry("%DT" + deviceId + FrameTerminator).Contains('O'); }
            catch (Exception ex)
            {
                LastError = "Röle tetiklenemedi: " + ex.Message;
                return false;
            }
        }

        public bool Mute(string deviceId)
        {
            // The digit after the ID selects the sound state: "1" here and "2" in Unmute.
            try { return SendWithRetry("%MB" + deviceId + "1**").Contains('O'); }
            catch (Exception ex)
            {
                LastError = "Ses kapatma işlemi başarısız: " + ex.Message;
                return false;
            }
        }

        public bool Unmute(string deviceId)
        {
            try { return SendWithRetry("%MB" + deviceId + "2**").Contains('O'); }
            catch (Exception ex)
            {
                LastError = "Ses açma işlemi başarısız: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends "%UC" with the normalized ID and collects card records until a "UF" completion
        /// frame arrives or 2000 ms pass with no new data, since the stopwatch restarts on every
        /// chunk. Nothing is retried, and the lock is held for the whole read, so other commands
        /// wait. If the quiet period ends after some cards were read, they are returned with
        /// completionConfirmed still false. If none were read, a TimeoutException is thrown.
        /// </summary>
        private List<string> ReadUserList(string deviceId, Action<int, string>? onProgress, out bool completionConfirmed)
        {
            var users = new List<string>();
            completionConfirmed = false;
            var command = NormalizeCommand("%UC" + NormalizeDeviceId(deviceId, "001") + FrameTerminator);

            lock (_portLock)
            {
                var port = GetOpenPort();
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                port.Write(command + CommandTerminator);

                var buffer = new System.Text.StringBuilder();
                var stopwatch = Stopwatch.StartNew();

                while (stopwatch.ElapsedMilliseconds < 2000)
                {
                    var chunk = port.ReadExisting();
                    if (!string.IsNullOrEmpty(chunk))
                    {
                        buffer.Append(chunk);
                        stopwatch.Restart();
                    }

                    // The unparsed remainder is rescanned on every pass, even without a new chunk.
                    // Whatever TryExtractUserListFrame leaves over becomes the new buffer below.
                    var pending = buffer.ToString();
                    var completionFrameFound = false;
                    while (TryExtractUserListFrame(ref pending, out var frame))
                    {
                        // An echo of the command is not a card record.
                        if (frame == command)
                            continue;

                        if (frame.StartsWith("$UF", StringComparison.Ordinal) ||
                            frame.StartsWith("%UF", StringComparison.Ordinal))
                        {
                            completionConfirmed = true;
                            completionFrameFound = true;
                            break;
                        }

                        // A short record aborts the whole read with an exception, discarding the
                        // cards gathered so far.
                        if (frame.Length < 14)
                            throw new InvalidOperationException("Kart listesi cevabında eksik kart kaydı var.");

                        // For a record such as "$UC0010000ABCD", positions 6–13 hold "0000ABCD",
                        // which becomes the decimal string "43981".
                        var decimalCard = Convert.ToInt64(frame.Substring(6, 8), 16).ToString();
                        // A card seen more than once is stored and reported only once, and
                        // progress reports the running count of distinct cards.
                        if (!users.Contains(decimalCard))
                        {
                            users.Add(decimalCard);
                            onProgress?.Invoke(users.Count, decimalCard);
                        }
                    }

                    buffer = new System.Text.StringBuilder(pending);
                    if (completionFrameFound)
                        return users;
                    Thread.Sleep(10);
                }
            }

            // Reached only when the quiet timeout ends the loop without a completion frame.
            if (users.Count > 0)
                return users;

            throw new TimeoutException("Kart listesi cihazdan alınamadı.");
        }

        /// <summary>
        /// Non-throwing wrapper around ReadUserList. On failure, users is null and
        /// completionConfirmed is false.
        /// </summary>
        public bool TryReadUserList(
            string deviceId,
            Action<int, string>? onProgress,
            out List<string>? users,
            out bool completionConfirmed,
            out string error)
        {
            try
            {
                users = ReadUserList(deviceId, onProgress, out completionConfirmed);
                LastError = null;
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                users = null;
                completionConfirmed = false;
                error = ex.Message;
                LastError = error;
                return false;
            }
        }

        /// <summary>
        /// Takes effect on the next TryOpen, because an already open port keeps its rate.
        /// </summary>
        public void ForceBaudRateForManual(int baud) => BaudRate = baud;

        public bool SetDeviceMode(string deviceId, string mode)
        {
            try
            {
                var command = "%MW" + deviceId + mode + FrameTerminator;
                var response = SendWithRetry(command);
                // Only a "$MW" reply with 'O' at index 6 counts as success. A reply too short for
                // that index throws and is reported as a failure.
                return response.StartsWith("$MW") && response[6] == 'O';
            }
            catch (Exception ex) { LastError = "Cihaz modu değiştirilemedi: " + ex.Message; return false; }
        }

        /// <summary>
        /// Accepts a "$AI" reply containing 'O' anywhere, a reply of exactly "O" or "OK", or an
        /// empty reply.
        /// </summary>
        public bool SetAntenna(string deviceId, string antennaNumber)
        {
            try
            {
                var command = "%AI" + deviceId + antennaNumber + FrameTerminator;
                var response = SendWithRetry(command);
                if (string.IsNullOrWhiteSpace(response))
                    return true;
                if (response.StartsWith("$AI") && response.Contains('O')) return true;
                if (response == "O" || response == "OK") return true;
                return false;
            }
            catch (Exception ex) { LastError = "Anten ayarı gönderilemedi: " + ex.Message; return false; }
        }

        public bool MuteAntenna(string deviceId)
        {
            try
            {
                // "1" mutes and "0" in UnmuteAntenna unmutes. Only a "$AB" reply with 'O' at index
                // 6 counts as success.
                var cmd = "%AB" + deviceId + "1**";
                var response = SendWithRetry(cmd);
                if (response.StartsWith("$AB")) return response[6] == 'O';
                return false;
            }
            catch (Exception ex) { LastError = "Anten sesi kapatılamadı: " + ex.Message; return false; }
        }

        public bool UnmuteAntenna(string deviceId)
        {
            try
            {
                var cmd = "%AB" + deviceId + "0**";
                var response = SendWithRetry(cmd);
                if (response.StartsWith("$AB")) return response[6] == 'O';
                return false;
            }
            catch (Exception ex) { LastError = "Anten sesi açılamadı: " + ex.Message; return false; }
        }

        /// <summary>
        /// Waits 300 ms, then sends one "%NC" frame per card with the decimal ID converted to hex.
        /// Each card gets up to 10 single-attempt exchanges with a 1000 ms timeout and 50 ms
        /// pauses. Cards never acknowledged are collected and returned while the loop moves on. An
        /// unparsable ID throws ArgumentException, which stops the remaining cards. An empty list
        /// sends nothing, so the percentage division never runs.
        /// </summary>
        private List<string> SendUserList(string deviceId, List<string> users, Action<int, string>? onProgress = null)
        {
            var failedUsers = new List<string>();
            Thread.Sleep(300);
            var total = users.Count;
            var processed = 0;

            foreach (var decimalId in users)
            {
                processed++;
                // Progress is a truncated percentage reported before each card is sent; card 3 of
                // 8 reports 37.
                onProgress?.Invoke((int)((processed * 100.0) / total), decimalId);

                var hexId = DecToHexString(decimalId);
                var cmd = "%NC" + deviceId + hexId + FrameTerminator;
                var success = false;

                for (int attempt = 1; attempt <= 10 && !success; attempt++)
                {
                    try
                    {
                        var response = SendWithRetry(cmd, attempts: 1, responseTimeoutMs: 1000);
                        // Acknowledgement requires "$NC" somewhere in the reply and an 'O'
                        // anywhere in it.
                        if (response.Contains("$NC") && response.Contains('O'))
                        { success = true; break; }
                        Thread.Sleep(50);
                    }
                    catch { Thread.Sleep(50); }
                }

                if (!success) failedUsers.Add(decimalId);
            }
            return failedUsers;
        }

        /// <summary>
        /// True means the loop finished, even if failedUsers is non-empty. False means an exception
        /// escaped, such as an invalid card ID.
        /// </summary>
        public bool TrySendUserList(
            string deviceId,
            List<string> users,
            Action<int, string> onProgress,
            out List<string>? failedUsers,
            out string error)
        {
            try
            {
                failedUsers = SendUserList(deviceId, users, onProgress);
                LastError = null;
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                failedUsers = null;
                error = ex.Message;
                LastError = error;
                return false;
            }
        }

        /// <summary>
        /// For example, "43981" becomes "0000ABCD". Values wider than eight hex digits keep all
        /// their digits.
        /// </summary>
        private string DecToHexString(string decimalNumber)
        {
            if (!long.TryParse(decimalNumber, out var value))
                throw new ArgumentException("Geçersiz kart ID: " + decimalNumber);

            return value.ToString("X").PadLeft(8, '0');
        }

        /// <summary>
        /// A single attempt that waits up to 120000 ms. Success requires a "$EC" reply with 'O' at
        /// index 6. Any exception is replaced by a fixed message without its original text.
        /// </summary>
        public bool DeleteAllUsers(string deviceId)
        {
            try
            {
                var response = SendWithRetry("%EC" + deviceId + FrameTerminator, attempts: 1, responseTimeoutMs: 120000);
                return response.StartsWith("$EC", StringComparison.Ordinal) &&
                       response.Length > 6 &&
                       response[6] == 'O';
            }
            catch
            {
                LastError = "Cihazdaki kartlar silinemedi veya cihazdan yanıt alınamadı.";
                return false;
            }
        }

        /// <summary>
        /// Finds the first prefix and the "**" after it. A complete frame is returned and the
        /// buffer keeps only the text after it. If only the start has arrived, text before the
        /// prefix is dropped and the result is false. If the prefix is absent, the buffer is left
        /// unchanged.
        /// </summary>
        private static bool TryExtractFrame(ref string buffer, string prefix, out string frame)
        {
            var start = buffer.IndexOf(prefix, StringComparison.Ordinal);
            if (start < 0)
            {
                frame = string.Empty;
                return false;
            }

            var end = buffer.IndexOf(FrameTerminator, start, StringComparison.Ordinal);
            if (end < 0)
            {
                buffer = buffer.Substring(start);
                frame = string.Empty;
                return false;
            }

            frame = buffer.Substring(start, end - start + FrameTerminator.Length);
            buffer = buffer.Substring(end + FrameTerminator.Length);
            return true;
        }

        /// <summary>
        /// Cuts the next user-list frame from the front of the buffer, after dropping any text
        /// before the earliest "UC"/"UF" prefix. A frame ends at "**" or at the first CR/LF,
        /// whichever comes first. "**" stays in the frame, while a line break is consumed but not
        /// kept. With neither present, a 14-character frame is accepted only if it is a "UF" frame
        /// or a "UC" record whose positions 6–13 are hex digits. For example,
        /// "$UC0010000ABCD$UC00..." yields "$UC0010000ABCD".
        /// </summary>
        private static bool TryExtractUserListFrame(ref string buffer, out string frame)
        {
            var start = FindUserListFrameStart(buffer);
            if (start < 0)
            {
                // Ön eki bozuk gelen byte'lar biriktirilmesin. Kısmi bir ön ek 32 karaktere kadar korunur.
                buffer = buffer.Length > 32 ? buffer.Substring(buffer.Length - 32) : buffer;
                frame = string.Empty;
                return false;
            }

            if (start > 0)
                buffer = buffer.Substring(start);

            var delimiterIndex = buffer.IndexOf(FrameTerminator, StringComparison.Ordinal);
            var terminatorIndex = buffer.IndexOfAny(new[] { '\r', '\n' });
            var end = delimiterIndex >= 0 && (terminatorIndex < 0 || delimiterIndex < terminatorIndex)
                ? delimiterIndex + FrameTerminator.Length
                : terminatorIndex;

            if (end >= 0)
            {
                frame = NormalizeResponse(buffer.Substring(0, end));
                buffer = buffer.Substring(delimiterIndex >= 0 && (terminatorIndex < 0 || delimiterIndex < terminatorIndex)
                    ? end
                    : terminatorIndex + 1);
                return true;
            }

            // A completion frame without a terminator is taken at 14 characters once that many are
            // buffered. A shorter fragment waits for more data.
            if (buffer.Length >= 14 &&
                (buffer.StartsWith("$UF", StringComparison.Ordinal) ||
                 buffer.StartsWith("%UF", StringComparison.Ordinal)))
            {
                frame = buffer.Substring(0, 14);
                buffer = buffer.Substring(14);
                return true;
            }

            // Sabit uzunluklu kart kayitlari terminator olmadan da okunmuş olabilir.
            if (buffer.Length >= 14 &&
                (buffer.StartsWith("$UC", StringComparison.Ordinal) ||
                 buffer.StartsWith("%UC", StringComparison.Ordinal)) &&
                buffer.Substring(6, 8).All(Uri.IsHexDigit))
            {
                frame = buffer.Substring(0, 14);
                buffer = buffer.Substring(14);
                return true;
            }

            frame = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns the earliest position of any of the four prefixes, or -1 when none occurs.
        /// </summary>
        private static int FindUserListFrameStart(string buffer)
        {
            var indexes = new[]
            {
                buffer.IndexOf("$UC", StringComparison.Ordinal),
                buffer.IndexOf("%UC", StringComparison.Ordinal),
                buffer.IndexOf("$UF", StringComparison.Ordinal),
                buffer.IndexOf("%UF", StringComparison.Ordinal)
            };

            return indexes.Where(index => index >= 0).DefaultIfEmpty(-1).Min();
        }
    }
}
