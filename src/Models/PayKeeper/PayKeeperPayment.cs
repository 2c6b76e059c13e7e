/*
 * Builds a payment's fiscal cart, the per-line receipt data, and turns it into a payment form.
 * Callers set the order parameters, which also set OrderTotal, and add lines with
 * UpdateFiscalCart. They may mark the delivery line with CheckDeliveryIncluded and set the
 * shipping price. SetDiscounts then scales prices down to fit the order total, and
 * CorrectPrecision removes the leftover cent gap. GetDefaultPaymentForm needs SetOrderParams first
 * because it reads form_url. It either renders a self-submitting HTML form or posts the data
 * itself and returns the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Newtonsoft.Json;
using System.Linq;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper.DTOs;
namespace Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper
{
    internal class PayKeeperPayment
    {
        /// <summary>
        /// Each line is a dictionary with name, price, quantity, sum and tax, plus item_type on
        /// lines added by SplitCartItem; numbers are read back with Convert.ToDecimal.
        /// </summary>
        public List<Dictionary<string, object>> FiscalCart { get; private set; } = new List<Dictionary<string, object>>();
        /// <summary>
        /// -1 means no delivery line. CheckDeliveryIncluded sets it, and SetDiscounts and
        /// GetFiscalCartSum use it to leave delivery out.
        /// </summary>
        public int DeliveryIndex { get; private set; } = -1;
        /// <summary>
        /// Line positions consulted by CorrectPrecision; -1 means none.
        /// </summary>
        public int SingleItemIndex { get; private set; } = -1;
        public int MoreThenOneItemIndex { get; private set; } = -1;
        public Dictionary<string, string> OrderParams { get; private set; } = new Dictionary<string, string>();
        public List<object> Discounts { get; private set; } = new List<object>();
        public string Language { get; private set; } = "ru"; // Default to Russian
        public decimal OrderTotal { get; private set; }
        public decimal ShippingPrice { get; private set; }
        public bool UseTaxes { get; private set; }
        public bool UseDelivery { get; private set; }

        /// <summary>
        /// Replaces all order parameters at once and sets OrderTotal. The phone is stored under
        /// both client_phone and phone, and sum is written with invariant culture, so 999.5 becomes
        /// '999.5', never '999,5'.
        /// </summary>
        public void SetOrderParams(decimal orderTotal = 0m,
            string clientId = "",
            string orderId = "",
            string clientEmail = "",
            string clientPhone = "",
            string serviceName = "",
            string formUrl = "",
            string secretKey = "")
        {
            SetOrderTotal(orderTotal);
            OrderParams = new Dictionary<string, string>
            {
                { "sum", orderTotal.ToString(CultureInfo.InvariantCulture) },
                { "clientid", clientId },
                { "orderid", orderId },
                { "client_email", clientEmail },
                { "client_phone", clientPhone },
                { "phone", clientPhone },
                { "service_name", serviceName },
                { "form_url", formUrl },
                { "secret_key", secretKey }
            };
        }

        /// <summary>
        /// Returns null for a missing key instead of throwing.
        /// </summary>
        public string GetOrderParam(string key)
        {
            return OrderParams?.ContainsKey(key) == true ? OrderParams[key] : null;
        }

        /// <summary>
        /// Appends one receipt line. The price is rounded to two decimals, and the stored sum is
        /// recomputed from that rounded price: price 33.333 with quantity 3 gives price 33.33 and
        /// sum 99.99. For the 'create' form type, newline-plus-space pairs are removed from the
        /// name.
        /// </summary>
        public void UpdateFiscalCart(string ftype, string name = "", decimal price = 0m, decimal quantity = 0m, decimal sum = 0m, string tax = "none")
        {
            if (ftype == "create")
            {
                name = name.Replace("\n ", "").Replace("\r ", "");
            }

            var normalizedPrice = Math.Round(price, 2);
            var normalizedSum = Math.Round((normalizedPrice * quantity), 2);
            FiscalCart.Add(new Dictionary<string, object>
            {
                { "name", name },
                { "price", normalizedPrice },
                { "quantity", quantity },
                { "sum", normalizedSum },
                { "tax", tax },
            });
        }

        /// <summary>
        /// Scales line prices down when discountEnabledFlag is set and the cart costs more than the
        /// amount to pay. If OrderTotal covers shipping, the goods lines, delivery excluded, are
        /// fitted to OrderTotal minus ShippingPrice. Otherwise every line, delivery included, is
        /// fitted to OrderTotal. Example: total 900, shipping 100 and a goods sum of 1000 give
        /// multiplier 0.8, so a price of 250 becomes 200. A multiplier of 1 or more changes
        /// nothing, and zero-quantity lines are left alone.
        /// </summary>
        public void SetDiscounts(bool discountEnabledFlag)
        {
            var discountMultiplier = 1m;
            var isDiscountInOrderTotal = false;

            if (discountEnabledFlag && OrderTotal > 0)
            {
                if (OrderTotal >= ShippingPrice)
                {
                    var fiscalCartSum = GetFiscalCartSum(false);
                    if (fiscalCartSum > 0)
                    {
                        discountMultiplier = (OrderTotal - ShippingPrice) / fiscalCartSum;
                    }
                }
                else
                {
                    var fiscalCartSum = GetFiscalCartSum(true);
                    if (fiscalCartSum > 0)
                    {
                        discountMultiplier = OrderTotal / fiscalCartSum;
                        isDiscountInOrderTotal = true;
                    }
                }

                if (discountMultiplier < 1)
                {
                    for (int i = 0; i < FiscalCart.Count; i++)
                    {
                        // The delivery line keeps its price when only the goods were fitted.
                        if (!isDiscountInOrderTotal && i == DeliveryIndex)
                            continue;

                        var quantity = Convert.ToDecimal(FiscalCart[i]["quantity"]);
                        if (quantity > 0)
                        {
                            var price = Convert.ToDecimal(FiscalCart[i]["price"]);
                            var newPrice = Math.Round(price * discountMultiplier, 2);
                            FiscalCart[i]["price"] = newPrice;

                            // The sum comes from the rounded price, as the receipt shows it;
                            // CorrectPrecision later removes the gap to OrderTotal.
                            var newSum = newPrice * quantity;
                            FiscalCart[i]["sum"] = Math.Round(newSum, 2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the remaining gap between OrderTotal and the cart sum when it is at least half a
        /// cent. The gap, rounded to cents, is added to one line's unit price. That line is the
        /// last one when delivery is used, otherwise the SingleItemIndex line, otherwise a one-unit
        /// line split off the MoreThenOneItemIndex line. With none of these, every price is scaled
        /// by OrderTotal / cart sum instead. Example: total 800.00 and cart 799.98 give a
        /// correction of 0.02.
        /// </summary>
        public void CorrectPrecision()
        {
            var fiscalCartSum = GetFiscalCartSum(true);
            var paymentSum = OrderTotal;

            if (paymentSum > 0 && fiscalCartSum > 0)
            {
                var difference = paymentSum - fiscalCartSum;
                if (Math.Abs(difference) >= 0.005m)
                {
                    var correction = Math.Round(difference, 2);
                    if (UseDelivery)
                    {
                        // CorrectPriceOfCartItem adds to the unit price, so this line's sum moves
                        // by the correction times its quantity.
                        CorrectPriceOfCartItem(correction, FiscalCart.Count - 1);
                    }
                    else
                    {
                        if (SingleItemIndex >= 0)
                        {
                            CorrectPriceOfCartItem(correction, SingleItemIndex);
                        }
                        else if (MoreThenOneItemIndex >= 0)
                        {
                            // Splitting first leaves a quantity-1 line at the end of the cart, so
                            // the correction changes the total by exactly its own amount.
                            SplitCartItem(MoreThenOneItemIndex);
                            CorrectPriceOfCartItem(correction, FiscalCart.Count - 1);
                        }
                        else
                        {
                            // Here the multiplier can be above or below 1. Prices keep four
                            // decimals, while sums are computed from the unrounded price and
                            // rounded to two.
                            var multiplier = paymentSum / fiscalCartSum;
                            for (int i = 0; i < FiscalCart.Count; i++)
                            {
                                var quantity = Convert.ToDecimal(FiscalCart[i]["quantity"]);
                                if (quantity > 0)
                                {
                                    var price = Convert.ToDecimal(FiscalCart[i]["price"]);
                                    var newPrice = price * multiplier;
                                    FiscalCart[i]["price"] = Math.Round(newPrice, 4);

                                    var newSum = newPrice * quantity;
                                    FiscalCart[i]["sum"] = Math.Round(newSum, 2);
                                }
                            }
                        }
                    }
                }
            }
        }

        public void SetOrderTotal(decimal value)
        {
            OrderTotal = value;
        }

        public decimal GetOrderTotal()
        {
            return OrderTotal;
        }

        public void SetShippingPrice(decimal value)
        {
            ShippingPrice = value;
        }

        /// <summary>
        /// Requires SetOrderParams to have run: the default OrderParams is empty, and the indexer
        /// throws KeyNotFoundException for form_url. A URL containing '/order/inline' selects the
        /// 'order' flow; anything else selects 'create'.
        /// </summary>
        public string GetPaymentFormType()
        {
            return OrderParams["form_url"].Contains("/order/inline") ? "order" : "create";
        }

        public void SetUseTaxes()
        {
            UseTaxes = true;
        }
        public void SetUseDelivery()
        {
            UseDelivery = true;
        }
        /// <summary>
        /// Maps a percentage to a tax code. Rates below 0.5 count as 0; others are rounded to whole
        /// numbers with Math.Round's default banker's rounding, so 20 gives 'vat20' and 10.5 gives
        /// 'vat10'. Zero gives 'none', or 'vat0' when zeroValueAsNone is false, and rates above 100
        /// give 'none'. tax_sum is always 0.
        /// </summary>
        public Dictionary<string, object> SetTaxes(decimal taxRate, bool zeroValueAsNone = true)
        {
            var taxKey = "none";
            decimal taxRateValue;

            if (taxRate < 0.5m)
            {
                taxRateValue = 0;
            }
            else
            {
                taxRateValue = Math.Round(taxRate, 0);
            }

            if (taxRateValue == 0)
            {
                if (!zeroValueAsNone)
                {
                    taxKey = "vat0";
                }
            }
            else if (taxRateValue > 0 && taxRateValue <= 100)
            {
                taxKey = $"vat{taxRateValue}";
            }

            return new Dictionary<string, object> { { "tax", taxKey }, { "tax_sum", 0 } };
        }

        /// <summary>
        /// Marks the first line whose name, exact price and quantity 1 match as delivery, and
        /// returns true. With no match it returns false and leaves DeliveryIndex as it was. It must
        /// run after the delivery line is added and before SetDiscounts, which reads that index.
        /// </summary>
        public bool CheckDeliveryIncluded(decimal deliveryPrice, string deliveryName)
        {
            for (int i = 0; i < FiscalCart.Count; i++)
            {
                var item = FiscalCart[i];
                if (item["name"].ToString() == deliveryName &&
                    Convert.ToDecimal(item["price"]) == deliveryPrice &&
                    Convert.ToDecimal(item["quantity"]) == 1)
                {
                    DeliveryIndex = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sums price times quantity per line rather than the stored sums, optionally skipping the
        /// delivery line, and truncates the result to cents through NormalizeSum.
        /// </summary>
        public decimal GetFiscalCartSum(bool deliveryIncluded)
        {
            decimal sum = 0;
            for (int i = 0; i < FiscalCart.Count; i++)
            {
                if (!deliveryIncluded && i == DeliveryIndex)
                    continue;

                sum += Convert.ToDecimal(FiscalCart[i]["price"]) * Convert.ToDecimal(FiscalCart[i]["quantity"]);
            }

            return NormalizeSum(sum);
        }

        /// <summary>
        /// Turns any value into a decimal cut, not rounded, to two decimals. The text form is
        /// HTML-encoded, commas become dots and spaces are removed. It is then parsed with
        /// invariant culture, rounded to seven places, and extra digits are dropped, so 99.999
        /// becomes 99.99. Text that does not parse gives 0.
        /// </summary>
        public decimal NormalizeSum(object sum)
        {
            string sumStr = sum.ToString();
            sumStr = WebUtility.HtmlEncode(sumStr);
            sumStr = sumStr.Replace(",", ".").Replace(" ", "");

            if (decimal.TryParse(sumStr, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
            {
                result = Math.Round(result, 7);
                var parts = result.ToString(CultureInfo.InvariantCulture).Split('.');
                if (parts.Length > 1)
                {
                    var decimalPart = parts[1].Length > 2 ? parts[1].Substring(0, 2) : parts[1];
                    result = decimal.Parse($"{parts[0]}.{decimalPart}", CultureInfo.InvariantCulture);
                }

                return result;
            }
            return 0;
        }

        /// <summary>
        /// Adds corrPriceToAdd to one line's unit price, keeping two decimals, and recomputes its
        /// sum from the unrounded new price. An out-of-range position, or a new price of zero or
        /// less, leaves the line unchanged.
        /// </summary>
        public void CorrectPriceOfCartItem(decimal corrPriceToAdd, int itemPosition)
        {
            if (itemPosition >= 0 && itemPosition < FiscalCart.Count)
            {
                var oldItemPrice = Convert.ToDecimal(FiscalCart[itemPosition]["price"]);
                var newItemPrice = oldItemPrice + corrPriceToAdd;

                if (newItemPrice > 0)
                {
                    FiscalCart[itemPosition]["price"] = Math.Round(newItemPrice, 2);
                    var quantity = Convert.ToDecimal(FiscalCart[itemPosition]["quantity"]);
                    var newSum = Math.Round(newItemPrice * quantity, 2);
                    FiscalCart[itemPosition]["sum"] = newSum;
                }
            }
        }

        /// <summary>
        /// Moves one unit of a line into a new line appended at the end, with the same name, price
        /// and tax and item_type defaulting to 'goods'. The original keeps quantity minus one and a
        /// recomputed sum. A line of quantity 1 is left at quantity 0, which the price-scaling
        /// loops skip.
        /// </summary>
        public void SplitCartItem(int cartItemPosition)
        {
            if (cartItemPosition >= 0 && cartItemPosition < FiscalCart.Count)
            {
                var itemToSplit = FiscalCart[cartItemPosition];
                var quantity = Convert.ToDecimal(itemToSplit["quantity"]) - 1;
                itemToSplit["quantity"] = quantity;
                itemToSplit["sum"] = Math.Round(Convert.ToDecimal(itemToSplit["price"]) * quantity, 2);

                FiscalCart.Add(new Dictionary<string, object>
                {
                    ["name"] = itemToSplit["name"],
                    ["price"] = itemToSplit["price"],
                    ["quantity"] = 1m,
                    ["sum"] = itemToSplit["price"],
                    ["tax"] = itemToSplit["tax"],
                    ["item_type"] = itemToSplit.ContainsKey("item_type") ? itemToSplit["item_type"] : "goods",
                });
            }
        }

        /// <summary>
        /// Serializes the cart lines to compact JSON for the form's cart field.
        /// </summary>
        public string GetFiscalCartEncoded()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.None
            };

            return JsonConvert.SerializeObject(FiscalCart, settings);
        }

        /// <summary>
        /// Produces the HTML shown to the payer. For 'create' it renders a form posted to form_url
        /// and submitted by script after 2000 ms, or at once when noDelay is set; the text fields
        /// and cart JSON are HTML-encoded. For 'order' it posts the parameters URL-encoded to
        /// form_url itself and returns the server's reply. A WebException becomes an error span,
        /// and an empty result becomes a generic error heading.
        /// </summary>
        public string GetDefaultPaymentForm(string paymentFormSign, bool noDelay = false)
        {
            string output = "";
            var delay = noDelay ? 0 : 2000;

            if (GetPaymentFormType() == "create")
            {
                output = $@"
                    <h3>Сейчас Вы будете перенаправлены на страницу банка.</h3>
                    <form name='pay_form' id='pay_form' action='{GetOrderParam("form_url")}' accept-charset='utf-8' method='post'>
                    <input type='hidden' name='sum' value='{OrderTotal.ToString(CultureInfo.InvariantCulture)}'/>
                    <input type='hidden' name='orderid' value='{WebUtility.HtmlEncode(GetOrderParam("orderid"))}'/>
                    <input type='hidden' name='clientid' value='{WebUtility.HtmlEncode(GetOrderParam("clientid"))}'/>
                    <input type='hidden' name='client_email' value='{WebUtility.HtmlEncode(GetOrderParam("client_email"))}'/>
                    <input type='hidden' name='client_phone' value='{WebUtility.HtmlEncode(GetOrderParam("client_phone"))}'/>
                    <input type='hidden' name='service_name' value='{WebUtility.HtmlEncode(GetOrderParam("service_name"))}'/>
                    <input type='hidden' name='cart' value='{WebUtility.HtmlEncode(GetFiscalCartEncoded())}' />
                    <input type='hidden' name='sign' value='{paymentFormSign}'/>
                    <input type='hidden' name='lang' value='{GetCurrentLang()}'/>
                    <input type='submit' class='btn btn-default' value='Оплатить'/>
                    </form>
                    <script type='text/javascript'>
                    window.addEventListener('load', submitPayForm);
                    function submitPayForm() {{
                        setTimeout(function() {{
                            document.forms['pay_form'].submit();
                        }}, {delay});
                    }}
                    </script>";
            }
            else
            {
                // client_phone is taken from the 'phone' parameter, which SetOrderParams fills
                // with the same value.
                var postData = new Dictionary<string, string>
            {
                { "clientid", GetOrderParam("clientid") },
                { "orderid", GetOrderParam("orderid") },
                { "sum", OrderTotal.ToString(CultureInfo.InvariantCulture) },
                { "client_phone", GetOrderParam("phone") },
                { "phone", GetOrderParam("phone") },
                { "client_email", GetOrderParam("client_email") },
                { "cart", GetFiscalCartEncoded() }
            };

                var postDataString = string.Join("&",
                    postData.Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value)}"));

                try
                {
                    // UploadString runs synchronously and blocks until form_url replies.
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        output = client.UploadString(GetOrderParam("form_url"), "POST", postDataString);
                    }
                }
                catch (WebException ex)
                {
                    output = "<br/><span class='message'>INTERNAL ERROR: " + ex.Message + "</span>";
                }
            }

            if (string.IsNullOrEmpty(output))
            {
                output = "<h3>Произошла ошибка при инциализации платежа</h3>";
            }

            return output;
        }

        /// <summary>
        /// Sets the value placed in the 'create' form's lang field.
        /// </summary>
        public void SetLang(string lang)
        {
            Language = lang;
        }

        public string GetCurrentLang()
        {
            return Language;
        }
    }
}
