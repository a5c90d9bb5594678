using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using QRCoder;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.FenleTia.Properties;
using SbpBank;
using Xunit;

namespace Resto.Front.Api.FenleTia.Tests
{
    public class DisplayTests : PluginTest
    {
        private const string Payload = "https://qr.nspk.ru/AD1?type=02&sum=100&purpose=Оплата";
        private static readonly CustomerScreen Screen = new CustomerScreen(0, Path.Combine(Path.GetTempPath(), "fenletia-customer-qr.gif"));

        public DisplayTests()
        {
            Settings.Default["customer_qr_url"] = Screen.Url;
            lock (Screen.Received)
                Screen.Received.Clear();
        }

        private static string Run(string program, string arguments)
        {
            // Only standard output is captured and returned trimmed, for example the speed printed
            // by stty.
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
                return process.StandardOutput.ReadToEnd().Trim();
        }

        /// <summary>
        /// Against a pseudo-terminal pair standing for the device, kept open while the process runs as the
        /// plugin keeps its port: a port that can't be opened warns the cashier on hide; then the plugin's
        /// end gets the QR and the clear commands at the device's speed.
        /// </summary>
        private static void CheckSerialDevice(int type, string warning, string speed, string payload, byte[] shown, byte[] cleared)
        {
            Settings.Default["qr_display_type"] = type;
            // A path that doesn't exist, so the first Hide has to fail to open the port and warn.
            Settings.Default["qr_display_com"] = "/dev/fenletia-missing";
            Helper.Hide();
            Assert.Contains(warning, Host.Messages);

            // A unique name keeps each run's pseudo-terminals apart.
            string link = Path.Combine(Path.GetTempPath(), "fenletia-pty-" + Guid.NewGuid().ToString("N"));
            // socat makes the pair and ends with this process.
            Process.Start(new ProcessStartInfo("sh", $"-c \"socat pty,raw,echo=0,link={link}-plugin pty,raw,echo=0,link={link}-device & "
                + $"while kill -0 {Process.GetCurrentProcess().Id} 2>/dev/null; do sleep 1; done; kill $!; wait\"") { UseShellExecute = false });
            // socat creates the links asynchronously, so the test waits for both.
            WaitFor(() => File.Exists(link + "-plugin") && File.Exists(link + "-device"));
            // The timeout makes missing bytes fail the test instead of hanging it.
            var device = new SerialPort(link + "-device") { ReadTimeout = 5000 };
            device.Open();
            Settings.Default["qr_display_com"] = link + "-plugin";
            Helper.Show(payload, 1m);
            Assert.Equal(shown, Read(device, shown.Length));
            // Read after Show while the plugin still holds its end open, so stty reports the speed
            // the plugin set on it.
            Assert.Equal(speed, Run("stty", $"-F {link}-plugin speed"));
            Helper.Hide();
            Assert.Equal(cleared, Read(device, cleared.Length));
        }

        private static byte[] Read(SerialPort device, int count)
        {
            var bytes = new byte[count];
            // SerialPort.Read can return fewer bytes than asked, so it loops until count is
            // reached.
            for (int read = 0; read < count;)
                read += device.Read(bytes, read, count - read);
            return bytes;
        }

        [Fact]
        public void SerialDisplayGetsQrAndClearLines()
        {
            const string link = "https://qr.nspk.ru/AD1?type=02&sum=100";
            CheckSerialDevice(1, "Telemetron: невозможно подключиться к дисплею", "2400", link,
                Encoding.ASCII.GetBytes("qr=" + link + "\n"), Encoding.ASCII.GetBytes("img=\n\n"));
        }

