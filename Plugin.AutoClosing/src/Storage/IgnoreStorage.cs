/*
 * Persists per-order auto-closing state as a list in data.json, loaded once when the class is
 * first used. Entries are appended without checking for duplicates, so GetData returns the most
 * recently added entry for an order, or null if there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Plugin.AutoClosing.App.Storage
{
    public static class IgnoreStorage
    {
        static IgnoreStorage()
        {
            try
            {
                var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                if (!File.Exists(filePath))
                {
                    Data = new List<AutoClosingData>();
                }
                else
                {
                    // A file that holds JSON null gives null, which is replaced below with an
                    // empty list; unreadable content starts an empty list and overwrites the file.
                    Data = JsonConvert.DeserializeObject<List<AutoClosingData>>(File.ReadAllText(filePath));
                    if (Data == null)
                    {
                        Data = new List<AutoClosingData>();
                    }
                }
            }
            catch
            {
                Data = new List<AutoClosingData>();
                Save();
            }
        }

        private static List<AutoClosingData> Data { get; set; }

        private static readonly object lock_obj = new object();

        public static void AddData(AutoClosingData item)
        {
            lock (lock_obj)
                Data.Add(item);
        }

        public static void Save()
        {
            // AddData, RemoveOutdatedData and UnignoreData take the same lock, so the list does not
            // change while it is written.
            lock (lock_obj)
            {
                var storageStr = JsonConvert.SerializeObject(Data);

                var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                File.WriteAllText(filePath, storageStr);
            }
        }

        internal static AutoClosingData GetData(Guid OrderId)
        {
            return Data.LastOrDefault(a => a.OrderId == OrderId);
        }

        internal static void RemoveOutdatedData()
        {
            lock (lock_obj)
                Data = Data.Where(x => !x.Closed || (!x.Ignore && !x.Closed)).ToList();
        }

        internal static void UnignoreData()
        {
            lock (lock_obj)
            {
                // Logs only the entries that are still ignored and not closed, then clears Ignore
                // on every entry, including closed ones.
                PluginContext.Logger.Info($"Set ignore = false for orders: {string.Join(", ", Data.Where(x => x.Ignore && !x.Closed).Select(x => x.OrderId))}");
                Data.ForEach(a => a.Ignore = false);
            }
            // Runs after the lock is released, since Save takes the same lock itself.
            Save();
        }
    }

    public class AutoClosingData
    {
        public Guid OrderId { get; set; }
        public bool AutoClosing { get; set; }
        public bool Closed { get; set; }
        public int AttemptsCount { get; set; }
        public bool Ignore { get; set; }
    }
}
