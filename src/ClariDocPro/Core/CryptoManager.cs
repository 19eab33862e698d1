/*
 * Encrypts and decrypts short strings with AES in CBC mode and PKCS7 padding, taking the key and
 * IV as hex strings and carrying ciphertext as Base64. Both public decrypt methods share one
 * private routine, and encryption and decryption both build their cipher through CreerAes, so a
 * value round-trips only with the same key and IV pair. GenererNouvellesCles returns a random
 * 256-bit key and IV as uppercase hex, the form CreerAes reads back.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ClariDocPro.Core
{
    /// <summary>
    /// Chiffrement AES-256-CBC de la licence et du mot de passe FTP.
    /// Clé et IV en hexadécimal, texte chiffré en Base64.
    /// </summary>
    public static class CryptoManager
    {
        public static string DecrypterLicence(string cleChiffree, string aesKeyHex, string ivHex)
        {
            return Dechiffrer(cleChiffree, aesKeyHex, ivHex);
        }

        public static string DecrypterMotDePasseFtp(string motDePasseChiffre, string aesKeyHex, string ivHex)
        {
            return Dechiffrer(motDePasseChiffre, aesKeyHex, ivHex);
        }

        public static string ChiffrerMotDePasseFtp(string motDePasseClair, string aesKeyHex, string ivHex)
        {
            using (var aes = CreerAes(aesKeyHex, ivHex))
            using (var chiffreur = aes.CreateEncryptor())
            {
                byte[] clair = Encoding.UTF8.GetBytes(motDePasseClair);
                return Convert.ToBase64String(chiffreur.TransformFinalBlock(clair, 0, clair.Length));
            }
        }

        public static (string AesKeyHex, string IvHex) GenererNouvellesCles()
        {
            using (var aes = Aes.Create())
            {
                // Setting KeySize before GenerateKey makes the new key 32 bytes, which is 64 hex
                // characters.
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();
                return (EnHex(aes.Key), EnHex(aes.IV));
            }
        }

        private static string Dechiffrer(string texteChiffre, string aesKeyHex, string ivHex)
        {
            using (var aes = CreerAes(aesKeyHex, ivHex))
            using (var dechiffreur = aes.CreateDecryptor())
            {
                byte[] chiffre = Convert.FromBase64String(texteChiffre);
                return Encoding.UTF8.GetString(dechiffreur.TransformFinalBlock(chiffre, 0, chiffre.Length));
            }
        }

        private static Aes CreerAes(string aesKeyHex, string ivHex)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // Aes rejects a key that is not 16, 24 or 32 bytes and an IV that is not 16 bytes, so
            // malformed hex fails here with an exception.
            aes.Key = DepuisHex(aesKeyHex);
            aes.IV = DepuisHex(ivHex);
            return aes;
        }

        private static string EnHex(byte[] octets)
        {
            // BitConverter writes bytes as "0A-FF"; removing the dashes gives "0AFF", which
            // DepuisHex accepts.
            return BitConverter.ToString(octets).Replace("-", "");
        }

        private static byte[] DepuisHex(string hex)
        {
            // Two hex digits make one byte, so "0aFF" gives {0x0A, 0xFF}; with an odd length the
            // last digit is ignored, and a non-hex pair makes Convert.ToByte throw.
            byte[] octets = new byte[hex.Length / 2];
            for (int i = 0; i < octets.Length; i++)
                octets[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return octets;
        }
    }
}
