/*
 * Extension that parses a JSON string into T with Json.NET's default settings.
 */
using Newtonsoft.Json;

namespace SelraNia.Shared.Web.Common.Helpers
{
    public static class JSONHelper
    {
        public static T ToObject<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
