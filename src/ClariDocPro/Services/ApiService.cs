/*
 * Wraps a REST backend behind static async methods for login, licence checks, user, machine and
 * client administration, activity logs, file records, SFTP settings and dashboard figures. One
 * shared HttpClient carries every request, and assigning Token (as LoginAsync does on success)
 * installs or clears the Bearer header on it, so every later call from any caller runs with that
 * identity. Each method serializes a JSON body with Newtonsoft, sends it to BaseUrl plus a
 * relative path, and turns the reply into a bool, a DataTable, a dynamic or anonymous object, or
 * an exception. Failures are reported in different ways: the user, machine, log and file lists
 * throw, the client list returns an empty table, most changes return false, and user creation
 * throws with the server's message. GetDashboardStatsAsync builds its figures from the user and
 * file list fetches.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using ClariDocPro.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClariDocPro.Services
{
    public static class ApiService
    {
        /// <summary>
        /// Static and process-wide, so its DefaultRequestHeaders, including the Authorization
        /// header set through Token, apply to every request this class sends.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Backing field for Token; it stays null until a login stores the access token.
        /// </summary>
        private static string _jwtToken = null;
        /// <summary>
        /// Read at each call when building the URL, so a new value affects only later requests;
        /// paths are appended with a leading slash, so a value ending in a slash yields a double
        /// slash.
        /// </summary>
        public static string BaseUrl { get; set; } = "http://127.0.0.1:8000/api";

        public static string Token
        {
            get => _jwtToken;
            // Keeps the shared header in step with the field: a non-empty value becomes "Bearer
            // <value>", while null or empty removes the header, so later requests go out
            // unauthenticated.
            set
            {
                _jwtToken = value;
                if (!string.IsNullOrEmpty(_jwtToken))
                {
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
                }
                else
                {
                    _httpClient.DefaultRequestHeaders.Authorization = null;
                }
            }
        }

        /// <summary>
        /// Posts the credentials; on a 2xx reply it stores the "access" token and builds a session
        /// from the optional "user" object, otherwise it reports the status. Any exception is
        /// turned into a failed result, so the caller always gets a ResultatLogin back.
        /// </summary>
        public static async Task<ResultatLogin> LoginAsync(string username, string password)
        {
            // Starts as a failure so that every path that doesn't reach the success branch returns
            // Succes false.
            ResultatLogin res = new ResultatLogin { Succes = false };
            try
            {
                var payload = new { username = username, password = password };
                var jsonPayload = JsonConvert.SerializeObject(payload);
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{BaseUrl}/auth/login/", content);
                
                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    // Parsed as a dynamic JSON object, so a missing property reads as null instead
                    // of throwing.
                    dynamic data = JsonConvert.DeserializeObject(responseString);
                    
                    // Set before the user object is read, so requests are authenticated even when
                    // "user" is absent; a reply without "access" assigns null, which clears the
                    // header.
                    Token = data.access;

                    // When "user" is missing this session keeps whatever its constructor gives,
                    // yet the login still counts as successful.
                    SessionUtilisateur session = new SessionUtilisateur();
                    
                    if (data.user != null)
                    {
                        // Fallbacks for absent fields: id 0, email and last name fall back to the
                        // login name, first name becomes empty and role becomes "USER".
                        session.UserId = data.user.id != null ? (int)data.user.id : 0;
                        session.Email = data.user.email != null ? data.user.email.ToString() : username;
                        session.Prenom = data.user.first_name != null ? data.user.first_name.ToString() : "";
                        session.Nom = data.user.last_name != null ? data.user.last_name.ToString() : username;
                        session.Role = data.user.role != null ? data.user.role.ToString() : "USER";
                        // ClientId is set only when the reply carries a client; otherwise it keeps
                        // its default.
                        if (data.user.client != null)
                            session.ClientId = (int)data.user.client;
                        
                        string clientNomFull = data.user.client_nom != null ? data.user.client_nom.ToString() : "";
                        
                        // EXTRAIRE LE NOM DE LA SOCIETE ET LE CODE CLIENT
                        var match = System.Text.RegularExpressions.Regex.Match(clientNomFull, @"^(.+?)\s*\(([^)]+)\)$");
                        // client_nom is split as "Name (CODE)" when it ends in a parenthesised
                        // part: "Acme Services (C042)" gives NomSociete "Acme Services" and
                        // CodeClient "C042", and "Nom (A) (B)" gives "Nom (A)" and "B", because
                        // the code group cannot contain ")" and must sit at the end.
                        if (match.Success)
                        {
                            session.NomSociete = match.Groups[1].Value.Trim();
                            session.CodeClient = match.Groups[2].Value.Trim();
                        }
                        else
                        {
                            // No trailing parentheses: the whole string becomes the company name
                            // and CodeClient is left unset.
                            session.NomSociete = clientNomFull;
                        }
                    }

                    res.Succes = true;
                    res.Session = session;
                    res.Message = "Connexion réussie via API.";
                }
                else
                {
                    // Non-2xx replies show a blocking message box with the raw body and return
                    // Succes false; only a 401 gets the wording about wrong credentials.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        string errorBody = await response.Content.ReadAsStringAsync();
                        res.Message = "Identifiants incorrects ou compte non autorisé.";
                        System.Windows.Forms.MessageBox.Show("Le serveur a refusé la connexion (401).\nRéponse brute : " + errorBody, "Erreur Authentification");
                    }
                    else
                    {
                        string errorBody = await response.Content.ReadAsStringAsync();
                        res.Message = $"Erreur serveur: {response.StatusCode}";
                        System.Windows.Forms.MessageBox.Show($"Erreur {response.StatusCode} :\n{errorBody}", "Erreur Serveur");
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and JSON parse errors end here without a message box,
                // so the reason reaches the caller only through Message.
                res.Message = "Erreur de connexion à l'API: " + ex.Message;
                return res;
            }
        }

        /// <summary>
        /// Posts the hardware id and optional activation code and returns an anonymous object typed
        /// as object, so callers must read its properties dynamically. A success result carries
        /// status, client and key fields; failure results carry only Success, Statut and Message,
        /// and exceptions are never thrown out.
        /// </summary>
        public static async Task<object> VerifierLicenceHybrideAsync(string hardwareId, string codeActivation = null)
        {
            try
            {
                // A null activation code is serialized as JSON null, because Newtonsoft includes
                // null members by default.
                var payload = new { hardware_id = hardwareId, code_activation = codeActivation };
                string jsonPayload = JsonConvert.SerializeObject(payload);
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await _httpClient.PostAsync($"{BaseUrl}/startup/verify/", content);
                // The body is read before the status check so both branches can use it.
                string responseString = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    dynamic data = JsonConvert.DeserializeObject(responseString);

                    // Each ?.ToString() yields null for a missing field, while ClientId is passed
                    // on as the raw dynamic value rather than converted to int.
                    return new
                    {
                        Success = true,
                        Statut = data.statut?.ToString(),
                        Message = "Licence valide.",
                        ClientId = data.client_id,
                        ClientNom = data.client_nom?.ToString(),
                        CleChiffree = data.cle_chiffree?.ToString(),
                        AesKeyHex = data.aes_key_hex?.ToString(),
                        IvHex = data.iv_hex?.ToString()
                    };
                }
                else
                {
                    dynamic errorData = null;
                    // The error body may not be JSON, such as an HTML page; the parse failure is
                    // ignored and the message falls back to the code, so a 500 gives "Le serveur a
                    // renvoyé une erreur 500".
                    try
                    {
                        errorData = JsonConvert.DeserializeObject(responseString);
                    }
                    catch { }

                    string msg = (errorData != null && errorData.message != null)
                        ? errorData.message.ToString()
                        : "Le serveur a renvoyé une erreur " + ((int)response.StatusCode);

                    // Log the raw error response for debugging
                    try {
                        // Written to a path relative to the current directory, replacing the
                        // previous content each time; any write failure is ignored.
                        System.IO.File.WriteAllText("api_debug.log", "ERREUR SERVEUR (" + response.StatusCode + "): " + responseString);
                    } catch { }

                    return new
                    {
                        Success = false,
                        Statut = (errorData != null && errorData.statut != null) ? errorData.statut.ToString() : "ERREUR_SERVEUR",
                        Message = msg
                    };
                }
            }
            catch (Exception ex)
            {
                // Produire un log pour donner plus d'infos (ex: connexion refusée TCP)
                string detail = ex.Message;
                // Adds the inner exception's text because HttpClient wraps lower-level connection
                // errors inside HttpRequestException.
                if (ex.InnerException != null) detail += " -> " + ex.InnerException.Message;
                try { System.IO.File.WriteAllText("api_debug.log", "ERREUR RÉSEAU: " + detail); } catch { }

                return new
                {
                    Success = false,
                    Statut = "ERREUR_RESEAU",
                    Message = "Erreur de connexion au serveur API.\n\nDétails : " + detail + "\n\nVérifiez que le serveur Django est bien lancé sur http://127.0.0.1:8000"
                };
            }
        }

        // MODÉRATION UTILISATEURS
        public static async Task<DataTable> GetUtilisateursDataTableAsync()
        {
            // Accepts either a paginated object holding "results" or a bare array; a non-2xx
            // reply, an exception or a body that can't be converted all fall through to the throw
            // below.
            try
            {
                var response = await _httpClient.GetAsync($"{BaseUrl}/users/");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Parsed once as a generic token only to tell an object apart from an array
                    // before converting to a DataTable.
                    var token = JToken.Parse(json);
                    if (token is JObject obj && obj["results"] != null)
                    {
                        return JsonConvert.DeserializeObject<DataTable>(obj["results"].ToString());
                    }
                    return JsonConvert.DeserializeObject<DataTable>(json);
                }
            }
            catch { }
            throw new Exception("Le serveur n'a pas renvoyé la liste des utilisateurs."); // Une liste vide passerait pour une vraie
        }

        /// <summary>
        /// Splits the full name at the first space only, so "Jean Paul Martin" gives first name
        /// "Jean" and last name "Paul Martin", and a single word leaves the last name empty.
        /// </summary>
        public static async Task<bool> AjouterUtilisateurAsync(string prenomNom, string email, string password, string role, int clientId)
        {
            string[] parts = prenomNom.Trim().Split(new char[] { ' ' }, 2);
            string firstName = parts[0];
            string lastName = parts.Length > 1 ? parts[1] : "";

            // The email doubles as the username, and a clientId of zero or less sends client as
            // null.
            var payload = new
            {
                email = email,
                username = email,
                password = password,
                first_name = firstName,
                last_name = lastName,
                role = role,
                client = clientId > 0 ? (int?)clientId : null
            };

            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            // Outside any try, so connection errors reach the caller as the original exception,
            // unlike most other methods here.
            var response = await _httpClient.PostAsync($"{BaseUrl}/users/", content);
            
            if (!response.IsSuccessStatusCode)
            {
                string raw = await response.Content.ReadAsStringAsync();
                string message = "Erreur lors de la création de l'utilisateur.";

                try
                {
                    // Validation errors map a field to a list of messages; the first present key
                    // in the order username, email, password, role, message, detail wins and only
                    // its first entry is shown, so {"email":["déjà utilisé"]} gives "Email : déjà
                    // utilisé".
                    dynamic err = JsonConvert.DeserializeObject<object>(raw);
                    if (err != null)
                    {
                        if (err.username != null)
                            message = "Identifiant : " + err.username[0];
                        else if (err.email != null)
                            message = "Email : " + err.email[0];
                        else if (err.password != null)
                            message = "Mot de passe : " + err.password[0];
                        else if (err.role != null)
                            message = "Rôle : " + err.role[0];
                        else if (err.message != null)
                            message = (string)err.message;
                        else if (err.detail != null)
                            message = (string)err.detail;
                        else
                            message = "Erreur technique : " + raw;
                    }
                }
                catch
                {
                    // Reached when the body is not JSON or a field does not have the expected
                    // shape, so only the status code is reported.
                    message = "Erreur serveur : " + response.StatusCode;
                }

                // Failure always ends in this throw, so the method either returns true or throws.
                throw new Exception(message);
            }

            return true;
        }

        public static async Task<bool> ModifierStatutUtilisateurAsync(int userId, bool isActive)
        {
            try
            {
                var content = new StringContent("{}", Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{BaseUrl}/users/{userId}/toggle_active/", content);
                // Returns false on a non-2xx reply or an exception; no detail about the failure
                // reaches the caller.
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<bool> SupprimerUtilisateurAsync(int userId)
        {
            try
            {
                // Any non-2xx reply or exception returns false, so a missing user and a network
                // failure look the same to the caller.
                var response = await _httpClient.DeleteAsync($"{BaseUrl}/users/{userId}/");
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<bool> ResetMotDePasseAsync(int userId, string nouveauMdp)
        {
            try
            {
                var payload = new { password = nouveauMdp };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                // PATCH carries only the password field, so the user's other attributes are left
                // as they are.
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), $"{BaseUrl}/users/{userId}/") { Content = content };
                var response = await _httpClient.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<bool> ChangePasswordAsync(string newPassword)
        {
            try
            {
                var payload = new { password = newPassword };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                // The URL names no user, so the change applies to whoever the Bearer token set
                // through Token identifies.
                var response = await _httpClient.PostAsync($"{BaseUrl}/users/change_password/", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<dynamic> GetConfigFtpAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{BaseUrl}/config/");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Returns a dynamic JSON object, or null on any failure, so callers must check
                    // for null before reading fields.
                    return JsonConvert.DeserializeObject<object>(json);
                }
            }
            catch { }
            return null;
        }

        public static async Task<bool> UpdateConfigFtpAsync(string host, string user, string encPass, string path, string fingerprint)
        {
            try
            {
                var payload = new { sftp_host = host, sftp_user = user, sftp_pass = encPass, sftp_path = path, sftp_fingerprint = fingerprint };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                // PUT sends all five settings together, with the password passed exactly as given
                // in encPass.
                var response = await _httpClient.PutAsync($"{BaseUrl}/config/", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<DataTable> GetMachinesAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{BaseUrl}/machines/");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Expects a bare JSON array; unlike the user, log and file lists there is no
                    // "results" unwrapping, so a paginated object fails to convert and ends in the
                    // exception.
                    return JsonConvert.DeserializeObject<DataTable>(json);
                }
            }
            catch { }
            throw new Exception("Le serveur n'a pas renvoyé la liste des appareils.");
        }

        public static async Task<bool> ToggleMachineActiveAsync(int machineId)
        {
            try
            {
                var content = new StringContent("{}", Encoding.UTF8, "application/json");
                // The body is an empty object; the outcome is reduced to the success flag.
                var response = await _httpClient.PostAsync($"{BaseUrl}/machines/{machineId}/toggle_active/", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // GESTION DES CLIENTS
        public static async Task<DataTable> GetClientsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{BaseUrl}/clients/");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Any failure returns an empty table instead of throwing, so an empty grid can
                    // mean either no clients or a failed call.
                    return JsonConvert.DeserializeObject<DataTable>(json);
                }
            }
            catch { }
            return new DataTable();
        }

        public static async Task<int> AjouterClientAsync(string nom, string code, DateTime dateFin, int maxMachines)
        {
            try
            {
                // Only name and code go into the creation request; the end date and machine limit
                // are sent in a second call once the id is known.
                var payload = new { nom = nom, code_client = code };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{BaseUrl}/clients/", content);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    dynamic data = JsonConvert.DeserializeObject(json);
                    // The new id must convert to int; if it does not, the exception is swallowed
                    // and 0 is returned.
                    int clientId = data.id;
                    // The licence call's result is ignored, so a returned id does not prove the
                    // licence was updated; 0 always means the client itself was not created.
                    await ProlongerAbonnementClientAsync(clientId, dateFin, maxMachines);
                    return clientId;
                }
            }
            catch { }
            return 0;
        }

        public static async Task<bool> ProlongerAbonnementClientAsync(int clientId, DateTime dateFin, int maxMachines)
        {
            try
            {
                // The date goes out as four-digit year, month and day joined by hyphens, with the
                // time of day dropped.
                var payload = new { date_expiration = dateFin.ToString("yyyy-MM-dd"), max_machines = maxMachines };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                // On utilise PATCH pour modifier uniquement les champs spécifiés sur l'objet Licence associé au Client
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), $"{BaseUrl}/licences/{clientId}/") { Content = content };
                // The licence is addressed by the client id, and PATCH sends only these two
                // fields.
                var response = await _httpClient.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<bool> SupprimerClientAsync(int clientId)
        {
            try
            {
                var response = await _httpClient.DeleteAsync($"{BaseUrl}/clients/{clientId}/");
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<bool> ModifierStatutClientAsync(int clientId, string statut)
        {
            try
            {
                // Only the exact, case-sensitive string "ACTIF" gives true; any other value,
                // including null, deactivates the client.
                bool isActive = (statut == "ACTIF");
                var payload = new { is_active = isActive };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), $"{BaseUrl}/clients/{clientId}/") { Content = content };
                var response = await _httpClient.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<bool> ReinitialiserPostesClientAsync(int clientId)
        {
            try
            {
                var content = new StringContent("{}", Encoding.UTF8, "application/json");
                // An empty object is posted; the outcome is reduced to the success flag.
                var response = await _httpClient.PostAsync($"{BaseUrl}/clients/{clientId}/reset_machines/", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // HISTORIQUES ET FICHIERS
        public static async Task<bool> EnvoyerLogAsync(string action, string details = "", string nomFichier = "", string typeDocument = "")
        {
            try
            {
                // Empty file name or document type are sent as JSON null rather than "", while
                // details is sent as given.
                var payload = new { action = action, details = details, nom_fichier = string.IsNullOrEmpty(nomFichier) ? null : nomFichier, type_document = string.IsNullOrEmpty(typeDocument) ? null : typeDocument };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{BaseUrl}/logs/", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<bool> EnregistrerFichierAsync(string nomFichier, string typeFichier, long tailleOctets, string statutUpload, string cheminFtp = "")
        {
            try
            {
                // Unlike EnvoyerLogAsync, an empty cheminFtp is sent as an empty string, not null.
                var payload = new
                {
                    nom = nomFichier,
                    type_fichier = typeFichier,
                    taille_octets = tailleOctets,
                    statut = statutUpload,
                    chemin_ftp = cheminFtp
                };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{BaseUrl}/fichiers/", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public static async Task<DataTable> GetLogsAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{BaseUrl}/logs/");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Same handling as the user list: a paginated object is unwrapped through
                    // "results", a bare array is converted directly, and any failure ends in the
                    // throw.
                    var token = JToken.Parse(json);
                    if (token is JObject obj && obj["results"] != null)
                    {
                        return JsonConvert.DeserializeObject<DataTable>(obj["results"].ToString());
                    }
                    return JsonConvert.DeserializeObject<DataTable>(json);
                }
            }
            catch { }
            throw new Exception("Le serveur n'a pas renvoyé le journal.");
        }

        public static async Task<DataTable> GetFichiersAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{BaseUrl}/fichiers/");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Same two accepted shapes as the user and log lists; GetDashboardStatsAsync
                    // relies on this table's taille_octets and created_at columns.
                    var token = JToken.Parse(json);
                    if (token is JObject obj && obj["results"] != null)
                    {
                        return JsonConvert.DeserializeObject<DataTable>(obj["results"].ToString());
                    }
                    return JsonConvert.DeserializeObject<DataTable>(json);
                }
            }
            catch { }
            throw new Exception("Le serveur n'a pas renvoyé la liste des fichiers.");
        }

        public static async Task<dynamic> GetDashboardStatsAsync()
        {
            // Both fetches throw on failure, and either exception lands in the catch below, which
            // returns "-" for every figure; callers therefore receive ints in one case and strings
            // in the other and need dynamic access.
            try
            {
                var users = await GetUtilisateursDataTableAsync();
                var fichiers = await GetFichiersAsync();
                
                // fichiers can be null only when the body converts to null, for example a literal
                // null.
                int filesCount = fichiers?.Rows.Count ?? 0;
                long totalSize = 0;
                int scansAujourdhui = 0, scansMois = 0;
                if (fichiers != null)
                {
                    foreach (DataRow row in fichiers.Rows)
                    {
                        // With an empty list there are no rows, so these columns are never read
                        // even if the table has none.
                        if (row["taille_octets"] != DBNull.Value)
                            totalSize += Convert.ToInt64(row["taille_octets"]);
                        if (row["created_at"] != DBNull.Value)
                        {
                            DateTime dateFich = Convert.ToDateTime(row["created_at"]);
                            if (dateFich.Date == DateTime.Today) scansAujourdhui++;
                            // A file created today counts in both the daily and the monthly
                            // totals.
                            if (dateFich.Year == DateTime.Today.Year && dateFich.Month == DateTime.Today.Month) scansMois++;
                        }
                    }
                }
                int usersActifs = 0;
                if (users != null)
                {
                    foreach (DataRow u in users.Rows)
                    {
                        // A user is counted as active only when the cell holds a bool true; any
                        // other type is skipped.
                        if (u["is_active"] is bool actif && actif) usersActifs++;
                    }
                }

                DataTable dtHist = new DataTable();
                dtHist.Columns.Add("jour", typeof(DateTime));
                dtHist.Columns.Add("nb", typeof(int));
                
                // i runs from 6 down to 0, so the seven rows go oldest first and end with today;
                // each day scans every file again, so the work is seven times the file count.
                for (int i = 6; i >= 0; i--)
                {
                    DateTime jour = DateTime.Today.AddDays(-i);
                    int nb = 0;
                    if (fichiers != null)
                    {
                        foreach (DataRow r in fichiers.Rows)
                        {
                            if (r["created_at"] != DBNull.Value)
                            {
                                DateTime dateFich = Convert.ToDateTime(r["created_at"]);
                                if (dateFich.Date == jour.Date) nb++;
                            }
                        }
                    }
                    dtHist.Rows.Add(jour, nb);
                }

                return new
                {
                    TotalUsers = users?.Rows.Count ?? 0,
                    TotalFiles = filesCount,
                    TotalSpaceStr = (totalSize / 1048576.0).ToString("0.00") + " MB",
                    ScansAujourdhui = scansAujourdhui,
                    ScansMois = scansMois,
                    UtilisateursActifs = usersActifs,
                    LastUpload = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    Historique7Jours = dtHist
                };
            }
            catch
            {
                // Placeholders keep the same property names as the success object so the display
                // code can read either one.
                return new { TotalUsers = "-", TotalFiles = "-", TotalSpaceStr = "-", ScansAujourdhui = "-", ScansMois = "-", UtilisateursActifs = "-", LastUpload = "-", Historique7Jours = new DataTable() };
            }
        }
    }
}
