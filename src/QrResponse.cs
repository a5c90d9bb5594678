/*
 * Holds a created QR: the text to display, plus the bank reply whose data carries the qrcId and
 * payload.
 */
namespace Resto.Front.Api.FenleTia
{
    public class QrResponse
    {
        public string qr { get; set; }
        public CreateQrResponse response { get; set; }
    }

    public class Data
    {
        public string qrcId { get; set; }
        public string payload { get; set; }
        public string status { get; set; }
    }

    public class CreateQrResponse : Response
    {
        public Data data { get; set; }
    }
}
