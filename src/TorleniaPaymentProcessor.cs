/*
 * Takes payment for an order by QR code through the SBP helper, acting as a payment processor
 * plugin for the front-office API. Pay does the main work: it reuses or creates the order's
 * SbpData in FenleTia.Storage, may ask for a cash link, requests and prints a QR, then polls
 * SBP.GetState. Polling stops when the bank reports PAID, when the wait window is closed, or after
 * ten status failures in a row. The static Cancel flag links the polling thread to the wait
 * window's Closing handler on the UI dispatcher. The silent and emergency paths reuse Pay and
 * ReturnPayment, and CanPaySilently depends on stored data existing for the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.FenleTia.Helpers;
using Resto.Front.Api.FenleTia.Logger;
using Resto.Front.Api.UI;
using Settings = Resto.Front.Api.FenleTia.Properties.Settings;

namespace Resto.Front.Api.FenleTia
{
    /// <summary>
    /// Has no fields of its own except the logger and the static Cancel flag, so all per-order
    /// state lives in FenleTia.Storage and persists between calls.
    /// </summary>
    public class TorleniaPaymentProcessor : IPaymentProcessor
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TorleniaPaymentProcessor));

        public string PaymentSystemKey => "Torlenia";
        public string PaymentSystemName => "Газпромбанк СБП";

        /// <summary>
        /// Shared by every instance and every Pay call. It is reset to false before the wait window
        /// opens and set to true by the window's Closing handler, so closing the window ends the
        /// polling loop. Closing also happens when Pay itself shuts the window after the loop, so
        /// the flag only means cancellation while the loop is still running.
        /// </summary>
        public static bool Cancel = false;

        /// <summary>
        /// Silent payment is offered only when the order pay screen is not current and stored SBP
        /// data already exists for the order.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            _logger.InfoOrder($"CanPaySilently on sum {sum}", orderId, nameof(CanPaySilently));

            if (FenleTia.CurrentScreen is IOrderPayScreen)
                return false;

            if (FenleTia.Storage.GetData(orderId.GetValueOrDefault()) != null)
            {
                _logger.InfoOrder("CanPaySilently: data found", orderId, nameof(CanPaySilently));
                return true;
            }

            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Refuses a second payment item of this same payment type on the order, so at most one
            // such item is collected per order.
            if (PluginContext.Operations.GetOrderById(orderId).Payments.Any(x => x.Type.Id == paymentTypeId))
                throw new PaymentActionCancelledException("Нельзя добавлять больше одной оплаты", false);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Only logs the call; no bank operation is made on this path.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPayment on sum {sum}", orderId, nameof(EmergencyCancelPayment));
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum {sum}", orderId, nameof(EmergencyCancelPaymentSilently));

            // Treats a silent emergency cancel as a full return, with no view manager so no UI can
            // be shown.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Retries with a 100 ms pause for as long as the host raises EntityModifiedException.
            // The order is fetched again on each attempt so the change is made against its current
            // state.
            while (true)
            {
                try
                {
                    var data = FenleTia.Storage.GetData(order.Id);
                    // With stored data, all three sum arguments are set to the stored sum. Without
                    // it, the order's ResultSum is used and the second argument is 0.
                    if (data != null)
                        operationService.ChangePaymentItemSum(data.sum, data.sum, data.sum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                    else
                        operationService.ChangePaymentItemSum(order.ResultSum, 0, order.ResultSum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                    break;
                }
                catch (EntityModifiedException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            WaitWindow wait_window = null;
            try
            {
                _logger.InfoOrder($"Pay on sum {sum}", order, nameof(Pay));
                SbpData data = FenleTia.Storage.GetData(order.Id);
                _logger.InfoOrder($"Stored SBP data: {JsonConvert.SerializeObject(data)}", order, nameof(Pay));
                if (data != null)
                {
                    // Stored data is dropped when it was cancelled or was made for a different
                    // sum. For example, stored 500 and requested 450 leads to a new QR. Otherwise
                    // the earlier QR is polled again.
                    if (data.status == OrderStatusEnum.CANCELED || data.sum != sum)
                    {
                        _logger.InfoOrder($"Reset data to null", order, nameof(Pay));
                        data = null;
                    }
                }
                // When stored data is reused, its earlier QR response is the one passed to
                // SBP.GetState below.
                QrResponse response = data?.response;
                if (data == null)
                {
                    _logger.InfoOrder("Data is null, need to create QR", order, nameof(Pay));
                    viewManager?.ChangeProgressBarMessage("Пожалуйста, дождитесь печати QR кода и произведите оплату");

                    string number = null;
                    // Cash links apply only when enabled. A configured default is used without
                    // asking. Otherwise the cashier picks from the stored links, and with links
                    // disabled the number stays null.
                    if (Settings.Default.use_cash_links)
                    {
                        if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
                        {
                            number = Settings.Default.default_cash_link;
                        }
                        else
                        {
                            // The list is read again on each pass. An empty list or an empty
                            // choice throws a failed exception, and a number no longer in storage
                            // shows an error and asks again.
                            while (true)
                            {
                                List<string> options = FenleTia.CashLinksStorage.GetData().Select(a => a.number).ToList();
                                if (!options.Any())
                                    throw new PaymentActionFailedException("Не создана ни одна кассовая ссылка");
                                number = viewManager?.ShowChooserPopup("Выберите ссылку", options, a => a);
                                if (string.IsNullOrEmpty(number))
                                    throw new PaymentActionFailedException("Не выбрана кассовая ссылка");
                                if (FenleTia.CashLinksStorage.GetData().Any(a => a.number == number))
                                    break;
                                viewManager.ShowErrorPopup("Не существует такой кассовой ссылки", null);
                            }
                        }
                    }
                    _logger.InfoOrder($"Cash link number: {number}", order, nameof(Pay));

                    _logger.InfoOrder($"Creating QR", order, nameof(Pay));
                    response = SBP.GetQr(order, sum, number);
                    if (response == null)
                        throw new PaymentActionFailedException("Ошибка при создании QR");

                    // The slip is a doc element holding a before block, a qrcode element with a
                    // size attribute, and an after block. The element names of both blocks come
                    // from settings, and each wraps its text in center.
                    XElement receiptDocument = new XElement("doc");
                    XElement before = new XElement(Settings.Default.before_qr_size);
                    before.Add(new XElement("center", Settings.Default.before_qr_text));
                    XElement after = new XElement(Settings.Default.after_qr_size);
                    after.Add(new XElement("center", Settings.Default.after_qr_text));
                    receiptDocument.Add(before);
                    XElement qr = new XElement("qrcode", response.qr);
                    qr.SetAttributeValue("size", Settings.Default.qrsize);
                    receiptDocument.Add(qr);
                    receiptDocument.Add(after);

                    // The freshly created record has printed false, so printing below is gated
                    // only by the print_on_receipt_printer setting.
                    data = new SbpData()
                    {
                        orderId = order.Id,
                        response = response,
                        sum = sum,
                        fastfood = true,
                        created = DateTime.Now
                    };
                    // The record is stored and saved under the order id before printing, so a
                    // later Pay or CanPaySilently call finds it.
                    FenleTia.Storage.AddData(data, true);
                    FenleTia.Storage.Save(order.Id);

                    if (!data.printed && Settings.Default.print_on_receipt_printer)
                    {
                        data.printed = true;
                        _logger.InfoOrder($"Receipt document: {JsonConvert.SerializeObject(receiptDocument)}", order, nameof(Pay));
                        _logger.InfoOrder($"printer {printer}", order, nameof(Pay));
                        printer.Print(new ReceiptSlip()
                        {
                            Doc = receiptDocument
                        });
                    }
                }

                // Polling and the final status update work on the instance held in storage, so the
                // updates reach what Save writes.
                data = FenleTia.Storage.GetData(order.Id);

                Cancel = false;

                Helper.Show(data.response.qr, sum);
                // The wait window is built on the UI dispatcher, while this thread blocks in
                // Thread.Sleep during polling.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (wait_window != null)
                        wait_window.Close();
                    wait_window = new WaitWindow("Пожалуйста, подождите");
                    wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) => { Cancel = true; };
                    wait_window.Show();
                });

                QrStateResponse state = null;
                // Counts consecutive failed status reads and is reset to 10 by any reply. Ten
                // failures in a row take it from 10 to 0 and throw, while nine failures and then a
                // reply start the count over.
                int tries = 10;
                do
                {
                    // The first check waits first_interval. Later checks wait fastfood_interval
                    // minus the time since the last check: with a 3 s interval and a check 1 s
                    // ago, it sleeps 2 s, and it does not sleep once the gap is already longer.
                    // Because lastCheckStatus lives on the record, reused data keeps this timing.
                    if (!data.lastCheckStatus.HasValue)
                    {
                        Thread.Sleep(Settings.Default.first_interval);
                    }
                    else
                    {
                        TimeSpan current_interval = DateTime.Now - data.lastCheckStatus.Value;
                        TimeSpan sleep_time = Settings.Default.fastfood_interval - current_interval;
                        if (sleep_time > TimeSpan.Zero)
                            Thread.Sleep(sleep_time);
                    }
                    data.lastCheckStatus = DateTime.Now;
                    try
                    {
                        state = SBP.GetState(response);
                    }
                    catch (Exception ex)
                    {
                        _logger.WarnOrder($"Failed to get order state", order, ex, nameof(Pay));
                        state = null;
                    }
                    if (state == null)
                    {
                        _logger.InfoOrder($"Failed on get order state. Tries remain {tries}/10", order, nameof(Pay));
                        tries--;
                        if (tries <= 0)
                            throw new PaymentActionFailedException("Не удалось получить статус банковского заказа. Нет связи с Газпромбанком", true);
                    }
                    else
                    {
                        tries = 10;
                        // A PAID reply leaves the loop before Cancel is checked, so a payment
                        // found on the last pass still counts.
                        if (state.state == OrderStatusEnum.PAID)
                            break;
                    }
                } while (!Cancel);

                // The window is closed only when the loop was not cancelled. Closing it runs the
                // Closing handler, which sets Cancel, but the loop has already ended.
                if (!Cancel)
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (wait_window != null)
                            wait_window.Close();
                    });

                // Anything other than a PAID state here, such as a cancelled wait or a last reply
                // that was not PAID, ends as a cancelled payment.
                if (state != null && state.state == OrderStatusEnum.PAID)
                {
                    _logger.InfoOrder($"Order was paid", order, nameof(Pay));
                    data.status = OrderStatusEnum.PAID;
                    data.state = state;
                    FenleTia.Storage.Save(order.Id);
                }
                else
                {
                    throw new PaymentActionCancelledException("Операция отменена");
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Failed on pay order", order, ex, nameof(Pay));
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                // Closes the window again on every exit path. Errors in doing so are only logged,
                // so they cannot replace the exception already in flight.
                if (wait_window != null)
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (wait_window != null)
                                wait_window.Close();
                        });

                    }
                    catch (Exception ex)
                    {
                        _logger.WarnOrder($"Failed to close the wait window", order, ex, nameof(Pay));
                    }
                }

                // With cash links enabled, the link on the stored record is deactivated whatever
                // the outcome. Unpaid records are then removed so the next Pay creates a fresh QR.
                if (Settings.Default.use_cash_links)
                {
                    var data = FenleTia.Storage.GetData(order.Id);
                    if (data != null)
                    {
                        try
                        {
                            SBP.DeactivateCashLink(data);
                        }
                        catch (Exception ex)
                        {
                            _logger.WarnOrder($"Failed to deactivate cash link", order, ex, nameof(Pay));
                        }
                        if (data.status != OrderStatusEnum.PAID)
                        {
                            FenleTia.Storage.RemoveData(order.Id);
                            FenleTia.Storage.Save();
                        }
                    }
                }

                Helper.Hide();
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"PaySilently on sum {sum}", order, nameof(PaySilently));

            // A record already marked PAID makes the silent call a no-op, which avoids charging
            // twice.
            if (FenleTia.Storage.GetData(order.Id)?.status == OrderStatusEnum.PAID)
            {
                _logger.InfoOrder("Order is already paid", order, nameof(PaySilently));
                return;
            }

            // A null view manager is passed here: Pay shows no progress message and, with no
            // default cash link, fails as with no link chosen.
            Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId, nameof(ReturnPayment));

                // Rollback is tried first. Only when it returns false is SBP.Return called, and
                // its exception is wrapped with a return-error prefix. A null orderId throws from
                // Value and ends up in the general catch, which wraps it as a failed exception.
                if (!SBP.Rollback(orderId.Value, out string errorMessage))
                {
                    _logger.WarnOrder("Rollback failed: " + errorMessage, orderId, nameof(ReturnPayment));
                    try
                    {
                        SBP.Return(orderId.Value);
                    }
                    catch (Exception ex)
                    {
                        _logger.WarnOrder($"Return failed", orderId, ex, nameof(ReturnPayment));
                        throw new PaymentActionFailedException("Ошибка при возврате: " + ex.Message);
                    }
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Failed on return payment", orderId, ex, nameof(ReturnPayment));
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPaymentSilently on sum {sum}", orderId, nameof(ReturnPaymentSilently));

            // Silent returns take the same rollback-then-return path with no view manager.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }
        /// <summary>
        /// Only logs the call; no bank operation is made on this path.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
        }
    }
}
