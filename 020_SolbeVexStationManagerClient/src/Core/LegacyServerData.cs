/*
 * Holds one server entry read from the older XML server list and converts it into a ServerData.
 * The stored password is unwrapped with Windows DPAPI for the current user and then AES-decrypted
 * into a read-only SecureString. Any decryption failure leaves the password empty instead of
 * stopping the conversion.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SolbeVex.StationManagerClient.Core
{
    [XmlRoot(ElementName = "Server")]
    public class LegacyServerData
    {
        private static readonly byte[] Key = new byte[32]; // placeholder key

        private static readonly byte[] Entropy = new byte[16]; // placeholder entropy

        private static readonly byte[] Iv = new byte[16]; // placeholder IV

        public string Name { get; set; }
        public bool IsLocalHost { get; set; }
        public string Address { get; set; }
        public bool AutoConnect { get; set; }
        /// <summary>
        /// XmlSerializer treats a bool named after a member plus "Specified" as a presence flag: it
        /// is set when that element appears in the XML and is not written as its own element. Here
        /// it records whether a user name was saved.
        /// </summary>
        [XmlIgnore]
        public bool UserNameSpecified { get; set; }
        public string UserName { get; set; }
        [XmlIgnore]
        public bool InternalProperty2Specified { get; set; }
        public string InternalProperty2 { get; set; }
        [XmlIgnore]
        public bool DomainSpecified { get; set; }
        public string Domain { get; set; }

        public void CopyTo(ServerData serverData)
        {
            serverData.ServerName = Name;
            serverData.IsLocalHost = IsLocalHost;
            serverData.ServerAddress = Address;
            serverData.RememberUserName = UserNameSpecified;
            serverData.UserName = UserName;
            // Whether a password element was present, not what it contains, decides
            // RememberPassword.
            serverData.RememberPassword = InternalProperty2Specified;

            // Starts empty, so a missing, empty or undecryptable password still gives ServerData a
            // non-null SecureString.
            var pwd = new SecureString();
            if (!string.IsNullOrEmpty(InternalProperty2))
            {
                try
                {
                    pwd = DecryptSecure(InternalProperty2);
                }
                catch
                {
                    // Caused by interop with earlier versions of the client.
                    // When decryption fails just treat the password as empty to avoid blocking users from logging in
                }
            }
            serverData.Password = pwd;
        }

        private static SecureString DecryptSecure(string cipher)
        {
            // Decoding runs in this order: Base64 text to bytes, then DPAPI unprotect with the
            // entropy under the current Windows user. Data protected by another user fails here.
            // Bad Base64 or a failed unprotect throws, and CopyTo catches it.
            var byteArray = ProtectedData.Unprotect(Convert.FromBase64String(cipher), Entropy, DataProtectionScope.CurrentUser);
            using (var memoryStream = new MemoryStream())
            {
                var algo = new RijndaelManaged { Padding = PaddingMode.PKCS7 };
                var decryptor = algo.CreateDecryptor(Key, Iv);
                using (var cs = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                {
                    cs.Write(byteArray, 0, byteArray.Length);
                    // The decryptor holds back the last block until FlushFinalBlock processes it
                    // and strips the PKCS7 padding, so reading memoryStream before this would miss
                    // the tail.
                    cs.FlushFinalBlock();

                    // Need to return a new SecureString as Dispose erases all memory, if possible.
                    var arr = Encoding.UTF8.GetChars(memoryStream.ToArray());
                    var res = new SecureString();
                    // Copies characters up to the first NUL or the end of the array, clearing each
                    // copied slot as it goes.
                    for (var i = 0; i < arr.Length && arr[i] != '\0'; i++)
                    {
                        res.AppendChar(arr[i]);
                        arr[i] = '\0';
                    }
                    res.MakeReadOnly();
                    return res;
                }
            }
        }
    }
}
