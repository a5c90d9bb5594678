/*
 * Routes QR show and hide requests to one of four display back ends, chosen by qr_display_type.
 * Type 1 is the serial Display, 2 is the HTTP CustomerQr service, 3 is Mertech and 4 is Qr3; any
 * other value does nothing. For type 2, Show first renders the QR string into a GIF with QRCoder;
 * the other types get the raw string. Hide shows the cashier a warning when a serial device fails,
 * while Show only logs failures.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;
using Resto.Front.Api.FenleTia.Logger;

namespace Resto.Front.Api.FenleTia
{
    public static class Helper
    {
        private static readonly PluginLogger _logger = new PluginLogger("Helper");
        
        public static void Hide()
        {
            // The likely failure here is the first Instance access, which opens the serial port.
            // Its exception is caught so the warning can reach the operator.
            if (Properties.Settings.Default.qr_display_type == 1)
            {
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception ex)
                {
                    _logger.Error("Telemetron: failed to connect to the display", ex, "Hide");
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Torlenia", null);
                }
            }
            if (Properties.Settings.Default.qr_display_type == 2)
            {
                // No try block is needed because CustomerQr.Hide catches and logs its own errors.
                CustomerQr.Hide();
            }
            if (Properties.Settings.Default.qr_display_type == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception ex)
                {
                    _logger.Error("Mertech: failed to connect to the display", ex, "Hide");
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Torlenia", null);
                }
            }
            if (Properties.Settings.Default.qr_display_type == 4)
            {
                try
                {
                    // Type 4 clears the QR and then switches the device off. If Clear throws, Off
                    // is skipped.
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception ex)
                {
                    _logger.Error("Mertech: failed to connect to the display", ex, "Hide");
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Torlenia", null);
                }
            }
        }

        public static void Show(string qr, decimal sum)
        {
            // One catch covers all types, so a port that cannot open during Show is only logged
            // and the cashier sees no warning.
            try
            {
                if (Properties.Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 2)
                {
                    // The code uses error-correction level Q. GetGraphic(20) draws each module as
                    // 20 by 20 pixels, so the image size grows with the length of the QR string.
                    using (QRCodeGenerator generator = new QRCodeGenerator())
                    using (QRCodeData data = generator.CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1))
                    using (QRCode qrCode = new QRCode(data))
                    using (Bitmap bmp = qrCode.GetGraphic(20))
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        bmp.Save(memoryStream, ImageFormat.Gif);
                        // ToArray copies the whole stream whatever its position, so the saved GIF
                        // is sent without rewinding.
                        CustomerQr.Show(Properties.Settings.Default.before_qr_text, sum, memoryStream.ToArray());
                    }
                }
                if (Properties.Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to show QR code on the customer display", ex, "Show");
            }
        }
    }
}
