// Stand-in for the networked customer screen: answers POST /api/qr/show and /api/qr/hide, keeps what
// it was sent, and writes the shown QR image to a GIF file that a person can open.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace SbpBank
{
    public class CustomerScreen : JsonListener
    {
        public CustomerScreen(int port, string imagePath) : base(port)
        {
            ImagePath = imagePath;
        }

        public string ImagePath { get; }
        public List<(string path, JObject body)> Received { get; } = new List<(string, JObject)>();

        protected override JObject Handle(string path, HttpListenerRequest request, JObject body, ref HttpStatusCode status)
        {
            if (path != "api/qr/show" && path != "api/qr/hide")
            {
                status = HttpStatusCode.NotFound;
                return new JObject { ["result"] = "not found" };
            }
            lock (Received)
                Received.Add((path, body));
            string image = (string)body.SelectToken("data.qr");
            if (path == "api/qr/show" && image != null)
                File.WriteAllBytes(ImagePath, Convert.FromBase64String(image.Substring(image.IndexOf(',') + 1)));
            return new JObject { ["result"] = "ok" };
        }
    }
}
