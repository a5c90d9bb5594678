/*
 * Shows a QR code on the customer display after the cash register finishes a cheque task. Of all
 * the cash-register hooks, only AfterDoCheckAction does any work. It checks the use_fz54 flag,
 * gets the stored payment data for the task's order, fetches the order from the front API and
 * skips delivery orders. It then passes the stored QR string and sum to Helper.Show. The other
 * before and after hooks are empty, and BeforeDoCheckAction returns null.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Resto.Front.Api.FenleTia.Logger;

namespace Resto.Front.Api.FenleTia
{
	internal class ChequeTaskProcessor : IChequeTaskProcessor
	{
		public bool IsPrimary
		{
			get { return true; }
		}

		private static readonly PluginLogger _logger = new PluginLogger("ChequeTaskProcessor");

		public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
		{
			try
			{
				// Each early return leaves the display as it is. The QR is shown only when the
				// flag is set, data is stored for the order, the order is found and it is not an
				// IDeliveryOrder.
				if (!FenleTia.use_fz54)
				{
					return;
				}
				// The cast throws for any cheque task that is not a BillTask; the catch below logs it.
				SbpData data = FenleTia.Storage.GetData(((BillTask)chequeTask).OrderId);
				if (data == null)
				{
					return;
				}
                // TryGetOrderById can return null, so a null check guards the type test and the
                // Show call that follow.
                var order = PluginContext.Operations.TryGetOrderById(((BillTask)chequeTask).OrderId);
                if (order == null)
                {
                    return;
                }
				if (order is IDeliveryOrder)
				{
					return;
				}
				// Only the stored response's qr string and the stored sum reach the display; the
				// order itself is used only for the delivery check.
				Helper.Show(data.response.qr, data.sum);
			}
			catch (Exception ex)
			{
				// The as-cast with ?. keeps this log call from throwing again when the failing
				// task is not a BillTask. In that case the order id is logged as null.
				_logger.ErrorOrder("Failed to show QR code after cheque task", (chequeTask as BillTask)?.OrderId, ex, "AfterDoCheckAction");
			}
		}

		public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
		{
		}

		public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
		{
			return null;
		}

		public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
		{
		}

		public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{
		}

		public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{
		}

		public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
		{
		}

		public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
		{
		}
	}
}
