/*
 * Runs application startup: a hardware fingerprint is checked against the licence API, with a
 * fallback to the locally stored encrypted licence when the network fails, and an activation
 * dialog for unknown, expired or invalid licences. After a successful check, the decrypted licence
 * payload updates the FTP settings in the local database. Those settings are read back to build a
 * session, open an FtpManager and start a SyncService, whose factory rebuilds a fresh FTP
 * connection from the database each time it is called. DemarrerAsync must run before LoginAsync so
 * that the licence end date and Ftp exist. Logout clears the session, and Dispose releases sync,
 * FTP and database once.
 */
using System;
using System.Threading.Tasks;
using ClariDocPro.Core;
using ClariDocPro.Models;
using ClariDocPro.Services;
using CSharp_CarmeraDll;

namespace ClariDocPro
{
    /// <summary>
    /// Gestionnaire central de l'application.
    /// Connecte : API Licence → DatabaseManager → FtpManager → SyncService
    /// </summary>
    public class AppContext : IDisposable
    {
        /// <summary>
        /// Created in the constructor, so it is available before DemarrerAsync; Ftp and Sync stay
        /// null until startup reaches steps 7 and 8.
        /// </summary>
        public DatabaseManager Db { get; private set; }
        public FtpManager Ftp { get; private set; }
        public SyncService Sync { get; private set; }
        public SessionUtilisateur Session { get; private set; }

        /// <summary>
        /// False while Ftp is null, for example when startup stopped at the licence checks.
        /// </summary>
        public bool EstConnecteFtp => Ftp?.EstConnecte ?? false;
        public bool EstAuthentifie  => Session != null;

        private readonly string _codeClient;
        /// <summary>
        /// Stays 0 until a successful licence supplies ClientId; it keys every FTP-config read,
        /// both at startup and inside the sync factory.
        /// </summary>
        private int _clientId = 0;
        /// <summary>
        /// Filled from the local licence or the online payload, whichever is decoded last, and
        /// copied into the session at login; null if neither was decoded.
        /// </summary>
        private DateTime? _dateFinLicence;

        // connectionStringMySQL est gardé pour compatibilité avec Program.cs
        // mais n'a plus d'impact direct : la licence passe par HTTP
        public AppContext(string? connectionStringMySQL = null, string? codeClient = null)
        {
            // Serves as the session code until LoginAsync supplies the real one through
            // UpdateCodeClient.
            _codeClient = codeClient ?? "CDL-DEFAULT";
            Db = new DatabaseManager();

        }

