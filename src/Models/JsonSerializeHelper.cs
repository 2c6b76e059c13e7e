/*
 * Thin wrappers around Newtonsoft.Json: requests become indented JSON text, and raw response text
 * is deserialized into the type the caller names.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models
{
    public static class JsonSerializeHelper
    {
        public static string SerializeRequest<T>(T objToSerialize)
        {
            return JsonConvert.SerializeObject(objToSerialize, Formatting.Indented);
        }
        
        public static T DeserializeResponse<T>(string rawResponse)
        {
            return JsonConvert.DeserializeObject<T>(rawResponse);
        }
    }
}
