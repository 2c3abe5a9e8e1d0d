using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Utilities;
using Xunit;

namespace DeviceFirmwareUpdaterPC.Tests
{
    /// <summary>
    /// Uploads through MonitorPage, created as UpdaterForm.StartTheUpload creates it, to the stand-in
    /// transmitter of stubs/goes_transmitter.py on a COM port in the working folder.
    /// </summary>
    public class UploadTests
    {
        internal static string Stub(string name)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", name)))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", name);
        }

        /// <summary>
        /// The stand-in transmitter on COMn for as long as the test lasts.
        /// </summary>
        private sealed class Transmitter : IDisposable
        {
            private readonly Process _process;
            private readonly string _port;

            public Transmitter(int port, string arguments)
            {
                _port = "COM" + port;
                Received = Path.GetFullPath(_port + ".bin");
                File.Delete(Received);
                _process = Process.Start(new ProcessStartInfo("python3",
                    $"{Stub("goes_transmitter.py")} {_port} --output {Received} {arguments}") { UseShellExecute = false });
                for (var wait = 0; wait < 100 && !File.Exists(_port); wait++)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }

            public string Received { get; }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
                File.Delete(_port);
                File.Delete(Received);
            }
        }

        /// <summary>
        /// Shows the monitor window until its status shows the final text, then closes it as the
        /// user would, and returns the status text.
        /// </summary>
        internal static string Show(Context context, string finalText, string serialNumber = null)
        {
            var monitor = new MonitorPage(new UploadData(false, context.Copy)) { StartPosition = FormStartPosition.CenterScreen };
            _ = monitor.Handle;
            var status = monitor.Controls.OfType<RichTextBox>().Single();
            var deadline = DateTime.Now.AddSeconds(120);
            var timer = new Timer { Interval = 200 };
            string text = null;
            timer.Tick += (sender, e) =>
            {
                // The serial number prompt runs on the upload thread; it is answered there.
                var prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Information Required");
                if (prompt != null && serialNumber != null)
                {
                    var answer = serialNumber;
                    serialNumber = null;
                    prompt.BeginInvoke((MethodInvoker)(() =>
                    {
                        prompt.Controls.OfType<TextBox>().Single().Text = answer;
                        prompt.AcceptButton.PerformClick();
                    }));
                }
                if (status.Text.Contains(finalText) || DateTime.Now > deadline)
                {
                    timer.Stop();
                    text = status.Text;
                    monitor.Close();
                }
            };
            timer.Start();
            monitor.ShowDialog();
            timer.Dispose();
            return text;
        }

        private static string Upload(ModelType model, int port, string hexName, string finalText, string serialNumber = null)
        {
            return Show(new Context { Device = DeviceType.GOES, Model = model, Port = port, HexFilenameAndPath = hexName },
                finalText, serialNumber);
        }

        [Fact]
        public void G6UploadSendsTheImageAtItsLoadAddressAndRecordsTheTransmitter()
        {
            var data = HexImage.Data(3000);
            HexImage.Write("G61_APP_V2.7-COM11.HEX", 0x08004000, data);
            File.Delete(Constants.SERIAL_FIRMWARE_FILENAME);
            var freed = 0;
            UpdaterForm.PortFinishedHandler portFinished = port => freed = port;
            MonitorPage.PortFinished += portFinished;
            try
            {
                using (var transmitter = new Transmitter(11, "--device-id G61 --firmware 2.3 --serial 4711"))
                {
                    var status = Upload(ModelType.G6, 11, "G61_APP_V2.7-COM11.HEX", "Duration of update");

                    Assert.Contains("G6 has been successfully updated to V2.7.", status);
                    var expected = new byte[] { 0x08, 0x00, 0x40, 0x00 }.Concat(data).Concat(Enumerable.Repeat((byte)0x5A, 72));
                    Assert.Equal(expected, File.ReadAllBytes(transmitter.Received));
                    Assert.EndsWith(",4711,2.3", File.ReadAllLines(Constants.SERIAL_FIRMWARE_FILENAME).Last());
                }
                Assert.Equal(11, freed);
                Assert.False(File.Exists("G61_APP_V2.7-COM11.HEX"));
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "G61_APP_V2.7-COM11.fwb")));
            }
            finally
            {
                MonitorPage.PortFinished -= portFinished;
                File.Delete(Constants.SERIAL_FIRMWARE_FILENAME);
            }
        }

        [Fact]
        public void G5UploadSendsTheImageAtItsLoadAddress()
        {
            var data = HexImage.Data(1500);
            HexImage.Write("G5_APP_V2.7-COM12.HEX", 0x01004000, data);
            using (var transmitter = new Transmitter(12, "--device-id G5 --firmware 2.5"))
            {
                var status = Upload(ModelType.G5, 12, "G5_APP_V2.7-COM12.HEX", "Duration of update");

                Assert.Contains("G5 has been successfully updated to V2.7.", status);
                var expected = new byte[] { 0x01, 0x00, 0x40, 0x00 }.Concat(data).Concat(Enumerable.Repeat((byte)0x5A, 548));
                Assert.Equal(expected, File.ReadAllBytes(transmitter.Received));
            }
        }

        [Fact]
        public void FileForAnotherLoadAddressEndsTheUploadBeforeAnyTransfer()
        {
            HexImage.Write("G61_APP_V2.7-COM22.HEX", 0x01004000, HexImage.Data(100));
            using (var transmitter = new Transmitter(22, "--device-id G61 --firmware 2.3"))
            {
                var status = Upload(ModelType.G6, 22, "G61_APP_V2.7-COM22.HEX", "Failed to update the G6 to V2.7.");

                Assert.Contains("Upload aborted. Invalid application load address!", status);
                Assert.Contains("Firmware update failed!", status);
                Assert.DoesNotContain("Exception", status);
                Assert.False(File.Exists(transmitter.Received));
            }
        }

        [Fact]
        public void FrameWhoseBytesPauseWithinTheReadTimeoutIsStillRead()
        {
            HexImage.Write("G61_APP_V2.7-COM18.HEX", 0x08004000, HexImage.Data(2000));
            using (new Transmitter(18, "--device-id G61 --firmware 2.3 --pause-ms 300"))
            {
                var status = Upload(ModelType.G6, 18, "G61_APP_V2.7-COM18.HEX", "to V2.7.");

                Assert.Contains("G6 has been successfully updated to V2.7.", status);
            }
        }

        [Fact]
        public void ClosingAfterAFileNameThatDoesNotParseDeletesTheCopy()
        {
            HexImage.Write("G61-APP-V2.7-COM19.hex", 0x08004000, HexImage.Data(100));
            using (new Transmitter(19, "--device-id G61 --firmware 2.3"))
            {
                var status = Upload(ModelType.G6, 19, "G61-APP-V2.7-COM19.hex", "GOES version check failed");

                Assert.Contains("Firmware file is not a valid version", status);
            }
            Assert.False(File.Exists("G61-APP-V2.7-COM19.hex"));
        }

        [Fact]
        public void FileOfAnotherMajorVersionIsRefusedBeforeAnyTransfer()
        {
            HexImage.Write("G61_APP_V3.0-COM13.HEX", 0x08004000, HexImage.Data(100));
            using (var transmitter = new Transmitter(13, "--device-id G61 --firmware 2.3"))
            {
                var status = Upload(ModelType.G6, 13, "G61_APP_V3.0-COM13.HEX", "GOES version check failed");

                Assert.Contains("Cannot update GOES device from one major version to another. (Version: 2.3 to version: 3.0)", status);
                Assert.DoesNotContain(Constants.STARTNG_UPLOAD_MSG, status);
                Assert.False(File.Exists(transmitter.Received));
            }
        }

        [Fact]
        public void G5FileOnAG61TransmitterFailsAsIncompatible()
        {
            HexImage.Write("G5_APP_V2.7-COM14.HEX", 0x01004000, HexImage.Data(100));
            using (var transmitter = new Transmitter(14, "--device-id G61 --firmware 2.3"))
            {
                var status = Upload(ModelType.G5, 14, "G5_APP_V2.7-COM14.HEX", "Incompatible firmware for selected model");

                Assert.Contains("Firmware update failed!", status);
                Assert.Contains("Incompatible firmware for selected model G5. Please try again.", status);
                Assert.Equal(UploadResultCode.IncompatibleType, Manager.Instance.GetProperties(14).UploadResultCode);
                Assert.False(File.Exists(transmitter.Received));
            }
        }

        [Fact]
        public void SilentApplicationTakesTheLastFirmwareRecordedForTheEnteredSerialNumber()
        {
            HexImage.Write("G61_APP_V2.7-COM15.HEX", 0x08004000, HexImage.Data(100));
            File.WriteAllLines(Constants.SERIAL_FIRMWARE_FILENAME, new[] { "12/1/2026 9:00:00 AM,4711,2.1", "12/2/2026 9:00:00 AM,4711,2.3" });
            try
            {
                using (new Transmitter(15, "--silent-application"))
                {
                    var status = Upload(ModelType.G6, 15, "G61_APP_V2.7-COM15.HEX", "Duration of update", "4711");

                    Assert.Contains("GOES application is NOT running. Attempt 3 of 3", status);
                    Assert.Contains("Serial number 4711 , Last known firmware version 2.3", status);
                    Assert.Contains("G6 has been successfully updated to V2.7.", status);
                }
            }
            finally
            {
                File.Delete(Constants.SERIAL_FIRMWARE_FILENAME);
            }
        }

        [Fact]
        public void PortWithNoTransmitterEndsTheUploadBeforeAnyTransfer()
        {
            HexImage.Write("G61_APP_V2.7-COM16.HEX", 0x08004000, HexImage.Data(100));
            using (new Pty("COM16"))
            {
                var status = Upload(ModelType.G6, 16, "G61_APP_V2.7-COM16.HEX", "Device type check failed");

                Assert.Contains("No boot code version detected. Attempt 3 of 3", status);
                Assert.Contains("Error: Device not detected on COM16", status);
                Assert.DoesNotContain(Constants.STARTNG_UPLOAD_MSG, status);
            }
        }

        [Fact]
        public void PortThatIsGoneEndsTheUploadBeforeAnyTransfer()
        {
            var status = Upload(ModelType.G6, 23, "G61_APP_V2.7-COM23.HEX", "Device type check failed");

            Assert.Contains("The port COM23 does not exist", status);
        }
    }
}
