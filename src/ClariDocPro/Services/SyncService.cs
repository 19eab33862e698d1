using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ClariDocPro.Services
{
    /// <summary>
    /// Envoie les scans locaux EN_ATTENTE vers le serveur de fichiers, une passe au démarrage puis toutes les quelques secondes.
    /// Un fichier dont l'envoi échoue reste en attente pour la passe suivante.
    /// </summary>
    public class SyncService : IDisposable
    {
        private const string DossierScans = @"C:\pic\preview\";
        private const int IntervalleMs = 5000;

        private readonly DatabaseManager _db;
        private readonly Func<Task<FtpManager>> _fabriqueFtp;
        private Timer _timer;
        private int _passeEnCours = 0;

        public SyncService(DatabaseManager db, Func<Task<FtpManager>> fabriqueFtp)
        {
            _db = db;
            _fabriqueFtp = fabriqueFtp;
        }

        public void Demarrer()
        {
            _timer = new Timer(async _ => await PasseAsync(), null, 0, IntervalleMs);
        }

        private async Task PasseAsync()
        {
            // Les passes ne se chevauchent jamais
            if (Interlocked.Exchange(ref _passeEnCours, 1) == 1) return;
            try
            {
                var enAttente = await _db.ListerFichiersAsync(0, null, "EN_ATTENTE");
                if (enAttente.Count == 0) return;

                using (var ftp = await _fabriqueFtp())
                {
                    if (ftp == null) return; // Serveur indisponible : nouvel essai à la passe suivante
                    foreach (var fichier in enAttente)
                    {
                        string local = Path.Combine(DossierScans, fichier.NomFichier);
                        string chemin = (fichier.DossierLogique ?? "").TrimEnd('/') + "/" + fichier.NomFichier;
                        if (File.Exists(local) && await ftp.UploadFichierAsync(local, chemin))
                            await _db.MettreAJourStatutUploadAsync(fichier.Id, "VALIDE", chemin);
                    }
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Erreur synchronisation : {ex.Message}"); }
            finally { Interlocked.Exchange(ref _passeEnCours, 0); }
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
