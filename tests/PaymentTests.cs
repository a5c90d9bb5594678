/*
 * Drives the plugin through its QR payment paths from the host side, then checks the result at the
 * bank and in the plugin's stored record for each order. Most tests add an order and raise the
 * bill notification or call an external operation, which makes the plugin request a QR. They then
 * pay that QR through Bank and poll with WaitFor, because the plugin finishes the payment in the
 * background. Bank amounts are in hundredths of the order sum, so 1500 becomes 150000.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.FenleTia.Properties;
using Resto.Front.Api.Host;
using Xunit;

namespace Resto.Front.Api.FenleTia.Tests
{
    /// <summary>
    /// Every test shares one loaded plugin and host through PluginTest, whose constructor resets
    /// the settings before each test, so a test sets only the settings it changes.
    /// </summary>
    public class PaymentTests : PluginTest
    {
        [Fact]
        public void BillGetsTheQrOfTheUnpaidSumOnce()
        {
            var order = Host.AddOrder(1500m);
            var cheque = Host.Notifications.BillChequePrinting.Raise(order.Id);
            // The bank keys its QRs by the qrcId that the plugin kept from the bank's response in
            // the order's record.
            var qr = Bank.Qrs[Record(order).response.response.data.qrcId];
            // The sum is sent in hundredths: 1500 × 100 = 150000.
            Assert.Equal(150000, qr.Amount);
            // The base constructor turns on print_on_precheque, so the QR payload is added to the
            // cheque after its footer.
            Assert.Equal(qr.Payload, cheque.AfterFooter.Element("qrcode").Value);
            // Billing the same order a second time returns no cheque, so the QR is added only
            // once.
            Assert.Null(Host.Notifications.BillChequePrinting.Raise(order.Id));
        }

        [Fact]
        public void BillQrGoesToTheReportPrinterWhenNotOnTheBill()
        {
            // These two settings move the QR off the bill and onto the report printer.
            Settings.Default["print_on_precheque"] = false;
            Settings.Default["print_on_receipt_printer"] = true;
            var order = Host.AddOrder(100m);
            Assert.Null(Host.Notifications.BillChequePrinting.Raise(order.Id));
            // The last document sent to the report printer carries the qr string stored in the
            // record.
            Assert.Equal(Record(order).response.qr, Host.ReportPrinter.Printed.Last().Element("qrcode").Value);
        }

        [Fact]
        public void BillErrorsGiveNoCheque()
        {
            // A zero-sum order gets no cheque, and no record is stored for it.
            var zero = Host.AddOrder(0m);
            Assert.Null(Host.Notifications.BillChequePrinting.Raise(zero.Id));
            Assert.Null(Record(zero));
            // An unknown order id makes the operation throw with the plugin's own message.
            Assert.Equal("Заказ не найден", SmartQrError(Guid.NewGuid()));
        }

        private static string SmartQrError(Guid orderId)
        {
            // Assert.Throws fails unless the exception is exactly Exception, so a derived
            // exception type would fail this helper.
            return Assert.Throws<Exception>(() => Host.CallOperation<Guid, string>("SbpPluginOperations", "SmartGetSbpPaymentUrl", orderId, Host.ThisTerminal.Id)).Message;
        }

        [Fact]
        public void PaidQrPaysAndClosesTheOrder()
        {
            var order = Host.AddOrder(1500m);
            BillAndPay(order);
            // The order closes in the background after the bank reports the payment, so the test
            // polls for it.
            WaitFor(() => order.Status == OrderStatus.Closed);
            Assert.Equal(1500m, TorleniaItem(order).Sum);
            Assert.Equal(OrderStatusEnum.PAID, Record(order).status);
            // The list is read under its lock because the plugin may add to it while the test
            // reads.
            WaitFor(() => { lock (Host.Messages) return Host.Messages.Contains($"Заказ {order.Number} оплачен"); });
            // Comparing the bank's QR count before and after a second bill shows that a paid order
            // makes no new QR request.
            int qrs = Bank.Qrs.Count;
            Assert.Null(Host.Notifications.BillChequePrinting.Raise(order.Id));
            Assert.Equal(qrs, Bank.Qrs.Count);
        }

        [Fact]
        public void PaidDeliveryOrderGetsThePaymentAndStaysOpen()
        {
            var order = Host.AddOrder(700m, delivery: true);
            BillAndPay(order);
            WaitFor(() => TorleniaItem(order) != null);
            Assert.Equal(700m, TorleniaItem(order).Sum);
            // A delivery order gets the payment item but must stay open.
            Assert.NotEqual(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void ExpiredQrEndsCanceled()
        {
            // A zero-minute lifetime lets the first timer pass expire the QR.
            Settings.Default["qr_ttl_min"] = 0;
            var order = Host.AddOrder(300m);
            Host.Notifications.BillChequePrinting.Raise(order.Id);
            WaitFor(() => Record(order).status == OrderStatusEnum.CANCELED);
            // Asking for the QR again fails with an error instead of creating a new QR.
            Assert.Equal("Заказ отменен в банке", SmartQrError(order.Id));
        }

        [Fact]
        public void StateChangeSlipCarriesTheBankTrxId()
        {
            Settings.Default["print_on_state_change"] = true;
            var order = Host.AddOrder(250m);
            string trxId = BillAndPay(order);
            WaitFor(() => order.Status == OrderStatus.Closed);
            // The slip printed on the status change must name the trxId that Bank.Pay returned.
            Assert.Contains(Host.ReceiptPrinter.Printed, d => d.Value.Contains("trxId: " + trxId));
        }

        [Fact]
        public void BillCancelledCancelsTheUnpaidQr()
        {
            var order = Host.AddOrder(400m);
            Host.Notifications.BillChequePrinting.Raise(order.Id);
            Host.Notifications.OrderBillCancelled.OnNext((order, null, Host, Host.ViewManager));
            // Cancelling the bill must reject the unpaid QR at the bank and mark the record
            // CANCELED.
            Assert.Equal("REJECTED", Bank.Qrs[Record(order).response.response.data.qrcId].Status);
            Assert.Equal(OrderStatusEnum.CANCELED, Record(order).status);
        }

        [Fact]
        public void ReturnRollsBackTheDaysPaymentAndRefundsASettledOne()
        {
            var today = Host.AddOrder(900m);
            var settled = Host.AddOrder(600m);
            string todayTrx = BillAndPay(today);
            string settledTrx = BillAndPay(settled);
            WaitFor(() => today.Status == OrderStatus.Closed && settled.Status == OrderStatus.Closed);
            // This return comes before the day settles, so the bank can roll the transfer back.
            Host.PaymentProcessor.ReturnPayment(900m, today.Id, Torlenia.Id, Guid.NewGuid(), null, null, Host.ReceiptPrinter, Host.ViewManager, null);
            Bank.SettleDay();
            // The paid record as another terminal syncs it here; the refund takes the bank's trxId from it.
            Host.CallOperation<string, string>("Resto.Front.Api.FenleTia", "Sync", JsonConvert.SerializeObject(Record(settled)), Host.OtherTerminal.Id);
            // After SettleDay this transfer can only be refunded.
            Host.PaymentProcessor.ReturnPaymentSilently(600m, settled.Id, Torlenia.Id, Guid.NewGuid(), null, null, Host.ReceiptPrinter, null);
            // Returned amounts are in hundredths: 900 gives 90000 and 600 gives 60000.
            Assert.Equal(90000, Bank.Transfers[todayTrx].Returned);
            Assert.Equal(60000, Bank.Transfers[settledTrx].Returned);
            // Exactly one confirmed refund must exist, and it must be for the settled trxId.
            Assert.Single(Bank.Refunds.Values, r => r.TrxId == settledTrx && r.Confirmed);
            Assert.Equal(OrderStatusEnum.CANCELED, Record(today).status);
            Assert.Equal(OrderStatusEnum.CANCELED, Record(settled).status);
        }

        [Fact]
        public void ReturnWithoutRecordFails()
        {
            // A return for an order that has no stored record must raise
            // PaymentActionFailedException.
            Assert.Throws<PaymentActionFailedException>(() => Host.PaymentProcessor.EmergencyCancelPaymentSilently(
                100m, Guid.NewGuid(), Torlenia.Id, Guid.NewGuid(), null, null, Host.ReceiptPrinter, null));
        }

        [Fact]
        public void OtherPluginsGetTheOrdersQr()
        {
            var order = Host.AddOrder(1200m);
            string qr = Host.CallOperation<Guid, string>("SbpPluginOperations", "SmartGetSbpPaymentUrl", order.Id, Host.ThisTerminal.Id);
            // The smart operation creates the QR, and 1200 gives 120000 at the bank.
            Assert.Equal(120000, Bank.Qrs[Record(order).response.response.data.qrcId].Amount);
            // GetSbpPaymentUrl returns the stored QR unchanged and throws for an order that has
            // none.
            Assert.Equal(qr, Host.CallOperation<Guid, string>("SbpPluginOperations", "GetSbpPaymentUrl", order.Id, Host.ThisTerminal.Id));
            Assert.Throws<Exception>(() => Host.CallOperation<Guid, string>("SbpPluginOperations", "GetSbpPaymentUrl", Guid.NewGuid(), Host.ThisTerminal.Id));
        }

        [Fact]
        public void PrepaymentQrIsPostedAsAProcessedPrepayment()
        {
            var order = Host.AddOrder(2000m);
            string request = JsonConvert.SerializeObject(new QrRequest { orderId = order.Id, sum = 500m });
            string qr = Host.CallOperation<string, string>("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", request, Host.ThisTerminal.Id);
            // The payment item for the prepaid sum appears as soon as the QR is issued, before the
            // bank is paid.
            Assert.Equal(500m, TorleniaItem(order).Sum);
            Assert.True(Record(order).prepayment);
            // 50000 is the 500 prepayment in hundredths.
            Bank.Pay(Record(order).response.response.data.qrcId, 50000);
            WaitFor(() => TorleniaItem(order)?.IsProcessed == true);
            Assert.True(TorleniaItem(order).IsExternal);
            // Only the prepaid 500 is counted as processed, so the 2000 order stays open.
            Assert.Equal(500m, order.ProcessedPaymentsSum);
            Assert.NotEqual(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void ProcessorChecksFollowTheStoredQr()
        {
            var order = Host.AddOrder(800m);
            var processor = Host.PaymentProcessor;
            // With no stored QR, the processor refuses silent payment.
            Assert.False(processor.CanPaySilently(800m, order.Id, Torlenia.Id, null));
            Host.Notifications.BillChequePrinting.Raise(order.Id);
            Host.Notifications.ScreenChanged.OnNext(new OrderPayScreen());
            // On the order pay screen it refuses as well, and any other screen allows it.
            Assert.False(processor.CanPaySilently(800m, order.Id, Torlenia.Id, null));
            Host.Notifications.ScreenChanged.OnNext(new Screen());
            Assert.True(processor.CanPaySilently(800m, order.Id, Torlenia.Id, null));

            processor.CollectData(order.Id, Torlenia.Id, null, Host.ReceiptPrinter, Host.ViewManager, null);
            var item = new PaymentItem { Type = Torlenia, Sum = 1000m };
            order.PaymentItems.Add(item);
            // Once a Torlenia item is in the order, a second CollectData call is cancelled.
            Assert.Throws<PaymentActionCancelledException>(() => processor.CollectData(order.Id, Torlenia.Id, null, Host.ReceiptPrinter, Host.ViewManager, null));
            processor.OnPaymentAdded(order, item, null, Host, Host.ReceiptPrinter, Host.ViewManager, null);
            // OnPaymentAdded sets the item's 1000 back to 800, the sum of the stored QR.
            Assert.Equal(800m, item.Sum);
        }

        [Fact]
        public void PaySilentlyReturnsAtOnceForAPaidOrder()
        {
            var order = Host.AddOrder(350m);
            BillAndPay(order);
            WaitFor(() => order.Status == OrderStatus.Closed);
            int requests = Bank.Qrs.Count;
            Host.PaymentProcessor.PaySilently(350m, order, TorleniaItem(order), Guid.NewGuid(), null, null, Host.ReceiptPrinter, null);
            // An unchanged QR count shows that paying a closed, paid order makes no bank request.
            Assert.Equal(requests, Bank.Qrs.Count);
        }
    }
}
