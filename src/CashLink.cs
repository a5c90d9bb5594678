/*
 * A registered cash-link QR reply and the number GetQr selects it by.
 */
namespace Resto.Front.Api.FenleTia
{
    public class CashLink
    {
        public QrResponse response { get; set; }
        public string number { get; set; }
    }
}
