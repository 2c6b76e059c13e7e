/*
 * Wraps a PayKeeper API service with blocking calls for an order's payment flow: issuing invoices,
 * requesting QR codes, activating and deactivating a configured QR, mailing invoices, reading
 * invoice and payment states, and refunding. Order-based requests first build an optional fiscal
 * cart from the order lines through BuildFiscalCart and GetFiscalData. They attach that cart only
 * when its sum matches the amount being paid, and fill client details through GetClientInfo. All
 * remote calls go through the one PayKeeperApiService built in the constructor from
 * Settings.Default, and replies are checked for a key such as payment_id, invoice_id, id or result
 * before use. Failures are either logged and returned as null with an error text, or logged and
 * thrown, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper.DTOs;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper
{
    /// <summary>
    /// Класс предоставляет простой интерфейс для выполнения стандартных действий с PayKeeper API
    /// </summary>
    public partial class PayKeeperApiClient
    {
        /// <summary>
        /// Read once in the constructor; when false no fiscal cart is built, and invoices and QR
        /// activations go out without cart lines.
        /// </summary>
        private readonly bool _transferCart;
        /// <summary>
        /// Sole gateway to the remote API; every request method here shares this one instance.
        /// </summary>
        private readonly PayKeeperApiService _payKeeperService;

        public PayKeeperApiClient()
        {
            // Base address and credentials come from Settings.Default, and the fields are
            // readonly, so changed settings take effect only in a new client instance.
            _payKeeperService = new PayKeeperApiService(
                 Settings.Default.PAYKEEPER_LK_URL,
                 Settings.Default.PAYKEEPER_LK_USER,
                 Settings.Default.PAYKEEPER_LK_PASS,
                 null,
                 null);

            _transferCart = Settings.Default.transferCart;
        }

        /// <summary>
        /// Запрос на генерацию QR
        /// </summary>
        /// <param name="pkInvoiceLink"></param>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public QrCreateResponse GetQrCode(string pkInvoiceLink, Dictionary<string, object> requestData, out string error)
        {
            // Only JsonReaderException is caught; any other failure of the awaited call reaches
            // the caller unchanged, since GetAwaiter().GetResult() does not wrap it in an
            // AggregateException.
            try
            {
                // Blocks the calling thread until the reply arrives; pkInvoiceLink is the request
                // target and requestData its parameters.
                var response = _payKeeperService.MakeRequestAsync(HttpMethod.Get, pkInvoiceLink, requestData).GetAwaiter().GetResult();

                // A reply counts as a QR only when it is a JSON object with payment_id; arrays,
                // plain values or objects without that key fall through to the error text, which
                // embeds the whole reply.
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("payment_id"))
                {
                    error = null;
                    // Round-trips through text so the typed response is filled by the usual
                    // Json.NET property mapping.
                    return JsonConvert.DeserializeObject<QrCreateResponse>(response.ToString());
                }

                error = $"Try get QR error: {response}";
            }
            catch (JsonReaderException e)
            {
                // On a parse failure the exception message replaces the reply in the error text.
                error = $"Error creating QR: {e.Message}";
            }

            // Reached on both failure paths, so error is always set here.
            PluginContext.Log.Error(error);
            return null;
        }

        /// <summary>
        /// Запрос на генерацию QR
        /// </summary>
        /// <param name="pkInvoiceLink"></param>
        /// <param name="requestData"></param>
        public JObject CreateQrCode(string pkInvoiceLink, Dictionary<string, object> requestData)
        {
            string error;
            try
            {
                // Same request and success test as GetQrCode, but this variant throws instead of
                // returning null.
                var response = _payKeeperService.MakeRequestAsync(HttpMethod.Get, pkInvoiceLink, requestData).GetAwaiter().GetResult();

                // JObject.Parse of the reply's text yields a separate object rather than the token
                // returned by the service call.
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("payment_id")) return JObject.Parse(response.ToString());
                error = $"Try get QR error: {response}";
            }
            catch (JsonReaderException e)
            {
                error = $"Error creating QR: {e.Message}";
            }

            PluginContext.Log.Error(error);
            // The thrown exception is the plain Exception type carrying the same text that was
            // logged.
            throw new Exception(error);
        }

        /// <summary>
        /// Запрос на генерацию счета
        /// </summary>
        /// <param name="orderById"></param>
        /// <param name="payAmount"></param>
        /// <param name="expiryDate"></param>
        /// <returns></returns>
        public JObject CreateInvoice(IOrder orderById, decimal payAmount, DateTime expiryDate)
        {
            // Becomes the service_name parameter as a JSON string; it always holds service_name
            // and holds cart only when the cart passes the sum check below.
            var serviceNameObj = new Dictionary<string, Object>();
            PayKeeperPayment pkObj = new PayKeeperPayment();
            // The order total is set to payAmount first so the built cart can be compared against
            // the amount actually being paid.
            pkObj.SetOrderTotal(payAmount);
            if (orderById.Items != null && _transferCart)
            {
                // BuildFiscalCart fills and returns the same PayKeeperPayment object it is given.
                pkObj = this.BuildFiscalCart(pkObj, orderById);
                // The cart is attached only when its total equals payAmount; on any mismatch, such
                // as a partial payment, the invoice goes out without cart lines rather than with a
                // cart that disagrees with the amount.
                if (pkObj.GetFiscalCartSum(true) == pkObj.GetOrderTotal())
                {
                    serviceNameObj["cart"] = pkObj.GetFiscalCartEncoded();
                }
            }
            serviceNameObj["service_name"] = $"Оплата заказа #{orderById.Number}";
            // The third value is the "Surname Name" text built by GetClientInfo, and it is sent as
            // clientid.
            var (clientEmail, clientPhone, clientId) = GetClientInfo(orderById);

            // pay_amount uses the invariant culture with two decimals, so 1234.5 becomes "1234.50"
            // whatever the machine's locale; expiry uses a fixed year-month-day hour:minute:second
            // pattern.
            var requestData = new Dictionary<string, object>
            {
                { "pay_amount", payAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) },
                { "clientid", clientId },
                { "orderid", orderById.Number },
                { "service_name", JsonConvert.SerializeObject(serviceNameObj) },
                { "client_email",  clientEmail},
                { "client_phone", clientPhone },
                { "expiry", expiryDate.ToString("yyyy-MM-dd HH:mm:ss")}
            };

            string error;
            try
            {
                // Success is a JSON object carrying invoice_id; anything else is logged and thrown
                // as a plain Exception below.
                var response = _payKeeperService.CreateInvoiceAsync(requestData).GetAwaiter().GetResult();
               
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("invoice_id")) return JObject.Parse(response.ToString());
                error = $"Try get Invoice error: {response}";
            }
            catch (JsonReaderException e)
            {
                error = $"Error creating invoice: {e.Message}";
            }

            PluginContext.Log.Error(error);
            throw new Exception(error);
        }

        /// <summary>
        /// Asks the service to send the invoice with this id; returns true only when the reply's
        /// result is exactly "success".
        /// </summary>
        public bool SendEmail(long invoiceId, out string error)
        {
            var result = _payKeeperService.SendInvoiceAsync(invoiceId).GetAwaiter().GetResult();
            // A reply that is not a JSON object skips both checks and reports the fixed
            // unknown-error text.
            if (result is JObject resultObject)
            {
                PluginContext.Log.Info($"Result SendEmail: {resultObject}");

                // msg is checked before result, so a reply holding both is treated as a failure
                // with msg as the error text.
                if (resultObject.TryGetValue("msg", out var msgRaw))
                {
                    error = msgRaw.Value<string>();
                    return false;
                }

                if (resultObject.TryGetValue("result", out var resultRaw))
                {
                    // error is null even when result holds something other than "success", so a
                    // false return with a null error means the service answered without success.
                    error = null;
                    return resultRaw.Value<string>() == "success";
                }
            }

            error = "Неизвестная ошибка";
            return false;
        }

        /// <summary>
        /// The first Select binds to the one-argument private GetInvoiceStatus. LINQ runs lazily,
        /// so each request is awaited through Result before the next one starts, and the lookups
        /// run one after another. A reply without id makes that helper throw, which Result surfaces
        /// as an AggregateException, so one bad id aborts the whole list instead of being skipped.
        /// </summary>
        public List<Invoices> GetInvoicesStatus(List<long> invoicesIds)
        {
            return invoicesIds
                .Select(GetInvoiceStatus)
                .Select(t => t.Result)
                .Where(i => i != null)
                .ToList();
        }

        /// <summary>
        /// Same one-at-a-time pattern as GetInvoicesStatus, using the private GetPaymentStatus
        /// helper; any failing id throws and no partial list is returned.
        /// </summary>
        public List<Payments> GetPaymentsStatus(List<long> paymentsIds)
        {
            return paymentsIds
                .Select(GetPaymentStatus)
                .Select(t => t.Result)
                .Where(i => i != null)
                .ToList();
        }

        /// <summary>
        /// Возврат средств
        /// </summary>
        /// <param name="paymentNumber"></param>
        /// <param name="orderResultSum"></param>
        /// <param name="amount"></param>
        /// <param name="status"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public bool RefundOrderPayment(long paymentNumber, decimal orderResultSum, decimal amount, out string status, out string errorMsg)
        {
            // errorMsg stays empty unless the service reports fail, so a false return can carry no
            // message, for example when status is neither success nor fail.
            errorMsg = string.Empty;

            // The refund request carries an empty cart list, serialized as "[]".
            var refundCartList = new List<Dictionary<string, object>>();
            
            // orderResultSum travels as the sum field and amount as the amount field of the
            // reverse-payment request; the call blocks until the reply arrives.
            var result = RefundPaykeeperAsync(paymentNumber, orderResultSum, amount, JsonConvert.SerializeObject(refundCartList)).GetAwaiter().GetResult();
            // A reply that is not an object or has no result gives an empty status, reported as
            // a failed refund.
            status = result?["result"]?.ToString() ?? string.Empty;

            if (status == "fail")
            {
                // result is non-null here, because status can only be "fail" when result held that
                // value.
                errorMsg = result["msg"]?.ToString() ?? string.Empty;
                PluginContext.Log.Error("Error in method RefundOrderPayment from PayKeeper:\n  '" + errorMsg + "'");
            }

            return status == "success";
        }

        /// <summary>
        /// Throwing variant: activates the configured QR for this order's amount and client details
        /// and returns the reply, or logs and throws when no payment_id comes back.
        /// </summary>
        public JObject ActivationActiveTag(IOrder orderById, decimal payAmount, DateTime expiryDate)
        {
            // Stays an empty string when the cart is disabled, the order has no items or the cart
            // sum differs from payAmount.
            var cart = "";
            PayKeeperPayment pkObj = new PayKeeperPayment();
            pkObj.SetOrderTotal(payAmount);
            if (orderById.Items != null && _transferCart)
            {
                pkObj = this.BuildFiscalCart(pkObj, orderById);
                if (pkObj.GetFiscalCartSum(true) == pkObj.GetOrderTotal())
                {
                    cart = pkObj.GetFiscalCartEncoded();
                }
            }

            // Unlike in CreateInvoice, service_name here is plain text and the cart travels as its
            // own cart field.
            var serviceName = $"Оплата заказа #{orderById.Number}";

            var (clientEmail, clientPhone, clientId) = GetClientInfo(orderById);

            // qrcId comes from settings, so every activation targets the same configured QR; the
            // amount goes as sum in invariant two-decimal form.
            var requestData = new Dictionary<string, object>
            {
                { "qrcId", Settings.Default.qrcId},
                { "sum", payAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) },
                { "clientid", clientId },
                { "orderid", orderById.Number },
                { "service_name",  serviceName},
                { "client_email",  clientEmail},
                { "client_phone", clientPhone },
                { "cart", cart }
            };

            string error;
            try
            {
                var response = _payKeeperService.ChangeSbpQrActivate(requestData).GetAwaiter().GetResult();
                
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("payment_id")) 
                    return JObject.Parse(response.ToString());
                
                // The error text prefers the reply's message field, then msg, then the whole
                // reply; the string cast gives null when the chosen field holds JSON null.
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("message")) 
                    error = (string)response.SelectToken("message");
                else if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("msg")) 
                    error = (string)response.SelectToken("msg");
                else error = $"Try activation ActiveTag error: {response}";
            }
            catch (JsonReaderException e)
            {
                error = $"Error activation ActiveTag: {e.Message}";
            }

            PluginContext.Log.Error(error);
            throw new Exception(error);
        }
        
        /// <summary>
        /// Non-throwing twin of the overload above: it builds the same request, then returns null
        /// and sets error instead of throwing.
        /// </summary>
        public JObject ActivationActiveTag(IOrder orderById, decimal payAmount, DateTime expiryDate, out string error)
        {
            var cart = "";
            PayKeeperPayment pkObj = new PayKeeperPayment();
            pkObj.SetOrderTotal(payAmount);
            if (orderById.Items != null && _transferCart)
            {
                pkObj = this.BuildFiscalCart(pkObj, orderById);
                if (pkObj.GetFiscalCartSum(true) == pkObj.GetOrderTotal())
                {
                    cart = pkObj.GetFiscalCartEncoded();
                }
            }

            var serviceName = $"Оплата заказа #{orderById.Number}";

            var (clientEmail, clientPhone, clientId) = GetClientInfo(orderById);

            var requestData = new Dictionary<string, object>
            {
                { "qrcId", Settings.Default.qrcId},
                { "sum", payAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) },
                { "clientid", clientId },
                { "orderid", orderById.Number },
                { "service_name",  serviceName},
                { "client_email",  clientEmail},
                { "client_phone", clientPhone },
                { "cart", cart }
            };

            try
            {
                var response = _payKeeperService.ChangeSbpQrActivate(requestData).GetAwaiter().GetResult();

                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("payment_id"))
                {
                    // error is null only on success, so callers can test either the return value
                    // or error.
                    error = null;
                    return JObject.Parse(response.ToString());
                }

                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("message"))
                    error = (string)response.SelectToken("message");
                else if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("msg"))
                    error = (string)response.SelectToken("msg");
                else error = $"Try activation ActiveTag error: {response}";
            }
            catch (JsonReaderException e)
            {
                error = $"Error activation ActiveTag: {e.Message}";
            }

            PluginContext.Log.Error(error);
            return null;
        }

        /// <summary>
        /// Sends only the configured qrcId, so it deactivates the same QR whichever order is
        /// passed.
        /// </summary>
        public JObject DeactivationActiveTag(IOrder orderById)
        {
            var requestData = new Dictionary<string, object>
            {
                { "qrcId", Settings.Default.qrcId},
            };

            string error;
            try
            {
                var response = _payKeeperService.ChangeSbpQrDeactivate(requestData).GetAwaiter().GetResult();
                
                // Any reply that is an object with a result key is returned, whatever that key's
                // value, so callers must read result themselves to learn the outcome.
                if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("result")) return JObject.Parse(response.ToString());
                error = $"Try deactivation ActiveTag error: {response}";
            }
            catch (JsonReaderException e)
            {
                error = $"Error deactivation ActiveTag: {e.Message}";
            }

            PluginContext.Log.Error(error);
            throw new Exception(error);
        }

        /// <summary>
        /// Adds one fiscal cart line per product, per assigned modifier, per present compound
        /// component and per common modifier; order items of any other kind add nothing.
        /// </summary>
        private PayKeeperPayment BuildFiscalCart(PayKeeperPayment pkObj, IOrder orderById)
        {
            // idx counts the create calls made so far, and the code treats FiscalCart[idx] as the
            // line just created when it sets item_type and payment_type. Every create call must be
            // paired with an idx++, or later lines get tagged on the wrong entry.
            var idx = 0;
            foreach (var item in orderById.Items)
            {
                PluginContext.Log.Info($"Тип элемента позиции: {item.GetType().Name}");

                if (item is IOrderProductItem p)
                {
                    // Tax and line type come from the product's own tax rate and type name, unless
                    // settings override them in GetFiscalData.
                    var productFiscalData = GetFiscalData(p.TaxPercent, p.Product.Type.ToString());
                    // The unit price sent is Price, or the line total spread over the quantity when
                    // a discount brings the total below Price times quantity. For example, Price
                    // 100, quantity 2 and ResultSum 180 sends 90. A surcharge still sends Price.
                    pkObj.UpdateFiscalCart("create", p.Product.Name, p.ResultSum >= p.Price * p.Amount ? p.Price : p.ResultSum / p.Amount,
                        p.Amount, 0, productFiscalData.Item1);
                    pkObj.FiscalCart[idx]["item_type"] = productFiscalData.Item2;
                    if (!string.IsNullOrEmpty(productFiscalData.Item3))
                    {
                        pkObj.FiscalCart[idx]["payment_type"] = productFiscalData.Item3;
                    }
                    idx++;
                    PluginContext.Log.Info($"Product: name {p.Product.Name} price {p.Price} quantity {p.Amount} sum {p.ResultSum} tax {p.TaxPercent} item_type {p.Product.Type}");
                
                    // Each modifier becomes its own line with its own Amount and the same discount
                    // rule for its unit price.
                    foreach (var itm in p.AssignedModifiers)
                    {
                        var productModifierFiscalData = GetFiscalData(itm?.TaxPercent, itm.Product.Type.ToString());
                        pkObj.UpdateFiscalCart("create", itm.Product.Name, itm.ResultSum >= itm.Price * itm.Amount ? itm.Price : itm.ResultSum / itm.Amount,
                            itm.Amount, 0, productModifierFiscalData.Item1);
                        pkObj.FiscalCart[idx]["item_type"] = productModifierFiscalData.Item2;
                        if (!string.IsNullOrEmpty(productModifierFiscalData.Item3))
                        {
                            pkObj.FiscalCart[idx]["payment_type"] = productModifierFiscalData.Item3;
                        }
                        idx++;
                        PluginContext.Log.Info($"AssignedModifiers: name {itm.Product.Name} price {itm.Price} quantity {itm.Amount} sum {itm.ResultSum} tax {itm.TaxPercent} item_type {itm.Product.Type}");
                    }
                }
                else if (item is IOrderCompoundItem i)
                {
                    // A compound item may lack either component; each present one gets its own
                    // line.
                    if (i.PrimaryComponent != null)
                    {
                        var productCompoundPCFiscalData = GetFiscalData(i.PrimaryComponent?.TaxPercent, i.PrimaryComponent.Product.Type.ToString());
                        // Components use the compound item's Amount as quantity, and the unit
                        // price divides the component's ResultSum by it. For example, Price 100,
                        // compound Amount 2 and ResultSum 150 send 75 per unit at quantity 2.
                        pkObj.UpdateFiscalCart("create", i.PrimaryComponent.Product.Name, i.PrimaryComponent.ResultSum >= i.PrimaryComponent.Price * i.Amount ? i.PrimaryComponent.Price : i.PrimaryComponent.ResultSum / i.Amount,
                            i.Amount, 0, productCompoundPCFiscalData.Item1);
                        pkObj.FiscalCart[idx]["item_type"] = productCompoundPCFiscalData.Item2;
                        if (!string.IsNullOrEmpty(productCompoundPCFiscalData.Item3))
                        {
                            pkObj.FiscalCart[idx]["payment_type"] = productCompoundPCFiscalData.Item3;
                        }
                        idx++;
                        PluginContext.Log.Info($"PrimaryComponent: name {i.PrimaryComponent.Product.Name} price {i.PrimaryComponent.Price} quantity {i.Amount} sum {i.PrimaryComponent.ResultSum} tax {i.PrimaryComponent.TaxPercent} item_type {i.PrimaryComponent.Product.Type}");
                    }

                    if (i.SecondaryComponent != null)
                    {
                        var productCompoundSCFiscalData = GetFiscalData(i.SecondaryComponent?.TaxPercent, i.SecondaryComponent.Product.Type.ToString());
                        pkObj.UpdateFiscalCart("create", i.SecondaryComponent.Product.Name, i.SecondaryComponent.ResultSum >= i.SecondaryComponent.Price * i.Amount ? i.SecondaryComponent.Price : i.SecondaryComponent.ResultSum / i.Amount,
                            i.Amount, 0, productCompoundSCFiscalData.Item1);
                        pkObj.FiscalCart[idx]["item_type"] = productCompoundSCFiscalData.Item2;
                        if (!string.IsNullOrEmpty(productCompoundSCFiscalData.Item3))
                        {
                            pkObj.FiscalCart[idx]["payment_type"] = productCompoundSCFiscalData.Item3;
                        }
                        idx++;
                        PluginContext.Log.Info($"SecondaryComponent: name {i.SecondaryComponent.Product.Name} price {i.SecondaryComponent.Price} quantity {i.Amount} sum {i.SecondaryComponent.ResultSum} tax {i.SecondaryComponent.TaxPercent} item_type {i.SecondaryComponent.Product.Type}");
                    }

                    // Common modifiers are added after both components and, unlike the components,
                    // keep their own Amount as quantity.
                    foreach (var itm in i.CommonModifiers)
                    {
                        var productCompoundCMFiscalData = GetFiscalData(itm?.TaxPercent, itm.Product.Type.ToString());
                        pkObj.UpdateFiscalCart("create", itm.Product.Name, itm.ResultSum >= itm.Price * itm.Amount ? itm.Price : itm.ResultSum / itm.Amount,
                            itm.Amount, 0, productCompoundCMFiscalData.Item1);
                        pkObj.FiscalCart[idx]["item_type"] = productCompoundCMFiscalData.Item2;
                        if (!string.IsNullOrEmpty(productCompoundCMFiscalData.Item3))
                        {
                            pkObj.FiscalCart[idx]["payment_type"] = productCompoundCMFiscalData.Item3;
                        }
                        idx++;
                        PluginContext.Log.Info($"CommonModifiers: name {itm.Product.Name} price {itm.Price} quantity {itm.Amount} sum {itm.ResultSum} tax {itm.TaxPercent} item_type {itm.Product.Type}");
                    }
                }
            }
            // Returns the same object it was passed, now carrying the cart lines.
            return pkObj;
        }

        /// <summary>
        /// Returns (tax code, line type, payment type); each non-empty setting replaces the
        /// per-item value for every line.
        /// </summary>
        private (string, string, string) GetFiscalData(decimal? taxPercent, string itemType)
        {
            // Without a cartTax setting, a missing rate gives "none" and a rate is cast to int, so
            // 20 gives "vat20" and 10.5 gives "vat10".
            var tax = !string.IsNullOrEmpty(Settings.Default.cartTax)
                ? Settings.Default.cartTax
                : taxPercent == null
                    ? "none"
                    : $"vat{(int)taxPercent}";
            
            // itemType is the product type's name, so only the exact text "Service" maps to
            // service, and every other type name maps to goods.
            var type = !string.IsNullOrEmpty(Settings.Default.cartItemType)
                ? Settings.Default.cartItemType
                : itemType == "Service"
                    ? "service"
                    : "goods";

            // An empty payment type makes BuildFiscalCart leave payment_type unset on the line.
            var paymentType = Settings.Default.cartPaymentType ?? "";

            return (tax, type, paymentType);
        }

        /// <summary>
        /// Получить информацию о клиенте у заказа
        /// </summary>
        /// <param name="order">заказ</param>
        /// <returns></returns>
        public (string, string, string) GetClientInfo(IOrder order)
        {
             // Returns (email, phone, "Surname Name") from the first source found: the delivery
             // order itself, then a reserve linked to this order, then the first customer id. A
             // delivery order always returns here, even with all fields empty, without trying the
             // other sources.
             if (order is IDeliveryOrder deliveryOrder)
                {
                    // For delivery orders the email and phone come from the order while the names
                    // come from its client.
                    var clientName = deliveryOrder.Client?.Name ?? string.Empty;
                    var clientSurname = deliveryOrder.Client?.Surname ?? string.Empty;

                    // Trim drops the joining space when a name part is empty, so a missing surname
                    // yields just the name and two missing parts yield an empty string.
                    return (deliveryOrder.Email ?? string.Empty, 
                        deliveryOrder.Phone ?? string.Empty, 
                        $"{clientSurname} {clientName}".Trim());
                }

                // Scans all reserves on every call and takes the first whose order id matches.
                var reserve = PluginContext.Operations.GetReserves().FirstOrDefault(r => r.Order?.Id == order.Id);

                if (reserve?.Client != null)
                {
                    var clientName = reserve.Client.Name ?? string.Empty;
                    var clientSurname = reserve.Client.Surname ?? string.Empty;
                    // Only the first stored email and phone are used; an empty collection gives an
                    // empty string.
                    var clientEmail = reserve.Client.Emails.FirstOrDefault()?.Value ?? string.Empty;
                    var clientPhone = reserve.Client.Phones.FirstOrDefault()?.Value ?? string.Empty;

                    return (clientEmail, 
                        clientPhone, 
                        $"{clientSurname} {clientName}".Trim());
                }

                // Only the first customer id is looked up; later ids are ignored.
                if (order.CustomerIds != null && order.CustomerIds.Any())
                {
                    //ищем клиента
                    var client = PluginContext.Operations.GetClientById(order.CustomerIds.First());

                    if (client != null)
                    {
                        var clientName = client.Name ?? string.Empty;
                        var clientSurname = client.Surname ?? string.Empty;
                        var clientEmail = client.Emails.FirstOrDefault()?.Value ?? string.Empty;
                        var clientPhone = client.Phones.FirstOrDefault()?.Value ?? string.Empty;

                        return (clientEmail, 
                            clientPhone, 
                            $"{clientSurname} {clientName}".Trim());
                    }
                }

                // With no source found every part is empty, and requests then go out with empty
                // client fields.
                return (string.Empty, string.Empty, string.Empty);
        }

        public static void CancelAndReturn(Guid id, bool @throw = false)
        {
            var pkData = StorageData.GetData(id);
            if (pkData is null)
            {
                if (@throw)
                    throw new PaymentActionFailedException("Data not found", false);
                return;
            }

            // An entry without a response is left in storage on this path.
            if (pkData.response is null)
            {
                if (@throw) 
                    throw new PaymentActionFailedException("Data not found", false);
                return;
            }
          
            // Reached only for an entry whose response is set.
            StorageData.RemoveData(id);
        }
        
        //метод развернуто описывает объекты в лог
        private void LogObject(Object obj)
        {
            // ReferenceLoopHandling.Ignore drops properties that point back to an object already
            // being written, so cyclic objects are logged instead of throwing.
            PluginContext.Log.Info(JsonConvert.SerializeObject(obj, Formatting.Indented,
                new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    MaxDepth = 3
                }));
        }
        
        /// <summary>
        /// Throws NullReferenceException on a reply without id, and GetInvoicesStatus lets that
        /// surface through Task.Result.
        /// </summary>
        private async Task<Invoices> GetInvoiceStatus(long invoiceId)
        {
            var response = await _payKeeperService.InfoInvoiceById(invoiceId);

            if (response.Type != JTokenType.Object || !((JObject)response).ContainsKey("id"))
            {
                throw new NullReferenceException($"Try get Invoice status error: {response}");
            }

            return JsonConvert.DeserializeObject<Invoices>(response.ToString());
        }

        /// <summary>
        /// Payment counterpart of the invoice helper above, with the same id check and the same
        /// exception on failure.
        /// </summary>
        private async Task<Payments> GetPaymentStatus(long paymentId)
        {
            var response = await _payKeeperService.InfoPaymentsById(paymentId);
            if (response.Type != JTokenType.Object || !((JObject)response).ContainsKey("id"))
            {
                throw new NullReferenceException($"Try get Payment status error: {response}");
            }

            return JsonConvert.DeserializeObject<Payments>(response.ToString());
        }

        /// <summary>
        /// Статус платежа: null с текстом ошибки, если ответ не объект с "id"
        /// </summary>
        public PaymentStateResponse GetPaymentStatus(long paymentId, out string error)
            => ReadState<PaymentStateResponse>(_payKeeperService.InfoPaymentsById(paymentId).GetAwaiter().GetResult(), "Payment", out error);

        /// <summary>
        /// Статус счёта: null с текстом ошибки, если ответ не объект с "id"
        /// </summary>
        public InvoiceStateResponse GetInvoiceStatus(long invoiceId, out string error)
            => ReadState<InvoiceStateResponse>(_payKeeperService.InfoInvoiceById(invoiceId).GetAwaiter().GetResult(), "Invoice", out error);

        /// <summary>
        /// Shared by the public status getters; what only names the lookup in the logged text,
        /// giving for example "Try get Payment status error: " followed by the reply.
        /// </summary>
        private static T ReadState<T>(JToken response, string what, out string error) where T : class
        {
            // Unlike the private async helpers, a reply without id is logged and returned as null
            // rather than thrown.
            if (response.Type == JTokenType.Object && ((JObject)response).ContainsKey("id"))
            {
                error = null;
                return JsonConvert.DeserializeObject<T>(response.ToString());
            }

            error = $"Try get {what} status error: {response}";
            PluginContext.Log.Error(error);
            return null;
        }

        /// <summary>
        /// Builds the reverse-payment request from the payment id, refund amount, cart JSON and
        /// order sum. Returns the reply as a JObject, or null when the reply is not an object. Both
        /// amounts are passed as decimal values rather than the preformatted strings used in
        /// CreateInvoice.
        /// </summary>
        public async Task<JObject> RefundPaykeeperAsync(long paymentNumber, decimal orderResultSum, decimal amount, string refundCart)
        {
            var requestObj = new Dictionary<string, object>
            {
                { "id", paymentNumber },
                { "amount", amount },
                { "cart", refundCart },
                { "sum", orderResultSum }
            };

            var response = await _payKeeperService.ReversePaymentAsync(requestObj);
            return response as JObject;
        }
    }
}
