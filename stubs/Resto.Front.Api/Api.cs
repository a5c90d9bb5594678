// Stand-in for the POS host's plugin API (Resto.Front.Api): the types and members that the plugin calls,
// written from those calls. The host program itself can't be had here; FrontHost.cs is its plain
// in-memory stand-in.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static NotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
        public static ILog Log { get; internal set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IReceiptPrinter
    {
        bool Print(ReceiptSlip slip);
    }

    public interface IOperationService
    {
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool isFiscal, FiscalPaymentTypeGroup group);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, IOperationService operations, int callerModuleId, Guid callerTerminalId), TResponse> handler,
            string description, TimeSpan? timeout);
        TResponse CallExternalOperation<TRequest, TResponse>(int callerModuleId, string serviceName, string operationName,
            TRequest request, ITerminal terminal, string description, TimeSpan? timeout);
        IEnumerable<ITerminal> GetTerminals();
        ITerminal GetHostTerminal();
        ITerminal GetTerminalById(Guid terminalId);
        bool IsAllCafeSessionsOpen();
        IOrder TryGetOrderById(Guid orderId);
        IOrder GetOrderById(Guid orderId);
        IPrinterRef TryGetReceiptChequePrinter(bool allowDefault);
        IPrinterRef GetReportPrinter();
        bool Print(IPrinterRef printer, Document document, bool throwOnError);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout);
        void AddWarningMessage(string message, string source, TimeSpan? timeout);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IPaymentItem paymentItem);
        void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, IPointOfSale pointOfSale, string comment);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order, ICredentials credentials);
    }

    public interface IChequeTaskProcessor
    {
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }

    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }

    public class BeforeDoCheckActionResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
    }

    public class BillTask : ChequeTask
    {
        public Guid OrderId { get; set; }
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        object Reserve { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum FiscalPaymentTypeGroup
    {
        Card
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }

        public static explicit operator Document(XElement markup)
        {
            return new Document { Markup = markup };
        }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum ButtonWidth
    {
        Normal,
        Wide
    }

    public enum InputDialogTypes
    {
        Number
    }

    public interface IInputDialogResult
    {
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public int Number { get; set; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string Track2 { get; set; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; set; }
    }
}

namespace Resto.Front.Api.Devices
{
    /// <summary>A printer as the host's operations address it.</summary>
    public interface IPrinterRef
    {
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order, string comment);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object secondAdditionalData, IPaymentType type, IOrder order, string comment);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order);
        void DeletePaymentItem(IPaymentItem item, IOrder order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = false) : base(message)
        {
        }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message, bool showMessage = true) : base(message)
        {
        }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>Lets the cashier pick one item, shown by its text; default when cancelled.</summary>
        public static T ShowChooserPopup<T>(this IViewManager viewManager, string title, IReadOnlyList<T> items,
            Func<T, string> text, T selected = default(T), ButtonWidth buttonWidth = ButtonWidth.Normal)
        {
            var texts = new List<string>();
            foreach (var item in items)
                texts.Add(text(item));
            // This stub always passes -1 and a null OK text, so the selected argument never
            // preselects an item, unlike the library's chooser, which marks it.
            int index = viewManager.ShowChooserPopup(title, texts, -1, buttonWidth, null);
            return index < 0 || index >= items.Count ? default(T) : items[index];
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth, string okButtonText);
        string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, string okButtonText, string cancelButtonText);
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, bool enableCardSlider, bool enableBarcode, string okButtonText, string cancelButtonText);
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes types, string initialText, string okButtonText, string cancelButtonText);
        bool ShowYesNoPopup(string title, string message, string yesText, string noText);
        void ShowOkPopup(string title, string message, string okText);
        void ShowErrorPopup(string message, string okText);
        void ChangeProgressBarMessage(string message);
    }
}
