// Stand-in for MiniJSON (served by no registry): hands its work on to Newtonsoft.Json and gives what
// MiniJSON gives: Dictionary<string, object>, List<object>, long, double, bool, string and null.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiniJSON
{
    public static class Json
    {
        /// <summary>Null when the text is not JSON.</summary>
        public static object Deserialize(string json)
        {
            try {
                return Convert(JToken.Parse(json));
            } catch (JsonException) {
                return null;
            }
        }

        public static string Serialize(object obj) { return JsonConvert.SerializeObject(obj); }

        private static object Convert(JToken token)
        {
            switch (token.Type) {
            case JTokenType.Object:
                return ((JObject)token).Properties().ToDictionary(p => p.Name, p => Convert(p.Value));
            case JTokenType.Array:
                return token.Select(Convert).ToList();
            case JTokenType.Integer:
                return token.Value<long>();
            case JTokenType.Float:
                return token.Value<double>();
            case JTokenType.Null:
                return null;
            default:
                return ((JValue)token).Value;
            }
        }
    }
}
