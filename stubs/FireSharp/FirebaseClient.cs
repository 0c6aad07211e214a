// Stands in for FireSharp, which no registry here serves: a small client of the Firebase
// Realtime Database REST protocol over HTTP, with only the members that Collapse calls.
using System;
using System.Threading.Tasks;
using FireSharp.Config;
using RestSharp;

namespace FireSharp
{
    public class FirebaseClient
    {
        private readonly FirebaseConfig _config;
        private readonly RestClient _client;

        public FirebaseClient(FirebaseConfig config)
        {
            _config = config;
            _client = new RestClient(config.BasePath);
        }

        public FirebaseResponse Get(string path)
        {
            return Send(CreateRequest(path, Method.GET));
        }

        public Task<FirebaseResponse> GetTaskAsync(string path)
        {
            // This stub runs the blocking Get on a pool thread, where FireSharp's own client
            // awaits its HTTP call.
            return Task.Run(() => Get(path));
        }

        public Task<FirebaseResponse> UpdateTaskAsync<T>(string path, T data)
        {
            return Task.Run(() =>
            {
                var request = CreateRequest(path, Method.PATCH);
                request.AddParameter("application/json", _config.Serializer.Serialize(data), ParameterType.RequestBody);
                return Send(request);
            });
        }

        private RestRequest CreateRequest(string path, Method method)
        {
            var request = new RestRequest(path + ".json", method);
            request.AddQueryParameter("auth", _config.AuthSecret);
            return request;
        }

        private FirebaseResponse Send(IRestRequest request)
        {
            var response = _client.Execute(request);
            if (!response.IsSuccessful)
            {
                // A failed request throws InvalidOperationException in this stub, where FireSharp
                // throws its FirebaseException.
                throw new InvalidOperationException(
                    $"{request.Method} {request.Resource} failed: {(int) response.StatusCode} {response.StatusDescription}",
                    response.ErrorException);
            }

            return new FirebaseResponse(response.Content, _config.Serializer);
        }
    }
}
