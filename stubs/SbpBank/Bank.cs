// Stand-in for the bank's SBP API: keeps QRs, transfers and refunds in memory and answers the
// requests the plugin sends from that state ("000" on success, another code and a message when a
// request can't be done). Pay and SettleDay (or POST /guest/pay, /guest/settle) act as the guest's
// bank app and as the bank's day close.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace SbpBank
{
    public class Bank : JsonListener
    {
        private static readonly string[] Signed =
        {
            "merchant/qrc-data", "merchant/qrc-block", "merchant/transfer/rollback", "merchant/transfer/return/prepare",
            "merchant/transfer/return/confirm", "operation/info", "merchant/payment/v1/cash-deactivate-qrc/params"
        };

        private readonly string login;
        private readonly string password;
        private readonly object sync = new object();

        public Bank(int port, string login, string password) : base(port)
        {
            this.login = login;
            this.password = password;
        }

        public Dictionary<string, Qr> Qrs { get; } = new Dictionary<string, Qr>();
        public Dictionary<string, Transfer> Transfers { get; } = new Dictionary<string, Transfer>();
        public Dictionary<string, Refund> Refunds { get; } = new Dictionary<string, Refund>();

        /// <summary>Pays an active QR with the amount it asks, as the guest's bank app would; returns the trxId.</summary>
        public string Pay(string qrcId, long amount)
        {
            lock (sync)
            {
                Qr qr = Find(qrcId) ?? throw new InvalidOperationException("Unknown qrcId " + qrcId);
                if (!qr.Payable)
                    throw new InvalidOperationException("QR " + qrcId + " is not active");
                if (amount != qr.Amount)
                    throw new InvalidOperationException($"QR {qrcId} asks {qr.Amount}, not {amount}");
                var transfer = new Transfer { TrxId = NewId("T"), Amount = amount };
                Transfers[transfer.TrxId] = transfer;
                qr.Status = "ACCEPTED";
                qr.TrxId = transfer.TrxId;
                qr.Active = qr.Reusable;
                return transfer.TrxId;
            }
        }

        /// <summary>Closes the bank's day: its payments can no longer be rolled back, only refunded.</summary>
        public void SettleDay()
        {
            lock (sync)
                foreach (Transfer transfer in Transfers.Values)
                    transfer.Settled = true;
        }

        protected override JObject Handle(string path, HttpListenerRequest request, JObject body, ref HttpStatusCode status)
        {
            if (Signed.Contains(path) && (request.Headers["login"] != login || request.Headers["password"] != password))
            {
                status = HttpStatusCode.Unauthorized;
                return Fail("401", "Неверные учётные данные");
            }
            lock (sync)
            {
                switch (path)
                {
                    case "merchant/qrc-data":
                        return Created(NewQr(false, (long)body["amount"], DateTime.Now.AddSeconds((int)body["orderDetailsTTL"])));
                    case "merchant/payment/v1/cash-register-qrc":
                        return Created(NewQr(true, 0, DateTime.MaxValue));
                    case "merchant/qrc-status":
                        return new JObject
                        {
                            ["code"] = "000",
                            ["data"] = new JArray(body["qrcIds"].Select(id => Find((string)id)).Where(qr => qr != null).Select(qr => new JObject
                            {
                                ["qrcId"] = qr.Id, ["code"] = "000", ["status"] = qr.Status, ["trxId"] = qr.TrxId
                            }))
                        };
                    case "guest/pay":
                        return Ok(new JObject { ["trxId"] = Pay((string)body["qrcId"], (long)body["amount"]) });
                    case "guest/settle":
                        SettleDay();
                        return Ok(new JObject());
                    case "merchant/transfer/return/prepare":
                        return Prepare((string)body["trxId"], (long)body["amount"]);
                    case "merchant/transfer/return/confirm":
                    case "operation/info":
                        return RefundStep(path, (string)body["transactionId"]);
                }
                Qr found = Find((string)body["qrcId"]);
                if (found == null)
                    return Fail("404", "QR не найден");
                return QrStep(path, found, body);
            }
        }

        private JObject QrStep(string path, Qr qr, JObject body)
        {
            switch (path)
            {
                case "merchant/qrc-block":
                    if (qr.Status == "ACCEPTED")
                        return Fail("409", "Оплаченный QR нельзя заблокировать");
                    return Reject(qr);
                case "merchant/transfer/rollback":
                    if (qr.Status == "REJECTED")
                        return Fail("409", "QR уже отменён");
                    if (qr.Status != "ACCEPTED")
                        return Reject(qr);
                    Transfer transfer = Transfers[qr.TrxId];
                    if (transfer.Settled)
                        return Fail("409", "Операционный день закрыт, доступен только возврат");
                    transfer.Returned = transfer.Amount;
                    return Reject(qr);
                case "merchant/payment/v1/cash-activate-qrc/params":
                    if (!qr.Reusable)
                        return Fail("409", "QR не является кассовым");
                    qr.Amount = (long)body["amount"];
                    qr.Status = "NOT_STARTED";
                    qr.TrxId = null;
                    qr.Active = true;
                    return Created(qr);
                case "merchant/payment/v1/cash-deactivate-qrc/params":
                    if (qr.Status == "NOT_STARTED")
                        qr.Status = "INACTIVE";
                    qr.Active = false;
                    return Ok(new JObject());
            }
            return Fail("404", "Неизвестный запрос " + path);
        }

        private JObject Prepare(string trxId, long amount)
        {
            if (trxId == null || !Transfers.TryGetValue(trxId, out Transfer transfer))
                return Fail("404", "Перевод не найден");
            long pending = Refunds.Values.Where(r => r.TrxId == trxId && !r.Confirmed).Sum(r => r.Amount);
            if (amount <= 0 || amount > transfer.Amount - transfer.Returned - pending)
                return Fail("422", "Сумма возврата больше оплаченной");
            var refund = new Refund { TransactionId = NewId("R"), TrxId = trxId, Amount = amount };
            Refunds[refund.TransactionId] = refund;
            return Ok(new JObject { ["transactionId"] = refund.TransactionId });
        }

        private JObject RefundStep(string path, string transactionId)
        {
            if (transactionId == null || !Refunds.TryGetValue(transactionId, out Refund refund))
                return Fail("404", "Операция не найдена");
            if (path == "operation/info")
                return Ok(new JObject { ["status"] = refund.Confirmed ? "PERFORMED" : "IN_PROGRESS" });
            if (refund.Confirmed)
                return Fail("409", "Возврат уже подтверждён");
            refund.Confirmed = true;
            Transfers[refund.TrxId].Returned += refund.Amount;
            return Ok(new JObject());
        }

        private Qr NewQr(bool reusable, long amount, DateTime expires)
        {
            var qr = new Qr { Id = NewId("AD"), Reusable = reusable, Amount = amount, Expires = expires, Active = !reusable };
            qr.Status = reusable ? "INACTIVE" : "NOT_STARTED";
            qr.Payload = $"https://qr.nspk.ru/{qr.Id}?type={(reusable ? "01" : "02")}&sum={amount}&cur=RUB";
            Qrs[qr.Id] = qr;
            return qr;
        }

        private Qr Find(string qrcId)
        {
            if (qrcId == null || !Qrs.TryGetValue(qrcId, out Qr qr))
                return null;
            if (qr.Status == "NOT_STARTED" && DateTime.Now >= qr.Expires)
                Reject(qr);
            return qr;
        }

        private static JObject Reject(Qr qr)
        {
            qr.Status = "REJECTED";
            qr.Active = false;
            return Ok(new JObject());
        }

        private static JObject Created(Qr qr)
        {
            return Ok(new JObject { ["data"] = new JObject { ["qrcId"] = qr.Id, ["payload"] = qr.Payload, ["status"] = qr.Status } });
        }

        private static JObject Ok(JObject reply)
        {
            reply["code"] = "000";
            reply["message"] = "";
            return reply;
        }

        private static JObject Fail(string code, string message)
        {
            return new JObject { ["code"] = code, ["message"] = message };
        }

        private static string NewId(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }

    public class Qr
    {
        public string Id { get; set; }
        public string Payload { get; set; }
        public long Amount { get; set; }
        public bool Reusable { get; set; }
        public bool Active { get; set; }
        public string Status { get; set; }
        public string TrxId { get; set; }
        public DateTime Expires { get; set; }
        public bool Payable => Active && Status == "NOT_STARTED" && DateTime.Now < Expires;
    }

    public class Transfer
    {
        public string TrxId { get; set; }
        public long Amount { get; set; }
        public long Returned { get; set; }
        public bool Settled { get; set; }
    }

    public class Refund
    {
        public string TransactionId { get; set; }
        public string TrxId { get; set; }
        public long Amount { get; set; }
        public bool Confirmed { get; set; }
    }
}
