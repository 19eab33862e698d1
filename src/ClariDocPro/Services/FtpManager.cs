using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClariDocPro.Models;
using FluentFTP;

namespace ClariDocPro.Services
{
    /// <summary>
    /// Élément d'un dossier du serveur de fichiers.
    /// </summary>
    public class ElementFtp
    {
        public string Nom { get; set; }
        public bool EstDossier { get; set; }
        public long Taille { get; set; }
        public string CheminFtp { get; set; }
    }

    /// <summary>
    /// Accès au serveur de fichiers de la société (FTP, ou FTPS explicite si une empreinte de certificat est connue).
    /// Les chemins sont logiques (/CODE/dossier/fichier) et résolus sous FtpBasePath sur le serveur.
    /// </summary>
    public class FtpManager : IDisposable
    {
        private readonly SessionUtilisateur _session;
        private AsyncFtpClient _client;

        public bool EstConnecte => _client?.IsConnected ?? false;

        public FtpManager(SessionUtilisateur session)
        {
            _session = session;
        }

        public async Task<bool> ConnecterAsync()
        {
            try
            {
                _client = new AsyncFtpClient(_session.FtpHost, _session.FtpUser, _session.FtpPassword ?? "", _session.FtpPort > 0 ? _session.FtpPort : 21);
                if (!string.IsNullOrEmpty(_session.FtpFingerprint))
                {
                    // Seul le certificat serveur dont l'empreinte est enregistrée est accepté
                    _client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                    _client.ValidateCertificate += (c, e) => e.Accept = NormaliserEmpreinte(e.Certificate.GetCertHashString()) == NormaliserEmpreinte(_session.FtpFingerprint);
                }
                await _client.Connect();
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Connexion FTP impossible : {ex.Message}");
                return false;
            }
        }

        // Code société connu après le login : son dossier racine doit exister sur le serveur
        public void UpdateCodeClient(string codeClient)
        {
            _session.CodeClient = codeClient;
            if (EstConnecte && !string.IsNullOrEmpty(codeClient)) _ = CreerDossierAsync("/" + codeClient);
        }

        public async Task<List<string>> ListerSousDossiersAsync(string path)
        {
            return (await ListerContenusAsync(path)).Where(e => e.EstDossier).Select(e => e.Nom).ToList();
        }

        public async Task<List<ElementFtp>> ListerContenusAsync(string path)
        {
            var elements = new List<ElementFtp>();
            foreach (var item in await _client.GetListing(Resoudre(path)))
            {
                elements.Add(new ElementFtp
                {
                    Nom = item.Name,
                    EstDossier = item.Type == FtpObjectType.Directory,
                    Taille = item.Size,
                    CheminFtp = path.TrimEnd('/') + "/" + item.Name
                });
            }
            return elements;
        }

        public async Task<string> DownloadFichierAsync(string remotePath, string localDir)
        {
            try
            {
                string localPath = Path.Combine(localDir, Path.GetFileName(remotePath));
                var statut = await _client.DownloadFile(localPath, Resoudre(remotePath), FtpLocalExists.Overwrite);
                return statut == FtpStatus.Success ? localPath : null;
            }
            catch { return null; }
        }

        public async Task<bool> UploadFichierAsync(string localPath, string remotePath)
        {
            try
            {
                var statut = await _client.UploadFile(localPath, Resoudre(remotePath), FtpRemoteExists.Overwrite, true);
                return statut == FtpStatus.Success;
            }
            catch { return false; }
        }

        public async Task<bool> CreerDossierAsync(string path)
        {
            try { return await _client.CreateDirectory(Resoudre(path)); }
            catch { return false; }
        }

        public async Task<bool> RenommerAsync(string oldPath, string newPath)
        {
            try
            {
                await _client.Rename(Resoudre(oldPath), Resoudre(newPath));
                return true;
            }
            catch { return false; }
        }

        public async Task<bool> SupprimerAsync(string path, bool isDirectory)
        {
            try
            {
                if (isDirectory) await _client.DeleteDirectory(Resoudre(path));
                else await _client.DeleteFile(Resoudre(path));
                return true;
            }
            catch { return false; }
        }

        private string Resoudre(string path)
        {
            return "/" + ((_session.FtpBasePath ?? "").Trim('/') + "/" + path.Trim('/')).Trim('/');
        }

        private static string NormaliserEmpreinte(string empreinte)
        {
            return (empreinte ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
        }

        public void Dispose()
        {
            _client?.Dispose();
        }
    }
}
