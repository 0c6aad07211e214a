// Stands in for FireSharp's configuration: where the database is, its secret and the JSON serializer.
using FireSharp.Serialization;

namespace FireSharp.Config
{
    public class FirebaseConfig
    {
        public string BasePath { get; set; }

        public string AuthSecret { get; set; }

        public ISerializer Serializer { get; set; }
    }
}
