using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper.DTOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper
{
    /// <summary>
    /// Wraps PayKeeperApiService for the plugin: builds request payloads from an order, blocks on
    /// the async service calls and turns the replies into JObject or DTOs, or into a logged error.
    /// </summary>
    public class PayKeeperApiClient
    {
        private readonly PayKeeperApiService _PayKeeperService;
        private readonly bool _transferCart;

        /// <summary>
        /// Connection settings and the transferCart flag are read once here, so a settings change
        /// only takes effect for a new client instance.
        /// </summary>
        public PayKeeperApiClient()
        {
            _PayKeeperService = new PayKeeperApiService(
                Settings.Default.PAYKEEPER_LK_URL,
                Settings.Default.PAYKEEPER_LK_USER,
                Settings.Default.PAYKEEPER_LK_PASS
                );
            _transferCart = Settings.Default.transferCart;
        }

        /// <summary> Получить QR-код по ссылке счета </summary>
        /// <param name="pkInvoiceLink">Ссылка запроса</param>
        /// <param name="requestData">Параметры запроса</param>
        /// <param name="error">Сообщение об ошибке</param>
        public QrCreateResponse GetQrCode(string pkInvoiceLink, Dictionary<string, object> requestData, out string error)
        {
            try
            {
                var response = _PayKeeperService.MakeRequestAsync(
                    HttpMethod.Get,
                    pkInvoiceLink,
                    requestData)
                    .GetAwaiter()
                    .GetResult();

                // Success is recognised only by a payment_id key. Any other object, array or value
                // becomes an error.
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("payment_id"))
                {
                    error = null;
                    // Returns null with error set on failure instead of throwing, unlike
                    // CreateQrCode.
                    return JsonConvert.DeserializeObject<QrCreateResponse>(response.ToString());
                }

                error = $"Try get QR error: {response}";
            }
            catch (JsonReaderException ex)
            {
                error = "Error creating QR: " + ex.Message;
            }

            PluginContext.Log.Error(error);
            return null;
        }

        /// <summary>
        /// Same request as GetQrCode, but it returns the raw object and throws on failure.
        /// </summary>
        public JObject CreateQrCode(string pkInvoiceLink, Dictionary<string, object> requestData)
        {

            string error;
            try
            {
                var response = _PayKeeperService.MakeRequestAsync(
                    HttpMethod.Get,
                    pkInvoiceLink,
                    requestData)
                    .GetAwaiter()
                    .GetResult();

                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("payment_id"))
                {
                    return JObject.Parse(response.ToString());
                }

                error = $"Try get QR error: {response}";
            }
            catch (JsonReaderException ex)
            {
                error = "Error creating QR: " + ex.Message;
            }

            PluginContext.Log.Error(error);
            throw new Exception(error);
        }

        public JObject CreateInvoice(IOrder orderById, decimal payAmount, DateTime expiryDate)
        {
            var cart = new Dictionary<string, object>();

            var pkObj = new PayKeeperPayment();
            pkObj.SetOrderTotal(payAmount);

            if (orderById.Items != null && _transferCart)
            {
                pkObj = BuildFiscalCart(pkObj, orderById);
                // The cart is attached only when the cart sum passed through
                // GetFiscalCartSum(true) equals the order total exactly; otherwise the invoice
                // goes out with the amount alone and no cart.
                if (pkObj.GetFiscalCartSum(true) == pkObj.GetOrderTotal())
                {
                    cart["cart"] = pkObj.GetFiscalCartEncoded();
                }
            }

            cart["service_name"] = $"Оплата заказа #{orderById.Number}";

            var (email, phone, clientId) = GetClientInfo(orderById);

            var data = new Dictionary<string, object>
            {
                ["pay_amount"] = payAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                ["clientid"] = clientId,
                ["orderid"] = orderById.Number,
                ["service_name"] = JsonConvert.SerializeObject(cart),
                ["client_email"] = email,
                ["client_phone"] = phone,
                ["expiry"] = expiryDate.ToString("yyyy-MM-dd HH:mm:ss"),
            };

            string error;
            try
            {
                var response = _PayKeeperService
                            .CreateInvoiceAsync(data)
                            .GetAwaiter()
                            .GetResult();


                // An invoice_id key marks success. Anything else is logged and thrown as a plain
                // Exception.
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("invoice_id"))
                {
                    return JObject.Parse(response.ToString());
                }

                error = $"Try get Invoice error: {response}";
            }
            catch (JsonReaderException ex)
            {
                error = "Error creating invoice: " + ex.Message;
            }

            PluginContext.Log.Error(error);
            throw new Exception(error);
        }

        /// <summary> Отправить счет на email </summary>
        public bool SendEmail(long invoiceId, out string error)
        {
            var result = _PayKeeperService.SendInvoiceAsync(invoiceId).GetAwaiter().GetResult();

            // A "msg" key wins over "result": any reply carrying msg is reported as a failure with
            // that text.
            if (result is JObject resultObject)
            {
                PluginContext.Log.Info($"Result SendEmail: {resultObject}");
                if (resultObject.TryGetValue("msg", out JToken msg))
                {
                    error = msg.Value<string>();
                    return false;
                }

                if (resultObject.TryGetValue("result", out JToken res))
                {
                    error = null;
                    // Any result value other than "success" returns false with error left null.
                    return res.Value<string>() == "success";
                }
            }

            // Reached for a non-object reply or an object with neither msg nor result.
            error = $"Неизвестная ошибка";
            return false;
        }

        public List<Invoices> GetInvoicesStatus(List<long> invoicesIds)
        {
            // Each Select step starts a request, and .Result blocks until it finishes. Null
            // replies are dropped, so the list can be shorter than the ids and is not aligned with
            // them by position.
            return invoicesIds.Select(GetInvoiceStatus)
                                        .Select(t => t.Result)
                                        .Where(i => i != null)
                                        .ToList();
        }

        /// <summary>
        /// Same shape as GetInvoicesStatus: nulls are removed, so results are not index-matched to
        /// paymentsIds.
        /// </summary>
        public List<Payments> GetPaymentsStatus(List<long> paymentsIds)
        {
            return paymentsIds.Select(GetPaymentStatus)
                .Select(t => t.Result)
                .Where(i => i != null)
                .ToList();
        }

        public bool RefundOrderPayment(long paymentNumber, decimal orderResultSum, decimal amount, out string status, out string errorMsg)
        {
            errorMsg = string.Empty;
            var refundCart = new List<Dictionary<string, object>>();
            // An empty refund list serializes to "[]", so no per-item refund cart is sent.
            var response = RefundPaykeeperAsync(paymentNumber, orderResultSum, amount, JsonConvert.SerializeObject(refundCart)).GetAwaiter().GetResult();
            // RefundPaykeeperAsync throws unless "result" is present, so indexing it is safe here.
            // "msg" is read only on "fail".
            status = response["result"].ToString();
            if (status == "fail")
            {
                errorMsg = response["msg"].ToString();
                PluginContext.Log.Error("Error in method RefundOrderPayment from PayKeeper:\n  '" + errorMsg + "'");
            }
            return (status == "success");
        }

        /// <summary>
        /// A reply counts as valid whenever it carries "result", whatever that value is.
        /// Interpreting it is left to RefundOrderPayment.
        /// </summary>
        public async Task<JObject> RefundPaykeeperAsync(long paymentNumber, decimal orderResultSum, decimal amount, string refundCart)
        {
            var response = await _PayKeeperService.RefundAsync(paymentNumber, orderResultSum, amount, refundCart);
            if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("result"))
            {
                return JObject.Parse(response.ToString());
            }
            var error = $"Try refund payment error: {response}";
            PluginContext.Log.Error(error);
            throw new Exception(error);
        }

        /// <summary> Обращение в PayKeeper с запросом активации имеющегося ActiveTag'а </summary>
        /// <param name="orderById">Действующий заказ, для интересующего запроса активации ActiveTag'а</param>
        /// <param name="payAmount">Сумма из плагина без комиссии</param>
        /// <param name="expiryDate">Время истечения активации ActiveTag'а</param>
        /// <returns>Информация с сервера для отображения в соответствующем окне (включает в себя img-изрбражение QR-кода и время его истечения)</returns>
        /// <exception cref="Exception">Возникает при ошибке отправки запроса на сервер</exception>
        public JObject ActivationActiveTag(IOrder orderById, decimal payAmount, DateTime expiryDate)
        {
            var cart = new Dictionary<string, object>();
            var fiscalCartEncoded = "";

            var pkObj = new PayKeeperPayment();
            pkObj.SetOrderTotal(payAmount);

            if (orderById.Items != null && _transferCart)
            {
                pkObj = BuildFiscalCart(pkObj, orderById);
                if (pkObj.GetFiscalCartSum(true) == pkObj.GetOrderTotal())
                {
                    fiscalCartEncoded = pkObj.GetFiscalCartEncoded();
                }
            }

            var orderNumber = $"Оплата заказа #{orderById.Number}";

            var (email, phone, clientId) = GetClientInfo(orderById);

            // The amount goes under "sum" here and the cart is a separate field. When no cart
            // matched the total, an empty string is sent.
            var data = new Dictionary<string, object>
            {
                ["qrcId"] = Settings.Default.qrcId,
                ["sum"] = payAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                ["clientid"] = clientId,
                ["orderid"] = orderById.Number,
                ["service_name"] = orderNumber,
                ["client_email"] = email,
                ["client_phone"] = phone,
                ["cart"] = fiscalCartEncoded
            };

            string error;
            try
            {
                var response = _PayKeeperService.ChangeSbpQrActivate(data).GetAwaiter().GetResult();


                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("payment_id"))
                {
                    return JObject.Parse(response.ToString());
                }
                // The error text is taken from "message" first, then "msg", then the whole reply.
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("message"))
                {
                    error = (string)response.SelectToken("message");
                }
                else if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("msg"))
                {
                    error = (string)response.SelectToken("msg");
                }
                else
                {
                    error = $"Try activation ActiveTag error: {response}";
                }
            }
            catch (JsonReaderException ex)
            {
                error = "Error activation ActiveTag: " + ex.Message;
            }
            PluginContext.Log.Error(error);
            throw new Exception(error);
        }

        /// <summary> Обращение в Paykeeper с запросом активации имеющегося ActiveTag'а </summary>
        /// <param name="orderById">Действующий заказ, для интересующего запроса активации ActiveTag'а</param>
        /// <param name="payAmount">Сумма из плагина без комиссии</param>
        /// <param name="expiryDate">Время истечения активации ActiveTag'а</param>
        /// <param name="error">Сообщение об ошибке отправки запроса</param>
        /// <returns>Информация с сервера для отображения в соответствующем окне (включает в себя img-изрбражение QR-кода и время его истечения)</returns>
        public JObject ActivationActiveTag(IOrder orderById, decimal payAmount, DateTime expiryDate, out string error)
        {
            var cart = new Dictionary<string, object>();
            var fiscalCartEncoded = "";

            var pkObj = new PayKeeperPayment();
            pkObj.SetOrderTotal(payAmount);

            if (orderById.Items != null && _transferCart)
            {
                pkObj = BuildFiscalCart(pkObj, orderById);
                if (pkObj.GetFiscalCartSum(true) == pkObj.GetOrderTotal())
                {
                    fiscalCartEncoded = pkObj.GetFiscalCartEncoded();
                }
            }

            var orderNumber = $"Оплата заказа #{orderById.Number}";

            var (email, phone, clientId) = GetClientInfo(orderById);

            var data = new Dictionary<string, object>
            {
                ["qrcId"] = Settings.Default.qrcId,
                ["sum"] = payAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                ["clientid"] = clientId,
                ["orderid"] = orderById.Number,
                ["service_name"] = orderNumber,
                ["client_email"] = email,
                ["client_phone"] = phone,
                ["cart"] = fiscalCartEncoded
            };

            try
            {
                var response = _PayKeeperService.ChangeSbpQrActivate(data)
                           .GetAwaiter()
                           .GetResult();

                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("payment_id"))
                {
                    error = null;
                    return JObject.Parse(response.ToString());
                }
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("message"))
                {
                    error = (string)response.SelectToken("message");
                }
                else if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("msg"))
                {
                    error = (string)response.SelectToken("msg");
                }
                else
                {
                    error = $"Try activation ActiveTag error: {response}";
                }
            }
            catch (JsonReaderException ex)
            {
                error = "Error activation ActiveTag: " + ex.Message;
            }

            PluginContext.Log.Error(error);
            return null;
        }

        /// <summary> Обращение в PayKeeper с запросом деактивации ActiveTag'а </summary>
        /// <param name="orderById">Действующий заказ, для интересующего запроса деактивации ActiveTag'а</param>
        /// <returns>Информация с сервера для отображения в соответствующем окне (включает в себя статус деактивации ActiveTag'а)</returns>
        /// <exception cref="Exception">Возникает при ошибке отправки запроса на сервер</exception>
        public JObject DeactivationActiveTag(IOrder orderById)
        {
            // Only the configured qrcId is sent, so the order argument does not affect the
            // request.
            var data = new Dictionary<string, object>
            {
                ["qrcId"] = Settings.Default.qrcId,
            };

            string error;
            try
            {
                var response = _PayKeeperService.ChangeSbpQrDeactivate(data)
                            .GetAwaiter()
                            .GetResult();

                // A "result" key counts as success regardless of its value, so callers must
                // inspect it.
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("result"))
                {
                    return JObject.Parse(response.ToString());
                }

                error = $"Try deactivation ActiveTag error: {response}";
            }
            catch (JsonReaderException ex)
            {
                error = "Error deactivation ActiveTag: " + ex.Message;
            }

            PluginContext.Log.Error(error);
            throw new Exception(error);
        }

        private PayKeeperPayment BuildFiscalCart(PayKeeperPayment pkObj, IOrder orderById)
        {
            var countItem = 0;
            foreach (var item in orderById.Items)
            {
                PluginContext.Log.Info("Тип элемента позиции: " + item.GetType().Name);
                if (item is IOrderProductItem productItem)
                {
                    // The unit price is the smaller of Price and ResultSum, so a discounted line
                    // uses its result sum (Price 300, ResultSum 250 gives 250). The tax tag is
                    // "vat" plus the integer part of the percent: 20 gives "vat20", 10.5 gives
                    // "vat10", and no percent gives "none".
                    pkObj.UpdateFiscalCart("create", productItem.Product.Name, productItem.ResultSum >= productItem.Price ? productItem.Price : productItem.ResultSum, productItem.Amount, 0m,
                   productItem?.TaxPercent == null ? "none" : $"vat{(int)productItem.TaxPercent.Value}");

                    // countItem must equal the index of the row just appended, so each
                    // UpdateFiscalCart call in this method is followed by exactly one increment
                    // before the next call.
                    pkObj.FiscalCart[countItem]["item_type"] = productItem.Product.Type.ToString() == "Service" ? "service" : "goods";
                    countItem++;
                    PluginContext.Log.Info($"Product: name {productItem.Product.Name} price {productItem.Price} quantity {productItem.Amount} sum {productItem.ResultSum} tax {productItem.TaxPercent} item_type {productItem.Product.Type}");

                    foreach (var modifier in productItem.AssignedModifiers)
                    {
                        pkObj.UpdateFiscalCart("create", modifier.Product.Name, modifier.ResultSum >= modifier.Price ? modifier.Price : modifier.ResultSum, modifier.Amount, 0.00m,
                   modifier?.TaxPercent == null ? "none" : $"vat{(int)modifier.TaxPercent.Value}");

                        pkObj.FiscalCart[countItem]["item_type"] = modifier.Product.Type.ToString() == "Service" ? "service" : "goods";
                        countItem++;
                        PluginContext.Log.Info($"AssignedModifiers: name {modifier.Product.Name} price {modifier.Price} quantity {modifier.Amount} sum {modifier.ResultSum} tax {modifier.TaxPercent} item_type {modifier.Product.Type}");
                    }

                }

                // No else here: an item matching both interfaces would be added twice, and an item
                // matching neither adds nothing.
                if (item is IOrderCompoundItem compoundItem)
                {
                    if (compoundItem.PrimaryComponent != null)
                    {
                        var primaryComponent = compoundItem.PrimaryComponent;
                        // A compound item's halves take their quantity from the compound item's
                        // Amount, not from the component.
                        pkObj.UpdateFiscalCart("create", primaryComponent.Product.Name,
                                                 primaryComponent.ResultSum >= primaryComponent.Price ? primaryComponent.Price : primaryComponent.ResultSum,
                                        compoundItem.Amount, 0m, primaryComponent?.TaxPercent == null ? "none" : $"vat{(int)primaryComponent.TaxPercent.Value}");
                        pkObj.FiscalCart[countItem]["item_type"] = primaryComponent.Product.Type.ToString() == "Service" ? "service" : "goods";
                        countItem++;
                        PluginContext.Log.Info($"PrimaryComponent: name {primaryComponent.Product.Name} price {primaryComponent.Price} quantity {compoundItem.Amount} sum {primaryComponent.ResultSum} tax {primaryComponent.TaxPercent} item_type {primaryComponent.Product.Type}");
                    }

                    if (compoundItem.SecondaryComponent != null)
                    {
                        var secondaryComponent = compoundItem.SecondaryComponent;
                        pkObj.UpdateFiscalCart("create", secondaryComponent.Product.Name,
                                                secondaryComponent.ResultSum >= secondaryComponent.Price ? secondaryComponent.Price : secondaryComponent.ResultSum,
                                        compoundItem.Amount, 0.00m, secondaryComponent?.TaxPercent == null ? "none" : $"vat{(int)secondaryComponent.TaxPercent.Value}");
                        pkObj.FiscalCart[countItem]["item_type"] = secondaryComponent.Product.Type.ToString() == "Service" ? "service" : "goods";

                        countItem++;
                        PluginContext.Log.Info($"SecondaryComponent: name {secondaryComponent.Product.Name} price {secondaryComponent.Price} quantity {compoundItem.Amount} sum {secondaryComponent.ResultSum} tax {secondaryComponent.TaxPercent} item_type {secondaryComponent.Product.Type}");
                    }

                    foreach (var modifier in compoundItem.CommonModifiers)
                    {
                        pkObj.UpdateFiscalCart("create", modifier.Product.Name, modifier.ResultSum >= modifier.Price ? modifier.Price : modifier.ResultSum, modifier.Amount, 0.00m,
                              modifier.TaxPercent == null ? "none" : $"vat{(int)modifier.TaxPercent.Value}");

                        pkObj.FiscalCart[countItem]["item_type"] = modifier.Product.Type.ToString() == "Service" ? "service" : "goods";
                        countItem++;
                        PluginContext.Log.Info($"CommonModifiers: name {modifier.Product.Name} price {modifier.Price} quantity {modifier.Amount} sum {modifier.ResultSum} tax {modifier.TaxPercent} item_type {modifier.Product.Type}");
                    }
                }
            }

            return pkObj;
        }

        /// <summary>
        /// Variant cart builder: it skips deleted items and any line with ResultSum of zero or
        /// less, always uses the full Price, also adds each component's own Modifiers, and does not
        /// set item_type.
        /// </summary>
        private PayKeeperPayment BuildFiscalCart2(PayKeeperPayment pkObj, IOrder order)
        {
            var lCartMethod = "create";
            foreach (var itm in order.Items.Where(a => a is IOrderProductItem && a.Deleted == false).Select(a => a as IOrderProductItem))
            {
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
                if (ico.PrimaryComponent != null)
                {
                    var ico_p = ico.PrimaryComponent;
                    if (ico_p != null)
                    {
                        if (ico_p.ResultSum > 0)
                        {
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
        /// Maps only 0, 5, 7, 10 and 22 percent to named Tax values. Null maps to Tax.none, and any
        /// other percent falls through to the enum's zero value.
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
            return 0;
        }

        /// <summary>
        /// Извлекает email, телефон и ID клиента из объекта IOrder.
        /// </summary>
        public (string email, string phone, string clientId) GetClientInfo(IOrder order)
        {
            // Lookup order: delivery order fields, then a reserve linked to this order, then the
            // first customer id. The first source that yields a client wins, and none gives three
            // empty strings.
            if (order is IDeliveryOrder delivery)
            {
                var name = delivery.Client?.Name ?? string.Empty;
                var surname = delivery.Client?.Surname ?? string.Empty;

                return (
                    email: delivery.Email ?? string.Empty,
                    phone: delivery.Phone ?? string.Empty,
                    clientId: (surname + " " + name).Trim()
                );
            }

            // Посадка
            var reserve = PluginContext.Operations.GetReserves()
                .FirstOrDefault(r => r.Order?.Id == order.Id);

            if (reserve?.Client != null)
            {
                var name = reserve.Client.Name ?? string.Empty;
                var surname = reserve.Client.Surname ?? string.Empty;
                // Only the first email and phone of the client are used, and an empty collection
                // gives an empty string.
                var email = reserve.Client.Emails.FirstOrDefault()?.Value ?? string.Empty;
                var phone = reserve.Client.Phones.FirstOrDefault()?.Value ?? string.Empty;

                return (
                    email: email,
                    phone: phone,
                    clientId: (surname + " " + name).Trim()
                );
            }

            // Самовывоз
            if (order.CustomerIds != null && order.CustomerIds.Any())
            {
                // Only the first customer id is looked up. If it resolves to null, the method
                // falls through to the empty result.
                var client = PluginContext.Operations.GetClientById(order.CustomerIds.First());
                if (client != null)
                {
                    var name = client.Name ?? string.Empty;
                    var surname = client.Surname ?? string.Empty;
                    var email = client.Emails.FirstOrDefault()?.Value ?? string.Empty;
                    var phone = client.Phones.FirstOrDefault()?.Value ?? string.Empty;

                    return (
                        email: email,
                        phone: phone,
                        clientId: (surname + " " + name).Trim()
                    );
                }
            }

            // Ничего не найдено
            return (
                email: string.Empty,
                phone: string.Empty,
                clientId: string.Empty
            );
        }

        /// <summary>
        /// Only NullReferenceException during deserialization is turned into null. A non-object
        /// reply also gives null, and any other exception propagates to the caller.
        /// </summary>
        private async Task<Invoices> GetInvoiceStatus(long invoiceId)
        {
            var response = await _PayKeeperService.GetStatusInvoiceAsync(invoiceId);
            if (response.Type == JTokenType.Object)
            {
                try
                {
                    var invoice = JsonConvert.DeserializeObject<Invoices>(response.ToString());
                    return invoice;
                }
                catch (NullReferenceException)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Same contract as GetInvoiceStatus: null for a non-object reply or a
        /// NullReferenceException, and other exceptions propagate.
        /// </summary>
        private async Task<Payments> GetPaymentStatus(long paymentId)
        {
            var response = await _PayKeeperService.GetPaymentsStatus(paymentId);

            if (response.Type == JTokenType.Object)
            {
                try
                {
                    var payment = JsonConvert.DeserializeObject<Payments>(response.ToString());
                    return payment;
                }
                catch (NullReferenceException)
                {
                }
            }

            return null;
        }

        public static void CancelAndReturn(Guid id, bool @throw = false)
        {
            var pkData = StorageData.GetData(id);
            if (pkData == null)
            {
                if (@throw)
                    throw new PaymentActionFailedException("Data not found");
            }
            else
            {
                if (pkData.response == null)
                {
                    if (@throw)
                        throw new PaymentActionFailedException("Data not found");
                }
                else
                {
                    StorageData.RemoveData(id);
                }
            }
        }

        /// <summary>
        /// Logs an indented JSON dump limited to depth 3 and ignores reference loops, so cyclic
        /// plugin objects can be logged.
        /// </summary>
        private void PrintRNewtonsoft(object obj)
        {
            PluginContext.Log.Info(
                        Newtonsoft.Json.JsonConvert.SerializeObject(obj,
                        Newtonsoft.Json.Formatting.Indented,
                        new Newtonsoft.Json.JsonSerializerSettings
                        {
                            ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                            MaxDepth = 3
                        }
                    ));
        }
    }
}
