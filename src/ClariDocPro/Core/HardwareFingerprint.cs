using System;
using System.Security.Cryptography;
using System.Text;

namespace ClariDocPro.Core
{
    /// <summary>
    /// Empreinte matérielle stable du poste (identifie la machine auprès du serveur de licences).
    /// </summary>
    public static class HardwareFingerprint
    {
        public static string Generer()
        {
            string source = string.Join("|", Environment.MachineName, Environment.ProcessorCount,
                Environment.OSVersion.Platform, Environment.Is64BitOperatingSystem);
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "");
            }
        }
    }
}
