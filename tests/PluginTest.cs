using System;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api.FenleTia.Properties;
using Resto.Front.Api.Host;
using SbpBank;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.FenleTia.Tests
{
    /// <summary>
    /// The plugin keeps its storages and settings static and its timer running, so it is loaded once per
    /// process, into the host stand-in, against the bank stand-in; each test then sets what it changes.
    /// </summary>
    public abstract class PluginTest
    {
        public static readonly Guid EarlierRunOrderId = Guid.NewGuid();
        public static readonly Bank Bank = new Bank(0, "merchant", "secret");
        public static readonly FrontHost Host;
        public static readonly PaymentType Torlenia = new PaymentType { Name = "СБП", PaymentSystemKey = "Torlenia" };
        public static readonly SbpData EarlierRunRecord;

        static PluginTest()
        {
            Settings.Default["server"] = Bank.Url;
            Settings.Default["login"] = "merchant";
            Settings.Default["password"] = "secret";
            Settings.Default["use_cash_links"] = true;
            Settings.Default["process_payment"] = true;
            Settings.Default["first_interval"] = TimeSpan.Zero;
            Settings.Default["interval"] = TimeSpan.FromMilliseconds(300);
            Settings.Default.default_pin = FrontHost.CashierPin;
            Host = new FrontHost(Path.Combine(Path.GetTempPath(), "fenletia-tests-" + Guid.NewGuid().ToString("N")));
            Host.PaymentTypes.Add(Torlenia);
            // A record that an earlier run of the plugin stored.
            new ListStorage<SbpData>("data.json").AddData(new SbpData { orderId = EarlierRunOrderId, status = OrderStatusEnum.PAID });
            Host.LoadPlugin(() => new FenleTia());
            EarlierRunRecord = FenleTia.Storage.GetData(EarlierRunOrderId);
        }

        protected PluginTest()
        {
            Settings.Default["server"] = Bank.Url;
            Settings.Default["use_cash_links"] = false;
            Settings.Default["process_payment"] = true;
            Settings.Default["print_on_precheque"] = true;
            Settings.Default["print_on_receipt_printer"] = false;
            Settings.Default["print_on_state_change"] = false;
            Settings.Default["qr_ttl_min"] = 3;
            Settings.Default["qr_display_type"] = 0;
            Settings.Default.default_cash_link = "";
            FenleTia.use_fz54 = false;
            Host.ViewManager.Answers.Clear();
        }

        protected static SbpData Record(Order order)
        {
            return FenleTia.Storage.GetData(order.Id);
        }

        /// <summary>Waits for the plugin's background work, up to ten seconds.</summary>
        protected static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>Bills the order as the host does and pays its QR at the bank as the guest would.</summary>
        protected static string BillAndPay(Order order)
        {
            Host.Notifications.BillChequePrinting.Raise(order.Id);
            return Bank.Pay(Record(order).response.response.data.qrcId, (long)(order.ResultSum * 100));
        }

        protected static PaymentItem TorleniaItem(Order order)
        {
            return order.PaymentItems.SingleOrDefault(p => p.Type == Torlenia);
        }
    }
}
