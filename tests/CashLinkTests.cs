using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.FenleTia.Properties;
using Resto.Front.Api.Host;
using Resto.Front.Api.UI;
using Xunit;

namespace Resto.Front.Api.FenleTia.Tests
{
    public class CashLinkTests : PluginTest
    {
        private static List<CashLink> Links => FenleTia.CashLinksStorage.GetData();

        /// <summary>
        /// Answers go into the queue before the press so that the dialogs opened by the button take
        /// them in order. Single throws unless exactly one button's caption contains the given
        /// text.
        /// </summary>
        private static void PressMenu(string caption, params object[] answers)
        {
            foreach (object answer in answers)
                Host.ViewManager.Answers.Enqueue(answer);
            Host.MenuButtons.Single(b => b.Key.Contains(caption)).Value((Host.ViewManager, Host.ReceiptPrinter));
        }

        /// <summary>Generates links "1" and "2" at the bank; under Mono the folder can't be opened after.</summary>
        private static void GenerateLinks()
        {
            // Answer 3 empties the list, as the Assert.Empty after the same press below shows, so
            // generation always starts from no links.
            PressMenu("ввести кассовые", 3);
            // Asks for 2 links numbered "1", "1" and "2": the second "1" is refused as a
            // duplicate, which is the message the first test checks, so the numbers end up as "1"
            // and "2".
            Assert.Throws<Win32Exception>(() => PressMenu("ввести кассовые", 0, new NumberInputDialogResult { Number = 2 }, "1", "1", "2"));
        }

        private static bool SentToOtherTerminal(string operation, string text)
        {
            // The lock is needed because ExternalCalls is written from outside the test thread. A
            // match needs the other terminal, the operation name prefixed with the plugin's name,
            // and a request that contains the text.
            lock (Host.ExternalCalls)
                return Host.ExternalCalls.Any(c => c.terminal == Host.OtherTerminal && c.operation == "Resto.Front.Api.FenleTia/" + operation
                    && ((string)c.request).Contains(text));
        }

        private static Order OrderPaidByTorlenia(decimal sum)
        {
            // The Torlenia payment item carries the order's full sum, so the QR amount follows it,
            // for example 450 → 45000 kopecks.
            var order = Host.AddOrder(sum);
            order.PaymentItems.Add(new PaymentItem { Type = Torlenia, Sum = sum });
            return order;
        }

        [Fact]
        public void CashLinksMenuGeneratesEntersAndDeletesLinks()
        {
            GenerateLinks();
            Assert.Contains("Уже существует кассовая ссылка с таким идентификатором", Host.ViewManager.Shown);
            Assert.Equal(new[] { "1", "2" }, Links.Select(l => l.number));
            // Generated links are the bank's reusable (cash-register) QRs, not one-off ones.
            Assert.All(Links, l => Assert.True(Bank.Qrs[l.response.response.data.qrcId].Reusable));
            string file = File.ReadAllText(Path.Combine(Host.GetDataStorageDirectoryPath(), "Кассовые ссылки.txt"));
            Assert.Contains("2: " + Links[1].response.qr, file);
            Assert.Contains(Host.ViewManager.Shown, s => s.StartsWith("Кассовые ссылки добавлены") && s.Contains("1: " + Links[0].response.qr));
            // The sync reaches the other terminal after the menu returns, so it is polled rather
            // than asserted at once.
            WaitFor(() => SentToOtherTerminal("SyncCashLink", Links[1].response.response.data.qrcId));

            // Option 2 enters one existing link from its URL: the qrcId is the last path segment
            // ("AD42"), and the link gets number "3".
            Assert.Throws<Win32Exception>(() => PressMenu("ввести кассовые", 2, new NumberInputDialogResult { Number = 1 },
                new StringInputDialogResult { Result = "https://qr.nspk.ru/AD42" }, "3"));
            Assert.Equal("AD42", Links[2].response.response.data.qrcId);
            // Option 4 with answer 0 deletes the first link ("1"), leaving "2" and "3".
            PressMenu("ввести кассовые", 4, 0);
            Assert.Equal(new[] { "2", "3" }, Links.Select(l => l.number));
            Assert.Contains("AD42", File.ReadAllText(Path.Combine(Host.GetDataStorageDirectoryPath(), "cashlibks.json")));
            PressMenu("ввести кассовые", 3);
            Assert.Empty(Links);

            // The bank can't be reached and the cashier doesn't retry: the link is kept without a QR.
            Settings.Default["server"] = "http://localhost:1/";
            // Answering false to the retry prompt keeps link "5" with an empty QR, which is why
            // the message holds "5: " followed directly by a line break.
            Assert.Throws<Win32Exception>(() => PressMenu("ввести кассовые", 0, new NumberInputDialogResult { Number = 1 }, false, "5"));
            Assert.Contains(Host.ViewManager.Shown, s => s.StartsWith("Кассовые ссылки добавлены") && s.Contains("5: \r\n"));
        }

