/*
 * Supplies the Firebase connection settings. The database URL comes from the application settings,
 * and the auth secret sits in a SecureString that the static constructor fills once and then
 * locks. Each GetConfig call unwraps that secret into a plain string for a new config and pairs it
 * with the ServiceStack serializer. IsConnectedToInternet asks WinINet for the connection state.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Collapse.Properties;
using FireSharp.Config;
using FireSharp.Serialization.ServiceStack;
using RestSharp.Serializers;

namespace Collapse.AppCode
{
    public static class FirebaseHelper
    {
        public static string DatabaseUrl => Settings.Default.DatabaseUrl;

        public static readonly SecureString Token = new SecureString();

        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int desc, int reserve);

        static FirebaseHelper()
        {
            foreach (var c in "YOUR_FIREBASE_SECRET")
            {
                Token.AppendChar(c);
            }

            // Once it is made read-only, the token can be read but never changed.
            Token.MakeReadOnly();
        }

        public static FirebaseConfig GetConfig()
        {
            return new FirebaseConfig
            {
                BasePath = DatabaseUrl,
                AuthSecret = Token.ConvertToUnsecureString(),
                Serializer = new ServiceStackJsonSerializer()
            };
        }

        private static string ConvertToUnsecureString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            var unmanagedString = IntPtr.Zero;
            try
            {
                // The secret is copied into an unmanaged buffer and then into a managed string;
                // the finally block zeroes and frees the buffer even if the copy throws.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        public static bool IsConnectedToInternet()
        {
            int desc;
            // The connection flags written to desc are ignored; only the returned flag is used.
            return InternetGetConnectedState(out desc, 0);
        }
    }
}
