/*
 * Converts between JSON text and plain collections through Json.NET: JsonEncode serializes any
 * object as it is, while JsonDecode parses the text into a JToken tree. ToPlainObject then walks
 * that tree recursively, turning objects into Hashtables keyed by property name and arrays into
 * ArrayLists.
 */
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeploymentCommon
{
    /// <summary>
    /// JSON text to and from plain objects: an object is a Hashtable, an array an ArrayList.
    /// </summary>
    public static class JSON
    {
        public static string JsonEncode(object json)
        {
            return JsonConvert.SerializeObject(json);
        }

        public static object JsonDecode(string json)
        {
            return ToPlainObject(JToken.Parse(json));
        }

        private static object ToPlainObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var table = new Hashtable();
                    foreach (var property in (JObject)token)
                    {
                        table[property.Key] = ToPlainObject(property.Value);
                    }
                    return table;
                case JTokenType.Array:
                    return new ArrayList(token.Select(ToPlainObject).ToArray());
                default:
                    // Every other token is a JValue and comes out as its stored value, so a JSON
                    // null gives null and a JSON integer gives a long.
                    return ((JValue)token).Value;
            }
        }
    }
}
