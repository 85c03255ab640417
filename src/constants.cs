/*
 * Shared settings for the network layer: a port number, timeouts, buffer sizes, a listening thread
 * name, a public key string, and the integer codes a client puts in its opening message to say
 * which kind of dialog it wants.
 */
namespace Quatevia.Network
{
	public class Constants
	{
		public const int DefaultPort = 3358;
		public const int ConnectionTimeOut = 5;
		public const int ListeningTimeOut = 10;
		public const int ReceptionBufferSize = 262144;
		public const int FileTransfertBufferSize = 128450;
		public const string AsyncListeningTreadName = "Quatevia.NetworkListening";

        public static class Cryptography
        {
            public const string PublicCryptographyKey = "<RSAKeyValue>RSA_KEY_PLACEHOLDER</RSAKeyValue>";
        }

        /// <summary>
        /// Each code must stay distinct because the server reads the kind from this number alone;
        /// each client dialog sends the code of its own kind.
        /// </summary>
        public static class DialogTypes
        {
            public const int MethodCall = 1;
            public const int ObjetInstanciation = 2;
            public const int ObjectRelease = 3;
            public const int PropertySet = 4;
            public const int PropertyGet = 5;
        }
	}
}
