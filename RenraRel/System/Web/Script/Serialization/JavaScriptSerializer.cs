/*
 * Stands in for the System.Web JavaScriptSerializer by passing Serialize and Deserialize to
 * System.Text.Json, with shared options that include public fields and match names
 * case-insensitively.
 */
using System.Web.Script.Serialization;

namespace System.Web.Script.Serialization
{
    public class JavaScriptSerializer
    {
        public string Serialize(object value)
        {
            // The runtime type is used, so members of derived types are written; null serializes
            // as object.
            return System.Text.Json.JsonSerializer.Serialize(value, value == null ? typeof(object) : value.GetType(), Options);
        }
        static System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true
        };
        public int MaxJsonLength = 40000000;
        public T Deserialize<T>(string text)
        {
            if (text.Length > MaxJsonLength) throw new ArgumentException("Check data is too large.");
            return System.Text.Json.JsonSerializer.Deserialize<T>(text, Options);
        }
    }
}
