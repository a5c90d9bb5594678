/*
 * Connects a front-office plugin to a QR payment service: it registers a payment processor, builds
 * a payment QR for an order, shows or prints it, polls the QR's bank state on a timer and, once
 * paid, writes the payment into the order and pays or prepays it. Per-order SbpData records in the
 * static Storage are the shared state: GenerateQr creates them, bill events and external
 * operations read them, checkQrs advances their status, and rollbacks and cafe-session opening
 * clear them. Cash links, each an identifier plus a QR response in CashLinksStorage, are managed
 * from the plugins menu. BeforeOrderBill picks one into the number field, which GenerateQr then
 * passes to SBP.GetQr, so that choice must come before the QR is made. The fz_54 setting decides
 * whether the QR goes on the bill cheque or the cash cheque.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.FenleTia.Helpers;
using Resto.Front.Api.FenleTia.Properties;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.FenleTia
{
    [PluginLicenseModuleId(21016318)]
    public class FenleTia : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Every registration made in the constructor is pushed here, and Dispose pops them, so
        /// subscriptions are released in the reverse order they were made.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private Timer checkQRTimer;
        /// <summary>
        /// Static so that the static PaymentType and the static helpers can reach it; it is
        /// assigned near the end of the constructor, and PaymentType cannot be read before that.
        /// </summary>
        private static TorleniaPaymentProcessor paymentProcessor;
        /// <summary>
        /// Identifier of the cash link chosen for the next QR. BeforeOrderBill sets or clears it,
        /// BeforeDoCheque may clear it, and GenerateQr passes it to SBP.GetQr. The value is shared
        /// across orders, so it only reflects the most recent bill.
        /// </summary>
        public string number;

        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("FenleTia");
        /// <summary>
        /// Read once when the type is first used, so a later change to the fz_54 setting does not
        /// switch the subscriptions made in the constructor until the plugin is constructed again.
        /// </summary>
        public static bool use_fz54 = Settings.Default.fz_54;

        /// <summary>
        /// Per-order QR records, keyed by order id, read and written from event handlers, external
        /// operations and the polling timer.
        /// </summary>
        public static ListStorage<SbpData> Storage { get; set; }

        public static Storage<List<CashLink>> CashLinksStorage { get; set; }

        public static IScreen CurrentScreen { get; set; }

        /// <summary>
        /// Looks the type up again on each read, from the active payment types registered under the
        /// processor's key, and takes the first match. It is null when none is active, so callers
        /// that dereference Id need the type to exist.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                IReadOnlyList<IPaymentType> types = PluginContext.Operations.GetActivePaymentTypes(paymentProcessor.PaymentSystemKey);
                return types?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Guards operations that edit payment items: it turns a missing payment type into an
        /// exception whose message the caller passes on to the requester.
        /// </summary>
        private static void CheckPaymentTypes()
        {
            if (PaymentType == null)
            {
                _logger.Warn("Payment type for " + paymentProcessor.PaymentSystemKey + " is not found in iiko", null, "CheckPaymentTypes");
                throw new Exception("Тип оплаты не найден");
            }
        }

        /// <summary>
        /// Stops polling before releasing subscriptions, so a timer pass cannot start while
        /// handlers are being torn down; the UI dispatcher is shut down last.
        /// </summary>
        public void Dispose()
        {
            checkQRTimer?.Dispose();
            // Pops until the stack is empty, so every registration pushed in the constructor is
            // disposed exactly once.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            ShutdownUiDispatcher();
        }

        public FenleTia()
        {
            // The storages are created first because the handlers registered below read them as
            // soon as their events fire.
            Storage = new ListStorage<SbpData>("data.json");
            CashLinksStorage = new Storage<List<CashLink>>("cashlibks.json");
            // Runs once here and again after cash links are edited in GenerateCashLinks.
            CashLinksStorage.Sync();
            subscriptions = new Stack<IDisposable>();
            _logger.Info("FenleTia started...", ".ctor");
            _logger.Info("UseFZ54: " + use_fz54, ".ctor");
            LogSettings();

            // The subscription to screen changes keeps CurrentScreen up to date through OnNext.
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
            subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
            // The two subscriptions exclude each other: without fz_54 the QR is added to the bill
            // cheque through BillCheque, and with it the order-change subscription is made instead
            // and the QR reaches the cash cheque through CashCheque.
            if (!use_fz54)
                subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillCheque));
            if (use_fz54)
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));

            // When a bill is cancelled, any payment already made for the order is rolled back
            // through TryRollback.
            subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(ctx =>
            {
                _logger.InfoOrder("OrderBillCancelled", ctx.Item1, ".ctor");
                TryRollback(ctx.Item1.Id);
            }));
            subscriptions.Push(PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque));
            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashCheque));
            // A new cafe session starts with an empty record store, so QR records from the
            // previous session are not polled or reused.
            subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(ctx =>
            {
                Storage.RemoveAllData();
                Storage.Save(null);
            }));

            // Polling runs only when the process_payment setting is on; otherwise stored QRs are
            // never checked, and CheckOrderAndReturn returns at once.
            if (Settings.Default.process_payment)
            {
                _logger.Info("Starting process payments", ".ctor");
                // Polling starts once the field holds the timer, with a one-second period;
                // checkQrs reschedules itself each pass.
                checkQRTimer = new Timer(checkQrs, null, Timeout.Infinite, Timeout.Infinite);
                checkQRTimer.Change(TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
            }

            // Both menu buttons and the BeforeOrderBill hook are registered only when cash links
            // are enabled. Without fz_54, the hook chooses the link before a bill is printed.
            if (Settings.Default.use_cash_links)
            {
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Alrelor: Сгенерировать/ввести кассовые ссылки", GenerateCashLinks));
                // This menu button sets or resets the default cash link. Once set, BeforeOrderBill
                // uses it without asking the cashier.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Alrelor: Кассовая ссылка по умолчанию", ctx =>
                {
                    string cashLink = Settings.Default.default_cash_link;
                    if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
                    {
                        // The chooser returns -1 on cancel, otherwise the index of the picked
                        // entry: 0 asks for a new identifier, 1 resets the setting to an empty
                        // string.
                        int choice = ctx.Item1.ShowChooserPopup("Текущая ссылка: " + Settings.Default.default_cash_link + "\nВыберите действие",
                            new List<string> { "Ввести новый номер", "Сбросить" }, -1, ButtonWidth.Wide, null);
                        if (choice == -1)
                            return;
                        // A cancelled keyboard returns null here, and the ?? keeps the current
                        // link, so cancelling does not erase it.
                        if (choice == 0)
                            cashLink = ctx.Item1.ShowKeyboard("Введите идентификатор кассовой ссылки", "", true, int.MaxValue, false, false, null, null)
                                ?? Settings.Default.default_cash_link;
                        if (choice == 1)
                            cashLink = "";
                    }
                    else
                    {
                        // With no default set, the keyboard result is saved as it is, so a
                        // cancelled keyboard stores null.
                        cashLink = ctx.Item1.ShowKeyboard("Введите идентификатор кассовой ссылки", "", true, int.MaxValue, false, false, null, null);
                    }
                    Settings.Default.default_cash_link = cashLink;
                    Settings.Default.Save();
                }));
                if (!use_fz54)
                    subscriptions.Push(PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBill));
            }

            // This external operation does not generate a QR. It waits for one that another path
            // has already stored in PAYMENT status.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "GetSbpPaymentUrl", ctx =>
            {
                Guid orderId = ctx.Item1;
                _logger.InfoOrder("GetSbpPaymentUrl", orderId, ".ctor");
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                SbpData data = Storage.GetData(orderId);
                if (data != null && data.status == OrderStatusEnum.PAYMENT)
                    return data.response?.qr;
                // It polls the store every 100 ms for up to 3 seconds, roughly 30 reads, and
                // returns the QR as soon as the record reaches PAYMENT status. If none appears, it
                // throws.
                while (stopwatch.Elapsed < TimeSpan.FromSeconds(3))
                {
                    data = Storage.GetData(orderId);
                    if (data != null && data.status == OrderStatusEnum.PAYMENT)
                    {
                        _logger.InfoOrder("GetSbpPaymentUrl: " + data.response?.qr, orderId, ".ctor");
                        return data.response?.qr;
                    }
                    Thread.Sleep(100);
                }
                _logger.InfoOrder("GetSbpPaymentUrl timeout", orderId, ".ctor");
                throw new Exception("Данные по заказу не найдены");
            }, null, null));

            // This operation only sets a static flag on the payment processor; the processor's
            // code decides what the flag does.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "CancelSBPPayment", ctx =>
            {
                _logger.Info("CancelSBPPayment", ".ctor");
                TorleniaPaymentProcessor.Cancel = true;
                return "";
            }, null, null));

            // Unlike GetSbpPaymentUrl, this generates the QR itself first. An error string from
            // GenerateQr becomes an exception, and on success the stored record's QR is returned.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "SmartGetSbpPaymentUrl", ctx =>
            {
                Guid orderId = ctx.Item1;
                _logger.InfoOrder("SmartGetSbpPaymentUrl", orderId, ".ctor");
                string error = GenerateQr(orderId, out _);
                if (!string.IsNullOrEmpty(error))
                    throw new Exception(error);
                SbpData data = Storage.GetData(orderId);
                if (data != null)
                    return data.response?.qr;
                throw new Exception("Данные по заказу не найдены");
            }, null, null));

            // The input is JSON for a QrRequest. The plugin's payment item is set to request.sum
            // before the QR is made, so GetSum returns that item's sum as the QR amount.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", ctx =>
            {
                QrRequest request = JsonConvert.DeserializeObject<QrRequest>(ctx.Item1);
                _logger.InfoOrder("GetSbpPrepaymentPaymentUrl request: " + ctx.Item1, request.orderId, ".ctor");
                try
                {
                    CheckPaymentTypes();
                    // Passing the same value as sum, min and max pins the item to exactly the
                    // requested amount.
                    SetType(PaymentType, request.orderId, request.sum, request.sum, request.sum, PluginContext.Operations, false);
                }
                catch (Exception e)
                {
                    _logger.ErrorOrder("Failed to edit payment type", request.orderId, e, ".ctor");
                    throw new Exception("Ошибка редактирования типа оплаты: " + e.Message);
                }
                string error = GenerateQr(request.orderId, out _);
                if (!string.IsNullOrEmpty(error))
                    throw new Exception(error);
                SbpData data = Storage.GetData(request.orderId);
                if (data == null)
                    throw new Exception("Данные по заказу не найдены");
                // The flag is set after GenerateQr has stored the record; checkQrs reads it when
                // the QR is paid and takes the ProcessPrepay path instead of PayOrder.
                data.prepayment = true;
                Storage.Save(null);
                return data.response?.qr;
            }, null, null));

            // Receives a record from another terminal. The local record for that order is removed
            // first, so the incoming one replaces it rather than sitting beside it.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("Resto.Front.Api.FenleTia", "Sync", ctx =>
            {
                ITerminal terminal = PluginContext.Operations.GetTerminalById(ctx.Item4);
                _logger.Info("Sync. Got data from " + terminal.Name + ": " + ctx.Item1, ".ctor");
                SbpData data = JsonConvert.DeserializeObject<SbpData>(ctx.Item1);
                Storage.RemoveData(data.orderId);
                Storage.AddData(data, false);
                return "";
            }, null, null));

            // The whole local cash-link list is replaced by the received list: cleared, refilled
            // and saved.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("Resto.Front.Api.FenleTia", "SyncCashLink", ctx =>
            {
                ITerminal terminal = PluginContext.Operations.GetTerminalById(ctx.Item4);
                _logger.Info("SyncCashLink. Got data from " + terminal.Name + ": " + ctx.Item1, ".ctor");
                List<CashLink> links = JsonConvert.DeserializeObject<List<CashLink>>(ctx.Item1);
                CashLinksStorage.GetData().Clear();
                CashLinksStorage.GetData().AddRange(links);
                CashLinksStorage.Save();
                return "";
            }, null, null));

            // This sets the protocol for the whole process, before the payment processor is
            // created.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            paymentProcessor = new TorleniaPaymentProcessor();
            // The registration is pushed like the others, so Dispose also unregisters the payment
            // system.
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false, default(FiscalPaymentTypeGroup)));
            Helper.Hide();
            // Runs last, so a WPF Application exists before any handler needs it.
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Writes every setting to the log once at start. A failure while reading the settings is
        /// logged and swallowed, so it cannot stop the constructor.
        /// </summary>
        private static void LogSettings()
        {
            try
            {
                Settings s = Settings.Default;
                _logger.Info("Current settings: server: " + s.server
                    + ", account: " + s.account
                    + ", merchant_id: " + s.merchant_id
                    + ", login: " + MaskSecret(s.login)
                    + ", password: " + MaskSecret(s.password)
                    + ", default_pin: " + MaskSecret(s.default_pin) + ", "
                    + $"interval: {s.interval}, "
                    + $"first_interval: {s.first_interval}, "
                    + $"fastfood_interval: {s.fastfood_interval}, "
                    + $"qr_ttl_min: {s.qr_ttl_min}, "
                    + $"process_payment: {s.process_payment}, "
                    + $"fz_54: {s.fz_54}, "
                    + $"use_cash_links: {s.use_cash_links}, "
                    + "default_cash_link: " + s.default_cash_link + ", "
                    + $"print_on_precheque: {s.print_on_precheque}, "
                    + $"print_on_receipt_printer: {s.print_on_receipt_printer}, "
                    + $"print_on_state_change: {s.print_on_state_change}, "
                    + $"qr_display_type: {s.qr_display_type}, "
                    + "qr_display_com: " + s.qr_display_com
                    + ", customer_qr_type: " + s.customer_qr_type
                    + ", customer_qr_url: " + s.customer_qr_url
                    + ", qrsize: " + s.qrsize
                    + ", before_qr_size: " + s.before_qr_size
                    + ", before_qr_text: " + s.before_qr_text
                    + ", after_qr_size: " + s.after_qr_size
                    + ", after_qr_text: " + s.after_qr_text, "LogSettings");
            }
            catch (Exception e)
            {
                _logger.Error("Error on log settings", e, "LogSettings");
            }
        }

        /// <summary>
        /// Collapses a secret to one of two markers, so only whether it is filled in reaches the
        /// log, never its value.
        /// </summary>
        private static string MaskSecret(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "<empty>" : "<set>";
        }

        /// <summary>
        /// Runs before a cheque is printed and only acts when the order carries the plugin's
        /// payment type, is not closed and is not fully paid; for example, ResultSum 1000 with
        /// ProcessedPaymentsSum 1000 returns at once.
        /// </summary>
        private void BeforeDoCheque((IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm) context)
        {
            try
            {
                _logger.InfoOrder("BeforeDoCheque", context.order, "BeforeDoCheque");
                if (!context.payments.Any(x => x.Type.Id == PaymentType.Id)
                    || context.order.Status == OrderStatus.Closed
                    || context.order.ProcessedPaymentsSum == context.order.ResultSum)
                    return;

                SbpData data = Storage.GetData(context.order.Id);
                _logger.InfoOrder("Stored SBP data: " + JsonConvert.SerializeObject(data), context.order, "BeforeDoCheque");
                // With cash links on, no stored record and no default link, any link chosen for an
                // earlier order is dropped, so the next check asks again.
                if (Settings.Default.use_cash_links && data == null && string.IsNullOrWhiteSpace(Settings.Default.default_cash_link))
                    number = null;
                // Reuses BeforeOrderBill with a null user to pick a cash link when none is chosen.
                // Any exception is logged and the cheque goes ahead.
                if (Settings.Default.use_cash_links && number == null)
                    BeforeOrderBill((context.order, null, context.os, context.vm));
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Failed on BeforeDoCheque", context.order, e, "BeforeDoCheque");
            }
        }

        /// <summary>
        /// Prepares an order for a new QR. It rolls back an earlier QR payment if there is one,
        /// then picks the cash link into number. The payment-type match is by name here, whereas
        /// BeforeDoCheque matches by Id.
        /// </summary>
        private void BeforeOrderBill((IOrder order, IUser user, IOperationService os, IViewManager vm) context)
        {
            try
            {
                IPaymentType gazpromPaymentType = PaymentType;
                if (gazpromPaymentType == null || !context.order.Payments.Any(c => c.Type?.Name == gazpromPaymentType.Name))
                    return;

                _logger.InfoOrder("BeforeOrderBill", context.order, "BeforeOrderBill");
                SbpData data = Storage.GetData(context.order.Id);
                // A paid or ACCEPTED record is rolled back only after the cashier confirms, or
                // without asking when there is no view manager. Any other stored record is rolled
                // back without asking.
                if (data != null)
                {
                    _logger.InfoOrder("Stored SBP data: " + JsonConvert.SerializeObject(data), context.order, "BeforeOrderBill");
                    if (data.status == OrderStatusEnum.PAID || data.state?.state_string == "ACCEPTED")
                    {
                        _logger.InfoOrder("Is vm == null: " + (context.vm == null), context.order, "BeforeOrderBill");
                        if (context.vm == null || context.vm.ShowYesNoPopup("Уже проведена оплата на сумму " + data.sum, "Вернуть оплату и сформировать новый QR?", null, null))
                            TryRollback(context.order.Id);
                    }
                    else
                    {
                        TryRollback(context.order.Id);
                    }
                }

                // Cleared before the checks below, so an early return leaves no link, and
                // GenerateQr then calls SBP.GetQr with null.
                number = null;
                _logger.InfoOrder("BeforeOrderBill, default cash link: " + Settings.Default.default_cash_link, context.order, "BeforeOrderBill");
                // With payment processing on and any cafe session closed, no link is chosen and
                // the method returns.
                if (Settings.Default.process_payment && !PluginContext.Operations.IsAllCafeSessionsOpen())
                {
                    _logger.InfoOrder("CafeSession is closed", context.order, "BeforeOrderBill");
                    return;
                }

                // Without a view manager no link can be chosen, so number stays null even when a
                // default link is set.
                if (Settings.Default.use_cash_links && context.vm != null)
                {
                    if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
                    {
                        number = Settings.Default.default_cash_link;
                    }
                    else
                    {
                        // The chooser lists every stored link's identifier. A cancel gives null
                        // and ends the method with no link chosen.
                        number = context.vm.ShowChooserPopup("Выберите ссылку",
                            CashLinksStorage.GetData().Select(a => a.number).ToList(), a => a, null, ButtonWidth.Wide);
                        if (string.IsNullOrEmpty(number))
                            return;
                    }
                }
                _logger.InfoOrder("Number: " + number, context.order, "BeforeOrderBill");
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Failed on BeforeOrderBill", context.order, e, "BeforeOrderBill");
            }
        }

        /// <summary>
        /// Menu action for managing cash links. Actions are chosen by index: 0 generates links from
        /// SBP.GenerateCashLinks with no input, 1 fetches them by an entered qrcId, 2 stores an
        /// entered link locally, 3 deletes all, 4 deletes chosen ones. Added links go to the list
        /// in memory and are saved, synced, written to a text file and printed at the end.
        /// </summary>
        private void GenerateCashLinks((IViewManager vm, IReceiptPrinter printer) ctx)
        {
            _logger.Info("GenerateCashLinks", "GenerateCashLinks");
            List<string> actions = new List<string>
            {
                "Генерация ссылок",
                "Ввод ссылок (непривязанный qrcId)",
                "Ввод ссылок (существующий qrcId)",
                "Удаление всех ссылок",
                "Удалить некоторые ссылки"
            };
            // -1 means the chooser was cancelled; every other value indexes the actions list
            // above.
            int action = ctx.vm.ShowChooserPopup("Выберите действие", actions, -1, ButtonWidth.Wide, null);
            if (action == -1)
                return;
            _logger.Info(actions[action], "GenerateCashLinks");

            // Clearing all links saves at once and skips the export, file and printing steps
            // below.
            if (action == 3)
            {
                CashLinksStorage.RemoveAllData();
                CashLinksStorage.Save();
                return;
            }

            if (action == 4)
            {
                // Deletion repeats until the cashier cancels, saving after each removal, so the
                // choices made before a cancel are kept.
                while (true)
                {
                    _logger.Info("Select a cash link to delete or press cancel to exit", "GenerateCashLinks");
                    CashLink selected = ctx.vm.ShowChooserPopup("Выберите ссылку для удаления или нажмите отмена для выхода",
                        CashLinksStorage.GetData(), a => a.number + ": " + a.response?.response?.data.qrcId, null, ButtonWidth.Wide);
                    if (selected == null)
                        return;
                    _logger.Info("Selected: " + selected.number, "GenerateCashLinks");
                    CashLinksStorage.GetData().Remove(selected);
                    CashLinksStorage.Save();
                }
            }

            // A cancelled dialog gives null, and nothing is added; an entered count of 0 skips the
            // loop but still saves, exports and prints the existing links.
            NumberInputDialogResult countResult = ctx.vm.ShowInputDialog("Введите количество кассовых ссылок", InputDialogTypes.Number, null, null, null) as NumberInputDialogResult;
            if (countResult == null)
                return;

            // The index starts at 1 because it is shown to the cashier in the identifier prompt.
            for (int i = 1; i <= countResult.Number; i++)
            {
                _logger.Info("Adding cash link: " + i, "GenerateCashLinks");
                CashLink cashLink = new CashLink();
                string qrId = null;
                string payload = null;
                while (true)
                {
                    // Only actions 1 and 2 ask for input; for action 0 qrId stays null and is
                    // passed to SBP.GenerateCashLinks as null.
                    if (action == 1 || action == 2)
                    {
                        IInputDialogResult input = ctx.vm.ShowExtendedKeyboardDialog("Введите или считайте ссылку", "", true, int.MaxValue, false, false, true, true, null, null);
                        // Card track, barcode or typed text is taken, in that order, and the
                        // default cash link fills in when none of them applies.
                        qrId = (input as CardInputDialogResult)?.Track2
                            ?? (input as BarcodeInputDialogResult)?.Barcode
                            ?? (input as StringInputDialogResult)?.Result
                            ?? Settings.Default.default_cash_link;
                        // A null here ends the whole method before the save step at the end, so
                        // links added earlier in this run are not saved or exported by it.
                        if (qrId == null)
                            return;
                        // Input containing '/' is treated as a full link: the whole string is kept
                        // as the payload and its last segment becomes the qrcId, so "a/b/XYZ"
                        // gives qrId "XYZ".
                        if (qrId.Contains("/"))
                        {
                            payload = qrId;
                            qrId = qrId.Split('/').Last();
                        }
                    }
                    _logger.Info("qrId: " + qrId, "GenerateCashLinks");

                    if (action == 1 || action == 0)
                    {
                        _logger.Info("Generating/Getting links by qrId", "GenerateCashLinks");
                        try
                        {
                            // A failed call is only logged; the response stays null and the retry
                            // prompt below decides what happens next.
                            cashLink.response = SBP.GenerateCashLinks(qrId);
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Failed to generate cash link", e, "GenerateCashLinks");
                        }
                    }
                    if (action == 2)
                    {
                        _logger.Info("Saving link", "GenerateCashLinks");
                        // Action 2 builds the response locally without calling SBP, so the link's
                        // QR is the payload, which is null when the input contained no '/'.
                        cashLink.response = new QrResponse
                        {
                            response = new CreateQrResponse { data = new Data { qrcId = qrId, payload = payload } },
                            qr = payload
                        };
                    }

                    // A null response offers another try for actions 1 and 0. Declining breaks out
                    // and keeps the link with a null response.
                    if (action == 1 && cashLink.response == null
                        && ctx.vm.ShowYesNoPopup("Не найдена ссылка с qrId: " + qrId, "Повторить ввод?", null, null))
                        continue;
                    if (action == 0 && cashLink.response == null
                        && ctx.vm.ShowYesNoPopup("Ссылка не сгенерирована: " + qrId, "Повторить ввод?", null, null))
                        continue;
                    break;
                }

                string identifier;
                // Identifiers must be unique in the stored list. A duplicate shows an error and
                // asks again, and an empty entry ends the method without saving.
                while (true)
                {
                    _logger.Info("Entering cash link identifier", "GenerateCashLinks");
                    identifier = ctx.vm.ShowKeyboard("Введите идентификатор кассовой ссылки №" + i, "", true, int.MaxValue, false, false, null, null);
                    if (string.IsNullOrEmpty(identifier))
                        return;
                    _logger.Info("Identifier: " + identifier, "GenerateCashLinks");
                    if (!CashLinksStorage.GetData().Any(a => a.number == identifier))
                        break;
                    ctx.vm.ShowErrorPopup("Уже существует кассовая ссылка с таким идентификатором", null);
                }
                cashLink.number = identifier;
                _logger.Info("Adding cash link", "GenerateCashLinks");
                CashLinksStorage.GetData().Add(cashLink);
            }

            // Saving and syncing happen once after the loop, so links from this run are persisted
            // together.
            CashLinksStorage.Save();
            CashLinksStorage.Sync();

            // The export file sits in the plugin data directory and is overwritten on each run. It
            // lists every stored link, not just the new ones.
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Кассовые ссылки.txt");
            string text = "";
            XElement slip = new XElement("doc");
            // The same loop fills three outputs: file lines and popup text carry each link's QR,
            // and the slip lines carry each link's qrcId.
            using (StreamWriter writer = new StreamWriter(path, false))
            {
                foreach (CashLink link in CashLinksStorage.GetData())
                {
                    // Links added with a null response are listed with an empty link.
                    writer.WriteLine(link.number + ": " + link.response?.qr);
                    text += link.number + ": " + link.response?.qr + "\r\n";
                    slip.Add(new XElement("left", link.number + ": " + link.response?.response?.data?.qrcId));
                }
            }
            ctx.vm.ShowOkPopup("Кассовые ссылки добавлены", "После нажатия кнопки ОК откроется папка с файлом Кассовые ссылки.txt\r\n\r\n" + text, null);
            // Opens the folder that holds the export file, as the popup text tells the cashier.
            Process.Start(Path.GetDirectoryName(path));
            // The slip goes to the printer passed in with the menu call.
            ctx.printer.Print(new ReceiptSlip { Doc = slip });
        }

        /// <summary>
        /// Handler for cash-cheque printing. It returns null unless the order exists and carries
        /// the plugin's payment type, matched by name. With fz_54 the QR document from BillCheque
        /// is printed after the cash cheque, because in that mode nothing is added to the bill
        /// cheque.
        /// </summary>
        public CashCheque CashCheque(Guid orderId)
        {
            IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order != null)
            {
                IPaymentType gazpromPayment = PaymentType;
                if (gazpromPayment != null && order.Payments.Any(c => c.Type?.Name == gazpromPayment.Name))
                {
                    _logger.InfoOrder("CashCheque", order, "CashCheque");
                    if (use_fz54)
                        return new CashCheque { AfterCheque = BillCheque(orderId)?.AfterFooter };
                    // Outside fz_54 nothing is added to the cash cheque, since CheckOrderAndReturn
                    // returns null on every path.
                    return CheckOrderAndReturn(orderId);
                }
            }
            return null;
        }

        /// <summary>
        /// Runs a cleanup as the cash cheque prints and returns null on every path. If the order
        /// has a stored QR record but no longer has the plugin's payment item, the QR payment is
        /// rolled back. Exceptions are logged, not thrown.
        /// </summary>
        private static CashCheque CheckOrderAndReturn(Guid orderId)
        {
            _logger.InfoOrder("CheckOrderAndReturn", orderId, "CheckOrderAndReturn");
            if (!Settings.Default.process_payment)
                return null;
            try
            {
                // An order with no stored record was never given a QR, so there is nothing to
                // check or roll back.
                if (Storage.GetData(orderId) == null)
                    return null;
                if (PluginContext.Operations.GetOrderById(orderId).Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
                    TryRollback(orderId);
                Helper.Hide();
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Failed on CheckOrderAndReturn", orderId, e, "CheckOrderAndReturn");
            }
            return null;
        }

        /// <summary>
        /// Timer callback that polls the bank state of each stored QR in PAYMENT status with a
        /// response. On PAID it writes the payment into the order; on CANCELED it marks the record.
        /// Each record has its own try/catch, so one failing order does not stop the others.
        /// </summary>
        private void checkQrs(object state)
        {
            try
            {
                // Moves the next tick an hour out while this pass runs, so passes cannot overlap;
                // the finally block brings back the one-second cadence.
                checkQRTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
                List<SbpData> orders = Storage.GetAllData()
                    .Where(a => a.status == OrderStatusEnum.PAYMENT && a.response != null)
                    .ToList();
                if (orders.Count == 0)
                    return;
                _logger.Info("Orders count: " + orders.Count, "checkQrs");

                foreach (SbpData data in orders)
                {
                    try
                    {
                        // The first check waits first_interval from creation; later checks wait
                        // interval from the previous check. With first_interval 10 s and interval
                        // 5 s, a record made at t is checked at about t+10 s, then no sooner than
                        // t+15 s.
                        if (!data.lastCheckStatus.HasValue)
                        {
                            if (DateTime.Now - data.created < Settings.Default.first_interval)
                                continue;
                        }
                        else if (DateTime.Now - data.lastCheckStatus.Value < Settings.Default.interval)
                        {
                            continue;
                        }

                        _logger.InfoOrder("Check order", data.orderId, "checkQrs");
                        // The check time is recorded before the call, so a failing call also waits
                        // a full interval before the next try.
                        data.lastCheckStatus = DateTime.Now;

                        QrStateResponse stateResponse;
                        try
                        {
                            stateResponse = SBP.GetState(data.response);
                        }
                        catch (Exception e)
                        {
                            _logger.WarnOrder("Failed to get order state", data.orderId, e, "checkQrs");
                            continue;
                        }

                        // Any bank code other than "000" is logged and the record is left for the
                        // next interval.
                        if (stateResponse.data?.code != "000")
                        {
                            _logger.WarnOrder("Failed to get order state. Bank code: " + stateResponse.data?.code + ", message: " + stateResponse.data?.message, data.orderId, "checkQrs");
                            continue;
                        }

                        // A cancelled QR is marked CANCELED and saved, and stops being polled,
                        // because only PAYMENT records are selected. GenerateQr later removes such
                        // a record.
                        if (stateResponse.state == OrderStatusEnum.CANCELED)
                        {
                            data.status = OrderStatusEnum.CANCELED;
                            data.state = stateResponse;
                            Storage.Save(data.orderId);
                            continue;
                        }

                        // The order may be gone, so order is null-checked in the logging; it is
                        // used without a check in the printing and notification code below.
                        IOrder order = PluginContext.Operations.TryGetOrderById(data.orderId);
                        _logger.InfoOrder(string.Format("Sum was {0} now is {1}", data.sum, order?.ResultSum), data.orderId, "checkQrs");
                        if (order != null && order.ResultSum == 0m && order.Reserve != null)
                            _logger.InfoOrder("It is a prepayment", data.orderId, "checkQrs");
                        _logger.InfoOrder(string.Format("Order {0} state: {1}", order?.Number, order?.Status), data.orderId, "checkQrs");

                        JsonSerializerSettings jsonSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
                        _logger.InfoOrder("Plugin order data: " + JsonConvert.SerializeObject(data, jsonSettings), data.orderId, "checkQrs");
                        _logger.InfoOrder("iiko order data: " + JsonConvert.SerializeObject(order, jsonSettings), data.orderId, "checkQrs");

                        if (stateResponse == null)
                            continue;

                        // Prints only when the bank's state string differs from the stored one, so
                        // each state is printed at most once per change. Only the four listed
                        // states produce a printout.
                        if (Settings.Default.print_on_state_change && data.state?.state_string != stateResponse.state_string)
                        {
                            try
                            {
                                _logger.InfoOrder("Print on state change", data.orderId, "checkQrs");
                                string text = string.Format("Оплата СБП Waiter\r\nЗаказ №{0}\r\nДата {1}\r\nСумма: {2}\r\nqrcId: {3}\r\ntrxId: {4}\r\n",
                                    order.Number,
                                    order.OpenTime.ToString("dd.MM.yyyy HH:mm:ss"),
                                    order.ResultSum,
                                    stateResponse.data?.data?.FirstOrDefault().qrcId,
                                    stateResponse.data?.data?.FirstOrDefault().trxId);
                                string bankState = stateResponse.state_string;
                                // Each known state adds its status line; IN_PROGRESS and RECEIVED
                                // share the same "in processing" line.
                                if (bankState == "ACCEPTED")
                                    text += "Оплата - операция завершена";
                                if (bankState == "IN_PROGRESS" || bankState == "RECEIVED")
                                    text += "Оплата - операция в обработке";
                                if (bankState == "REJECTED")
                                    text += "Оплата - операция отклонена";
                                if (bankState == "IN_PROGRESS" || bankState == "RECEIVED" || bankState == "REJECTED" || bankState == "ACCEPTED")
                                {
                                    _logger.InfoOrder(text, data.orderId, "checkQrs");
                                    _logger.InfoOrder("Printing on receipt printer", data.orderId, "checkQrs");
                                    PluginContext.Operations.Print(PluginContext.Operations.TryGetReceiptChequePrinter(false),
                                        new Document { Markup = new XElement("left", text) }, false);
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.ErrorOrder("Failed on print state change", data.orderId, e, "checkQrs");
                            }
                        }

                        // The new state is kept on the record even when no branch below matches.
                        // It is saved by a later Storage.Save call.
                        data.state = stateResponse;
                        if (stateResponse.state == OrderStatusEnum.PAID)
                        {
                            _logger.InfoOrder(string.Format("state {0}", stateResponse.state), data.orderId, "checkQrs");
                            try
                            {
                                // A prepaid QR first deletes the plain payment item added for the
                                // request (sum 0), then adds an external item for data.sum, and
                                // prepays the order with it. An ordinary QR sets the item to
                                // data.sum and pays the order.
                                if (data.prepayment)
                                {
                                    // The status is set after these SetType calls, so if they
                                    // throw the record stays in PAYMENT and is checked again after
                                    // interval.
                                    SetType(PaymentType, data.orderId, 0m, 0m, 0m, PluginContext.Operations, false);
                                    SetType(PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations, true);
                                    data.status = OrderStatusEnum.PAID;
                                    Storage.Save(data.orderId);
                                    _logger.InfoOrder("Process prepay", data.orderId, "checkQrs");
                                    // The order is read again here because the SetType calls above
                                    // submitted edits, so the payment item from the earlier read
                                    // would be out of date.
                                    PluginContext.Operations.ProcessPrepay(
                                        PluginContext.Operations.GetOrderById(data.orderId),
                                        PluginContext.Operations.GetOrderById(data.orderId).Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id),
                                        CredentialsHelper.GetCredentials(null), null, null);
                                    PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " оплачен на сумму " + data.sum, "TorleniaП", null);
                                }
                                else
                                {
                                    SetType(PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations, false);
                                    data.status = OrderStatusEnum.PAID;
                                    Storage.Save(data.orderId);
                                    // Delivery orders only get the payment item; PayOrder is
                                    // skipped for them.
                                    if (order is IDeliveryOrder)
                                        _logger.InfoOrder("It is a delivery order", data.orderId, "checkQrs");
                                    else
                                        PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(data.orderId), true, CredentialsHelper.GetCredentials(null), null);
                                    PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " оплачен", "Torlenia", null);
                                }
                                // Runs after a successful payment when cash links are on. A
                                // failure there is only logged.
                                if (Settings.Default.use_cash_links)
                                    TryDeactivateCashLink(data);
                            }
                            catch (EntityAlreadyInUseException e)
                            {
                                // A locked order (one open in order mode) cannot take the payment.
                                // The cashier is warned, and a record still in PAYMENT is retried
                                // on a later pass.
                                _logger.WarnOrder("Order is locked, unable to add SBP payment", data.orderId, e, "checkQrs");
                                PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты СБП необходимо выйти из режима заказа", "Torlenia", null);
                            }
                            catch (Exception e)
                            {
                                _logger.ErrorOrder("Failed on pay order", data.orderId, e, "checkQrs");
                            }
                        }
                        else if (stateResponse.state == OrderStatusEnum.CANCELED)
                        {
                            data.status = OrderStatusEnum.CANCELED;
                            data.state = stateResponse;
                            Storage.Save(data.orderId);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorOrder("Failed on check order state", data.orderId, e, "checkQrs");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed on check QR", e, "checkQrs");
            }
            finally
            {
                // Runs even after an exception or an early return for an empty list, so polling
                // resumes one second later.
                checkQRTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Adapts GenerateQr to the bill-cheque notification: errors are only logged, and the
        /// returned cheque carries the QR footer or is null.
        /// </summary>
        public BillCheque BillCheque(Guid orderId)
        {
            string error = GenerateQr(orderId, out BillCheque billCheque);
            if (!string.IsNullOrEmpty(error))
                _logger.WarnOrder(error, orderId, "BillCheque");
            return billCheque;
        }

        /// <summary>
        /// Returns null on success or a message on failure, and puts the printable QR document in
        /// billCheque only when print_on_precheque is set. Every exception is caught and turned
        /// into a message, so callers check the string, not for exceptions.
        /// </summary>
        public string GenerateQr(Guid orderId, out BillCheque billCheque)
        {
            billCheque = null;
            IOrder order = null;
            try
            {
                order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order == null)
                    return "Заказ не найден";
                _logger.InfoOrder("GenerateQr", order, "GenerateQr");

                // A stored record decides whether a new QR is needed: a cancelled one is removed
                // and reported, and a paid or ACCEPTED one returns success without a new QR.
                SbpData data = Storage.GetData(orderId);
                if (data?.status == OrderStatusEnum.CANCELED)
                {
                    Storage.RemoveData(orderId);
                    return "Заказ отменен в банке";
                }
                if (data?.status == OrderStatusEnum.PAID || data?.state?.state_string == "ACCEPTED")
                    return null;

                decimal sum = GetSum(order);
                // A zero or negative remainder produces no QR.
                if (sum <= 0m)
                    return "Сумма заказа равна нулю";

                // The chosen cash link goes into the request; number may be null when no link was
                // picked.
                QrResponse qrResponse = SBP.GetQr(order, sum, number);
                _logger.InfoOrder("Qr is " + qrResponse.qr, order, "GenerateQr");

                // The document has three parts: a block before the QR, a qrcode element and a
                // block after it. The before and after elements take their tag names from the size
                // settings, and the size setting becomes the qrcode element's size attribute.
                XElement doc = new XElement("doc");
                XElement before = new XElement(Settings.Default.before_qr_size);
                before.Add(new XElement("center", Settings.Default.before_qr_text));
                XElement after = new XElement(Settings.Default.after_qr_size);
                after.Add(new XElement("center", Settings.Default.after_qr_text));
                doc.Add(before);
                XElement qrCode = new XElement("qrcode", qrResponse.qr);
                qrCode.SetAttributeValue("size", Settings.Default.qrsize);
                doc.Add(qrCode);
                doc.Add(after);

                // The QR is shown through Helper only without fz_54 and only for orders that are
                // not delivery orders.
                if (!use_fz54 && !(order is IDeliveryOrder))
                    Helper.Show(qrResponse.qr, sum);

                // The new record takes over the stored record's printed flag, so repeated calls for
                // the same order print the QR only once.
                Storage.AddData(new SbpData { orderId = orderId, response = qrResponse, sum = sum, created = DateTime.Now, printed = data?.printed == true }, true);
                Storage.Save(orderId);

                data = Storage.GetData(orderId);
                // The record is read back after the save; if it was already printed, the method
                // stops here with no cheque or printout.
                if (data.printed)
                    return null;
                data.printed = true;

                // Precheque printing takes priority: the document goes back through billCheque and
                // the report printer is not used. With both print settings off, nothing is
                // printed.
                if (Settings.Default.print_on_precheque)
                {
                    _logger.InfoOrder("Printing on precheque", order, "GenerateQr");
                    billCheque = new BillCheque { AfterFooter = doc };
                    return null;
                }
                if (Settings.Default.print_on_receipt_printer)
                    PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), (Document)doc, false);
                return null;
            }
            catch (Exception e)
            {
                if (order != null)
                    _logger.ErrorOrder("Failed on generate QR", order, e, "GenerateQr");
                else
                    _logger.ErrorOrder("Failed on generate QR", orderId, e, "GenerateQr");
                // The exception message goes back to the caller inside the error string, and the
                // external operations pass it on as their own exception.
                return "Внутренняя ошибка: " + e.Message;
            }
        }

        /// <summary>
        /// A non-empty response from SBP.Rollback means failure, and it is only logged; callers go
        /// on as if the rollback had happened.
        /// </summary>
        private static void TryRollback(Guid orderId)
        {
            SBP.Rollback(orderId, out string response);
            if (!string.IsNullOrEmpty(response))
                _logger.WarnOrder("Rollback failed: " + response, orderId, "TryRollback");
        }

        /// <summary>
        /// Deactivation failures are logged as warnings so that they cannot fail the payment that
        /// has just been processed.
        /// </summary>
        private static void TryDeactivateCashLink(SbpData data)
        {
            try
            {
                SBP.DeactivateCashLink(data);
            }
            catch (Exception e)
            {
                _logger.WarnOrder("Failed to deactivate cash link", data.orderId, e, "TryDeactivateCashLink");
            }
        }

        /// <summary>
        /// Works out the QR amount from the order. If the plugin's item is found, its sum is
        /// returned; otherwise the sums of all other payments are taken off ResultSum. Items placed
        /// before it are not taken off when the item is found.
        /// </summary>
        private decimal GetSum(IOrder order)
        {
            decimal sum = order.ResultSum;
            foreach (IPaymentItem item in order.Payments)
            {
                // Example: ResultSum 1000 with cash 300 and then the plugin's item at 700 returns
                // 700; with cash 300 and card 200 and no plugin item it returns 500.
                if (item.Type.Id == PaymentType.Id)
                    return item.Sum;
                sum -= item.Sum;
            }
            return sum;
        }

        /// <summary>
        /// Makes the order's item of the given type match sum in one edit session: an existing item
        /// is deleted when sum is 0 or has its sum and limits changed otherwise; with no item, 0
        /// does nothing, and any other sum adds an external prepayment item or an ordinary payment
        /// item. Each branch that edits submits exactly once.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            _logger.InfoOrder("SetType", order, "SetType");
            IEditSession editSession = operations.CreateEditSession();
            // Only the first item of this type is edited; more items of the same type are left as
            // they are.
            IPaymentItem item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (item != null)
            {
                if (sum == 0m)
                {
                    _logger.InfoOrder("Delete type " + item.Type.Name, order, "SetType");
                    editSession.DeletePaymentItem(item, order);
                }
                else
                {
                    _logger.InfoOrder("Change type " + item.Type.Name, order, "SetType");
                    editSession.ChangePaymentItemSum(sum, min, max, item, order);
                }
                operations.SubmitChanges(editSession, CredentialsHelper.GetCredentials(null));
                return;
            }

            // Nothing to delete and nothing to add, so no submit is needed.
            if (sum == 0m)
                return;

            if (prepayment)
            {
                _logger.InfoOrder("Add prepayment type " + type.Name, order, "SetType");
                editSession.AddExternalPaymentItem(sum, false, null, null, type, order, null);
                operations.SubmitChanges(editSession, CredentialsHelper.GetCredentials(null));
                return;
            }

            _logger.InfoOrder("Add type " + type.Name, order, "SetType");
            editSession.AddPaymentItem(sum, null, type, order, null);
            operations.SubmitChanges(editSession, CredentialsHelper.GetCredentials(null));
        }

        /// <summary>
        /// Keeps the latest screen in the static property for other code to read.
        /// </summary>
        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
        }

        /// <summary>
        /// Makes sure a WPF Application exists. When the host has none, it starts one on a
        /// dedicated STA thread and blocks until its Startup event fires, so Application.Current is
        /// set when this returns.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return;

            using (ManualResetEvent uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // Explicit shutdown keeps the application running with no windows open, until
                // ShutdownUiDispatcher asks it to stop.
                Thread uiThread = new Thread(() =>
                {
                    Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after signalling, since Startup only needs to be
                    // observed once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                // WPF requires an STA thread, and the apartment state must be set before the
                // thread starts.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Blocks the constructor until the UI thread has started the application.
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Queues the shutdown on the application's dispatcher and returns without waiting for it
        /// to finish.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
