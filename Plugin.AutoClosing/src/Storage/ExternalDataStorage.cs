/*
 * Keeps kitchen order records in a process-wide concurrent dictionary keyed by KitchenOrderId,
 * loaded once from externalData.json in the integration's data storage folder. Add, update, remove
 * and expiry change only memory; the file changes only when Save is called.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Plugin.AutoClosing.App.Models;

namespace Plugin.AutoClosing.App.Storage
{
    internal static class ExternalDataStorage
    {
        static ExternalDataStorage()
        {
            try
            {
                var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "externalData.json");
                if (!File.Exists(filePath))
                {
                    Data = new ConcurrentDictionary<Guid, KitchenOrderData>();
                }
                else
                {
                    // A duplicate KitchenOrderId makes ToDictionary throw, and bad JSON throws
                    // too; in both cases the catch block starts with an empty store and overwrites
                    // the file. A file that holds null gives an empty store.
                    Data = new ConcurrentDictionary<Guid, KitchenOrderData>(
                        (JsonConvert.DeserializeObject<KitchenOrderData[]>(File.ReadAllText(filePath)) ?? Array.Empty<KitchenOrderData>())
                        .ToDictionary(o => o.KitchenOrderId));
                }
            }
            catch
            {
                Data = new ConcurrentDictionary<Guid, KitchenOrderData>();
                Save();
            }
        }


        private static readonly ConcurrentDictionary<Guid, KitchenOrderData> Data;


        public static void AddData(KitchenOrderData item)
        {
            item.LastUpdated = DateTime.Now;
            // TryAdd keeps any existing entry, but LastUpdated is still stamped on the item passed
            // in.
            Data.TryAdd(item.KitchenOrderId, item);
        }

        public static void AddOrUpdate(KitchenOrderData item)
        {
            item.LastUpdated = DateTime.Now;
            Data.AddOrUpdate(item.KitchenOrderId, item, (_, __) => item);
        }

        public static void Save()
        {
            var storageData = Data.Values.ToArray();
            var storageStr = JsonConvert.SerializeObject(storageData);

            var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "externalData.json");
            File.WriteAllText(filePath, storageStr);
        }

        internal static KitchenOrderData GetData(Guid OrderId)
        {
            Data.TryGetValue(OrderId, out var result);

            return result;
        }

        internal static void RemoveOutdatedData()
        {
            // Uses local time, so at 10:00 this removes entries last updated before 10:00 on the
            // previous day; a null LastUpdated compares as false, so that entry stays.
            var threshold = DateTime.Now.AddDays(-1);
            foreach (var orderId in Data.Where(kvp => kvp.Value.LastUpdated < threshold).Select(kvp => kvp.Key).ToList())
            {
                Data.TryRemove(orderId, out var _);
            }
            
        }

        internal static void Remove(KitchenOrderData kitchenOrderData)
        {
            Data.TryRemove(kitchenOrderData.KitchenOrderId, out var _);
        }

        internal static KitchenOrderData[] GetDataToRead()
        {
            // Returns a snapshot copy, so callers can enumerate it while other threads change the
            // dictionary.
            return Data.Values.ToArray();
        }
    }
}