        // ── Démarrage ─────────────────────────────────────────────────────────
        // Vérifie d'abord la licence via l'API HTTP (AlwaysData),
        // bascule sur la licence locale chiffrée si le réseau est indisponible,
        // puis initialise SQLite + FTP
        public async Task<ResultatDemarrage> DemarrerAsync()
        {
            var r = new ResultatDemarrage();

            try
            {
                // 1. Vérifier la licence via API HTTP
                string hardwareId = ClariDocPro.Core.HardwareFingerprint.Generer();
                r.HardwareId = hardwareId;

                // Declared dynamic because the branches below replace it with anonymous objects;
                // Success, Statut, Message and ClientId are resolved by name at runtime.
                dynamic réponseHybride = await ApiService.VerifierLicenceHybrideAsync(hardwareId);

                // 2. Réseau indisponible : déchiffrement de la licence locale sauvegardée
                if (!réponseHybride.Success && réponseHybride.Statut == "ERREUR_RESEAU")
                {
                    // Reached only on a network error; if no local licence exists, the status
                    // stays ERREUR_RESEAU and the else branch further down ends startup.
                    dynamic licenceLocale = await Db.GetLicenceLocaleAsync();
                    if (licenceLocale != null)
                    {
                        try
                        {
                            string jsonLocal = ClariDocPro.Core.CryptoManager.DecrypterLicence(licenceLocale.CleChiffree, licenceLocale.AesKeyHex, licenceLocale.IvHex);
                            dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonLocal);

                            DateTime dateExpiration = Convert.ToDateTime(data.expiration);
                            _dateFinLicence = dateExpiration;

                            // Comparison is inclusive: an expiration of today is still valid,
                            // while yesterday gives LICENCE_EXPIREE, which step 3 turns into the
                            // activation dialog.
                            if (dateExpiration >= DateTime.Today)
                            {
                                // This object carries no CleChiffree, AesKeyHex or IvHex, so step
                                // 4 skips it. The payload decoding after it throws inside its try,
                                // which leaves the previously stored FTP configuration in use.
                                réponseHybride = new { Success = true, Statut = "VALIDE_LOCAL", Message = "Licence valide (hors ligne).", Mode = "Mode Hors Ligne", ClientId = data.client_id };
                            }
                            else
                            {
                                réponseHybride = new { Success = false, Statut = "LICENCE_EXPIREE", Message = "Licence locale expirée." };
                            }
                        }
                        catch
                        {
                            réponseHybride = new { Success = false, Statut = "ERREUR_LOCALE", Message = "Erreur de déchiffrement de la licence locale." };
                        }
                    }
                }

                // 3. Licence inconnue, expirée ou invalide : proposer l'activation
                if (!réponseHybride.Success
                    && (réponseHybride.Statut == "MACHINE_INCONNUE"
                        || réponseHybride.Statut == "LICENCE_EXPIREE"
                        || réponseHybride.Statut == "ERREUR_LOCALE"
                        || réponseHybride.Statut == "CODE_INVALIDE"))
                {
                    r.MessageLicence = réponseHybride.Message;
                    FormLicenceActivation frmActivation = new FormLicenceActivation(hardwareId, réponseHybride.Message);
                    // ShowDialog blocks until the user closes the form; only an OK result counts
                    // as activation.
                    bool estActive = frmActivation.ShowDialog() == System.Windows.Forms.DialogResult.OK;

                    if (!estActive)
                    {
                        r.PeutOuvrir = false;
                        return r;
                    }

                    // Si activé, on revérifie la licence directement
                    réponseHybride = await ApiService.VerifierLicenceHybrideAsync(hardwareId);
                    if (!réponseHybride.Success)
                    {
                        r.PeutOuvrir = false;
                        return r;
                    }
                }

                // 4. Licence validée en ligne : sauvegarde locale pour le mode hors ligne
                if (réponseHybride.Success && réponseHybride.Statut == "VALIDE" && réponseHybride.CleChiffree != null)
                {
                    // Only an online VALIDE response carries key material, and persisting it is
                    // what later makes the offline branch possible.
                    await Db.SauvegarderLicenceLocaleAsync(réponseHybride.CleChiffree.ToString(), réponseHybride.AesKeyHex.ToString(), réponseHybride.IvHex.ToString());
                }

                if (réponseHybride.Success)
                {
                    r.StatutLicence = StatutLicence.VALIDE;
                    r.MessageLicence = réponseHybride.Message;
                    // A missing ClientId becomes 0.
                    _clientId = (int)(réponseHybride.ClientId ?? 0);

                    // Décodage de la configuration FTP contenue dans la licence
                    try
                    {
                        string jsonPayload = ClariDocPro.Core.CryptoManager.DecrypterLicence(réponseHybride.CleChiffree, réponseHybride.AesKeyHex, réponseHybride.IvHex);
                        dynamic payload = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonPayload);
                        // Overrides any date set by the offline branch.
                        _dateFinLicence = (DateTime?)payload.expiration;

                        var configLicence = new ConfigFtpChiffree
                        {
                            FtpHost        = payload.ftp_host,
                            FtpPort        = payload.ftp_port ?? 21,
                            FtpUser        = payload.ftp_user,
                            FtpPasswordEnc = payload.ftp_password_enc,
                            FtpFingerprint = payload.ftp_fingerprint,
                            FtpBasePath    = payload.ftp_base_path,
                            AesKeyHex      = réponseHybride.AesKeyHex,
                            IvBaseHex      = réponseHybride.IvHex,
                            StorageMode    = payload.storage_mode ?? "LOCAL"
                        };

                        // A failure here is only written to the debug output; startup continues
                        // with whatever configuration the database already holds.
                        await Db.MettreAJourConfigFtpAsync(configLicence);
                    }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Erreur décodage payload FTP: {ex.Message}"); }
                }
                else
                {
                    // Covers remaining failures such as a network error with no local licence, or
                    // a failed local decryption when no activation was attempted.
                    r.StatutLicence = StatutLicence.ERREUR_RESEAU;
                    r.MessageLicence = réponseHybride.Message ?? "Erreur inconnue au démarrage.";
                    r.PeutOuvrir = false;
                    return r;
                }

                // 5. Récupérer la config FTP chiffrée
                var configFtp = await Db.ObtenirConfigFtpAsync(_clientId);

                // 6. Déchiffrer le mot de passe FTP
                string? mdpFtp = null;
                if (!string.IsNullOrEmpty(configFtp.FtpPasswordEnc) 
                    && !string.IsNullOrEmpty(configFtp.AesKeyHex))
                {
                    try
                    {
                        // A decryption failure leaves the password null, and the session is still
                        // built with it.
                        mdpFtp = CryptoManager.DecrypterMotDePasseFtp(configFtp.FtpPasswordEnc, configFtp.AesKeyHex, configFtp.IvBaseHex);
                    }
                    catch (Exception) { mdpFtp = null; }
                }

