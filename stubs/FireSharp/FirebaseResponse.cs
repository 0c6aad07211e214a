// Stands in for FireSharp's response: the body of the database's answer.
using FireSharp.Serialization;

namespace FireSharp
{
    public class FirebaseResponse
    {
        private readonly string _body;
        private readonly ISerializer _serializer;

        public FirebaseResponse(string body, ISerializer serializer)
        {
            _body = body;
            _serializer = serializer;
        }

        public T ResultAs<T>()
        {
            return _serializer.Deserialize<T>(_body);
        }
    }
}
