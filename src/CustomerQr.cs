/*
 * Asks an HTTP service to show or hide a QR image on a customer display by POSTing JSON to paths
 * under the customer_qr_url setting. Show sends the customer_qr_type id with text, sum and the
 * image as a data URI. Hide sends the same id with an empty data object. Both log the URL, request
 * body and response. Any exception, including a failed HTTP call, is logged and not rethrown.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.FenleTia.Logger;

namespace Resto.Front.Api.FenleTia
{
    public static class CustomerQr
    {
        private static readonly PluginLogger _logger = new PluginLogger("CustomerQr");

        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                // The body takes the form
                // {"id":…,"data":{"text":…,"sum":…,"qr":"data:image/gif;base64,…"}}. The GIF
                // prefix matches the bytes Helper.Show renders.
                string jsonString = JsonConvert.SerializeObject(new
                {
                    id = Properties.Settings.Default.customer_qr_type,
                    data = new
                    {
                        text = text,
                        sum = sum,
                        qr = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }
                });
                string uri = Properties.Settings.Default.customer_qr_url + "/api/qr/show";
                _logger.Info("POST to URL: " + uri, "Show");
                _logger.Info("Request: " + jsonString, "Show");
                // A new WebClient is created for each call. UploadString blocks until the service
                // answers, and an error status throws a WebException, which the catch handles.
                using (WebClient webClient = new WebClient())
                {
                    // UTF-8 encoding keeps non-ASCII text, such as the configured before-QR text,
                    // intact in the body.
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    string response = webClient.UploadString(uri, jsonString);
                    _logger.Info("Response: " + response, "Show");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to show QR code on the customer display", ex, "Show");
            }
        }

        public static void Hide()
        {
            try
            {
                // Hide still sends the id, so the service can tell which display to clear, but
                // data serializes to {}.
                string jsonString = JsonConvert.SerializeObject(new
                {
                    id = Properties.Settings.Default.customer_qr_type,
                    data = new { }
                });
                string uri = Properties.Settings.Default.customer_qr_url + "/api/qr/hide";
                _logger.Info("POST to URL: " + uri, "Hide");
                _logger.Info("Request: " + jsonString, "Hide");
                using (WebClient webClient = new WebClient())
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    string response = webClient.UploadString(uri, jsonString);
                    _logger.Info("Response: " + response, "Hide");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to hide QR code on the customer display", ex, "Hide");
            }
        }
    }
}
