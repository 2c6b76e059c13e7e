/*
 * One line item: a name, an integer price and amount, a decimal quantity and a Tax value.
 */
using System;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public class Item
    {
        public String Name { get; set; }
        public int Price { get; set; }

        public decimal Quantity { get; set; }
        public int Amount { get; set; }

        public Tax Tax { get; set; }
    }
}
