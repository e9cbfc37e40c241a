// Stands in for the POS front's plug-in API, which no registry serves: the data types the plug-in
// reads, written from its calls. Enum members keep the order the plug-in's comparisons rely on.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        New,
        CookingStarted,
        CookingCompleted
    }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrderItem
    {
        OrderItemStatus Status { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IOrderType OrderType { get; }
        string OriginName { get; }
        DateTime OpenTime { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum DeliveryStatus
    {
        Unprinted,
        New,
        CookingStarted,
        CookingCompleted,
        Served,
        WaitingForSending,
        OnWay,
        Delivered,
        FinallyDelivered
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderProcessingStatus
    {
        NotReady,
        Waiting,
        KitchenDocumentPrepared,
        ReceiptPrepared,
        CookingCompleted
    }

    public interface IKitchenOrderItem
    {
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
        string ExternalNumber { get; }
        Guid BaseOrderId { get; }
        KitchenOrderProcessingStatus ProcessingStatus { get; }
        IReadOnlyList<IKitchenOrderItem> Items { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        UPDATE
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }

    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }
        public bool IsPublic { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryByClient
    }

    public interface ICafeSession
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        string Name { get; }
        bool IsSessionOpen { get; }
    }
}
