/*
 * Drives a serial display at 2400 baud with newline-terminated text commands. Instance opens the
 * port from the qr_display_com setting on first use. If opening throws, _instance stays null and
 * the next access tries again. After opening, the constructor starts a background task that logs
 * each line the device sends. Send waits for pending input to drain before it writes.
 */
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.FenleTia.Logger;

namespace Resto.Front.Api.FenleTia
{
    public class Display
    {
        private SerialPort sp;

        private static Display _instance;

        private static readonly PluginLogger _logger = new PluginLogger("Display");

        private Display(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            // ReadLine blocks until a newline arrives, so this loop logs one device reply per line
            // for as long as the process runs.
            Task.Run(delegate
            {
                while (true)
                {
                    _logger.Info($"Com read: {sp.ReadLine()}", ".ctor");
                }
            });
        }

        public static Display Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Display(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(string command)
        {
            // Waits in 100 ms steps while unread input remains for the reader task to consume.
            // Steady incoming data delays the write.
            while (sp.BytesToRead > 0)
            {
                Thread.Sleep(100);
            }
            _logger.Info("Com write: " + command, "Send");
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }

        public void Clear()
        {
            // Send appends another newline, so the bytes written are "img=\n\n".
            Send("img=\n");
        }
    }
}
