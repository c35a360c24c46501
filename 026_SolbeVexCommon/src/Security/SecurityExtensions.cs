/*
 * Extension methods that protect strings with Windows DPAPI under the current user's scope, and
 * that move secrets between string, char sequence and SecureString. The Encrypt overloads produce
 * Base64 of UTF-16 bytes, which Decrypt and DecryptSecure reverse, so cipher text decrypts only
 * for the same user. Unmanaged copies made while reading a SecureString are zeroed and freed in
 * finally blocks.
 */
namespace SolbeVex.Common.Security
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;

    public static class SecurityExtensions
    {
        private const DataProtectionScope Scope = DataProtectionScope.CurrentUser;

        public static string Encrypt(this string plainText)
        {
            // Null is rejected while empty text is still encrypted; Decrypt maps null or empty
            // cipher back to an empty string.
            if (plainText == null) { throw new ArgumentNullException("plainText"); }

            byte[] bytes = Encoding.Unicode.GetBytes(plainText);
            byte[] encrypted = ProtectedData.Protect(bytes, null, Scope);

            return Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(this string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) { return string.Empty; }

            // Non-Base64 input throws FormatException, and cipher protected by another user makes
            // Unprotect throw CryptographicException.
            byte[] bytes = Convert.FromBase64String(cipher);
            byte[] decrypted = ProtectedData.Unprotect(bytes, null, Scope);

            return Encoding.Unicode.GetString(decrypted);
        }

        /// <remarks>http://msdn.microsoft.com/en-us/library/9a5c2b3z(v=VS.80).aspx</remarks>
        public static string Encrypt(this SecureString value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }

            IntPtr valuePtr = Marshal.SecureStringToCoTaskMemUnicode(value);

            try
            {
                // Copies exactly value.Length UTF-16 chars out of the unmanaged buffer, giving the
                // same bytes the string overload would produce for equal text.
                char[] valueArr = new char[value.Length];
                Marshal.Copy(valuePtr, valueArr, 0, value.Length);

                byte[] bytes = Encoding.Unicode.GetBytes(valueArr);
                byte[] encrypted = ProtectedData.Protect(bytes, null, Scope);

                return Convert.ToBase64String(encrypted);
            }

            finally { Marshal.ZeroFreeCoTaskMemUnicode(valuePtr); }
        }

        /// <remarks>http://msdn.microsoft.com/en-us/library/9a5c2b3z(v=VS.80).aspx</remarks>
        public static SecureString DecryptSecure(this string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) { return new SecureString(); }

            byte[] bytes = Convert.FromBase64String(cipher);
            byte[] decrypted = ProtectedData.Unprotect(bytes, null, Scope);

            SecureString result = new SecureString();

            // Rebuilds the chars one at a time: charSize is bytes per char, 2 for UTF-16, so 10
            // decrypted bytes give charCount 5, and each step decodes 2 bytes at offset i*2.
            int charCount = Encoding.Unicode.GetCharCount(decrypted);

            if (charCount != 0)
            {
                int charSize = decrypted.Length / charCount;

                for (int i = 0; i < charCount; i++)
                {
                    result.AppendChar(Encoding.Unicode.GetChars(decrypted, i * charSize, charSize)[0]);
                }
            }

            // The returned SecureString is read-only, as is the one from ToSecureString, so
            // callers cannot append to it.
            result.MakeReadOnly();
            return result;
        }

        public static SecureString ToSecureString(this IEnumerable<char> value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }

            SecureString result = new SecureString();

            char[] charArr = value.ToArray();

            for (int i = 0; i < charArr.Length; i++)
            {
                result.AppendChar(charArr[i]);
            }

            result.MakeReadOnly();
            return result;
        }

        public static string Unwrap(this SecureString value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }

            // The secret is copied to unmanaged memory and a managed string is built from it; the
            // buffer is then zeroed and freed even if building the string throws.
            IntPtr valuePtr = Marshal.SecureStringToCoTaskMemUnicode(value);

            try { return Marshal.PtrToStringUni(valuePtr); }

            finally { Marshal.ZeroFreeCoTaskMemUnicode(valuePtr); }
        }

        public static bool IsNullOrEmpty(this SecureString value)
        {
            return value == null || value.Length == 0;
        }

        public static bool Matches(this SecureString value, SecureString other)
        {
            #region Comparer

            // Null equals only null, and unequal lengths return before any unmanaged copy is made.
            if (value == null && other == null) { return true; }

            if (value == null || other == null) { return false; }

            if (value.Length != other.Length) { return false; }

            if (value.Length == 0 && other.Length == 0) { return true; }

            #endregion

            IntPtr valuePtr = Marshal.SecureStringToCoTaskMemUnicode(value);
            IntPtr otherPtr = Marshal.SecureStringToCoTaskMemUnicode(other);

            try
            {
                short valueChar = 1;
                short otherChar = 1;
                int offset = 0;

                // Compares 16-bit code units until a mismatch or the terminating zero that
                // SecureStringToCoTaskMemUnicode appends, which equal lengths reach together.
                // Example: "ab" against "ac" returns false at offset 2.
                while (valueChar != 0 && otherChar != 0)
                {
                    valueChar = Marshal.ReadInt16(valuePtr, offset);
                    otherChar = Marshal.ReadInt16(otherPtr, offset);

                    if (valueChar != otherChar) { return false; }

                    offset += 2;
                }

                return true;
            }

            finally
            {
                // Both buffers are zeroed and freed on every return path.
                Marshal.ZeroFreeCoTaskMemUnicode(valuePtr);
                Marshal.ZeroFreeCoTaskMemUnicode(otherPtr);
            }
        }
    }
}
