/*
 * Declares a contract for items keyed by an order Guid, plus three order states.
 */
using System;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }

    public enum OrderStatusEnum
    {
        NEW,
        PAID,
        CANCELED
    }

}