        [Fact]
        public void MertechGetsTheFramedQrAndClearFrame()
        {
            // The 200 zeros push the UTF-8 payload past 256 bytes: 47 ASCII bytes plus 6 Cyrillic
            // letters at 2 bytes each makes 59, plus 200 gives 259.
            string text = Payload + new string('0', 200);
            byte[] payload = Encoding.UTF8.GetBytes(text);
            // The fifth byte is the length minus 256 (259 → 3), which fits only because the
            // payload is between 256 and 511 bytes long.
            byte[] frame = new byte[] { 2, 0xF2, 2, 1, (byte)(payload.Length - 256) }.Concat(payload).Concat(new byte[] { 2, 0xF2, 3 }).ToArray();
            CheckSerialDevice(3, "Mertech: невозможно подключиться к дисплею", "115200", text, frame, new byte[] { 2, 0xF0, 3, 0x43, 0x4C, 0x53, 3 });
        }

        [Fact]
        public void Qr3GetsQrThenClearAndOff()
        {
            // Type 4 warns with the same Mertech text as type 3.
            CheckSerialDevice(4, "Mertech: невозможно подключиться к дисплею", "9600", Payload,
                Encoding.UTF8.GetBytes("[QR]" + Payload + "\r\n"), Encoding.UTF8.GetBytes("[CQ]\r\n[OFF]\r\n"));
        }

        [Fact]
        public void CustomerScreenShowsTheQrImageAndHides()
        {
            // Type 2 is the networked customer screen.
            Settings.Default["qr_display_type"] = 2;
            Helper.Show(Payload, 1500m);
            Helper.Hide();
            var (showPath, show) = Screen.Received[0];
            Assert.Equal("api/qr/show", showPath);
            Assert.Equal("SampleQR", (string)show["id"]);
            Assert.Equal(Settings.Default.before_qr_text, (string)show["data"]["text"]);
            Assert.Equal(1500m, (decimal)show["data"]["sum"]);
            string image = (string)show["data"]["qr"];
            Assert.StartsWith("data:image/gif;base64,", image);
            // The prefix "data:image/gif;base64," is 22 characters, so Substring(22) leaves only
            // the base64 data.
            using (var bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(image.Substring(22)))))
            using (var data = new QRCodeGenerator().CreateQrCode(Payload, QRCodeGenerator.ECCLevel.Q))
            {
                // Each module is drawn as a 20-pixel square. Sampling the centre of each square
                // (offset 10) compares dark pixels with set modules of a level-Q code for the same
                // payload.
                var modules = data.ModuleMatrix;
                Assert.Equal(modules.Count * 20, bitmap.Width);
                for (int y = 0; y < modules.Count; y++)
                    for (int x = 0; x < modules.Count; x++)
                        Assert.Equal(modules[y][x], bitmap.GetPixel(x * 20 + 10, y * 20 + 10).GetBrightness() < 0.5f);
            }
            // Compared as strings, so the hide request must be exactly the id with an empty data
            // object.
            Assert.Equal(("api/qr/hide", new JObject { ["id"] = "SampleQR", ["data"] = new JObject() }.ToString()),
                (Screen.Received[1].path, Screen.Received[1].body.ToString()));
        }

        [Fact]
        public void BillTaskShowsTheStoredQrOfADineInOrderOnly()
        {
            Settings.Default["qr_display_type"] = 2;
            FenleTia.use_fz54 = true;
            var order = Host.AddOrder(600m);
            var delivery = Host.AddOrder(600m, delivery: true);
            Host.Notifications.BillChequePrinting.Raise(order.Id);
            Host.Notifications.BillChequePrinting.Raise(delivery.Id);
            // The delivery order, an id with no record and the dine-in order each go through a
            // bill task, and a plain cheque task follows.
            foreach (var orderId in new[] { delivery.Id, Guid.NewGuid(), order.Id })
                Host.ChequeTaskProcessor.AfterDoCheckAction(new BillTask { OrderId = orderId }, null, null, Host.ViewManager);
            Host.ChequeTaskProcessor.AfterDoCheckAction(new ChequeTask(), null, null, Host.ViewManager);
            // Exactly one of these reaches the screen, with the stored sum of 600.
            var shown = Assert.Single(Screen.Received);
            Assert.Equal(600m, (decimal)shown.body["data"]["sum"]);
        }
    }
}
