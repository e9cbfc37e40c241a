/*
 * Defines the kitchen order record that ExternalDataStorage keeps in memory and writes to JSON,
 * keyed by KitchenOrderId, together with its per-item and per-terminal action data. Property
 * names, including the lowercase ones, become the JSON names exactly as written.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.AutoClosing.App.Models
{
    class KitchenOrderData
    {
        public Guid KitchenOrderId { get; set; }
        public List<KVSAction> Actions { get; set; }
        public List<KitchenOrderItemData> Items {get;set;}
        public int State { get; set; }
        public KitchenOrderAdditionalData Queue { get; set; }
        public List<DeletedItemState> Deleted_items { get; set; }

        public bool Deleted { get; set;}
        public bool Paid { get; set; }
        public bool Clear { get; set; }

        /// <summary>
        /// ExternalDataStorage stamps this on every add; it drops entries older than a day, and
        /// never drops one whose value is null.
        /// </summary>
        public DateTime? LastUpdated { get; set; }

        public Guid? BaseOrderId { get; set; }
    }

    public class KVSAction
    {
        public string terminalCode { get; set; }
        public PredicateResolution accessLevel { get; set; }
    }

    public class PredicateResolution
    {
        public KVSAccessLevel action { get; set; }
        public int? bumpToStatusCode { get; set; }
        public string viewMode { get; set; }
    }

    public class KitchenOrderItemData
    {
        public Guid id {get;set;}

        public List<KVSAction> actions { get; set; }

        public Guid? parentItemId {get;set;}
        /// <summary>
        /// Not written to JSON, so it is null after the store is reloaded.
        /// </summary>
        [JsonIgnore]
        public object item { get; set; }

        public bool deleted { get; set; }
    }

    public class KitchenOrderAdditionalData
    {
        public int query_type_code { get; set; }
        public int group_code { get; set; }
        public int queue_code { get; set; }
    }

    public class DeletedItemState
    {
        public Guid Id {get;set;}
        public int State {get;set;}
    }
}