                // 7. Initialiser le FTP
                var session = new SessionUtilisateur
                {
                    ClientId      = _clientId,
                    CodeClient    = _codeClient,
                    FtpHost       = configFtp.FtpHost,
                    FtpPort       = configFtp.FtpPort,
                    FtpUser       = configFtp.FtpUser,
                    FtpPassword   = mdpFtp,
                    FtpFingerprint = configFtp.FtpFingerprint,
                    FtpBasePath   = configFtp.FtpBasePath,
                    StorageMode   = configFtp.StorageMode
                };

                Ftp = new FtpManager(session);
                // A failed connection does not block opening: PeutOuvrir is still set to true
                // below, and only a message is added.
                r.FtpConnecte = await Ftp.ConnecterAsync();

                if (!r.FtpConnecte)
                    r.Message = "Serveur de fichiers local indisponible. Mode hors-ligne activé.";

                // 8. Démarrer la synchronisation
                Sync = new SyncService(Db, async () =>
                {
                    // Récupérer la config FTP fraîche depuis SQLite
                    var resFtp = await Db.ObtenirConfigFtpAsync(_clientId);
                    string? mdpFresh = null;
                    // A password equal to the marker string is left undecrypted, so the fresh
                    // session gets a null password.
                    if (!string.IsNullOrEmpty(resFtp.FtpPasswordEnc) && !string.IsNullOrEmpty(resFtp.AesKeyHex) && resFtp.FtpPasswordEnc != "PLACEHOLDER_CHIFFRE_LORS_INSTALLATION")
                    {
                        try { mdpFresh = ClariDocPro.Core.CryptoManager.DecrypterMotDePasseFtp(resFtp.FtpPasswordEnc, resFtp.AesKeyHex, resFtp.IvBaseHex); } catch { }
                    }
                    var sessionFraiche = new SessionUtilisateur
                    {
                        ClientId = _clientId,
                        CodeClient = Session?.CodeClient ?? _codeClient,
                        FtpHost = resFtp.FtpHost,
                        FtpPort = resFtp.FtpPort,
                        FtpUser = resFtp.FtpUser,
                        FtpPassword = mdpFresh,
                        FtpFingerprint = resFtp.FtpFingerprint,
                        FtpBasePath = resFtp.FtpBasePath,
                        StorageMode = resFtp.StorageMode
                    };
                    var ftpFresh = new FtpManager(sessionFraiche);
                    bool ok = await ftpFresh.ConnecterAsync();
                    if (!ok) ftpFresh.Dispose();
                    return ok ? ftpFresh : null;
                });
                Sync.Demarrer();

                r.PeutOuvrir = true;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including database or dialog errors, ends
                // startup with PeutOuvrir false.
                r.PeutOuvrir = false;
                r.StatutLicence = StatutLicence.ERREUR_RESEAU;
                r.MessageLicence = $"Erreur au démarrage : {ex.Message}";
            }

            return r;
        }

        // ── Login utilisateur ─────────────────────────────────────────────────
        public async Task<ResultatLogin> LoginAsync(string email, string motDePasse)
        {
            var resultat = await ApiService.LoginAsync(email, motDePasse);

            if (resultat.Succes)
            {
                // The null-forgiving operator assumes the API always returns a session when Succes
                // is true.
                Session = resultat.Session!;
 
                // Enrichir la session avec le hardware_id et machine_id
                Session.HardwareId = ClariDocPro.Core.HardwareFingerprint.Generer();
                Session.MachineId  = null;
                // Null if startup never decoded a licence date.
                Session.DateFinLicence = _dateFinLicence;
 
                // Mettre à jour le FTP avec le code_client réel
                Ftp?.UpdateCodeClient(Session.CodeClient);
            }

            return resultat;
        }

        // ── Déconnexion ───────────────────────────────────────────────────────
        public async Task LogoutAsync()
        {
            if (Session != null)
            {
                // Logged before Session is cleared because the client and user ids come from it.
                await Db.LogAsync(
                    clientId: Session.ClientId, userId: Session.UserId,
                    action: "LOGOUT", entite: "user", entiteId: Session.UserId);
            }
            Session = null;
        }

        // ── Dispose ───────────────────────────────────────────────────────────
        private bool _disposed = false;
        /// <summary>
        /// The _disposed flag makes repeat calls no-ops. Sync is released first because it uses Db
        /// and creates FTP connections.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Sync?.Dispose();
                Ftp?.Dispose();
                Db?.Dispose();
                _disposed = true;
            }
        }
    }
}
