/*
 * One order's QR payment record: its sum and status, the QR reply whose qrcId the bank calls use,
 * the last status reply whose first trxId a refund uses, plus flags and timestamps.
 */
using System;

namespace Resto.Front.Api.FenleTia
{
    public class SbpData : IStorageItem
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }
        public bool? processed { get; set; }
        public decimal sum { get; set; }
        public bool fastfood { get; set; }
        public QrResponse response { get; set; }
        public QrStateResponse state { get; set; }
        public bool prepayment { get; set; }
        public bool printed { get; set; }
        public DateTime created { get; set; }
        public DateTime? lastCheckStatus { get; set; }
    }

    
}
