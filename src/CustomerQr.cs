/*
 * Shows and hides a QR code on a customer-facing screen reached over HTTP. Show posts the
 * configured customerQrType with the text, the sum, the hideAdvertise setting and the image as a
 * base64 GIF data URI to customerQrUrl plus "/api/qr/show". Hide posts the same type with an empty
 * data object to "/api/qr/hide". Both log the JSON before sending, and both catch and log every
 * exception, so a failed request never reaches the caller.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                // The data URI prefix is fixed to image/gif, so the bytes passed in must already
                // be GIF-encoded, as Helper.Show produces them.
                var send = new
                {
                    type = Settings.Default.customerQrType,
                    data = new
                    {
                        text,
                        sum,
                        hideAdvertise = Settings.Default.hideAdvertise,
                        image = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }
                };
                var str = JsonConvert.SerializeObject(send);
                PluginContext.Log.Info(str);
                var url = Settings.Default.customerQrUrl + "/api/qr/show";

                // UTF-8 is set on the client so that non-ASCII text, such as a Cyrillic caption,
                // reaches the server intact.
                var webClient = new WebClient { Encoding = Encoding.UTF8 };
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.UploadString(url, str);
            }
            catch (Exception er)
            {
                PluginContext.Log.Error(er.ToString());
            }
        }

        public static void Hide()
        {
            try
            {
                var send = new
                {
                    type = Settings.Default.customerQrType,
                    data = new { }
                };
                var str = JsonConvert.SerializeObject(send);
                PluginContext.Log.Info(str);
                var url = Settings.Default.customerQrUrl + "/api/qr/hide";

                // Encoding is left at the client default here, since this payload carries only the
                // type and an empty object.
                var webClient = new WebClient();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.UploadString(url, str);
            }
            catch (Exception er)
            {
                PluginContext.Log.Error(er.ToString());
            }
        }
    }
}
