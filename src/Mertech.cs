/*
 * Drives a Mertech display over a serial port at 115200 baud with binary frames. Instance opens
 * the port from qr_display_com on first use. A constructor failure leaves _instance null and
 * reaches the caller, which Helper catches. SendQr wraps the UTF-8 payload in a length-prefixed
 * frame, and Clear writes a fixed byte sequence. Write errors inside these methods are logged, not
 * thrown. The device is never read from.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Resto.Front.Api.FenleTia.Logger;

namespace Resto.Front.Api.FenleTia
{
    public class Mertech
    {
        private SerialPort sp;

        private static Mertech _instance;

        private static readonly PluginLogger _logger = new PluginLogger("Mertech");

        private Mertech(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }

        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Mertech(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            // Flushes the underlying stream after each write.
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // The length counts UTF-8 bytes, not characters, so each non-ASCII character adds
                // two or more.
                byte[] bytes = Encoding.UTF8.GetBytes(qr);
                List<byte> list = new List<byte>();
                list.Add(2);
                list.Add(242);
                list.Add(2);
                // The length goes high byte first. For example, 300 bytes gives 1 and then 44.
                // Only 16 bits fit, so a 65536-byte payload is written as 0 and 0.
                list.Add((byte)((bytes.Length >> 8) & 0xFF));
                list.Add((byte)(bytes.Length & 0xFF));
                list.AddRange(bytes);
                // The closing three bytes match the opening ones except for the last byte.
                list.Add(2);
                list.Add(242);
                list.Add(3);
                Send(list.ToArray());
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to send QR code to the Mertech device", ex, "SendQr");
            }
        }

        public void Clear()
        {
            try
            {
                Send(new byte[] { 2, 240, 3, 67, 76, 83, 3 });
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to clear the Mertech device", ex, "Clear");
            }
        }
    }
}
