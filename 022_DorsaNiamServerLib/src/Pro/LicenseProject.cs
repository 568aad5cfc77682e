/*
 * Holds a license file name and three key parts, and rebuilds them on demand into a read-only
 * SecureString. getSecureKey appends the parts in order key1, key2, key3, each reversed and with
 * every character XORed with that part's own constant.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace DorsaNia.mServer.Lib.Pro
{
    /// <summary>
    /// Class to hold licence project information (file name and decryption keys)
    /// </summary>
    internal class LicenseProject
    {
        string m_file;
        string m_key2;
        string m_key3;
        string m_key1;

        internal string getFileName
        {
            get { return m_file; }
        }
        internal SecureString getSecureKey()
        {
            SecureString str = new SecureString();            

            // The key is always built key1, key2, key3, regardless of the order the constructor's
            // parameters arrive in.
            InvertAppendSecure(m_key1, 170, ref str);
            InvertAppendSecure(m_key2, 90, ref str);
            InvertAppendSecure(m_key3, 165, ref str);
            str.MakeReadOnly();
            return str;
        }

        private void InvertAppendSecure(string s, ushort xorKey, ref SecureString secure)
        {
            // Walking from the end reverses the part: "ab" is appended as b then a, each XORed
            // with xorKey.
            for (int i = s.Length - 1; i >= 0; --i)
            {
                secure.AppendChar((char)(s[i] ^ xorKey));
            }
        }

        #region Constructor

        /// <summary>
        /// Parameters arrive as key3, key2, key1, and each is stored under its own name.
        /// </summary>
        internal LicenseProject(string filename, string key3, string key2, string key1)
        {
            m_file = filename;
            m_key1 = key1;
            m_key3 = key3;
            m_key2 = key2;
        }
        #endregion Constructor
    }
}