        [Fact]
        public void DefaultCashLinkMenuSetsKeepsAndResets()
        {
            PressMenu("по умолчанию", "7");
            Assert.Equal("7", Settings.Default.default_cash_link);
            // With no queued answer the setting stays "7". Answer 0 asks for a new value, and
            // answer 1 clears it.
            PressMenu("по умолчанию");
            Assert.Equal("7", Settings.Default.default_cash_link);
            PressMenu("по умолчанию", 0, "8");
            Assert.Equal("8", Settings.Default.default_cash_link);
            PressMenu("по умолчанию", 1);
            Assert.Equal("", Settings.Default.default_cash_link);
        }

        [Fact]
        public void ChosenCashLinkIsActivatedWithTheSumPaidAndDeactivated()
        {
            Settings.Default["use_cash_links"] = true;
            GenerateLinks();
            var order = OrderPaidByTorlenia(450m);
            // Answer 1 picks Links[1], the link numbered "2", which is the QR checked below.
            Host.ViewManager.Answers.Enqueue(1);
            Host.Notifications.BeforeDoCheque.OnNext((order, order.Payments.ToList(), Host, Host.ViewManager));
            var cheque = Host.Notifications.BillChequePrinting.Raise(order.Id);
            var qr = Bank.Qrs[Links[1].response.response.data.qrcId];
            Assert.Equal(45000, qr.Amount);
            // The cheque prints only the part of the link before '?', without the sum parameters.
            Assert.Equal(qr.Payload.Split('?')[0], cheque.AfterFooter.Element("qrcode").Value);
            Bank.Pay(qr.Id, 45000);
            WaitFor(() => order.Status == OrderStatus.Closed);
            // Deactivation after payment is asynchronous, so Active is polled.
            WaitFor(() => !qr.Active);
        }

        [Fact]
        public void BeforeBillRollsBackAnEarlierQrAndAPaidOneOnlyAfterYes()
        {
            Settings.Default["use_cash_links"] = true;
            GenerateLinks();
            // A default link means no question is asked, and Links[0] ("1") is used.
            Settings.Default.default_cash_link = "1";
            var order = OrderPaidByTorlenia(300m);
            // A mutable value tuple, so Item1 can be swapped later to bill a second order with the
            // same arguments.
            var bill = ((IOrder)order, (IUser)null, (IOperationService)Host, (IViewManager)Host.ViewManager);
            Host.Notifications.BeforeOrderBill.OnNext(bill);
            Host.Notifications.BillChequePrinting.Raise(order.Id);
            var qr = Bank.Qrs[Links[0].response.response.data.qrcId];
            Assert.Equal(30000, qr.Amount);
            // Billing the same unpaid order again cancels its record and rejects its QR at the
            // bank.
            Host.Notifications.BeforeOrderBill.OnNext(bill);
            Assert.Equal(OrderStatusEnum.CANCELED, Record(order).status);
            Assert.Equal("REJECTED", qr.Status);

            var paid = OrderPaidByTorlenia(200m);
            bill.Item1 = paid;
            Host.Notifications.BeforeOrderBill.OnNext(bill);
            string trxId = BillAndPay(paid);
            WaitFor(() => Record(paid).status == OrderStatusEnum.PAID);
            Host.Notifications.BeforeOrderBill.OnNext(bill);
            // Without a queued answer a paid order is not rolled back, and nothing is returned.
            Assert.Equal(0, Bank.Transfers[trxId].Returned);
            Host.ViewManager.Answers.Enqueue(true);
            Host.Notifications.BeforeOrderBill.OnNext(bill);
            // After a yes, the full 200 is returned: 20000 kopecks.
            Assert.Equal(20000, Bank.Transfers[trxId].Returned);
            Assert.Equal(OrderStatusEnum.CANCELED, Record(paid).status);
        }

