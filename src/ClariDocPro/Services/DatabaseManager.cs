/*
 * Manages the application's local SQLite database, a file named local_claridoc.db next to the
 * executable, through async methods over four tables: FTP encryption config, scanned files, logs
 * and a cached licence. The constructor creates the file and tables on first run and seeds one
 * config row, so the later config methods update that row instead of inserting. Every method opens
 * its own connection in a using block and closes it before returning, so no connection is shared
 * between calls. A file enters through EnregistrerFichierAsync as EN_ATTENTE, then
 * MettreAJourStatutUploadAsync changes its status; reaching VALIDE, like each LogAsync call, also
 * forwards the data to ApiService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Threading.Tasks;
using ClariDocPro.Models;
using ClariDocPro.Core;

namespace ClariDocPro.Services
{
    /// <summary>
    /// Holds only the file path and connection string; building an instance already touches the
    /// disk because the constructor creates the schema synchronously.
    /// </summary>
    public class DatabaseManager : IDisposable
    {
        private readonly string _connectionString;
        private readonly string _dbPath;
        private bool _disposed = false;

        /// <summary>
        /// The string argument is not read; the database location always comes from the application
        /// base directory, so each installation folder has its own database.
        /// </summary>
        public DatabaseManager(string _ignoredString = null)
        {
            // On prend le fichier local_claridoc.db situé dans le dossier de l'exécutable
            _dbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local_claridoc.db");
            _connectionString = "Data Source=" + _dbPath + ";Version=3;";

            // Runs synchronously inside the constructor so the tables exist before any async
            // method can query them.
            InitialiserBaseDeDonnees();
        }

        private void InitialiserBaseDeDonnees()
        {
            // Captured before CreateFile so the seed insert below runs only for a file created by
            // this call; an existing file with missing tables gets the tables but no config row.
            bool fichierExiste = System.IO.File.Exists(_dbPath);
            if (!fichierExiste)
            {
                // Creates an empty file that SQLite fills with its database structure on the first
                // write.
                SQLiteConnection.CreateFile(_dbPath);
            }

            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                // 1. Création des tables avec les types compatibles SQLite
                string sqlCreation = @"
                    CREATE TABLE IF NOT EXISTS config_encryption (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        client_id INTEGER,
                        aes_key_hex TEXT,
                        iv_base_hex TEXT,
                        ftp_password_enc TEXT,
                        ftp_host TEXT,
                        ftp_port INTEGER DEFAULT 21,
                        ftp_user TEXT,
                        ftp_fingerprint TEXT,
                        ftp_base_path TEXT DEFAULT '/ClariDoc_Cloud/',
                        storage_mode TEXT DEFAULT 'LOCAL'
                    );

                    CREATE TABLE IF NOT EXISTS fichiers (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        client_id INTEGER,
                        user_id INTEGER,
                        machine_id INTEGER,
                        nom_fichier TEXT,
                        type_fichier TEXT,
                        taille_octets INTEGER,
                        dossier_logique TEXT,
                        hash_fichier TEXT,
                        statut_upload TEXT DEFAULT 'EN_ATTENTE',
                        date_upload DATETIME,
                        chemin_ftp TEXT,
                        created_at DATETIME DEFAULT CURRENT_TIMESTAMP
                    );
                    
                    CREATE TABLE IF NOT EXISTS logs (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        client_id INTEGER,
                        user_id INTEGER,
                        action TEXT,
                        details TEXT,
                        created_at DATETIME DEFAULT CURRENT_TIMESTAMP
                    );

                    CREATE TABLE IF NOT EXISTS licence_locale (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        cle_chiffree TEXT,
                        aes_key_hex TEXT,
                        iv_hex TEXT,
                        updated_at DATETIME DEFAULT CURRENT_TIMESTAMP
                    );
                ";

                // All CREATE TABLE IF NOT EXISTS statements run in one command; on an existing
                // database they change nothing, and columns added to these definitions are not
                // applied to tables that already exist.
                using (var cmd = new SQLiteCommand(sqlCreation, conn))
                {
                    cmd.ExecuteNonQuery();
                }

                // 2. Insérer des paramètres par défaut si la base est toute neuve
                if (!fichierExiste)
                {
                    // Seeds the single config_encryption row with client_id 0 and empty key, IV
                    // and password fields; MettreAJourMotDePasseFtpAsync sees the empty key and
                    // generates one, and the config UPDATEs in this class then modify this row.
                    string sqlInit = @"
                        INSERT INTO config_encryption 
                        (client_id, aes_key_hex, iv_base_hex, ftp_host, ftp_port, ftp_user, ftp_password_enc) 
                        VALUES 
                        (0, '', '', '127.0.0.1', 21, 'claridoc_ftp', '');
                    ";
                    using (var cmd = new SQLiteCommand(sqlInit, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        // ==========================================
        // FONCTIONS LOCALES ASYNCHRONES
        // ==========================================

        public async Task<bool> TesterConnexionAsync()
        {
            // Only proves the file can be opened; any exception, such as a locked or unreadable
            // file, returns false instead of propagating.
            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    await conn.OpenAsync();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads only the row with the highest id. With no row at all, the returned object keeps
        /// its defaults: null strings and FtpPort 0.
        /// </summary>
        public async Task<ConfigFtpChiffree> ObtenirConfigFtpAsync(int clientId)
        {
            var config = new ConfigFtpChiffree();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
                SELECT
                    ftp_host, ftp_port, ftp_user,
                    ftp_password_enc, ftp_fingerprint, ftp_base_path,
                    aes_key_hex, iv_base_hex, storage_mode
                FROM config_encryption
                ORDER BY id DESC LIMIT 1", conn))
                {
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            // Each NULL column maps either to null or to the default the table
                            // itself declares: port 21, base path /ClariDoc_Cloud/ and storage
                            // mode LOCAL.
                            config.FtpHost = reader["ftp_host"] is DBNull ? null : reader["ftp_host"].ToString();
                            config.FtpPort = reader["ftp_port"] is DBNull ? 21 : Convert.ToInt32(reader["ftp_port"]);
                            config.FtpUser = reader["ftp_user"] is DBNull ? null : reader["ftp_user"].ToString();
                            config.FtpPasswordEnc = reader["ftp_password_enc"] is DBNull ? null : reader["ftp_password_enc"].ToString();
                            config.FtpFingerprint = reader["ftp_fingerprint"] is DBNull ? null : reader["ftp_fingerprint"].ToString();
                            config.FtpBasePath = reader["ftp_base_path"] is DBNull ? "/ClariDoc_Cloud/" : reader["ftp_base_path"].ToString();
                            config.AesKeyHex = reader["aes_key_hex"] is DBNull ? null : reader["aes_key_hex"].ToString();
                            config.IvBaseHex = reader["iv_base_hex"] is DBNull ? null : reader["iv_base_hex"].ToString();
                            config.StorageMode = reader["storage_mode"] is DBNull ? "LOCAL" : reader["storage_mode"].ToString();
                        }
                    }
                }
            }
            return config;
        }

        /// <summary>
        /// The UPDATE has no WHERE clause, so it writes every row of config_encryption; it returns
        /// true when at least one row exists and false on an empty table, where nothing is
        /// inserted.
        /// </summary>
        public async Task<bool> MettreAJourConfigFtpAsync(ConfigFtpChiffree config)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
                UPDATE config_encryption 
                SET ftp_host = @host, ftp_port = @port, ftp_user = @user, 
                    ftp_password_enc = @pass, ftp_fingerprint = @finger, 
                    ftp_base_path = @path, aes_key_hex = @aes, iv_base_hex = @iv,
                    storage_mode = @mode", conn))
                {
                    cmd.Parameters.AddWithValue("@host", config.FtpHost);
                    cmd.Parameters.AddWithValue("@port", config.FtpPort);
                    cmd.Parameters.AddWithValue("@user", config.FtpUser);
                    cmd.Parameters.AddWithValue("@pass", config.FtpPasswordEnc);
                    cmd.Parameters.AddWithValue("@finger", config.FtpFingerprint);
                    cmd.Parameters.AddWithValue("@path", config.FtpBasePath);
                    cmd.Parameters.AddWithValue("@aes", config.AesKeyHex);
                    cmd.Parameters.AddWithValue("@iv", config.IvBaseHex);
                    // A null StorageMode is stored as LOCAL, matching the column default; the
                    // other fields are bound exactly as the config object holds them.
                    cmd.Parameters.AddWithValue("@mode", config.StorageMode ?? "LOCAL");

                    int rows = await cmd.ExecuteNonQueryAsync();
                    return rows > 0;
                }
            }
        }

        /// <summary>
        /// Ensures keys exist, encrypts the new password with them, then stores the ciphertext; the
        /// keys are persisted first so the stored ciphertext always matches the stored key and IV.
        /// </summary>
        public async Task<bool> MettreAJourMotDePasseFtpAsync(int clientId, string nouveauMotDePasseClair)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                await conn.OpenAsync();

                // 1. On récupère les clés AES 'vierges' de la client_db
                string sqlCles = "SELECT aes_key_hex, iv_base_hex FROM config_encryption ORDER BY id DESC LIMIT 1";
                string aesKeyHex = null;
                string ivHex = null;

                using (var cmdCles = new SQLiteCommand(sqlCles, conn))
                using (var reader = await cmdCles.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        // Convert.ToString turns a NULL column into an empty string, so a NULL key
                        // and an empty key both take the generation branch below.
                        aesKeyHex = Convert.ToString(reader["aes_key_hex"]);
                        ivHex = Convert.ToString(reader["iv_base_hex"]);
                    }
                }

                // 2. (AUTO-GUÉRISON) Si clé vide, on génère les clés AES et les met à jour !
                if (string.IsNullOrEmpty(aesKeyHex))
                {
                    // CryptoManager supplies key and IV together; both are written to every config
                    // row before encrypting, so a later read of the config returns the pair used
                    // for this password.
                    var clees = CryptoManager.GenererNouvellesCles();
                    aesKeyHex = clees.AesKeyHex;
                    ivHex = clees.IvHex;

                    string sqlUpdateCles = "UPDATE config_encryption SET aes_key_hex = @aes, iv_base_hex = @iv";
                    using (var cmdUpdateCles = new SQLiteCommand(sqlUpdateCles, conn))
                    {
                        cmdUpdateCles.Parameters.AddWithValue("@aes", aesKeyHex);
                        cmdUpdateCles.Parameters.AddWithValue("@iv", ivHex);
                        await cmdUpdateCles.ExecuteNonQueryAsync();
                    }
                }

                // 3. Chiffrement AES du nouveau mot de passe FTP avec la C# AES
                string nouveauPasswordEnc = CryptoManager.ChiffrerMotDePasseFtp(nouveauMotDePasseClair, aesKeyHex, ivHex);

                // 4. Mise à jour du champ ftp_password_enc
                string sqlUpdate = "UPDATE config_encryption SET ftp_password_enc = @PasswordEnc";
                // Also without a WHERE clause, so every config row receives the new ciphertext;
                // the result is true when at least one row was updated.
                using (var cmdUpdate = new SQLiteCommand(sqlUpdate, conn))
                {
                    cmdUpdate.Parameters.AddWithValue("@PasswordEnc", nouveauPasswordEnc);
                    int rows = await cmdUpdate.ExecuteNonQueryAsync();
                    return rows > 0;
                }
            }
        }

        /// <summary>
        /// Inserts the row as EN_ATTENTE and returns its new id from the same command; null
        /// machineId, size and hash are bound as DBNull so those columns hold NULL.
        /// </summary>
        public async Task<int> EnregistrerFichierAsync(
            int clientId, int userId, int? machineId,
            string nomFichier, string typeFichier,
            long? tailleOctets, string dossierLogique,
            string hashFichier = null)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
                INSERT INTO fichiers
                    (client_id, user_id, machine_id, nom_fichier, type_fichier,
                     taille_octets, dossier_logique, hash_fichier, statut_upload)
                VALUES
                    (@ClientId, @UserId, @MachineId, @NomFichier, @TypeFichier,
                     @TailleOctets, @DossierLogique, @HashFichier, 'EN_ATTENTE');
                SELECT last_insert_rowid();", conn))
                {
                    cmd.Parameters.AddWithValue("@ClientId", clientId);
                    cmd.Parameters.AddWithValue("@UserId", userId);
                    cmd.Parameters.AddWithValue("@MachineId", (object)machineId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@NomFichier", nomFichier);
                    cmd.Parameters.AddWithValue("@TypeFichier", typeFichier);
                    cmd.Parameters.AddWithValue("@TailleOctets", (object)tailleOctets ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@DossierLogique", dossierLogique);
                    cmd.Parameters.AddWithValue("@HashFichier", (object)hashFichier ?? DBNull.Value);

                    // The command runs the INSERT then SELECT last_insert_rowid(); ExecuteScalar
                    // returns the first column of that SELECT's row, and since both run on the
                    // same connection it is the id just inserted, e.g. 1 for the first row of a
                    // fresh table.
                    return Convert.ToInt32(await cmd.ExecuteScalarAsync());
                }
            }
        }

        /// <summary>
        /// Sets the status and, when a path is given, the FTP path; date_upload changes only when
        /// the new status is VALIDE. Example: any other status with a null path keeps the previous
        /// chemin_ftp and date_upload.
        /// </summary>
        public async Task MettreAJourStatutUploadAsync(int fichierId, string statut, string cheminFtp = null)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
                UPDATE fichiers
                SET statut_upload = @Statut,
                    chemin_ftp    = COALESCE(@CheminFtp, chemin_ftp),
                    date_upload   = CASE WHEN @Statut = 'VALIDE' THEN CURRENT_TIMESTAMP ELSE date_upload END
                WHERE id = @FichierId", conn))
                {
                    cmd.Parameters.AddWithValue("@Statut", statut);
                    // NULL makes COALESCE keep the stored chemin_ftp, so a status-only update
                    // never erases a path set earlier.
                    cmd.Parameters.AddWithValue("@CheminFtp", (object)cheminFtp ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@FichierId", fichierId);
                    await cmd.ExecuteNonQueryAsync();

                    // SYNCHRONISATION CLOUD : Déclencher l'enregistrement sur la base distante si l'upload FTP a réussi !
                    if (statut == "VALIDE")
                    {
                        // Re-reads the row on the same connection so the values sent out are those
                        // now stored, including a path from an earlier call; nothing is sent if
                        // fichierId matched no row.
                        using (var cmdSelect = new SQLiteCommand("SELECT nom_fichier, type_fichier, taille_octets, chemin_ftp FROM fichiers WHERE id = @FichierId", conn))
                        {
                            cmdSelect.Parameters.AddWithValue("@FichierId", fichierId);
                            using (var reader = await cmdSelect.ExecuteReaderAsync())
                            {
                                if (await reader.ReadAsync())
                                {
                                    string nom = reader["nom_fichier"].ToString();
                                    string type = reader["type_fichier"].ToString();
                                    // A NULL size is sent as 0, and a NULL stored path falls back
                                    // to the cheminFtp argument, which may itself be null.
                                    long taille = reader["taille_octets"] != DBNull.Value ? Convert.ToInt64(reader["taille_octets"]) : 0;
                                    string chemin = reader["chemin_ftp"] != DBNull.Value ? reader["chemin_ftp"].ToString() : cheminFtp;
                                    
                                    // Awaited outside any try, so an exception here reaches the
                                    // caller after the local status change is already written.
                                    await ApiService.EnregistrerFichierAsync(nom, type, taille, statut, chemin);
                                    // Started without awaiting, so its result is not observed
                                    // here; the action name is SCAN_ plus the upper-cased type,
                                    // e.g. type pdf gives SCAN_PDF.
                                    _ = ApiService.EnvoyerLogAsync("SCAN_" + type.ToUpper(), "Document '" + nom + "' synchronisé avec succès vers " + chemin + ".", nom, type.ToUpper());
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a row with that id was removed and false when the id is unknown.
        /// </summary>
        public async Task<bool> SupprimerFichierAsync(int fichierId, int clientId, int userId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand("DELETE FROM fichiers WHERE id = @FichierId", conn))
                {
                    cmd.Parameters.AddWithValue("@FichierId", fichierId);
                    int rows = await cmd.ExecuteNonQueryAsync();
                    return rows > 0;
                }
            }
        }

        /// <summary>
        /// Null or empty dossierLogique or statut means no filter on that column; results come
        /// newest first by created_at.
        /// </summary>
        public async Task<List<InfoFichier>> ListerFichiersAsync(
            int clientId, string dossierLogique = null, string statut = null)
        {
            var liste = new List<InfoFichier>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                await conn.OpenAsync();
                string sql = @"
                SELECT f.id, f.nom_fichier, f.type_fichier, f.taille_octets,
                       f.dossier_logique, f.statut_upload, f.date_upload,
                       f.chemin_ftp, f.created_at, 'Local User' AS scanne_par_nom
                FROM fichiers f
                WHERE 1=1";

                // The base query's WHERE 1=1 lets each filter be appended with AND in any order;
                // parameters are added below under the same conditions, so every placeholder in
                // the SQL gets a value.
                if (!string.IsNullOrEmpty(dossierLogique)) sql += " AND f.dossier_logique = @DossierLogique";
                if (!string.IsNullOrEmpty(statut)) sql += " AND f.statut_upload = @Statut";

                sql += " ORDER BY f.created_at DESC";

                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    if (!string.IsNullOrEmpty(dossierLogique)) cmd.Parameters.AddWithValue("@DossierLogique", dossierLogique);
                    if (!string.IsNullOrEmpty(statut)) cmd.Parameters.AddWithValue("@Statut", statut);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Nullable columns are checked with IsDBNull first; created_at and
                            // statut_upload are read directly because their column defaults fill
                            // them on insert.
                            liste.Add(new InfoFichier
                            {
                                Id = Convert.ToInt32(reader["id"]),
                                NomFichier = Convert.ToString(reader["nom_fichier"]),
                                TypeFichier = Convert.ToString(reader["type_fichier"]),
                                TailleOctets = reader.IsDBNull(reader.GetOrdinal("taille_octets")) ? null : (long?)Convert.ToInt64(reader["taille_octets"]),
                                DossierLogique = reader.IsDBNull(reader.GetOrdinal("dossier_logique")) ? null : Convert.ToString(reader["dossier_logique"]),
                                StatutUpload = Convert.ToString(reader["statut_upload"]),
                                DateUpload = reader.IsDBNull(reader.GetOrdinal("date_upload")) ? null : (DateTime?)Convert.ToDateTime(reader["date_upload"]),
                                CheminFtp = reader.IsDBNull(reader.GetOrdinal("chemin_ftp")) ? null : Convert.ToString(reader["chemin_ftp"]),
                                DateCreation = Convert.ToDateTime(reader["created_at"]),
                                ScanneParNom = Convert.ToString(reader["scanne_par_nom"])
                            });
                        }
                    }
                }
            }
            return liste;
        }

        /// <summary>
        /// Writes client, user, action and a composed details string; any exception, local or from
        /// starting the remote send, is swallowed so logging never fails the caller.
        /// </summary>
        public async Task LogAsync(
            int? clientId, int? userId, int? machineId = null, int? teamId = null,
            string action = null, string entite = null, int? entiteId = null,
            string details = null, string ip = null, string resultat = null)
        {
            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    await conn.OpenAsync();
                    using (var cmd = new SQLiteCommand("INSERT INTO logs (client_id, user_id, action, details) VALUES (@c, @u, @a, @d)", conn))
                    {
                        // Null ids are stored as 0, not as NULL.
                        cmd.Parameters.AddWithValue("@c", clientId ?? 0);
                        cmd.Parameters.AddWithValue("@u", userId ?? 0);
                        cmd.Parameters.AddWithValue("@a", action);
                        // Example: entite FICHIER, entiteId 12, details ok and resultat SUCCES
                        // give "FICHIER 12 | ok | SUCCES"; null parts become empty while the
                        // separators stay.
                        cmd.Parameters.AddWithValue("@d", $"{entite} {entiteId} | {details} | {resultat}");
                        // The remote copy below starts only after this local insert succeeds and
                        // is not awaited, so its outcome is not observed here.
                        await cmd.ExecuteNonQueryAsync();

                        // SYNCHRONISATION CLOUD : Déclencher l'enregistrement sur la base distante !
                        _ = ApiService.EnvoyerLogAsync(action, details + " (" + resultat + ")", "", "");
                    }
                }
            }
            catch { }
        }

        // ==========================================
        // GESTION LICENCE LOCALE POUR MISE HORS-LIGNE
        // ==========================================

        public async Task SauvegarderLicenceLocaleAsync(string cleChiffree, string aesKeyHex, string ivHex)
        {
            // Runs the synchronous SQLite calls inside Task.Run; deleting before inserting leaves
            // at most one licence row, the one just saved.
            await Task.Run(() =>
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    using (var cmdDelete = new SQLiteCommand("DELETE FROM licence_locale", conn))
                    {
                        cmdDelete.ExecuteNonQuery();
                    }
                    string sqlInsert = @"INSERT INTO licence_locale (cle_chiffree, aes_key_hex, iv_hex, updated_at) 
                                   VALUES (@cle, @aes, @iv, CURRENT_TIMESTAMP)";
                    using (var cmdInsert = new SQLiteCommand(sqlInsert, conn))
                    {
                        cmdInsert.Parameters.AddWithValue("@cle", cleChiffree);
                        cmdInsert.Parameters.AddWithValue("@aes", aesKeyHex);
                        cmdInsert.Parameters.AddWithValue("@iv", ivHex);
                        cmdInsert.ExecuteNonQuery();
                    }
                }
            });
        }

        public async Task<dynamic> GetLicenceLocaleAsync()
        {
            // Returns an anonymous object typed as dynamic, or null when no licence was saved;
            // callers read CleChiffree, AesKeyHex and IvHex by name.
            return await Task.Run<object>(() =>
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    // Creates the table if needed so this read works even when the table is
                    // missing from the database file.
                    string sqlCreate = @"CREATE TABLE IF NOT EXISTS licence_locale (id INTEGER PRIMARY KEY AUTOINCREMENT, cle_chiffree TEXT, aes_key_hex TEXT, iv_hex TEXT, updated_at DATETIME DEFAULT CURRENT_TIMESTAMP);";
                    using (var cmdCreate = new SQLiteCommand(sqlCreate, conn))
                    {
                        cmdCreate.ExecuteNonQuery();
                    }
                    using (var cmd = new SQLiteCommand("SELECT cle_chiffree, aes_key_hex, iv_hex FROM licence_locale ORDER BY id DESC LIMIT 1", conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // NULL columns become empty strings through ToString, so callers
                                // never receive null for these three properties.
                                return new
                                {
                                    CleChiffree = reader["cle_chiffree"].ToString(),
                                    AesKeyHex = reader["aes_key_hex"].ToString(),
                                    IvHex = reader["iv_hex"].ToString()
                                };
                            }
                        }
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Only sets the flag; connections are opened and closed inside each method, so no
        /// connection stays open between calls.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
    }
}
