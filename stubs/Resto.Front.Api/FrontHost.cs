// Plain in-memory stand-in for the POS host program: it sets up PluginContext, keeps orders, payment types,
// terminals, printers and the registrations that a plugin makes, and lets its caller raise the host's
// notifications and calls as the host would. It is not the host; it only lets the plugin's code run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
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
    public class NotificationService
    {
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public ChequePrinting<BillCheque> BillChequePrinting { get; } = new ChequePrinting<BillCheque>();
        public ChequePrinting<CashCheque> CashChequePrinting { get; } = new ChequePrinting<CashCheque>();
        public Subject<(IOrder order, IUser user, IOperationService os, IViewManager vm)> OrderBillCancelled { get; } = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        public Subject<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; } = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        public Subject<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque { get; } = new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
        public Subject<(IUser user, IOperationService os)> CafeSessionOpening { get; } = new Subject<(IUser, IOperationService)>();
    }

    /// <summary>A cheque notification whose handlers add markup to the cheque being printed.</summary>
    public class ChequePrinting<TCheque> where TCheque : class
    {
        private readonly List<Func<Guid, TCheque>> handlers = new List<Func<Guid, TCheque>>();

        public IDisposable Subscribe(Func<Guid, TCheque> handler)
        {
            handlers.Add(handler);
            return Disposable.Create(() => handlers.Remove(handler));
        }

        public TCheque Raise(Guid orderId)
        {
            return handlers.Select(h => h(orderId)).LastOrDefault(c => c != null);
        }
    }
}

namespace Resto.Front.Api.Host
{
    public class FrontHost : IOperationService, IIntegrationService, ILog
    {
        public const string CashierPin = "1111";

        private readonly string dataFolder;

        public FrontHost(string dataFolder)
        {
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            PluginContext.Operations = this;
            PluginContext.Integration = this;
            PluginContext.Log = this;
            PluginContext.Notifications = Notifications;
        }

        public NotificationService Notifications { get; } = new NotificationService();
        public Terminal ThisTerminal { get; } = new Terminal { Name = "Касса 1" };
        public Terminal OtherTerminal { get; } = new Terminal { Name = "Касса 2" };
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<Order> Orders { get; } = new List<Order>();
        public Printer ReceiptPrinter { get; } = new Printer();
        public Printer ReportPrinter { get; } = new Printer();
        public ViewManager ViewManager { get; } = new ViewManager();
        public List<string> Messages { get; } = new List<string>();
        public List<string> LogLines { get; } = new List<string>();
        public List<(ITerminal terminal, string operation, object request)> ExternalCalls { get; } = new List<(ITerminal, string, object)>();
        public Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>> MenuButtons { get; } = new Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>>();
        public Dictionary<string, Func<object, Guid, object>> ExternalOperations { get; } = new Dictionary<string, Func<object, Guid, object>>();
        public IChequeTaskProcessor ChequeTaskProcessor { get; private set; }
        public IPaymentProcessor PaymentProcessor { get; private set; }

        /// <summary>
        /// Constructs the plugin. WPF isn't on Mono, so a plugin whose constructor ends by starting a WPF
        /// dispatcher throws there for PresentationFramework; that is logged and what it registered stays.
        /// </summary>
        public void LoadPlugin(Func<IFrontPlugin> create)
        {
            try
            {
                create();
            }
            catch (FileNotFoundException e) when ((e.FileName + e.Message).Contains("PresentationFramework"))
            {
                Error("Plugin loaded without its WPF dispatcher: " + e.Message);
            }
        }

        public Order AddOrder(decimal sum, bool delivery = false)
        {
            Order order = delivery ? new DeliveryOrder() : new Order();
            order.Number = Orders.Count + 1;
            order.ResultSum = sum;
            Orders.Add(order);
            return order;
        }

