/*
 * Storage record for an order: its orderId plus a list of (Guid, decimal) pairs. It is kept and
 * looked up by orderId through ListStorage.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class PartialData : IStorageItem
    {
        public Guid orderId { get; set; }
        public List<(Guid, decimal)> returnOrderItemIdsWithAmounts { get; set; }
    }
}
