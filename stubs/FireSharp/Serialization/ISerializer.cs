// Stands in for FireSharp's serializer contract: turns request bodies into JSON and answers back.
namespace FireSharp.Serialization
{
    public interface ISerializer
    {
        string Serialize<T>(T value);

        T Deserialize<T>(string json);
    }
}
