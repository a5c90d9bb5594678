/*
 * Drives a QR3 display over a serial port at 9600 baud with bracketed text commands ending in
 * CRLF. Instance opens the port from qr_display_com on first use, and constructor failures reach
 * the caller. A background task logs each line the device sends. Each public command wraps Send in
 * a try/catch and logs any failure. Helper calls SendQr to show a code and calls Clear and then
 * Off to hide it.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using Resto.Front.Api.FenleTia.Logger;

namespace Resto.Front.Api.FenleTia
{
    public class Qr3
    {
        private SerialPort sp;

        private static Qr3 _instance;

        private static readonly PluginLogger _logger = new PluginLogger("Qr3");

        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();
            // No ReadTimeout is set, so ReadLine blocks until the device sends a newline. An
            // exception from it ends the loop, since the task has no catch.
            Task.Run(delegate
            {
                while (true)
                {
                    _logger.Info($"Com read: {sp.ReadLine()}", ".ctor");
                }
            });
        }

        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            // The logged text is the whole decoded command, including its trailing CRLF.
            _logger.Info($"Com write: {Encoding.UTF8.GetString(command)}", "Send");
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // For example, "abc" becomes "[QR]abc\r\n", which is 9 bytes.
                Send(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to send QR code to the QR3 device", ex, "SendQr");
            }
        }

        public void Version()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[V]\r\n"));
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get the QR3 device version", ex, "Version");
            }
        }

        public void Clear()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[CQ]\r\n"));
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to clear the QR3 device", ex, "Clear");
            }
        }

        public void Off()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[OFF]\r\n"));
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to switch off the QR3 device", ex, "Off");
            }
        }
    }
}
