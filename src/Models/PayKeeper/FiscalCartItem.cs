/*
 * A typed receipt line holding name, unit price, quantity, line sum and tax code.
 */
namespace Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper
{
    public class FiscalCartItem
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal Sum { get; set; }
        public string Tax { get; set; }
    }
}
