// Stands in for the POS front's plug-in API, which no registry serves: the types the plug-in calls,
// written from its calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// What the front hands to its plug-ins. The host sets it before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
        public static IServiceProvider Services { get; set; }

        /// <summary>
        /// The reason of the last shutdown a plug-in asked for; null while none did.
        /// </summary>
        public static string ShutdownReason { get; set; }

        public static void Shutdown(string reason) => ShutdownReason = reason;
    }

    /// <summary>
    /// The class the front creates when it loads a plug-in and disposes when it unloads it.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILicensingService
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool includeDeliveryOrders = true, bool includeDeleted = true);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted);
        IOrder GetOrderById(Guid id);
        IDeliveryOrder GetDeliveryOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IKitchenOrder TryGetKitchenOrderById(Guid id);

        ICredentials AuthenticateByPin(string pin);
        IUser GetCurrentUser();
        IReadOnlyList<IUser> GetUsers();
        bool IsAllCafeSessionsClosed();

        /// <summary>
        /// Pays the sum, or the rest of the order's sum when it is null, then closes the order when asked.
        /// </summary>
        void PayOrder(IOrder order, bool closeOrder, ICredentials credentials, decimal? sum);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        void DeleteOrder(IOrder order, ICredentials credentials);
        void AddOrderExternalData(string key, ExternalDataItem data, IOrder order, ICredentials credentials);
        void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder kitchenOrder,
            IDictionary<string, ExternalDataItem> kitchenOrderData,
            IDictionary<IKitchenOrderItem, IDictionary<string, ExternalDataItem>> itemsData);

        void AddWarningMessage(string message, string caption);
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string methodName, TRequest request);
        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);
        IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback);
        IObservable<string> GetExternalNotificationSubscription(string channel);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
        IObservable<ICafeSession> CafeSessionOpening { get; }
        IObservable<ICafeSession> CafeSessionClosing { get; }
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
        string GetConfigsDirectoryPath();
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IReadOnlyList<IKitchenOrder> GetKitchenOrders(this IOperationService operations)
            => operations.GetKitchenOrders(false);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime time, IDeliveryOrder order);
        void SetDeliveryCloseTime(DateTime time, IDeliveryOrder order);
    }

    public interface ISubmittedEntities
    {
        IReadOnlyList<IOrder> Orders { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    public class EntityUsingException : Exception
    {
        public EntityUsingException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : EntityUsingException
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }
}
