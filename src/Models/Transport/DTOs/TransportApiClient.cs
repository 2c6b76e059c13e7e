/*
 * Client for a transport API that authenticates with a bearer token and posts JSON requests to
 * close a delivery order or ask a command's status. The constructor fetches a token at once. Every
 * call goes through Request, which serializes the body, attaches the current token and, on an
 * unauthorized answer, fetches a new token and repeats once. The public methods block on the async
 * call with .Result. They return the deserialized answer on OK; otherwise they log the body and
 * return null.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Requests;
using Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Responses;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs
{
    public class TransportApiClient
    {
        #region Fields and Properties

        /// <summary>
        /// ApiKey and OrganizationId are read from settings when the class is first used; ApiKey is
        /// also the login matched in the not-authorized message.
        /// </summary>
        public static readonly string ApiKey = Settings.Default.transportApiKey;
        /// <summary>
        /// AppId and ClientSecret are sent only in the token request body.
        /// </summary>
        public static readonly string AppId = "<APP_ID>";
        public static readonly string ClientSecret = "<CLIENT_SECRET>";
        public static readonly Guid OrganizationId = Settings.Default.transportOrganisationId;
        
        /// <summary>
        /// Emptied at the start of GetToken and filled only when the token request returns OK.
        /// </summary>
        private string _token;
        private readonly HttpClient _httpClient;
        #endregion


        #region Constructor

        public TransportApiClient()
        {
            // One HttpClient per instance; the base address comes from settings, and the relative
            // paths below resolve against it.
            _httpClient = new HttpClient()
            {
                BaseAddress = new Uri(Settings.Default.transportApiUrl)
            };
            // The token is fetched synchronously here, so construction blocks and throws if the
            // token request does not return OK.
            GetToken();
        }

        #endregion


        #region Private methods

        /// <summary>
        /// An unauthorized answer renews the token and repeats the request once. The token request
        /// itself, and a repeat, give the unauthorized answer back to the caller.
        /// </summary>
        private async Task<KeyValuePair<HttpStatusCode, string>> Request<T>(string url, T requestObject, bool renewToken = true)
        {
            var requestObjectString = JsonConvert.SerializeObject(requestObject, Formatting.Indented);
            var content = new StringContent(requestObjectString, Encoding.UTF8, "application/json");

            // The bearer header is set on the client's default headers, so it stays in place for
            // every later request of this instance.
            if (!url.Contains("access_token"))
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            var response = await _httpClient.PostAsync(url, content);
            // Token request bodies, which carry ClientSecret, are kept out of the log.
            if (!url.Contains("access_token"))
                PluginContext.Log.Info(requestObjectString);
            var stringResponse = await response.Content.ReadAsStringAsync();

            if (response.StatusCode != HttpStatusCode.Unauthorized) return new KeyValuePair<HttpStatusCode, string>(response.StatusCode, stringResponse);
            
            // This answer throws instead of renewing the token.
            if (stringResponse.Contains($"Login {ApiKey} is not authorized."))
                throw new Exception($"Login {ApiKey} is not authorized.");

            if (!renewToken || url.Contains("access_token"))
                return new KeyValuePair<HttpStatusCode, string>(response.StatusCode, stringResponse);
            
            GetToken();
            return await Request<T>(url, requestObject, false);
        }

        private void GetToken()
        {
            _token = String.Empty;
            
            var response = Request(
                "/api/v2/access_token",
                new AccessTokenRequest(
                        ApiKey,
                        AppId,
                        ClientSecret
                    )
            ).Result;

            // Any status other than OK throws, and _token then stays empty.
            if(response.Key != HttpStatusCode.OK) throw new Exception("An error occurred while trying to get a _token.");
            _token = JsonConvert.DeserializeObject<AccessToken>(response.Value).Token;
        }

        public StatusResponse CheckOrdersStatus(Guid correlationId)
        {
            var response = Request(
                "/api/1/commands/status",
                new OrderStatusRequest(
                    OrganizationId, 
                    correlationId
                )).Result;

            // Any status other than OK is logged with its body and reported as null, so callers
            // must check for null.
            if (response.Key == HttpStatusCode.OK) return JsonConvert.DeserializeObject<StatusResponse>(response.Value);
            
            PluginContext.Log.Warn(response.Value);
            return null;

        }
        
        public Response CloseDeliveryOrderByID(Guid orderId)
        {
            var response = Request(
                "/api/1/deliveries/close",
                new CloseOrderRequest(
                    OrganizationId, 
                    orderId
                )).Result;

            // Same rule: OK gives the deserialized answer; anything else logs the body and returns
            // null.
            if (response.Key == HttpStatusCode.OK) return JsonConvert.DeserializeObject<Response>(response.Value);
            
            PluginContext.Log.Warn(response.Value);
            return null;
        }
        
        #endregion
        
    }
}
