/*
 * Wraps two HTTP APIs of the payment service behind one shared HttpClient. The main API is reached
 * at the base URL with Basic credentials plus a per-request token. A separate IMS product API is
 * reached with a Bearer token. Every public request method first fetches a fresh token through a
 * Basic-authenticated settings call, then sends its request and parses the reply as JSON. Invoice,
 * payment and QR methods go through MakeRequestAsync, which puts GET data in the query string and
 * POST data in a form body, while product methods go through MakeImsRequestAsync. Most failures
 * are logged and surface as a null result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper.DTOs;
using System.Threading.Tasks;
using System.Linq;
using System.Net;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.PayKeeper
{
    /// <summary>
    /// Holds connection settings fixed at construction; the HttpClient is created once per instance
    /// and reused for every call.
    /// </summary>
    public class PayKeeperApiService
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _username;
        private readonly string _password;
        private readonly string _serviceId;
        private readonly string _imsUrl;

        public PayKeeperApiService(string baseUrl, string username, string password, string serviceId = null, string imsUrl = null)
        {
            if (!baseUrl.StartsWith("http://") && !baseUrl.StartsWith("https://"))
            {
                baseUrl = "https://" + baseUrl;
            }
            _httpClient = new HttpClient();
            _baseUrl = baseUrl.TrimEnd('/');
            _username = username;
            _password = password;
            _serviceId = serviceId;
            _imsUrl = imsUrl?.TrimEnd('/');
            ConfigureHttpClient();
        }

        /// <summary>
        /// Sets the BaseAddress that SendBasicAuthRequest's relative endpoints resolve against, and
        /// makes every request ask for JSON.
        /// </summary>
        private void ConfigureHttpClient()
        {
            _httpClient.BaseAddress = new Uri(_baseUrl);
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
        
        /// <summary>
        /// Fetches the Bearer token for the IMS API with a Basic-authenticated GET that passes the
        /// service id and user name as query parameters. It logs and returns null on a non-success
        /// status, on a body whose result field is not 'success' or whose token is empty, and on
        /// any exception, including unparseable JSON.
        /// </summary>
        public async Task<string> GetAuthImsTokenAsync()
        {
            try
            {
                PluginContext.Log.Info("Requesting IMS token from PayKeeper");

                var requestUrl = $"/info/settings/service-token?service={_serviceId}&user={_username}";
                var response = await SendBasicAuthRequest(HttpMethod.Get, requestUrl);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PluginContext.Log.Error($"Failed to get IMS token. Status: {response.StatusCode}, Response: {errorContent}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(content);

                if (result["result"]?.ToString() != "success" || 
                    string.IsNullOrEmpty(result["token"]?.ToString()))
                {
                    PluginContext.Log.Error($"Invalid IMS token received: {content}");
                    return null;
                }

                var token = result["token"].ToString();
                // Math.Min guards tokens shorter than five characters, where Substring(0, 5) would
                // throw; only this prefix reaches the log.
                PluginContext.Log.Info($"IMS token received: {token.Substring(0, Math.Min(5, token.Length))}...");
                return token;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error getting IMS token for shop {GetShopId()}: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Fetches the token for the main API from the settings endpoint with Basic credentials.
        /// Unlike the IMS variant, it checks only that the token field is non-empty, not a result
        /// field; every failure path logs and returns null.
        /// </summary>
        public async Task<string> GetAuthTokenAsync()
        {
            try
            {
                var response = await SendBasicAuthRequest(HttpMethod.Get, "/info/settings/token");

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PluginContext.Log.Error($"Failed to get token PK. Status: {response.StatusCode}, Response: {errorContent}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(content);

                if (string.IsNullOrEmpty(result["token"]?.ToString()))
                {
                    PluginContext.Log.Error($"Invalid token PK received: {content}");
                    return null;
                }

                var token = result["token"].ToString();
                PluginContext.Log.Info($"Token PK received: {token.Substring(0, Math.Min(5, token.Length))}...");
                return token;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error getting token PK for shop {GetShopId()}: {ex}");
                return null;
            }
        }

        // Запрос к IMS API
        public async Task<JToken> MakeImsRequestAsync(HttpMethod method, string endpoint, object data = null)
        {
            // Sends one request to the IMS API with a newly fetched Bearer token. A missing token
            // throws before the try block, so callers see that case as an exception. Every later
            // failure, whether a 401, another error status, a network error or invalid JSON, is
            // logged and returns null.
            PluginContext.Log.Info($"Making IMS request: {method} {endpoint}");

            var token = await GetAuthImsTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                throw new Exception("Unable to get IMS auth token");
            }

            try
            {
                // The endpoint is appended to imsUrl as text; when imsUrl was not given, the
                // request URI is just the endpoint, and HttpClient resolves it against the main
                // BaseAddress.
                var request = new HttpRequestMessage(method, _imsUrl + endpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // Data is flattened through JObject into a dictionary, so an anonymous object such
                // as new { limit = 100, startFrom = 0 } becomes the query 'limit=100&startFrom=0'.
                if (data != null && method == HttpMethod.Get)
                {
                    // GET may carry no body, so paging and search parameters travel in the query
                    // string.
                    request.RequestUri = new Uri(_imsUrl + endpoint + "?" + ConvertToKeyValuePairs(JObject.FromObject(data).ToObject<Dictionary<string, object>>()), UriKind.RelativeOrAbsolute);
                }
                else if (data != null)
                {
                    // Other methods send the data as a JSON body.
                    request.Content = new StringContent(
                        Newtonsoft.Json.JsonConvert.SerializeObject(data),
                        Encoding.UTF8,
                        "application/json"
                    );
                }

                var response = await _httpClient.SendAsync(request);

                // The call is not retried with a new token; the caller simply gets null.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Error("IMS Token expired");
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PluginContext.Log.Error($"IMS Request failed. Status: {response.StatusCode}, Reason: {response.ReasonPhrase}, Content: {errorContent}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                // Any JSON value is accepted, object or array; a parse failure is caught below and
                // becomes null.
                return JToken.Parse(content);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error making IMS request: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Sends one request to the main API after fetching a fresh token. For POST, that token is
        /// added to data under 'token'; other methods send data as the query string. Basic
        /// credentials go in the header for every method. A missing token throws before the try
        /// block, and a JSON parse failure is rethrown as a new exception. HTML, empty bodies, 401,
        /// other error statuses and network errors are logged and return null.
        /// </summary>
        public async Task<JToken> MakeRequestAsync(HttpMethod method, string endpoint, Dictionary<string, object> data)
        {
            var requestUrl = new Uri(new Uri(_baseUrl), endpoint);

            PluginContext.Log.Info($"Making request {method} to {requestUrl}:\n{JsonSerializeHelper.SerializeRequest(data)}");
            var token = await GetAuthTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                throw new Exception("Unable to get auth token");
            }

            try
            {
                // Добавляем параметры запроса в URL для GET запросов
                if (method != HttpMethod.Post)
                {
                    // Each value's ToString text is URL-escaped, so InfoInvoiceById(42) queries
                    // '?id=42'. A null data dictionary fails here and ends in the generic catch,
                    // which returns null.
                    var queryString = ConvertToKeyValuePairs(data);
                    // An empty dictionary leaves the URL without a query; otherwise UriBuilder
                    // replaces any query already present.
                    if (!string.IsNullOrEmpty(queryString))
                        requestUrl = new UriBuilder(requestUrl) { Query = queryString }.Uri;
                }

                var request = new HttpRequestMessage(method, requestUrl);

                // Для POST запросов добавляем данные в тело
                if (method == HttpMethod.Post)
                {
                    // The token travels in the form body next to the Basic header added below.
                    // Writing it into data changes the caller's dictionary, so a reused dictionary
                    // keeps the key.
                    data["token"] = token;
                    // Each value is sent as its ToString text, so nested structures must already
                    // be strings, as ReversePaymentAsync's '[]' refund_cart is.
                    request.Content = new FormUrlEncodedContent(
                        data.Select(kvp => new KeyValuePair<string, string>(kvp.Key, kvp.Value.ToString()))
                    );
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                }

                // Добавляем Basic Auth в заголовок
                var authValue = Convert.ToBase64String(
                    Encoding.ASCII.GetBytes($"{_username}:{_password}")
                );
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authValue);


                var response = await _httpClient.SendAsync(request);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Error("Token expired");
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    PluginContext.Log.Error($"Request failed. Status: {response.StatusCode}, Reason: {response.ReasonPhrase}, Content: {errorContent}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                // Проверяем, не является ли ответ HTML страницей
                if (content.StartsWith("<"))
                {
                    throw new Exception("Сервер вернул HTML вместо JSON. Возможно ошибка API. Ответ: " + content.Substring(0, Math.Min(100, content.Length)) + "...");
                }

                // Проверяем на пустой ответ
                if (string.IsNullOrWhiteSpace(content))
                {
                    throw new Exception("Пустой ответ от сервера");
                }

                return JToken.Parse(content);
            }
            catch (JsonReaderException ex)
            {
                // The exception thrown from this catch clause is not handled by the generic catch
                // below, so it reaches the caller. The HTML and empty-body exceptions, thrown
                // inside the try, are turned into null by that catch instead.
                PluginContext.Log.Error("Ошибка парсинга JSON: " + ex.Message);
                throw new Exception("Неверный формат ответа от сервера");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error making request: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Wraps the product fields under a 'product' key before the JSON POST to the IMS API.
        /// </summary>
        public async Task<JToken> AddProductAsync(Dictionary<string, object> product)
        {
            var requestData = new Dictionary<string, object>
            {
                ["product"] = product
            };

            return await MakeImsRequestAsync(HttpMethod.Post, "/products", requestData);
        }

        public async Task<JToken> GetProductAsync(int productId)
        {
            return await MakeImsRequestAsync(HttpMethod.Get, $"/product/{productId}");
        }

        /// <summary>
        /// startFrom and limit go in the query string, as MakeImsRequestAsync sends GET data.
        /// </summary>
        public async Task<JToken> GetProductsAsync(int startFrom = 0, int limit = 100)
        {
            var parameters = new
            {
                limit = limit,
                startFrom = startFrom
            };

            return await MakeImsRequestAsync(HttpMethod.Get, $"/products", parameters);
        }

        /// <summary>
        /// Sends the changes as a PATCH with a JSON body, wrapped under 'product' like
        /// AddProductAsync.
        /// </summary>
        public async Task<JToken> UpdateProductAsync(int productId, Dictionary<string, object> productData)
        {
            var requestData = new
            {
                product = productData
            };

            return await MakeImsRequestAsync(new HttpMethod("PATCH"), $"/product/{productId}", requestData);
        }

        /// <summary>
        /// The name goes in the query string and is URL-escaped by ConvertToKeyValuePairs.
        /// </summary>
        public async Task<JToken> SearchProductAsync(string name)
        {
            var parameters = new
            {
                name = name,
            };

            return await MakeImsRequestAsync(HttpMethod.Get, $"/products/search/", parameters);
        }

        public async Task<JToken> DeleteProductAsync(int productId)
        {
            return await MakeImsRequestAsync(HttpMethod.Delete, $"/product/{productId}");
        }

        /// <summary>
        /// Posts the invoice fields as a form body; MakeRequestAsync adds the token to invoiceData
        /// itself.
        /// </summary>
        public async Task<JToken> CreateInvoiceAsync(
            Dictionary<string, object> invoiceData)
        {
            return await MakeRequestAsync(HttpMethod.Post, "/change/invoice/preview/", invoiceData);
        }

        /// <summary>
        /// A GET, so the id becomes a query parameter; id 42 gives '?id=42'.
        /// </summary>
        public async Task<JToken> InfoInvoiceById(long invoiceId)
        {
            var requestData = new Dictionary<string, object>
            {
                ["id"] = invoiceId
            };

            return await MakeRequestAsync(HttpMethod.Get, "/info/invoice/byid/", requestData);
        }
        public async Task<JToken> InfoPaymentsById(long paymentId)
        {
            var requestData = new Dictionary<string, object>
            {
                ["id"] = paymentId
            };
            return await MakeRequestAsync(HttpMethod.Get, "/info/payments/byid/", requestData);
        }

        /// <summary>
        /// A POST, so the id goes in the form body together with the token.
        /// </summary>
        public async Task<JToken> SendInvoiceAsync(long invoiceId)
        {
            var requestData = new Dictionary<string, object>
            {
                ["id"] = invoiceId
            };

            return await MakeRequestAsync(HttpMethod.Post, "/change/invoice/send/", requestData);
        }

        /// <summary>
        /// Ensures refund_cart is present, defaulting to the string '[]' for an empty refund cart.
        /// An existing value is kept, and the caller's dictionary is changed.
        /// </summary>
        public async Task<JToken> ReversePaymentAsync(Dictionary<string, object> paymentData)
        {
            if (!paymentData.ContainsKey("refund_cart"))
            {
                paymentData["refund_cart"] = "[]";
            }

            return await MakeRequestAsync(HttpMethod.Post, "/change/payment/reverse/", paymentData);
        }

        public async Task<JToken> ChangeSbpQrActivate(Dictionary<string, object> paymentData)
        {
            // Метод отправляет запрос на активацию метки СБП
            return await MakeRequestAsync(HttpMethod.Post, "/change/sbpqr/activate/", paymentData);
        }

        public async Task<JToken> ChangeSbpQrDeactivate(Dictionary<string, object> paymentData)
        {
            // Метод отправляет запрос на деактивацию метки СБП
            return await MakeRequestAsync(HttpMethod.Post, "/change/sbpqr/deactivate/", paymentData);
        }

        /// <summary>
        /// Sends a body-less request carrying only Basic credentials; the relative endpoint
        /// resolves against the BaseAddress set in ConfigureHttpClient. Both token methods rely on
        /// it.
        /// </summary>
        private async Task<HttpResponseMessage> SendBasicAuthRequest(HttpMethod method, string endpoint)
        {
            var request = new HttpRequestMessage(method, endpoint);
            var authValue = Convert.ToBase64String(
                Encoding.ASCII.GetBytes($"{_username}:{_password}")
            );
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authValue);

            return await _httpClient.SendAsync(request);
        }

        /// <summary>
        /// Used only to label the token error logs.
        /// </summary>
        private string GetShopId()
        {
            var uri = new Uri(_baseUrl);
            return uri.Host.Split('.')[0]; // например shop1 из shop1.server.paykeeper.ru
        }

        /// <summary>
        /// Joins URL-escaped key=value pairs with '&amp;' in dictionary order; an empty dictionary
        /// gives an empty string, and a null value throws when ToString is called on it.
        /// </summary>
        private string ConvertToKeyValuePairs(Dictionary<string, object> data)
        {
            return string.Join("&",
                data.Select(kvp =>
                    $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value.ToString())}"));
        }
    }

}
