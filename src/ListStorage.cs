/*
 * Keeps a list of IStorageItem records in a Storage<List<T>> file, looked up by orderId. Adding
 * and removing change the in-memory list and then write the whole list back as JSON. Sync pushes
 * one record to every other terminal in the background.
 */
using Brarovo.Front.Api.Data.Organization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class ListStorage<T> where T : IStorageItem
    {
        Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        /// <summary>
        /// With sync set to false, the item is only in memory until a later Save call writes the
        /// list.
        /// </summary>
        public void AddData(T item, bool sync = true)
        {
            storage.GetData().Add(item);
            // Save writes the whole list. The orderId it receives does not narrow what is saved.
            if (sync)
                Save(item.orderId);
        }

        public void RemoveData(Guid orderId)
        {
            // Removes every record with this orderId, not just one. The file is rewritten even
            // when nothing matched.
            storage.GetData().RemoveAll(a => a.orderId == orderId);
            Save();
        }

        internal T GetData(Guid orderId)
        {
            // Duplicates are allowed, so the most recently added record for an order wins. Returns
            // default, which is null for reference types, if none matches.
            return storage.GetData().ToList().LastOrDefault((T a) => a.orderId == orderId);
        }

        internal List<T> GetAllData() => storage.GetData().ToList();

        /// <summary>
        /// Returns immediately, and the record is read when the task runs, not when this is called.
        /// The host terminal is skipped, and a failure for one terminal is ignored so the rest are
        /// still tried.
        /// </summary>
        public void Sync(Guid orderId)
        {
            Task.Run(() =>
            {
            var terminals = PluginContext.Operations.GetTerminals();
            var data = this.GetData(orderId);
            if (data == null)
                return;
            foreach (var terminal in terminals.Where(a => a.Id != PluginContext.Operations.GetHostTerminal()?.Id))
            {
                try
                {
                    PluginContext.Operations.CallExternalOperation<string, string>(21016318, "Brarovo.Front.Api.PayKeeperSbp", "Sync", JsonConvert.SerializeObject(data), terminal, null, null);
                }
                catch (Exception)
                {
                }
            }
            });
        }

        #region SAVE

        public void Save(Guid? orderId = null)
        {
            try
            {
                // A copy of the list is serialized. Write errors are logged and never thrown to
                // the caller.
                storage.Save(JsonConvert.SerializeObject(storage.GetData().ToList()));
            }
            catch (Exception er)
            {
                PluginContext.Log.Error(er.ToString());
            }
        }

        #endregion

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }

    }
}
