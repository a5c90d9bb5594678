/*
 * Builds one log line per call and passes it to the host log at the Info, Warn or Error level that
 * the method name gives. Each line starts with "[Class.method]", gets an "[order …]" tag when an
 * order or id is given, and ends with the exception text if there is one. Order overloads take an
 * IOrder, shown as its number and id, or a nullable id, and a null one drops the tag.
 * PluginContext.Log is read on every call, so the host must set it before the first message.
 */
using System;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.FenleTia.Logger
{
    /// <summary>
    /// Writes to the host's plugin log, naming the class, the method and, where given, the order.
    /// </summary>
    public class PluginLogger
    {
        private readonly string className;

        public PluginLogger(string className)
        {
            this.className = className;
        }

        public void Info(string message, string method)
        {
            PluginContext.Log.Info(Format(message, null, null, method));
        }

        public void Warn(string message, Exception exception, string method)
        {
            PluginContext.Log.Warn(Format(message, null, exception, method));
        }

        public void Error(string message, Exception exception, string method)
        {
            PluginContext.Log.Error(Format(message, null, exception, method));
        }

        public void InfoOrder(string message, IOrder order, string method)
        {
            PluginContext.Log.Info(Format(message, OrderText(order), null, method));
        }

        public void InfoOrder(string message, Guid? orderId, string method)
        {
            PluginContext.Log.Info(Format(message, orderId?.ToString(), null, method));
        }

        public void WarnOrder(string message, Guid? orderId, string method)
        {
            PluginContext.Log.Warn(Format(message, orderId?.ToString(), null, method));
        }

        public void WarnOrder(string message, IOrder order, Exception exception, string method)
        {
            PluginContext.Log.Warn(Format(message, OrderText(order), exception, method));
        }

        public void WarnOrder(string message, Guid? orderId, Exception exception, string method)
        {
            PluginContext.Log.Warn(Format(message, orderId?.ToString(), exception, method));
        }

        public void ErrorOrder(string message, IOrder order, Exception exception, string method)
        {
            PluginContext.Log.Error(Format(message, OrderText(order), exception, method));
        }

        public void ErrorOrder(string message, Guid? orderId, Exception exception, string method)
        {
            PluginContext.Log.Error(Format(message, orderId?.ToString(), exception, method));
        }

        private static string OrderText(IOrder order)
        {
            // A null order gives null, and Format then leaves out the order tag instead of
            // printing an empty one.
            return order == null ? null : $"№{order.Number} {order.Id}";
        }

        private string Format(string message, string order, Exception exception, string method)
        {
            string text = $"[{className}.{method}]";
            if (order != null)
                text += $" [order {order}]";
            // For example, className "Sync", method "Pay", order "№7 <id>" and message "done" give
            // "[Sync.Pay] [order №7 <id>] done".
            text += " " + message;
            // The exception goes on a line of its own through its ToString, which carries its
            // type, message and stack trace.
            if (exception != null)
                text += Environment.NewLine + exception;
            return text;
        }
    }
}
