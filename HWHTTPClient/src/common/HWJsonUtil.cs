/*
 * Converts between JSON text and objects through Newtonsoft.Json's JsonConvert with its default
 * settings.
 */
using Newtonsoft.Json;

namespace HWHTTPClient.common
{
    public class HWJsonUtil
    {
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Serialize(object o)
        {
            return JsonConvert.SerializeObject(o);
        }
    }
}