        /// <summary>Calls a registered external operation as another plugin or terminal would.</summary>
        public TResponse CallOperation<TRequest, TResponse>(string serviceName, string operationName, TRequest request, Guid callerTerminalId)
        {
            return (TResponse)ExternalOperations[serviceName + "/" + operationName](request, callerTerminalId);
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, IOperationService operations, int callerModuleId, Guid callerTerminalId), TResponse> handler,
            string description, TimeSpan? timeout)
        {
            string key = serviceName + "/" + operationName;
            // The handler always gets 0 as callerModuleId in this stub, whereas the real host
            // passes the caller's module id.
            ExternalOperations[key] = (request, terminalId) => handler(((TRequest)request, this, 0, terminalId));
            return Disposable.Create(() => ExternalOperations.Remove(key));
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int callerModuleId, string serviceName, string operationName,
            TRequest request, ITerminal terminal, string description, TimeSpan? timeout)
        {
            lock (ExternalCalls)
                ExternalCalls.Add((terminal, serviceName + "/" + operationName, request));
            // This stub only records the call and returns default(TResponse), null or zero,
            // whereas the real host delivers the request to the plugin on that terminal and
            // returns its answer.
            return default(TResponse);
        }

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey)
        {
            return PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey).ToList();
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            ChequeTaskProcessor = processor;
            return Disposable.Create(() => ChequeTaskProcessor = null);
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool isFiscal, FiscalPaymentTypeGroup group)
        {
            PaymentProcessor = processor;
            return Disposable.Create(() => PaymentProcessor = null);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            MenuButtons[caption] = callback;
            return Disposable.Create(() => MenuButtons.Remove(caption));
        }

        public IEnumerable<ITerminal> GetTerminals()
        {
            return new[] { ThisTerminal, OtherTerminal };
        }

        public ITerminal GetHostTerminal()
        {
            return ThisTerminal;
        }

        public ITerminal GetTerminalById(Guid terminalId)
        {
            return GetTerminals().First(t => t.Id == terminalId);
        }

        public bool IsAllCafeSessionsOpen()
        {
            // This always reports every cafe session as open, whatever has happened, whereas the
            // real host answers from its actual sessions.
            return true;
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            return Orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return TryGetOrderById(orderId) ?? throw new InvalidOperationException("Order not found: " + orderId);
        }

        public IPrinterRef TryGetReceiptChequePrinter(bool allowDefault)
        {
            // allowDefault is ignored here, and the one receipt printer is always returned.
            return ReceiptPrinter;
        }

        public IPrinterRef GetReportPrinter()
        {
            return ReportPrinter;
        }

        public bool Print(IPrinterRef printer, Document document, bool throwOnError)
        {
            // throwOnError is ignored, and Printer.Print always returns true, so printing never
            // fails in this stub.
            return ((Printer)printer).Print(new ReceiptSlip { Doc = document.Markup });
        }

        public void AddNotificationMessage(string message, string source, TimeSpan? timeout)
        {
            lock (Messages)
                Messages.Add(message);
        }

        public void AddWarningMessage(string message, string source, TimeSpan? timeout)
        {
            AddNotificationMessage(message, source, timeout);
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            // Only the fixed pin "1111" authenticates here, and any other pin, null included,
            // throws UnauthorizedAccessException, whereas the real host accepts the pin of any of
            // its users.
            if (pin != CashierPin)
                throw new UnauthorizedAccessException("Неверный пин-код");
            return new Credentials();
        }

        public IEditSession CreateEditSession()
        {
            return new EditSession();
        }

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            CheckCredentials(credentials);
            ((EditSession)session).Changes.ForEach(change => change());
        }

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IPaymentItem paymentItem)
        {
            // printCheque and paymentItem are ignored, so no cheque is printed. Once the payments
            // cover ResultSum, every payment is marked processed and the order is closed;
            // otherwise InvalidOperationException is thrown. For example, a 1500 order with one
            // 1500 payment closes, but with 1000 paid it throws.
            CheckCredentials(credentials);
            Order o = (Order)order;
            if (o.PaymentItems.Sum(p => p.Sum) < o.ResultSum)
                throw new InvalidOperationException("Payments don't cover order " + o.Number);
            o.PaymentItems.ForEach(p => p.IsProcessed = true);
            o.Status = OrderStatus.Closed;
        }

        public void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, IPointOfSale pointOfSale, string comment)
        {
            CheckCredentials(credentials);
            ((PaymentItem)paymentItem).IsProcessed = true;
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order, ICredentials credentials)
        {
            CheckCredentials(credentials);
            ((PaymentItem)item).Sum = sum;
        }

        public string GetDataStorageDirectoryPath()
        {
            return dataFolder;
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";
            lock (LogLines)
                LogLines.Add(line);
            Console.Error.WriteLine(line);
        }

        private static void CheckCredentials(ICredentials credentials)
        {
            if (!(credentials is Credentials))
                throw new UnauthorizedAccessException("No credentials");
        }
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ProcessedPaymentsSum => PaymentItems.Where(p => p.IsProcessed).Sum(p => p.Sum);
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public object Reserve { get; set; }
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems.ToList();
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
        public bool IsExternal { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class Credentials : ICredentials
    {
    }

    public class Screen : IScreen
    {
    }

    public class OrderPayScreen : IOrderPayScreen
    {
    }

    /// <summary>Keeps every document that it prints.</summary>
    public class Printer : IPrinterRef, IReceiptPrinter
    {
        public List<XElement> Printed { get; } = new List<XElement>();

        public bool Print(ReceiptSlip slip)
        {
            lock (Printed)
                Printed.Add(slip.Doc);
            return true;
        }
    }

    /// <summary>Edits that take effect on SubmitChanges.</summary>
    public class EditSession : IEditSession
    {
        public List<Action> Changes { get; } = new List<Action>();

        public void AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order, string comment)
        {
            Changes.Add(() => ((Order)order).PaymentItems.Add(new PaymentItem { Type = type, Sum = sum }));
        }

        public void AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object secondAdditionalData, IPaymentType type, IOrder order, string comment)
        {
            Changes.Add(() => ((Order)order).PaymentItems.Add(new PaymentItem { Type = type, Sum = sum, IsProcessed = isProcessed, IsExternal = true }));
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order)
        {
            Changes.Add(() => ((PaymentItem)item).Sum = sum);
        }

        public void DeletePaymentItem(IPaymentItem item, IOrder order)
        {
            Changes.Add(() => ((Order)order).PaymentItems.Remove((PaymentItem)item));
        }
    }

    /// <summary>
    /// Answers each dialog with the next answer its caller queued (a chooser index, a text, an input
    /// result, yes or no); with none left, the dialog is cancelled. Keeps what it showed.
    /// </summary>
    public class ViewManager : IViewManager
    {
        public Queue<object> Answers { get; } = new Queue<object>();
        public List<string> Shown { get; } = new List<string>();

        private T Next<T>(string shown)
        {
            Shown.Add(shown);
            return Answers.Count == 0 ? default(T) : (T)Answers.Dequeue();
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth, string okButtonText)
        {
            return Next<int?>(title) ?? -1;
        }

        public string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, string okButtonText, string cancelButtonText)
        {
            return Next<string>(title);
        }

        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, bool enableCardSlider, bool enableBarcode, string okButtonText, string cancelButtonText)
        {
            return Next<IInputDialogResult>(title);
        }

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes types, string initialText, string okButtonText, string cancelButtonText)
        {
            return Next<IInputDialogResult>(title);
        }

        public bool ShowYesNoPopup(string title, string message, string yesText, string noText)
        {
            return Next<bool?>(title + "\n" + message) ?? false;
        }

        public void ShowOkPopup(string title, string message, string okText)
        {
            Shown.Add(title + "\n" + message);
        }

        public void ShowErrorPopup(string message, string okText)
        {
            Shown.Add(message);
        }

        public void ChangeProgressBarMessage(string message)
        {
            Shown.Add(message);
        }
    }
}
