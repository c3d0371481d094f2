/*
 * Thin wrappers over Json.NET's JsonConvert with default settings, for converting objects to and
 * from JSON text.
 */
using Newtonsoft.Json;
using System;

namespace JalviRix.common
{
    public class HWJsonUtil
    {
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Serialize(Object o)
        {
            return JsonConvert.SerializeObject(o);
        }
    }
}
