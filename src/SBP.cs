/*
 * Talks to the bank's payment API for one order's QR payment: creating or activating a QR,
 * querying its status, and undoing it by blocking, deactivating, rolling back or refunding. Every
 * bank call goes through Send, which serializes an anonymous object to JSON, posts it to the
 * configured server path, and turns any transport error or empty body into an exception.
 * SendInternal does the actual request and reports failures through its out parameter instead of
 * throwing. The undo paths read the order record from FenleTia.Storage and act on its stored qrcId
 * or trxId. Rollback, BlockQr and Return set the status to CANCELED and save only after the bank
 * answers "000". Return hands a still NEW order to Rollback and refunds any other.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.FenleTia.Logger;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Resto.Front.Api.FenleTia
{
    public static class SBP
    {
        private static readonly PluginLogger _logger = new PluginLogger("SBP");

        /// <summary>
        /// Undoes an order's QR payment and reports the outcome as a bool, with the message in
        /// error instead of throwing; every exception inside, including those from the bank
        /// helpers, is caught, logged and turned into false.
        /// </summary>
        internal static bool Rollback(Guid orderId, out string error)
        {
            error = null;

            try
            {
                _logger.InfoOrder($"Rollback", orderId, nameof(Rollback));

                var data = FenleTia.Storage.GetData(orderId);
                

                // Both the record and its QR reply are needed, since every bank call below reads
                // data.response.response.data.qrcId.
                if (data == null || data.response == null)
                    throw new Exception("Данные по заказу не найдены");
                // An order that is already cancelled succeeds without contacting the bank, so a
                // repeated call sends nothing.
                if (data.status == OrderStatusEnum.CANCELED)
                    return true;

                _logger.InfoOrder($"Order data: {JsonConvert.SerializeObject(data)}", orderId, nameof(Rollback));

                // Only a NEW order gets special handling; any other status goes straight to the
                // transfer rollback below.
                switch (data.status)
                {
                    case OrderStatusEnum.NEW:
                        // With cash links the reusable link is deactivated and the call succeeds
                        // without storing a CANCELED status.
                        if (Properties.Settings.Default.use_cash_links)
                        {
                            DeactivateCashLink(data);
                            return true;
                        }
                        else
                        {
                            try
                            {
                                // A successful block already marks the order cancelled and saves
                                // it inside BlockQr.
                                BlockQr(data);
                                return true;
                            }
                            catch (Exception ex)
                            {
                                // A failed block is only logged; control breaks out of the switch
                                // and tries the transfer rollback instead.
                                _logger.WarnOrder($"Failed to block QR: {ex.Message}", orderId, nameof(Rollback));
                            }
                        }

                        break;
                }

                // The rollback is requested by the QR id with the login headers; a transport
                // failure throws from Send and the outer catch turns it into false.
                var rawResp = Send(new
                {
                    qrcId = data.response.response.data.qrcId,
                }, "POST", "merchant/transfer/rollback", true);


                var response = JsonConvert.DeserializeObject<Response>(rawResp);

                if (response == null)
                    throw new Exception("Неизвестный тип ответа банка");

                // Any code other than "000" counts as a failure, and that code goes into the error
                // text.
                if (response.code != "000")
                    throw new Exception($"Ошибка от банка: {response.code}");

                // Saved as canceled only after the bank accepts the rollback.
                data.status = OrderStatusEnum.CANCELED;
                FenleTia.Storage.Save(orderId);
                

                return true;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder($"Failed on rollback", orderId, ex, nameof(Rollback));
                // Only the message reaches the caller; Return rethrows it as a new exception.
                error = $"{ex.Message}";
                
                return false;
            }
        }

        /// <summary>
        /// Asks the bank to deactivate the order's cash-link QR by its qrcId; Send throws on a
        /// transport failure or an empty reply.
        /// </summary>
        public static void DeactivateCashLink(SbpData data)
        {
            _logger.InfoOrder($"Deactivate cash link", data.orderId, nameof(DeactivateCashLink));

            var rawResp = Send(new
            {
                qrcId = data.response.response.data.qrcId,
                rr = "Подпись"
            }, "POST", "merchant/payment/v1/cash-deactivate-qrc/params", true);
        }

        /// <summary>
        /// Blocks the order's QR by its qrcId and, on code "000", persists the order as CANCELED;
        /// an unparsable reply or any other code throws, which Rollback catches.
        /// </summary>
        private static void BlockQr(SbpData data)
        {
            _logger.InfoOrder($"Block qr", data.orderId, nameof(BlockQr));

            var rawResp = Send(new
            {
                qrcId = data.response.response.data.qrcId,
            }, "POST", "merchant/qrc-block", true);


            var response = JsonConvert.DeserializeObject<Response>(rawResp);

            if (response == null)
                throw new Exception("Неизвестный тип ответа банка");

            if (response.code != "000")
                throw new Exception($"Ошибка от банка: {response.code}");

            data.status = OrderStatusEnum.CANCELED;
            FenleTia.Storage.Save(data.orderId);
        }

        /// <summary>
        /// Cancels or refunds an order and throws on any failure, whereas Rollback reports through
        /// a bool.
        /// </summary>
        internal static void Return(Guid orderId)
        {
            _logger.InfoOrder($"Return", orderId, nameof(Return));

            var data = FenleTia.Storage.GetData(orderId);
            

            if (data == null || data.response == null)
                throw new Exception("Данные по заказу не найдены");
            // A cancelled order needs nothing more.
            if (data.status == OrderStatusEnum.CANCELED)
                return;

            // A NEW order is undone through Rollback, so the refund steps below run only for other
            // statuses; Rollback's message is rethrown as the exception.
            if (data.status == OrderStatusEnum.NEW)
            {
                if (!Rollback(orderId, out var error))
                    throw new Exception(error);

                return;
            }

            // The refund is prepared against the first transaction id from the last stored status
            // reply, for the whole sum times 100 truncated to int, e.g. sum 150.755 gives 15075.
            var rawResp = Send(new
            {
                trxId = data.state.data.data.FirstOrDefault()?.trxId,
                amount = (int)(data.sum * 100),
                currency = "RUB"
            }, "POST", "merchant/transfer/return/prepare", true);


            var response = JsonConvert.DeserializeObject<Response>(rawResp);

            if (response == null)
                throw new Exception("Неизвестный тип ответа банка");

            // The prepare step's transactionId identifies this refund in the confirm call and in
            // every poll below.
            var transactionId = response.transactionId;

            if (response.code != "000")
                throw new Exception($"Ошибка от банка: {response.code}");

            rawResp = Send(new
            {
                transactionId = transactionId
            }, "POST", "merchant/transfer/return/confirm", true);

            response = JsonConvert.DeserializeObject<Response>(rawResp);

            if (response == null)
                throw new Exception("Неизвестный тип ответа банка");


            // Confirmation accepts "999" as well as "000"; in both cases the polling below decides
            // the outcome.
            if (response.code != "000" && response.code != "999")
                throw new Exception($"Ошибка от банка: {response.code}");

            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Polls once a second for up to 3 minutes; an unconfirmed refund leaves the order as
            // it is and fails.
            while (sw.Elapsed < TimeSpan.FromMinutes(3))
            {
                rawResp = Send(new
                {
                    transactionId = transactionId,
                }, "POST", "operation/info", true);

                response = JsonConvert.DeserializeObject<Response>(rawResp);

                // Success needs both code "000" and status "PERFORMED"; any other reply, including
                // one that parses to null, waits a second and asks again, while a transport error
                // thrown by Send leaves the loop at once.
                if (response != null && response.code == "000" &&
                    response.status == "PERFORMED")
                    break;

                Thread.Sleep(1000);
            }

            // After the loop, response holds the last poll's reply, so this check fails when the
            // time ran out before PERFORMED was seen.
            if (response == null || response.code != "000" || response.status != "PERFORMED")
                throw new Exception($"Возврат не подтвержден банком: {response?.status}");

            // Only a refund confirmed by the polling persists CANCELED.
            data.status = OrderStatusEnum.CANCELED;
            FenleTia.Storage.Save(orderId);
            
            _logger.InfoOrder($"Return is success", orderId, nameof(Return));
        }

        /// <summary>
        /// Produces the QR to show for an order amount: with cash links it activates a stored link
        /// picked by number, otherwise it asks the bank for a new QR. Both paths throw on a reply
        /// that parses to null or carries a code other than "000".
        /// </summary>
        internal static QrResponse GetQr(IOrder order, decimal sum, string number = null)
        {
            if (Properties.Settings.Default.use_cash_links)
            {
                //Get cashLink from cashLinksStorage
                var cashLink = FenleTia.CashLinksStorage.GetData().FirstOrDefault(a => a.number == number);

                // With the default null number, only a link whose number is also null matches; no
                // match throws.
                if (cashLink == null)
                    throw new Exception("Данные по заказу не найдены");

                // The amount is activated on the stored link's qrcId as sum times 100, e.g. 99.99
                // gives 9999; this call goes without the login and password headers.
                var resp = Send(new
                {
                    amount = (int)(sum * 100),
                    qrcId = cashLink.response.response.data.qrcId,
                    paymentPurpose = $"Оплата заказа {order.Number}",
                    currency = "RUB",
                }, "POST", "merchant/payment/v1/cash-activate-qrc/params", false);

                var cResponse = JsonConvert.DeserializeObject<CreateQrResponse>(resp);

                if (cResponse == null)
                    throw new Exception("Неизвестный тип ответа банка");

                if (cResponse.code != "000")
                    throw new Exception($"Ошибка от банка: {cResponse.code}");

                // The QR text is cut at the first '?', e.g. "abc?x=1" becomes "abc", and text
                // without '?' stays whole; the cut value is written into the link's reply object,
                // which is then returned.
                var truncatedQrLink = cashLink.response.qr.Split('?')[0];

                cashLink.response.qr = truncatedQrLink;

                return cashLink.response;
            }
            else
            {
                // The new QR uses account and merchant id from settings; orderDetailsTTL is
                // qr_ttl_min in whole seconds as a string, e.g. the default 3 gives "180".
                var resp = Send(new
                {
                    account = Properties.Settings.Default.account,
                    idQR = Properties.Settings.Default.merchant_id,
                    qrcType = "01",
                    qrcTTLtype = "02",
                    amount = (int)(sum * 100),
                    currency = "RUB",
                    orderDetails = $"Оплата заказа {order.Number}",
                    orderDetailsTTL = ((int)TimeSpan.FromMinutes(Properties.Settings.Default.qr_ttl_min).TotalSeconds).ToString(),
                }, "POST", "merchant/qrc-data", true);

                var response = JsonConvert.DeserializeObject<CreateQrResponse>(resp);

                if (response == null)
                    throw new Exception("Неизвестный тип ответа банка");

                if (response.code != "000")
                    throw new Exception($"Ошибка от банка: {response.code}");

                // A "000" reply without data still fails, because the payload and qrcId come from
                // it.
                if (response.data == null)
                    throw new Exception("Нет связи с Газпромбанком");


                // The payload becomes the display text, and the whole reply is kept so later
                // status and undo calls can read its qrcId.
                return new QrResponse() { qr = response.data.payload, response = response };
            }
        }

        /// <summary>
        /// Queries one QR's status by the qrcId from a previous GetQr, without login headers, and
        /// wraps the reply with the mapped order state and the first entry's raw status text.
        /// </summary>
        internal static QrStateResponse GetState(QrResponse response)
        {
            if (response?.response?.data == null)
                throw new Exception("Данные по заказу не найдены");
            var rawResp = Send(new
            {
                qrcIds = new[] { response.response.data.qrcId }
            }, "POST", "merchant/qrc-status", false);

            var gresponse = JsonConvert.DeserializeObject<GetStateResponse>(rawResp);

            if (gresponse == null)
                throw new Exception("Неизвестный тип ответа банка");

            var result = new QrStateResponse()
            {
                state = GetState(gresponse),
                state_string = gresponse.data?.FirstOrDefault()?.status,
                data = gresponse
            };

            return result;
        }

        /// <summary>
        /// Maps the first entry's status: ACCEPTED is PAID, NOT_STARTED and RECEIVED are NEW, and
        /// REJECTED, a null reply, an empty list or any other text count as CANCELED.
        /// </summary>
        private static OrderStatusEnum GetState(GetStateResponse result)
        {
            if (result == null)
                return OrderStatusEnum.CANCELED;

            switch (result.data?.FirstOrDefault()?.status)
            {
                case "ACCEPTED":
                    return OrderStatusEnum.PAID;
                case "REJECTED":
                    return OrderStatusEnum.CANCELED;
                case "NOT_STARTED":
                    return OrderStatusEnum.NEW;
                case "RECEIVED":
                    return OrderStatusEnum.NEW;
                default:
                    return OrderStatusEnum.CANCELED;
            }
        }

        /// <summary>
        /// Performs one HTTP request and does not throw: success returns the body with error null,
        /// and a failure returns null with the server's error body, or the exception message when
        /// there is no body, in error.
        /// </summary>
        private static string SendInternal(object request, string method, string path, out string error, bool auth = false)
        {
            error = null;

            try
            {
                var rawrequest = JsonConvert.SerializeObject(request);

                // Trailing and leading slashes are trimmed so exactly one joins the parts, e.g.
                // "base/" and "/x" give "base/x".
                var url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');


                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Content-Type", "application/json");
                    client.Encoding = Encoding.UTF8;

                    // The login and password settings are sent as plain headers only when auth is
                    // set.
                    if (auth)
                    {
                        client.Headers.Add("login", Properties.Settings.Default.login);
                        client.Headers.Add("password", Properties.Settings.Default.password);
                    }

                    _logger.Info($"{method} to URL: {url}", nameof(SendInternal));
                    _logger.Info($"Request: {rawrequest }", nameof(SendInternal));

                    try
                    {

                        string response = client.UploadString(url, method, rawrequest);
                        _logger.Info($"Response: {response}", nameof(SendInternal));

                        return response;
                    }
                    catch (WebException ex)
                    {
                        _logger.Error("WebException on request", ex, nameof(SendInternal));

                        // An HTTP error reply can carry a body; it is logged and passed back
                        // through error so the caller sees the bank's own message.
                        var response = ex.Response?.GetResponseStream();
                        if (response != null)
                        {
                            using (var reader = new System.IO.StreamReader(response))
                            {
                                var rawstring = reader.ReadToEnd();
                                _logger.Error($"WebException response: {rawstring}", null, nameof(SendInternal));
                                error = rawstring;
                                response.Close();

                                return null;
                            }
                        }
                        else
                        {
                            error = ex.Message;
                            return null;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on send request", ex, nameof(SendInternal));
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Turns SendInternal's out parameter into exceptions: a non-empty error throws first, and
        /// an empty or null body throws even without an error, so a returned string is never empty.
        /// </summary>
        private static string Send(object request, string method, string path, bool auth = false)
        {
            var error = "";
            var response = SendInternal(request, method, path, out error, auth);

            if (!string.IsNullOrEmpty(error))
                throw new Exception($"Ошибка связи с банком: {error}");

            if (string.IsNullOrEmpty(response))
                throw new Exception("Нет связи с Газпромбанком");

            return response;
        }

        /// <summary>
        /// Registers a new cash-link QR for the configured account and merchant, without login
        /// headers, and returns its payload with the full reply; a reply without data fails.
        /// </summary>
        internal static QrResponse GenerateCashLinks(string qrId)
        {
            var resp = Send(new
            {
                account = Properties.Settings.Default.account,
                merchantId = Properties.Settings.Default.merchant_id,
                notifyURI = "https://example.com/callback",
                redirectURI = "https://example.com",
            }, "POST", "merchant/payment/v1/cash-register-qrc", false);

            var response = JsonConvert.DeserializeObject<CreateQrResponse>(resp);

            if (response == null)
                throw new Exception("Неизвестный тип ответа банка");

            if (response.data == null)
                throw new Exception("Нет связи с Газпромбанком");

            return new QrResponse() { qr = response.data.payload, response = response };
        }
    }
}
