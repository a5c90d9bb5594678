/*
 * Carries a status query result: the mapped order state, the bank's raw status text, and the
 * parsed reply whose data list holds per-QR entries with status and transaction id.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.FenleTia
{
    public class QrStateResponse
    {
        public OrderStatusEnum state { get; set; }
        public string state_string { get; set; }
        public GetStateResponse data { get; set; }
    }

    public class Datum
    {
        public string qrcId { get; set; }
        public string code { get; set; }
        public string message { get; set; }
        public string status { get; set; }
        public string trxId { get; set; }
    }

    public class GetStateResponse : Response
    {
        public List<Datum> data { get; set; }
    }
}
