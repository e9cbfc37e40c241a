// Stands in for the POS front, which no registry serves: one in-memory front that does the work of
// the services the plug-in calls, and the host-side surface a cashier's actions go through.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public class FrontOrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public class FrontOrderItem : IOrderItem
    {
        public OrderItemStatus Status { get; set; }
    }

    public class FrontOrder : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ProcessedPaymentsSum { get; set; }
        public IOrderType OrderType { get; set; }
        public string OriginName { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public List<FrontOrderItem> OrderItems { get; } = new List<FrontOrderItem>();
        public IReadOnlyList<IOrderItem> Items => OrderItems.ToList();
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
    }

    public class FrontDeliveryOrder : FrontOrder, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.New;
        public DateTime? ActualDeliverTime { get; set; }
        public DateTime? CloseTime { get; set; }
    }

    public class FrontKitchenOrderItem : IKitchenOrderItem
    {
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
    }

    public class FrontKitchenOrder : IKitchenOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public string ExternalNumber { get; set; }
        public Guid BaseOrderId { get; set; }
        public KitchenOrderProcessingStatus ProcessingStatus { get; set; }
        public List<FrontKitchenOrderItem> KitchenItems { get; } = new List<FrontKitchenOrderItem>();
        public IReadOnlyList<IKitchenOrderItem> Items => KitchenItems.ToList();
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
    }

    public class FrontUser : IUser
    {
        public string Name { get; set; }
        public string Pin { get; set; }
        public bool IsSessionOpen { get; set; }
    }

    /// <summary>
    /// Writes each line with its level to stdout, or to the writer it is given.
    /// </summary>
    public class ConsoleLog : ILog
    {
        private readonly TextWriter writer;

        public ConsoleLog(TextWriter writer = null)
        {
            this.writer = writer;
        }

        private void Write(string level, string message) => (writer ?? Console.Out).WriteLine($"[{level}] {message}");

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message} ({exception.GetType().Name}: {exception.Message})");
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));
    }

    public class InMemoryFront : IOperationService, INotificationService, IPluginIntegrationService
    {
        private sealed class Credentials : ICredentials
        {
            public FrontUser User;
        }

        private sealed class CafeSession : ICafeSession
        {
        }

        private sealed class SubmittedEntities : ISubmittedEntities
        {
            public IReadOnlyList<IOrder> Orders { get; set; }
        }

        private sealed class EditSession : IEditSession
        {
            public readonly List<(Guid OrderId, Action<FrontDeliveryOrder> Change)> Changes = new List<(Guid, Action<FrontDeliveryOrder>)>();

            public void SetDeliveryDelivered(IDeliveryOrder order)
                => Changes.Add((order.Id, o => o.DeliveryStatus = DeliveryStatus.Delivered));

            public void ChangeDeliveryActualDeliverTime(DateTime time, IDeliveryOrder order)
                => Changes.Add((order.Id, o => o.ActualDeliverTime = time));

            public void SetDeliveryCloseTime(DateTime time, IDeliveryOrder order)
                => Changes.Add((order.Id, o =>
                {
                    o.CloseTime = time;
                    o.DeliveryStatus = DeliveryStatus.FinallyDelivered;
                }));
        }

        private readonly object gate = new object();
        private readonly string dataDirectory;
        private readonly string configsDirectory;
        private readonly List<FrontOrder> orders = new List<FrontOrder>();
        private readonly List<FrontKitchenOrder> kitchenOrders = new List<FrontKitchenOrder>();
        private readonly List<FrontUser> users = new List<FrontUser>();
        private readonly List<(string Menu, string Caption, Action<IViewManager> Callback)> buttons = new List<(string, string, Action<IViewManager>)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        private readonly Subject<ICafeSession> cafeSessionOpening = new Subject<ICafeSession>();
        private readonly Subject<ICafeSession> cafeSessionClosing = new Subject<ICafeSession>();
        private readonly ConcurrentDictionary<string, Subject<string>> channels = new ConcurrentDictionary<string, Subject<string>>();
        private bool cafeSessionOpen;

        public InMemoryFront(string dataDirectory, string configsDirectory)
        {
            this.dataDirectory = dataDirectory;
            this.configsDirectory = configsDirectory;
        }

        /// <summary>
        /// The front's screen: warnings and external calls are shown here.
        /// </summary>
        public TextWriter Screen { get; set; } = Console.Out;

        public FrontUser CurrentUser { get; set; }

        public IReadOnlyList<(string Menu, string Caption)> Buttons
        {
            get { lock (gate) return buttons.Select(b => (b.Menu, b.Caption)).ToList(); }
        }

        public IReadOnlyList<FrontOrder> Orders
        {
            get { lock (gate) return orders.ToList(); }
        }

        // ---- The host's side: what a cashier does ----

        public FrontUser AddUser(string name, string pin)
        {
            lock (gate)
            {
                var user = new FrontUser { Name = name, Pin = pin, IsSessionOpen = cafeSessionOpen };
                users.Add(user);
                CurrentUser = CurrentUser ?? user;
                return user;
            }
        }

        public FrontOrder AddOrder(int number, decimal sum, string originName, string orderTypeName)
            => Add(new FrontOrder(), number, sum, originName, new FrontOrderType { Name = orderTypeName, OrderServiceType = OrderServiceTypes.Common });

        public FrontDeliveryOrder AddDeliveryOrder(int number, OrderServiceTypes serviceType, decimal sum, string originName)
            => Add(new FrontDeliveryOrder(), number, sum, originName, new FrontOrderType { Name = serviceType.ToString(), OrderServiceType = serviceType });

        private T Add<T>(T order, int number, decimal sum, string originName, IOrderType orderType) where T : FrontOrder
        {
            lock (gate)
            {
                if (orders.Any(o => o.Number == number))
                    throw new ArgumentException($"Order {number} exists already");
                order.Number = number;
                order.ResultSum = sum;
                order.OriginName = originName;
                order.OrderType = orderType;
                orders.Add(order);
            }
            Publish(order);
            return order;
        }

        public FrontOrder FindOrder(int number)
        {
            lock (gate)
                return orders.FirstOrDefault(o => o.Number == number) ?? throw new EntityNotFoundException($"Order {number} not found");
        }

        private void ChangeOrder(int number, Action<FrontOrder> change)
        {
            var order = FindOrder(number);
            lock (gate)
                change(order);
            Publish(order);
        }

        public void AddItem(int number, OrderItemStatus status) => ChangeOrder(number, o => o.OrderItems.Add(new FrontOrderItem { Status = status }));

        public void SetItemsStatus(int number, OrderItemStatus status) => ChangeOrder(number, o => o.OrderItems.ForEach(i => i.Status = status));

        public void Prepay(int number, decimal sum) => ChangeOrder(number, o => o.ProcessedPaymentsSum += sum);

        public void SetStatus(int number, OrderStatus status) => ChangeOrder(number, o => o.Status = status);

        public void SetOpenTime(int number, DateTime openTime) => ChangeOrder(number, o => o.OpenTime = openTime);

        public void SetDeliveryStatus(int number, DeliveryStatus status)
            => ChangeOrder(number, o => ((o as FrontDeliveryOrder) ?? throw new ArgumentException($"Order {number} is not a delivery")).DeliveryStatus = status);

        /// <summary>
        /// Creates the order's kitchen order, with one item a dish, or updates the status of its first
        /// one; with newKitchenOrder, it always creates one more.
        /// </summary>
        public FrontKitchenOrder SetKitchenStatus(int number, KitchenOrderProcessingStatus status, bool newKitchenOrder = false)
        {
            var order = FindOrder(number);
            FrontKitchenOrder kitchenOrder;
            lock (gate)
            {
                kitchenOrder = newKitchenOrder ? null : kitchenOrders.FirstOrDefault(k => k.BaseOrderId == order.Id);
                if (kitchenOrder == null)
                {
                    kitchenOrder = new FrontKitchenOrder { Number = kitchenOrders.Count + 1, ExternalNumber = order.Number.ToString(), BaseOrderId = order.Id };
                    kitchenOrder.KitchenItems.AddRange(order.OrderItems.Select(_ => new FrontKitchenOrderItem()));
                    kitchenOrders.Add(kitchenOrder);
                }
                kitchenOrder.ProcessingStatus = status;
            }
            kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder, EntityEventType.UPDATE));
            return kitchenOrder;
        }

        public void OpenCafeSession() => SetCafeSession(true, cafeSessionOpening);

        public void CloseCafeSession() => SetCafeSession(false, cafeSessionClosing);

        private void SetCafeSession(bool open, Subject<ICafeSession> notification)
        {
            lock (gate)
            {
                cafeSessionOpen = open;
                users.ForEach(u => u.IsSessionOpen = open);
            }
            notification.OnNext(new CafeSession());
        }

        /// <summary>
        /// Runs the callback of the first button with this caption; false when there is none.
        /// </summary>
        public bool PressButton(string caption)
        {
            Action<IViewManager> callback;
            lock (gate)
                callback = buttons.FirstOrDefault(b => b.Caption == caption).Callback;
            callback?.Invoke(null);
            return callback != null;
        }

        public void Post(string channel, string message) => Channel(channel).OnNext(message);

        private Subject<string> Channel(string channel) => channels.GetOrAdd(channel, _ => new Subject<string>());

        private void Publish(FrontOrder order) => orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.UPDATE));

        private FrontUser Check(ICredentials credentials)
        {
            lock (gate)
            {
                if (credentials is Credentials c && users.Contains(c.User))
                    return c.User;
            }
            throw new UnauthorizedAccessException("Invalid credentials");
        }

        private FrontOrder Find(Guid id)
        {
            lock (gate)
                return orders.FirstOrDefault(o => o.Id == id);
        }

        // ---- IOperationService ----

        public IReadOnlyList<IOrder> GetOrders(bool includeDeliveryOrders = true, bool includeDeleted = true)
        {
            lock (gate)
                return orders.Where(o => includeDeliveryOrders || !(o is IDeliveryOrder))
                    .Where(o => includeDeleted || o.Status != OrderStatus.Deleted).ToList();
        }

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted)
            => GetOrders(true, includeDeleted).OfType<IDeliveryOrder>().ToList();

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted)
        {
            lock (gate)
                return kitchenOrders.Where(k => includeDeleted || Find(k.BaseOrderId)?.Status != OrderStatus.Deleted).ToList();
        }

        public IOrder GetOrderById(Guid id) => Find(id) ?? throw new EntityNotFoundException($"Order {id} not found");

        public IDeliveryOrder GetDeliveryOrderById(Guid id)
            => Find(id) as IDeliveryOrder ?? throw new EntityNotFoundException($"Delivery order {id} not found");

        public IOrder TryGetOrderById(Guid id) => Find(id);

        public IKitchenOrder TryGetKitchenOrderById(Guid id)
        {
            lock (gate)
                return kitchenOrders.FirstOrDefault(k => k.Id == id);
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            lock (gate)
            {
                var user = users.FirstOrDefault(u => u.Pin == pin) ?? throw new UnauthorizedAccessException("No user has this PIN");
                return new Credentials { User = user };
            }
        }

        public IUser GetCurrentUser() => CurrentUser;

        public IReadOnlyList<IUser> GetUsers()
        {
            lock (gate)
                return users.ToList();
        }

        public bool IsAllCafeSessionsClosed()
        {
            lock (gate)
                return !users.Any(u => u.IsSessionOpen);
        }

        public void PayOrder(IOrder order, bool closeOrder, ICredentials credentials, decimal? sum)
        {
            Check(credentials);
            var frontOrder = Find(order.Id) ?? throw new EntityNotFoundException($"Order {order.Id} not found");
            lock (gate)
            {
                if (frontOrder.Status == OrderStatus.Closed || frontOrder.Status == OrderStatus.Deleted)
                    throw new PaymentActionFailedException($"Order {frontOrder.Number} is already closed");
                frontOrder.ProcessedPaymentsSum += sum ?? Math.Max(0, frontOrder.ResultSum - frontOrder.ProcessedPaymentsSum);
                if (closeOrder)
                    frontOrder.Status = OrderStatus.Closed;
            }
            Publish(frontOrder);
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            Check(credentials);
            var changed = new List<FrontOrder>();
            lock (gate)
            {
                foreach (var (orderId, change) in ((EditSession)editSession).Changes)
                {
                    var order = Find(orderId) as FrontDeliveryOrder ?? throw new EntityNotFoundException($"Delivery order {orderId} not found");
                    if (order.Status == OrderStatus.Deleted)
                        throw new ConstraintViolationException($"Order {order.Number} is deleted");
                    change(order);
                    if (!changed.Contains(order))
                        changed.Add(order);
                }
            }
            changed.ForEach(Publish);
            return new SubmittedEntities { Orders = changed };
        }

        public void DeleteOrder(IOrder order, ICredentials credentials)
        {
            Check(credentials);
            ChangeOrder(order.Number, o => o.Status = OrderStatus.Deleted);
        }

        public void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            ChangeOrder(order.Number, o => o.ExternalData[key] = data);
        }

        public void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder kitchenOrder,
            IDictionary<string, ExternalDataItem> kitchenOrderData,
            IDictionary<IKitchenOrderItem, IDictionary<string, ExternalDataItem>> itemsData)
        {
            var frontKitchenOrder = (FrontKitchenOrder)(TryGetKitchenOrderById(kitchenOrder.Id) ?? throw new EntityNotFoundException($"Kitchen order {kitchenOrder.Id} not found"));
            lock (gate)
            {
                foreach (var pair in kitchenOrderData)
                    frontKitchenOrder.ExternalData[pair.Key] = pair.Value;
                foreach (var item in itemsData)
                    foreach (var pair in item.Value)
                        ((FrontKitchenOrderItem)item.Key).ExternalData[pair.Key] = pair.Value;
            }
            kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(frontKitchenOrder, EntityEventType.UPDATE));
        }

        public void AddWarningMessage(string message, string caption) => Screen.WriteLine($"[SCREEN] {caption}: {message}");

        /// <summary>
        /// No other plug-in is loaded here: the call is shown on the screen and no answer comes back.
        /// </summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string methodName, TRequest request)
        {
            Screen.WriteLine($"[EXTERNAL] {moduleId} {serviceName}.{methodName}: {request}");
            return default;
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback) => AddButton("plugins", caption, callback);

        public IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback) => AddButton("service", caption, callback);

        private IDisposable AddButton(string menu, string caption, Action<IViewManager> callback)
        {
            var button = (menu, caption, callback);
            lock (gate)
                buttons.Add(button);
            return Disposable.Create(() =>
            {
                lock (gate)
                    buttons.Remove(button);
            });
        }

        public IObservable<string> GetExternalNotificationSubscription(string channel) => Channel(channel);

        // ---- INotificationService ----

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => kitchenOrderChanged;
        public IObservable<ICafeSession> CafeSessionOpening => cafeSessionOpening;
        public IObservable<ICafeSession> CafeSessionClosing => cafeSessionClosing;

        // ---- IPluginIntegrationService ----

        public string GetDataStorageDirectoryPath() => dataDirectory;
        public string GetConfigsDirectoryPath() => configsDirectory;
    }
}
