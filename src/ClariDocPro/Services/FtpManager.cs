/*
 * Wraps one FluentFTP async client built from the session's host, credentials, port and optional
 * certificate fingerprint, and offers listing, download, upload, folder creation, rename and
 * delete on logical paths. After connecting, every operation goes through ExecuterAsync, which
 * holds a one-slot semaphore so calls run one at a time, and which turns any exception into a
 * fallback value chosen by the caller instead of throwing. Resoudre maps each logical path under
 * the session's base path before it reaches the server. ConnecterAsync must run first; until then
 * _client is null, and every operation returns its fallback value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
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
        /// <summary>
        /// Built from the logical path passed to the listing, not the resolved server path, so it
        /// can be passed back to the other methods unchanged.
        /// </summary>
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
        private readonly SemaphoreSlim _verrou = new SemaphoreSlim(1, 1);

        public bool EstConnecte => _client?.IsConnected ?? false;

        public FtpManager(SessionUtilisateur session)
        {
            _session = session;
        }

        public async Task<bool> ConnecterAsync()
        {
            try
            {
                // A null password becomes empty, and a port of zero or less falls back to 21, the
                // standard FTP port.
                _client = new AsyncFtpClient(_session.FtpHost, _session.FtpUser, _session.FtpPassword ?? "", _session.FtpPort > 0 ? _session.FtpPort : 21);
                if (!string.IsNullOrEmpty(_session.FtpFingerprint))
                {
                    // Seul le certificat serveur dont l'empreinte est enregistrée est accepté
                    _client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                    // Both sides are normalised, so "ab:cd 12" and "ABCD12" compare equal; any
                    // other certificate is refused.
                    _client.ValidateCertificate += (c, e) => e.Accept = NormaliserEmpreinte(e.Certificate.GetCertHashString()) == NormaliserEmpreinte(_session.FtpFingerprint);
                }
                await _client.Connect();
                return true;
            }
            catch (Exception ex)
            {
                // The error only goes to the debug output; callers see just false.
                System.Diagnostics.Debug.WriteLine($"Connexion FTP impossible : {ex.Message}");
                return false;
            }
        }

        // Code société connu après le login : son dossier racine doit exister sur le serveur
        public void UpdateCodeClient(string codeClient)
        {
            _session.CodeClient = codeClient;
            // The discard starts the folder creation without awaiting it, so this returns at once
            // and a failure is only logged by ExecuterAsync.
            if (EstConnecte && !string.IsNullOrEmpty(codeClient)) _ = CreerDossierAsync("/" + codeClient);
        }

        public async Task<List<string>> ListerSousDossiersAsync(string path)
        {
            return (await ListerContenusAsync(path)).Where(e => e.EstDossier).Select(e => e.Nom).ToList();
        }

        public Task<List<ElementFtp>> ListerContenusAsync(string path)
        {
            // On failure the caller gets an empty list, so an error looks the same as an empty
            // folder.
            return ExecuterAsync(async () => (await _client.GetListing(Resoudre(path))).Select(item => new ElementFtp
            {
                Nom = item.Name,
                EstDossier = item.Type == FtpObjectType.Directory,
                Taille = item.Size,
                CheminFtp = path.TrimEnd('/') + "/" + item.Name
            }).ToList(), new List<ElementFtp>());
        }

        public Task<string> DownloadFichierAsync(string remotePath, string localDir)
        {
            string localPath = Path.Combine(localDir, Path.GetFileName(remotePath));
            // The local copy keeps the remote file's name inside localDir and overwrites any
            // existing file; null means failure, whether from an exception or from a status other
            // than Success.
            return ExecuterAsync(async () => await _client.DownloadFile(localPath, Resoudre(remotePath), FtpLocalExists.Overwrite) == FtpStatus.Success ? localPath : null, null);
        }

        public Task<bool> UploadFichierAsync(string localPath, string remotePath)
        {
            // The final true asks FluentFTP to create missing remote folders before the upload.
            return ExecuterAsync(async () => await _client.UploadFile(localPath, Resoudre(remotePath), FtpRemoteExists.Overwrite, true) == FtpStatus.Success, false);
        }

        public Task<bool> CreerDossierAsync(string path)
        {
            return ExecuterAsync(() => _client.CreateDirectory(Resoudre(path)), false);
        }

        public Task<bool> RenommerAsync(string oldPath, string newPath)
        {
            // Success is true whenever Rename does not throw.
            return ExecuterAsync(async () => { await _client.Rename(Resoudre(oldPath), Resoudre(newPath)); return true; }, false);
        }

        public Task<bool> SupprimerAsync(string path, bool isDirectory)
        {
            return ExecuterAsync(async () =>
            {
                if (isDirectory) await _client.DeleteDirectory(Resoudre(path));
                else await _client.DeleteFile(Resoudre(path));
                return true;
            }, false);
        }

        // Une seule connexion de contrôle : les opérations passent l'une après l'autre
        private async Task<T> ExecuterAsync<T>(Func<Task<T>> operation, T siEchec)
        {
            await _verrou.WaitAsync();
            // Awaiting inside the try keeps the semaphore held until the operation completes and
            // lets asynchronous failures reach the catch.
            try { return await operation(); }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Erreur FTP : {ex.Message}");
                return siEchec;
            }
            finally { _verrou.Release(); }
        }

        private string Resoudre(string path)
        {
            // Example: base "ftp/root/" with path "/ACME/scans/" gives "/ftp/root/ACME/scans"; an
            // empty base gives "/ACME/scans"; an empty base with an empty path gives "/".
            return "/" + ((_session.FtpBasePath ?? "").Trim('/') + "/" + path.Trim('/')).Trim('/');
        }

        private static string NormaliserEmpreinte(string empreinte)
        {
            // Removes colons and spaces and uppercases the rest, so fingerprints written in either
            // common notation compare equal; null becomes empty.
            return (empreinte ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
        }

        public void Dispose()
        {
            _client?.Dispose();
        }
    }
}