        [Fact]
        public void CashChequeCarriesTheQrWithFz54AndRollsBackARemovedPayment()
        {
            FenleTia.use_fz54 = true;
            var order = OrderPaidByTorlenia(550m);
            var cheque = Host.Notifications.CashChequePrinting.Raise(order.Id);
            Assert.Equal(Record(order).response.qr, cheque.AfterCheque.Element("qrcode").Value);

            FenleTia.use_fz54 = false;
            // The plugin's payment is replaced by another payment type of the same name.
            order.PaymentItems[0].Type = new PaymentType { Name = Torlenia.Name };
            // The plugin tells its payment apart by type, not by name: the cheque gets no QR
            // (null), the record is cancelled and the QR is rejected.
            Assert.Null(Host.Notifications.CashChequePrinting.Raise(order.Id));
            Assert.Equal(OrderStatusEnum.CANCELED, Record(order).status);
            Assert.Equal("REJECTED", Bank.Qrs[Record(order).response.response.data.qrcId].Status);
        }

        [Fact]
        public void NewCafeSessionClearsTheRecords()
        {
            Host.Notifications.BillChequePrinting.Raise(Host.AddOrder(100m).Id);
            Host.Notifications.CafeSessionOpening.OnNext((null, Host));
            Assert.Empty(FenleTia.Storage.GetAllData());
            // The clearing is also written to disk as an empty JSON array.
            Assert.Equal("[]", File.ReadAllText(Path.Combine(Host.GetDataStorageDirectoryPath(), "data.json")));
        }

        [Fact]
        public void CancelOperationSetsTheProcessorsFlag()
        {
            // Reset first, so that only the call can make the flag true.
            TorleniaPaymentProcessor.Cancel = false;
            Host.CallOperation<string, string>("SbpPluginOperations", "CancelSBPPayment", "", Host.ThisTerminal.Id);
            Assert.True(TorleniaPaymentProcessor.Cancel);
        }

        [Fact]
        public void RecordsAndLinksSyncWithOtherTerminals()
        {
            // With payment processing off, billing still creates the record that is synced.
            Settings.Default["process_payment"] = false;
            var order = Host.AddOrder(150m);
            Host.Notifications.BillChequePrinting.Raise(order.Id);
            WaitFor(() => SentToOtherTerminal("Sync", order.Id.ToString()));

            var incoming = new SbpData { orderId = order.Id, status = OrderStatusEnum.PAID, sum = 150m };
            Host.CallOperation<string, string>("Resto.Front.Api.FenleTia", "Sync", JsonConvert.SerializeObject(incoming), Host.OtherTerminal.Id);
            // The incoming PAID record replaces the local one for the order rather than adding a
            // second.
            Assert.Equal(OrderStatusEnum.PAID, Assert.Single(FenleTia.Storage.GetAllData(), d => d.orderId == order.Id).status);
            var links = new List<CashLink> { new CashLink { number = "9", response = new QrResponse { qr = "https://qr.nspk.ru/AD9" } } };
            Host.CallOperation<string, string>("Resto.Front.Api.FenleTia", "SyncCashLink", JsonConvert.SerializeObject(links), Host.OtherTerminal.Id);
            // An incoming link list replaces the local one.
            Assert.Equal("9", Assert.Single(Links).number);
        }
    }
}
