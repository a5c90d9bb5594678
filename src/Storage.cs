/*
 * Persists plugin data as JSON files in the host's data storage directory and pushes copies to
 * other terminals. Storage<T> loads one file into a single in-memory object at construction and
 * rewrites the whole file on every Save. Callers change the object returned by GetData in place
 * and then call Save. ListStorage<T> keeps per-order items in a Storage<List<T>>. Its Save with an
 * order id writes the file and then, unless process_payment is set, sends that order's latest item
 * to every terminal except this one through an external operation.
 */
using Newtonsoft.Json;
using Resto.Front.Api.FenleTia.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.FenleTia
{
    public class Storage<T> where T : class, new()
    {
        private static readonly PluginLogger _logger = new PluginLogger("Storage");

        private string filename = null;
        /// <summary>
        /// The live object shared with callers through GetData; it is never null once the
        /// constructor finishes.
        /// </summary>
        private T data = null;

        /// <summary>
        /// Keeps concurrent Save calls from writing the file at the same time; reads and changes of
        /// data are not covered by it.
        /// </summary>
        private object lock_obj = new object();

        public Storage(string filename)
        {
            this.filename = filename;


            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);

            if (!File.Exists(path))
            {
                data = new T();
            }
            else
            {
                // A missing file, or JSON that deserializes to null, starts from a new empty T;
                // malformed JSON throws out of the constructor.
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));

                if (data == null)
                    data = new T();
            }
            // Writing at once creates the file on first use and rewrites a loaded one in the
            // current serialized form.
            Save();
            
        }

        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
            }
        }

        /// <summary>
        /// Replaces the data with a fresh T and writes it; references taken earlier from GetData
        /// still point at the old object.
        /// </summary>
        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }

        /// <summary>
        /// Sends the whole serialized object to every terminal other than the host in a background
        /// task and returns without waiting; a failure for one terminal is logged and the loop
        /// moves on.
        /// </summary>
        public void Sync()
        {
            Task.Run(() =>
            {
                var terminals = PluginContext.Operations.GetTerminals();
                var data = GetData();

                if (data == null)
                    return;


                foreach (var item in terminals.Where(a => a.Id != PluginContext.Operations.GetHostTerminal()?.Id))
                {
                    try
                    {
                        PluginContext.Operations.CallExternalOperation<string, string>(21016318, "Resto.Front.Api.FenleTia", "SyncCashLink", JsonConvert.SerializeObject(data), item, null, null);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed to sync cash links with terminal {item.Name}", ex, nameof(Sync));
                    }
                }
            });
        }
    }


    public class ListStorage<T> where T: IStorageItem
    {
        private static readonly PluginLogger _logger = new PluginLogger("ListStorage");

        Storage<List<T>> storage = null;
        

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        /// <summary>
        /// Appends without looking for an item with the same order id, so GetData then returns the
        /// newest one; with sync false the item stays only in memory until the next Save.
        /// </summary>
        public void AddData(T item, bool sync = true)
        {
            storage.GetData().Add(item);
            
            if(sync)
                Save(item.orderId);
        }
        

        /// <summary>
        /// Removes every item for the order and writes the file, without syncing other terminals.
        /// </summary>
        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            Save();
        }

        internal T GetData(Guid OrderId)
        {
            // The last match wins, so after repeated AddData calls for one order the most recently
            // added item is returned.
            return storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        /// <summary>
        /// Pushes the order's latest item to other terminals in the background; nothing is sent
        /// when process_payment is on or the order has no item.
        /// </summary>
        public void Sync(Guid orderId)
        {
            if (Properties.Settings.Default.process_payment)
                return;

            Task.Run(() =>
            {
                var terminals = PluginContext.Operations.GetTerminals();
                var data = GetData(orderId);
                if (data == null)
                    return;

                foreach (var item in terminals.Where(a => a.Id != PluginContext.Operations.GetHostTerminal()?.Id))
                {
                    try
                    {
                        PluginContext.Operations.CallExternalOperation<string, string>(21016318, "Resto.Front.Api.FenleTia", "Sync", JsonConvert.SerializeObject(data), item, null, null);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder($"Failed to sync with terminal {item.Name}", orderId, ex, nameof(Sync));
                    }
                }
            });
        }

        /// <summary>
        /// Writes the whole list; passing an order id also syncs that single order.
        /// </summary>
        public void Save(Guid? orderId = null)
        {
            storage.Save();

            if (orderId != null)
                Sync(orderId.Value);
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}
