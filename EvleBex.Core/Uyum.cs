// net48 uyumu: kodun cagirdigi .NET 8 API'lerinden .NET Framework 4.8'de olmayanlar.
using System.Net.Mail;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography
{
    /// <summary>AES-GCM, BouncyCastle'in GCM'i uzerinde; etiket ayri tutulur.</summary>
    public sealed class AesGcm : IDisposable
    {
        private readonly byte[] _anahtar;
        private readonly int _etiketUzunluk;

        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            _anahtar = (byte[])key.Clone();
            _etiketUzunluk = tagSizeInBytes;
        }

        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
        {
            var cikti = Calistir(true, nonce, plaintext, associatedData);
            Buffer.BlockCopy(cikti, 0, ciphertext, 0, plaintext.Length);
            Buffer.BlockCopy(cikti, plaintext.Length, tag, 0, _etiketUzunluk);
        }

        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
        {
            var girdi = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, girdi, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, girdi, ciphertext.Length, tag.Length);
            try
            {
                var acik = Calistir(false, nonce, girdi, associatedData);
                Buffer.BlockCopy(acik, 0, plaintext, 0, acik.Length);
            }
            catch (InvalidCipherTextException ex)
            {
                throw new CryptographicException(ex.Message, ex);
            }
        }

        private byte[] Calistir(bool sifrele, byte[] nonce, byte[] girdi, byte[]? ek)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(sifrele, new AeadParameters(new KeyParameter(_anahtar), _etiketUzunluk * 8, nonce, ek));
            var cikti = new byte[gcm.GetOutputSize(girdi.Length)];
            int n = gcm.ProcessBytes(girdi, 0, girdi.Length, cikti, 0);
            gcm.DoFinal(cikti, n);
            return cikti;
        }

        public void Dispose() => Array.Clear(_anahtar, 0, _anahtar.Length);
    }
}

namespace EvleBex.Core
{
    internal static class Uyum
    {
        extension(System.Security.Cryptography.Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, System.Security.Cryptography.HashAlgorithmName hashAlgorithm, int outputLength)
            {
                using var tureten = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return tureten.GetBytes(outputLength);
            }
        }

        extension(SmtpClient istemci)
        {
            public Task SendMailAsync(MailMessage message, CancellationToken cancellationToken)
            {
                using var kayit = cancellationToken.Register(istemci.SendAsyncCancel);
                return istemci.SendMailAsync(message);
            }
        }

        extension(string metin)
        {
            public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
            {
                var sb = new StringBuilder();
                int bas = 0, yer;
                while ((yer = metin.IndexOf(oldValue, bas, comparisonType)) >= 0)
                {
                    sb.Append(metin, bas, yer - bas).Append(newValue);
                    bas = yer + oldValue.Length;
                }
                return sb.Append(metin, bas, metin.Length - bas).ToString();
            }
        }
    }
}
