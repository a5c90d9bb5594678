/*
 * Holds an order id together with a decimal sum.
 */
using System;

namespace Resto.Front.Api.FenleTia
{
    public class QrRequest
    {
        public Guid orderId { get; set; }
        public decimal sum { get; set; }
    }
}
