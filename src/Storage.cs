/*
 * Keeps one object of type T in memory and stores it as JSON in a named file in the plugin's data
 * storage directory. The constructor loads the file or creates a new T, then writes it back at
 * once. Callers change the object returned by GetData and call Save to store it.
 */
using System;
using System.Timers;
using System.Net.Http;
using System.IO;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class Storage<T>
        where T : class, new()
    {
        string filename;
        T data;
        object lock_obj = new object();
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
                try
                {
                    data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                }
                // A failed read or a file containing JSON null leaves data null, so both cases
                // fall back to an empty T.
                if (data is null)
                    data = new T();
            }

            // Writing here replaces a missing or unreadable file with the serialized default.
            Save();
        }
        public void Save()
        {
            try
            {
                // Write errors are logged and swallowed, so callers get no signal that saving
                // failed.
                lock(lock_obj)
                {
                    var data_string = JsonConvert.SerializeObject(data);
                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                        data_string);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }
        }
        /// <summary>
        /// Writes the given text as is and leaves the in-memory object unchanged, so the next
        /// Save() overwrites it.
        /// </summary>
        public void Save(string data)
        {
            try
            {
                lock(lock_obj)
                {
                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                       data);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }
        }
        public void RemoveAllData()
        {
            data = new T();
            Save();
        }
        public T GetData()
        {
            // Returns the live instance rather than a copy.
            return data;
        }
    }
}
