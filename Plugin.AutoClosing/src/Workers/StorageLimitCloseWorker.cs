/*
 * Deletes orders that have stayed unprocessed longer than a limit in minutes set per order source
 * and order type. The constructor turns the V2 config into StorageLimitConstraint entries and
 * starts the worker only if any exist. Each tick, Elapsed matches open orders to a constraint and
 * a kitchen order. It keeps overdue orders that are still New, have payments and have no item past
 * New, or whose kitchen order maps to Unprinted. These are tagged with the cancelled-limit
 * external data, then deleted.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Plugin.AutoClosing.App.Handlers;
using Plugin.AutoClosing.App.Models.Config;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;

namespace Plugin.AutoClosing.App.Workers
{
	public class StorageLimitCloseWorker : BaseWorker
	{
		private readonly V2 pluginConfig;
		private readonly List<StorageLimitConstraint> constraints = new List<StorageLimitConstraint>();
		private readonly CancelledLimitCloseExternalData cancelledLimitExternalData = new CancelledLimitCloseExternalData();

		public StorageLimitCloseWorker() : base(nameof(StorageLimitCloseWorker), TimeSpan.FromMinutes(1), false)
		{
			var pluginConfig = PluginContext.PluginConfig;
			if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
			{
				this.pluginConfig = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;
				// Each source with an active setting and a positive limit yields one constraint
				// per comma-separated order type, trimmed. Example: source Site, order types
				// "Delivery, Pickup", limit 30 gives (Site, Delivery, 30) and (Site, Pickup, 30).
				// A missing V2 entry or source list gives an empty list.
				constraints =
				this.pluginConfig?
					.OrderSources?.Where(x => x.CloseStorageLimitOrders?.IsActive == true && x.CloseStorageLimitOrders.StorageLimit > 0)
					.SelectMany(os => os.CloseStorageLimitOrders.OrderTypes.Split(',').Select(x => x.Trim())
						.Select(ot => new StorageLimitConstraint(os.Name, ot, os.CloseStorageLimitOrders.StorageLimit))).ToList() ??
				new List<StorageLimitConstraint>();
				// The base is constructed with isRun false, so the worker only runs when there is
				// at least one constraint.
				if (constraints.Any())
					Start();
			}
		}

		public override void Elapsed()
		{
			try
			{
				// Kitchen orders are read once per tick and matched by BaseOrderId; the first
				// match is used, or null when the order has none.
				var kitchenOrders = PluginContext.Operations.GetKitchenOrders().ToList();
				var now = DateTime.Now;
				PluginContext.Operations
					.GetOrders()
					.Where(o => o.Status != OrderStatus.Deleted)
					.Select(o => new
					{
						Order = o,
						Constraint = SelectConstraintForOrder(o),
						KitchenOrder = kitchenOrders.FirstOrDefault(ko => ko.BaseOrderId == o.Id)
					})
					.Where(o => o.Order != null && o.Constraint != null)
					.Where(oc =>
					{
						// Age is measured from OpenTime to one shared now and must exceed the
						// limit: with a limit of 30, an order open 30.5 minutes qualifies and one
						// open exactly 30 does not.
						if ((now - oc.Order.OpenTime).TotalMinutes > oc.Constraint.StorageLimit)
						{
							if (oc.Order.Status == OrderStatus.New && oc.Order.ProcessedPaymentsSum > 0 &&
								oc.Order.Items?.Any() == true && oc.Order.Items.All(i => i.Status <= OrderItemStatus.New))
								// Удаляем заказы в статусе "Новый" и внесенной оплаты более чем на 0 руб. без пробитого блюда
								return true;

							// The kitchen processing status is mapped through OrderChangeHandler
							// and compared with DeliveryStatus.Unprinted as an int.
							if (oc.KitchenOrder != null && OrderChangeHandler.GetStatusForKitchenOrder(oc.KitchenOrder.ProcessingStatus) == (int)DeliveryStatus.Unprinted)
								// Удаляем заказы в статусе на кухне - "Очередь"
								return true;
						}

						return false;
					})
					.ToList()
					.ForEach(oc =>
					{
						DeleteOrderWithCancelledLimitMark(oc.Order, oc.KitchenOrder);
					});
			}
			catch (Exception ex)
			{
				// An exception while querying aborts the whole tick, while failures per order are
				// caught in DeleteOrderWithCancelledLimitMark so the remaining deletions still
				// run.
				PluginContext.Logger.Error("Error on delete orders by storage limit setting", ex);
			}
		}

		private void DeleteOrderWithCancelledLimitMark(IOrder order, IKitchenOrder kitchenOrder)
		{
			try
			{
				// The cancelled-limit flag goes on the kitchen order and every kitchen item before
				// the order itself, and all tagging happens before DeleteOrder.
				if (kitchenOrder != null)
				{
					PluginContext.Operations.ComplexAddOrUpdateKitchenOrderAndItemsExternalData(
						kitchenOrder, 
						new Dictionary<string, ExternalDataItem> { { cancelledLimitExternalData.Key, cancelledLimitExternalData.Data } },
						kitchenOrder.Items.ToDictionary(i => i, i => (IDictionary<string, ExternalDataItem>)new Dictionary<string, ExternalDataItem> { { cancelledLimitExternalData.Key, cancelledLimitExternalData.Data } }));
				}

				PluginContext.Operations.AddOrderExternalData(cancelledLimitExternalData.Key, cancelledLimitExternalData.Data, order, PluginContext.Credentials);

				PluginContext.Operations.DeleteOrder(order, PluginContext.Credentials);

				PluginContext.Logger.Info($"Заказ '{order.Number}' удален со статусом: \"Блюда не отпечатаны\"");
			}
			catch (Exception ex)
			{
				PluginContext.Logger.Error($"Error on delete order '{order.Number}' by CancelledLimit", ex);
			}
		}

		/// <summary>
		/// Matches trimmed origin and order type names exactly and case-sensitively; an order with
		/// a blank origin only matches constraints whose source is blank, and the first matching
		/// constraint wins.
		/// </summary>
		private StorageLimitConstraint SelectConstraintForOrder(IOrder order)
		{
			if (order == null)
				return null;

			var sourceName = order.OriginName?.Trim();
			var orderType = order.OrderType?.Name?.Trim();
			if (string.IsNullOrWhiteSpace(sourceName))
				return constraints.FirstOrDefault(c => string.IsNullOrWhiteSpace(c.OrderSource) && c.OrderType == orderType);

			return constraints.FirstOrDefault(c => c.OrderSource == sourceName && c.OrderType == orderType);
		}

		private class CancelledLimitCloseExternalData
		{
			public readonly string Key = "Resto.Front.Api.OrderClosingPlugin.CancelledLimit";
			public readonly ExternalDataItem Data = new ExternalDataItem(@"true", true);
		}

		private class StorageLimitConstraint
		{
			public StorageLimitConstraint(string orderSource, string orderType, int storageLimit)
			{
				OrderSource = orderSource;
				OrderType = orderType;
				StorageLimit = storageLimit;
			}

			public string OrderSource { get; set; }
			public string OrderType { get; set; }
			public int StorageLimit { get; set; }
		}
	}
}
