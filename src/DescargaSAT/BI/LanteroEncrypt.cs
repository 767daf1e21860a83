/*
 * Keeps an encrypted chain and its decoded text. Setting chainEncryp passes the value and the
 * fixed key to the native Parametros function and stores the result, which chainDecryp returns for
 * getLanteroConn to parse.
 */
using System.Runtime.InteropServices;

namespace DescargaSAT.BI
{
    public static class LanteroEncrypt
    {
        private static string _chainEncryp;
        private static string _chainDecryp;
        private static string _chainKey = "DescargaSAT";

        [DllImport("LanteroUtils.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern string Parametros(string sCad, string Key);

        public static string chainEncryp
        {
            get { return _chainEncryp; }
            set
            {
                _chainEncryp = value;
                // Throws if LanteroUtils.dll cannot be loaded.
                _chainDecryp = Parametros(value, _chainKey).ToString();
            }
        }

        /// <summary>
        /// Read-only; only the chainEncryp setter changes it.
        /// </summary>
        public static string chainDecryp
        {
            get { return _chainDecryp; }
        }
    }
}
