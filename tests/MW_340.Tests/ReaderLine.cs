using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MW_340.Enums;
using MW_340.Services;

namespace MW_340.Tests
{
    /// <summary>
    /// A reader of the test's own, with a state no other test has touched: stubs/reader-line.sh
    /// on a pseudo-terminal of its own, held open until Dispose closes the script's input. The
    /// test run itself is started under that script, which preloads what SerialPort.Open needs.
    /// </summary>
    internal sealed class ReaderLine : IDisposable
    {
        private readonly Process process;

        public string Port { get; } = Path.Combine(Path.GetTempPath(), "mw340-reader-" + Guid.NewGuid().ToString("N"));

        public ReaderLine(string options = "")
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(root, "stubs", "reader-line.sh")}\" {options} -- cat")
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            start.EnvironmentVariables["READER_PORT"] = Port;
            process = Process.Start(start)!;
            var watch = Stopwatch.StartNew();
            while (!File.Exists(Port) && watch.ElapsedMilliseconds < 20000)
                Thread.Sleep(20);
            Assert.True(File.Exists(Port), "the reader stand-in did not start");
        }

        /// <summary>
        /// A DeviceService with the port open, as the program's connect leaves it.
        /// </summary>
        public DeviceService Open()
        {
            var device = new DeviceService(DeviceModel.MW340);
            Assert.True(device.TryOpen(Port, out var error), error);
            return device;
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            process.WaitForExit(10000);
        }
    }
}
