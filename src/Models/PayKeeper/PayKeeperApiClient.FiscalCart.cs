/*
 * Fills a PayKeeper payment's fiscal cart from an order's chargeable lines. BuildFiscalCart2 walks
 * the order's undeleted product items and their assigned modifiers first. It then walks undeleted
 * compound items: primary and secondary components, each component's modifiers, and the shared
 * modifiers. Every entry with a positive result sum goes to UpdateFiscalCart on the same payment
 * object. GetTax turns each line's tax percent into the Tax code that is passed along as text.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper
{
    public partial class PayKeeperApiClient
    {
        /// <summary>
        /// Returns the pkObj it was given, so entries accumulate on the caller's object; all
        /// product items are added before any compound item.
        /// </summary>
        private PayKeeperPayment BuildFiscalCart2(PayKeeperPayment pkObj, IOrder order)
        {
            var lCartMethod = "create";
            // The type check before the cast means the cast never yields null; deleted items are
            // skipped.
            foreach (var itm in order.Items.Where(a => a is IOrderProductItem && a.Deleted == false).Select(a => a as IOrderProductItem))
            {
                // Lines with a zero or negative sum get no entry, but their modifiers are still
                // checked one by one.
                if (itm.ResultSum > 0)
                {
                    pkObj.UpdateFiscalCart(lCartMethod, itm.Product.Name, itm.Price, itm.Amount, 0, GetTax(itm.TaxPercent).ToString());
                }

                foreach (var mod in itm.AssignedModifiers)
                {
                    if (mod.ResultSum > 0)
                        pkObj.UpdateFiscalCart(lCartMethod, mod.Product.Name, mod.Price, mod.Amount, 0, GetTax(mod.TaxPercent).ToString());
                }
            }

            foreach (var ico in order.Items.Where(a => a is IOrderCompoundItem && a.Deleted == false).Select(a => a as IOrderCompoundItem))
            {
                // With no primary component, the whole compound item adds nothing, including its
                // secondary component and common modifiers.
                if (ico.PrimaryComponent != null)
                {
                    var ico_p = ico.PrimaryComponent;
                    if (ico_p != null)
                    {
                        if (ico_p.ResultSum > 0)
                        {
                            // Quantity comes from the compound item's Amount, not the component's
                            // own.
                            pkObj.UpdateFiscalCart(lCartMethod, ico.PrimaryComponent.Product.Name, ico.PrimaryComponent.Price, ico.Amount, 0, GetTax(ico.PrimaryComponent.TaxPercent).ToString());
                        }
                        foreach (var mod in ico.PrimaryComponent.Modifiers)
                        {
                            if (mod.ResultSum > 0)
                                pkObj.UpdateFiscalCart(lCartMethod, mod.Product.Name, mod.Price, mod.Amount, 0, GetTax(mod.TaxPercent).ToString());
                        }
                    }
                    if (ico.SecondaryComponent != null)
                    {
                        var ico_s = ico.SecondaryComponent;
                        if (ico_s != null)
                        {
                            if (ico_s.ResultSum > 0)
                            {
                                pkObj.UpdateFiscalCart(lCartMethod, ico.SecondaryComponent.Product.Name, ico.SecondaryComponent.Price, ico.Amount, 0, GetTax(ico.SecondaryComponent.TaxPercent).ToString());
                            }
                            foreach (var mod in ico.SecondaryComponent.Modifiers)
                            {
                                if (mod.ResultSum > 0)
                                    pkObj.UpdateFiscalCart(lCartMethod, mod.Product.Name, mod.Price, mod.Amount, 0, GetTax(mod.TaxPercent).ToString());
                            }
                        }
                    }
                    // Common modifiers belong to the compound item as a whole and are added after
                    // both components.
                    foreach (var mod in ico.CommonModifiers)
                    {
                        if (mod.ResultSum > 0)
                            pkObj.UpdateFiscalCart(lCartMethod, mod.Product.Name, mod.Price, mod.Amount, 0, GetTax(mod.TaxPercent).ToString());
                    }
                }
            }

            return pkObj;
        }

        /// <summary>
        /// Only exact rates match: null gives Tax.none, 10 gives vat10, while 10.5 matches nothing.
        /// </summary>
        public static Tax GetTax(decimal? taxPercent)
        {
            if (!taxPercent.HasValue)
                return Tax.none;

            var value = taxPercent.Value;
            if (value == 0) return Tax.vat0;
            if (value == 5) return Tax.vat5;
            if (value == 7) return Tax.vat7;
            if (value == 10) return Tax.vat10;
            if (value == 22) return Tax.vat22;
            // Any rate not listed above, such as 18, yields the Tax value whose number is zero.
            return 0;
        }
    }
}
