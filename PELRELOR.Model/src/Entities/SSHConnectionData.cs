/*
 * Stores a saved SSH connection's host, port, user and description as a LiteDB entity, keeping the
 * password only as ciphertext tagged with the scheme that produced it. SetPasswordEncrypted
 * encodes the password as UTF-8, has an ISavedSecretProtector encrypt it, and records that
 * protector's Scheme beside the ciphertext. TryGetPasswordDecrypted opens it only with a protector
 * reporting the same scheme. Entries with no scheme are read through the legacy AES-CBC path, and
 * RequiresPasswordProtectionUpgrade flags them so a caller can re-save them with a protector.
 * Plaintext byte buffers are zeroed after use on both paths.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LiteDB;
using Lantevel;
using Lantevel.Security.Cryptography;
using PELRELOR.Contracts;

namespace PELRELOR.Model.Entities
{
    public class SSHConnectionData : ILiteEntity, ICloneable
    {
        [BsonId] public ObjectId Id { get; set; } = null!;

        public string Description { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Stores the password ciphertext of PasswordProtectionScheme.
        /// </summary>
        public byte[] PasswordEncrypted { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Scheme identifier required to open PasswordEncrypted. Null/empty
        /// only identifies the known legacy fixed-key SSH scheme.
        /// </summary>
        public string PasswordProtectionScheme { get; set; } = string.Empty;

        /// <summary>
        /// Derived from the scheme on each read, so it is not persisted.
        /// </summary>
        [BsonIgnore]
        public bool RequiresPasswordProtectionUpgrade =>
            string.IsNullOrEmpty(PasswordProtectionScheme);

        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 22, the usual SSH port.
        /// </summary>
        public ushort Port { get; set; } = 22;

        /// <summary>
        /// Display label that prefers the description, e.g. UserName "root", Host "h", Port 22
        /// gives "[root@h:22]", while Description "web" gives "[web]".
        /// </summary>
        public string UniqueString
        {
            get
            {
                if (string.IsNullOrEmpty(Description))
                {
                    return $"[{UserName}@{Host}:{Port}]";
                }

                return "[" + Description + "]";
            }
        }

        /// <summary>
        /// The ciphertext array is copied, so writing into the clone's buffer leaves the original
        /// intact; a null array becomes empty.
        /// </summary>
        public object Clone() => new SSHConnectionData
        {
            Id = Id,
            Description = Description,
            UserName = UserName,
            PasswordEncrypted = PasswordEncrypted?.ToArray() ?? Array.Empty<byte>(),
            PasswordProtectionScheme = PasswordProtectionScheme,
            Host = Host,
            Port = Port
        };

        /// <param name="protector">
        /// Required. New ciphertext is bound to its scheme id. When omitted,
        /// nothing is written and false is returned.
        /// </param>
        public bool SetPasswordEncrypted(string password, ISavedSecretProtector protector = null)
        {
            // Declared outside the try so the finally block can wipe it on every exit.
            byte[] passwordBytes = null;
            try
            {
                // Storing an empty scheme would make the entry read back as legacy, so it is
                // refused.
                if (protector is null || string.IsNullOrWhiteSpace(protector.Scheme))
                {
                    // Never silently write the known fixed key here.
                    return false;
                }

                // A null password is encrypted as zero bytes.
                passwordBytes = Encoding.UTF8.GetBytes(password ?? string.Empty);
                byte[] encrypted = protector.Protect(passwordBytes);
                // On rejection the previous ciphertext and scheme stay as they were.
                if (encrypted is null || encrypted.Length == 0)
                {
                    return false;
                }

                // Both fields are set only after a successful Protect, keeping ciphertext and
                // scheme paired.
                PasswordEncrypted = encrypted;
                PasswordProtectionScheme = protector.Scheme;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (passwordBytes is not null)
                {
                    CryptographicOperations.ZeroMemory(passwordBytes);
                }
            }
        }

        /// <param name="protector">Protector required by PasswordProtectionScheme,
        /// unless this entity is an unmigrated legacy credential.</param>
        public string GetPasswordDecrypted(ISavedSecretProtector protector = null)
        {
            // Turns the false result into an exception; the fields were not modified by the
            // attempt.
            if (!TryGetPasswordDecrypted(protector, out string password))
            {
                throw new InvalidOperationException(
                    "The saved SSH password cannot be opened with this operating-system account. The saved data was preserved.");
            }

            return password;
        }

        public bool TryGetPasswordDecrypted(ISavedSecretProtector protector, out string password)
        {
            // Set first so every failure path leaves an empty string.
            password = string.Empty;
            byte[] passwordBytes = null;
            try
            {
                if (RequiresPasswordProtectionUpgrade)
                {
                    // A fresh entity, with an empty scheme and no ciphertext, reads as success
                    // with an empty password.
                    if (PasswordEncrypted is null || PasswordEncrypted.Length == 0)
                    {
                        return true;
                    }

                    // Historical one-way compatibility path. It reads under the
                    // known fixed key below.
                    passwordBytes = PasswordEncrypted.DecryptAES(
                        "KEY_PLACEHOLDER".PadRight(16, '#').ToUTF8Array(),
                        "PELRELOR".PadRight(16, '#').ToUTF8Array(),
                        CipherMode.CBC,
                        PaddingMode.PKCS7).ToArray();
                }
                else
                {
                    // A mismatched scheme fails before Unprotect runs, so a protector never
                    // receives another scheme's ciphertext.
                    if (protector is null || PasswordProtectionScheme != protector.Scheme)
                    {
                        return false;
                    }

                    passwordBytes = protector.Unprotect(PasswordEncrypted);
                }

                // This encoding throws on invalid UTF-8, which the catch turns into false instead
                // of a garbled password.
                password = new UTF8Encoding(false, true).GetString(passwordBytes);
                return true;
            }
            catch (Exception)
            {
                // The password is only assigned after decoding succeeds, so it is still empty
                // here.
                return false;
            }
            finally
            {
                if (passwordBytes is not null)
                {
                    CryptographicOperations.ZeroMemory(passwordBytes);
                }
            }
        }
    }
}
