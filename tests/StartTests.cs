/*
 * Checks what loading the plugin registered with the host: its payment system key, cheque task
 * processor, six external operations, two menu buttons and its notification subscriptions. It also
 * checks that the record written to data.json before loading is read back as PAID.
 */
using Xunit;

namespace Resto.Front.Api.FenleTia.Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void LoadedPluginRegistersItsJobsAndKeepsEarlierRecords()
        {
            Assert.Equal("Torlenia", Host.PaymentProcessor.PaymentSystemKey);
            Assert.IsType<ChequeTaskProcessor>(Host.ChequeTaskProcessor);
            // Assert.Equal compares the keys in sequence, so the registration order matters here.
            Assert.Equal(new[] { "SbpPluginOperations/GetSbpPaymentUrl", "SbpPluginOperations/CancelSBPPayment",
                "SbpPluginOperations/SmartGetSbpPaymentUrl", "SbpPluginOperations/GetSbpPrepaymentPaymentUrl",
                "Resto.Front.Api.FenleTia/Sync", "Resto.Front.Api.FenleTia/SyncCashLink" }, Host.ExternalOperations.Keys);
            Assert.Equal(2, Host.MenuButtons.Count);
            Assert.True(Host.Notifications.ScreenChanged.HasObservers);
            Assert.True(Host.Notifications.OrderBillCancelled.HasObservers);
            Assert.True(Host.Notifications.BeforeOrderBill.HasObservers);
            Assert.True(Host.Notifications.BeforeDoCheque.HasObservers);
            Assert.True(Host.Notifications.CafeSessionOpening.HasObservers);
            // A log line must mention PresentationFramework.
            Assert.Contains(Host.LogLines, l => l.Contains("PresentationFramework"));
            Assert.Equal(OrderStatusEnum.PAID, EarlierRunRecord.status);
        }
    }
}
