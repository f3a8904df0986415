using System;
using System.Security.Cryptography;
using System.Text;
using LantaVio.types;

namespace LantaVio
{
    /// <summary>
    /// The credentials of an event: checkNumber is the first 6 bytes of SHA-256 over the UTF-8 text
    /// "nextNumber:password", read as a big-endian unsigned number.
    /// </summary>
    class Sec
    {
        private static RandomNumberGenerator random = RandomNumberGenerator.Create();

        public static bool checkEvent(TapiEvent e)
        {
            TapiSession session = SessionManager.getSession(e.sessionId);
            return session != null && e.checkNumber == checkNumber(e.nextNumber, session.Password);
        }

        public static void addCredentials(TapiEvent e)
        {
            byte[] bytes = new byte[6];
            random.GetBytes(bytes);
            e.nextNumber = toNumber(bytes);
            e.checkNumber = checkNumber(e.nextNumber, SessionManager.getSession(e.sessionId).Password);
        }

        private static long checkNumber(long nextNumber, string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return toNumber(sha.ComputeHash(Encoding.UTF8.GetBytes(nextNumber + ":" + password)));
            }
        }

        /// <summary>
        /// The first 6 bytes, big-endian: below 2^48, so that a JavaScript client can hold it.
        /// </summary>
        private static long toNumber(byte[] bytes)
        {
            long number = 0;
            for (int i = 0; i < 6; i++)
            {
                number = (number << 8) | bytes[i];
            }
            return number;
        }
    }
}
