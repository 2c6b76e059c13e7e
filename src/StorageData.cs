using System;
using System.Linq;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    /// <summary>
    /// Store of PayKeeperData records, in its own file in the plugin data folder (storage.json
    /// holds PartialData). An order may have several records; the latest one wins.
    /// </summary>
    public static class StorageData
    {
        internal const string FileName = "paykeeperdata.json";

        private static readonly ListStorage<PayKeeperData> _storage = new ListStorage<PayKeeperData>(FileName);

        public static PayKeeperData GetData(Guid orderId) => _storage.GetData(orderId);

        public static PayKeeperData GetData(Guid orderId, OrderStatusEnum status)
            => _storage.GetAllData().LastOrDefault(a => a.orderId == orderId && a.status == status);

        public static void AddData(PayKeeperData data) => _storage.AddData(data);

        public static void Save() => _storage.Save();

        public static void RemoveData(Guid orderId) => _storage.RemoveData(orderId);

        public static void RemoveAllData() => _storage.RemoveAllData();
    }
}
