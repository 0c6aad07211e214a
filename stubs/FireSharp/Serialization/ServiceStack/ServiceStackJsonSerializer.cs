// Stands in for FireSharp's ServiceStack serializer: hands JSON to ServiceStack.Text.
using ServiceStack.Text;

namespace FireSharp.Serialization.ServiceStack
{
    public class ServiceStackJsonSerializer : ISerializer
    {
        public string Serialize<T>(T value)
        {
            return JsonSerializer.SerializeToString(value);
        }

        public T Deserialize<T>(string json)
        {
            return JsonSerializer.DeserializeFromString<T>(json);
        }
    }
}
