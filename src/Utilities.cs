/*
 * Helpers for the event log and for encryption. GuardedWriteToEventLog writes an entry and drops
 * any failure. EncryptWithMostAdvanced turns text into Base64 of the IV followed by the AES cipher
 * text.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AutoMate.Utilities.v11
{
    public interface IStringManager
    {
        void GuardedWriteToEventLog(string source, string message, EventLogEntryType type);
    }

    public class StringService : IStringManager
    {
        public void GuardedWriteToEventLog(string source, string message, EventLogEntryType type)
        {
            try
            {
                // Any exception is swallowed, so logging never breaks the caller.
                EventLog.WriteEntry(source, message, type);
            }
            catch
            {
            }
        }
    }

    public static class StringManager
    {
        //AES-256 with the configured key; the random IV of the new Aes goes before the cipher text
        public static string EncryptWithMostAdvanced(string text)
        {
            using (Aes aes = Aes.Create())
            {
                // The key must decode to 16, 24 or 32 bytes, or setting it throws.
                aes.Key = Convert.FromBase64String(ConfigurationManager.AppSettings["EncryptionKey"]);
                byte[] plain = Encoding.UTF8.GetBytes(text);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    // With the default CBC mode and PKCS7 padding, 11 bytes of text give one
                    // 16-byte block, so 16 + 16 = 32 bytes, or 44 Base64 characters.
                    return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
                }
            }
        }
    }
}
