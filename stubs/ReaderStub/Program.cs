// Stand-in for one RFID card reader (a device these machines lack), not part of the program.
// It reads command frames ("%...**" and CR) on standard input and answers them on standard output
// as the reader's serial protocol and src/Services/DeviceService.cs describe, from state kept in
// memory. stubs/reader-line.sh puts it on the far end of a pseudo-terminal.
//
// Options: --id N (device ID, default 1), --model 0-3 (model digit, default 0), --legacy (a reader
// of the older layout: no %DVV/%DVC answers, 28-character %US reply, %DS without Wiegand), --echo
// (each command frame is sent back before its reply, as some readers and adapters do).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ReaderStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var reader = new Reader();
            var echo = false;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--id" when i + 1 < args.Length && int.TryParse(args[i + 1], out var id) && id is >= 0 and <= 255:
                        reader.Id = id.ToString("D3");
                        i++;
                        break;
                    case "--model" when i + 1 < args.Length && args[i + 1] is "0" or "1" or "2" or "3":
                        reader.Model = args[++i][0];
                        break;
                    case "--legacy":
                        reader.Legacy = true;
                        break;
                    case "--echo":
                        echo = true;
                        break;
                    default:
                        Console.Error.WriteLine("usage: ReaderStub [--id 0-255] [--model 0-3] [--legacy] [--echo]");
                        return 2;
                }
            }

            var input = Console.OpenStandardInput();
            var output = Console.OpenStandardOutput();
            var frame = new StringBuilder();
            int value;
            while ((value = input.ReadByte()) >= 0)
            {
                if (value != '\r' && value != '\n')
                {
                    frame.Append((char)value);
                    continue;
                }

                var command = frame.ToString().Trim();
                frame.Clear();
                var reply = (echo && command.Length > 0 ? command + "\r" : "") + reader.Answer(command);
                if (reply.Length == 0)
                    continue;
                var bytes = Encoding.ASCII.GetBytes(reply);
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }

            return 0;
        }
    }

    internal sealed class Reader
    {
        private const string Version = "V1.0";

        public string Id { get; set; } = "001";
        public char Model { get; set; } = '0';
        public bool Legacy { get; set; }

        private int relaySeconds = 3;
        private char mode = '0';
        private char wiegand = '0';
        private uint masterCard;
        private readonly List<uint> cards = new();

        /// <summary>
        /// The reply frames to one command, or null where the reader stays silent: a frame it does
        /// not know, or one addressed to another device ID.
        /// </summary>
        public string? Answer(string command)
        {
            if (command.Length < 6 || command[0] != '%' || !command.EndsWith("**", StringComparison.Ordinal))
                return null;

            var body = command.Substring(1, command.Length - 3);
            if (body is "DVV" or "DVC")
                return Legacy ? null : Frame(body + Id + Model + (body == "DVV" ? Version : ""));
            if (body.Length < 5 || body.Substring(2, 3) != Id)
                return null;

            var data = body.Substring(5);
            switch (body.Substring(0, 2))
            {
                case "US" when data.Length == 0:
                    return Settings();
                case "DS":
                    return WriteSettings(data);
                case "DT" when data.Length == 0:
                case "MB" when data is "1" or "2":
                case "AI" when data is "1" or "2":
                case "AB" when data is "0" or "1":
                    return Done(body);
                case "MW" when data is "0" or "1" or "2" or "3":
                    var reply = Done(body);
                    Model = data[0];
                    return reply;
                case "NC" when TryParseCard(data, out var card):
                    if (!cards.Contains(card))
                        cards.Add(card);
                    return Done(body);
                case "EC" when data.Length == 0:
                    cards.Clear();
                    return Done(body);
                case "UC" when data.Length == 0:
                    return string.Concat(cards.Select(c => Frame("UC" + Id + c.ToString("X8")))) + Frame("UF" + Id);
                default:
                    return null;
            }
        }

        private string Settings()
        {
            var common = $"US{Id}{relaySeconds:00}0{Id}0{mode}{cards.Count:0000}{masterCard:X8}";
            return Frame(Legacy ? common : common + $"0{wiegand}00{Model}");
        }

        /// <summary>
        /// Takes relay seconds, "0", new ID, "0", mode, master card in 8 hex digits and, on a
        /// current reader, "0", wiegand, "00". The reply comes under the ID the frame was sent to.
        /// </summary>
        private string? WriteSettings(string data)
        {
            if (data.Length != (Legacy ? 16 : 20) || data[2] != '0' || data[6] != '0' ||
                !int.TryParse(data.Substring(0, 2), out var relay) ||
                !int.TryParse(data.Substring(3, 3), out var newId) || newId > 255 ||
                data[7] is not ('0' or '1' or '2') ||
                !TryParseCard(data.Substring(8, 8), out var master) ||
                !Legacy && (data.Substring(16, 1) + data.Substring(18) != "000" || data[17] is not ('0' or '1')))
                return null;

            var reply = Done("DS" + Id);
            relaySeconds = relay;
            Id = newId.ToString("D3");
            mode = data[7];
            masterCard = master;
            if (!Legacy)
                wiegand = data[17];
            return reply;
        }

        private static bool TryParseCard(string hex, out uint card) =>
            uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out card) && hex.Length == 8;

        /// <summary>
        /// The acknowledgement: code, device ID and "O", as in "$EC001O**".
        /// </summary>
        private static string Done(string codeAndId) => Frame(codeAndId.Substring(0, 5) + "O");

        private static string Frame(string content) => "$" + content + "**\r";
    }
}
