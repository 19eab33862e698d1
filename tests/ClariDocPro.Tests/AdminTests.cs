/*
 * Checks the administration features against a local API server process that ServeurApi starts on
 * a free port for each test. Some tests call ApiService directly: they log in with the static
 * Connecter, and every later ApiService call then runs under that account until the next login.
 * The others build a logged-in AppContext with Banc.Connecter, install the WinForms
 * synchronization context, show a FormAdmin on the test thread and wait with Banc.FinChargement
 * for its loading screen to close. Modal dialogs raised meanwhile are recorded and answered by a
 * Dialogues instance, and results are read from the form's private fields through reflection.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClariDocPro.Services;
using CSharp_CarmeraDll;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClariDocPro.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// Compares the string forms of the cell and the wanted value, so an int id matches a long
        /// or string column. Returns null when no row matches and throws when two rows do.
        /// </summary>
        static DataRow Ligne(DataTable table, string colonne, object valeur) => table.Rows.Cast<DataRow>().SingleOrDefault(r => r[colonne].ToString() == valeur.ToString());

        /// <summary>
        /// Logs in through ApiService alone, with no AppContext, so the server session is switched
        /// for all later ApiService calls in the test; the assertion fails the test at once on a
        /// refused login.
        /// </summary>
        static void Connecter(string utilisateur, string motDePasse) => Assert.True(Banc.Attendre(() => ApiService.LoginAsync(utilisateur, motDePasse)).Succes);

        /// <summary>
        /// The tab page must hold exactly one Panel, and it must hold exactly one button whose text
        /// contains the given words, or Single throws; a partial text such as "Reset" is enough.
        /// </summary>
        static Button Bouton(FormAdmin f, string onglet, string texte) => Banc.Champ<TabPage>(f, onglet).Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text.Contains(texte));

        // « Nouvelle Société » remplie (nom, code, administrateur, identifiant, mot de passe) : titres des deux dialogues ouverts
        static System.Collections.Generic.List<string> NouvelleSociete(FormAdmin f, params string[] champs)
        {
            // Only the entry dialog is filled: any dialog without exactly five text boxes, such as
            // the result message, gets no answer and is then closed by Dialogues because its
            // DialogResult is still None.
            using (var dialogues = new Dialogues(d =>
            {
                var saisies = d.Controls.OfType<TextBox>().ToArray();
                if (saisies.Length != 5) return;
                // Boxes are filled in the order of the dialog's Controls collection, which must
                // match the order of the arguments (name, code, administrator, login, password);
                // fewer than five arguments would throw here.
                for (int i = 0; i < 5; i++) saisies[i].Text = champs[i];
                d.DialogResult = DialogResult.OK;
            }))
            {
                // The Clients tab is selected first, because PerformClick does nothing on a button
                // that cannot be selected, and a button on a hidden tab page cannot be.
                Banc.Champ<TabControl>(f, "tabAdmin").SelectedTab = Banc.Champ<TabPage>(f, "tabClients");
                Bouton(f, "tabClients", "Nouvelle Société").PerformClick();
                // Two titles are expected, the entry dialog and then the result message; on a
                // timeout the titles seen so far become the failure message.
                Assert.True(Banc.Pomper(() => dialogues.Titres.Count == 2), string.Join(" | ", dialogues.Titres));
                // The list is still readable after Dispose, which only stops the timer, so callers
                // can test the second title.
                return dialogues.Titres;
            }
        }

        [Fact]
        public void TableauDeBord_CartesEtActiviteDuJour()
        {
            // Disposing ServeurApi kills the server process, so each test starts from the server's
            // own starting data.
            using (new ServeurApi())
            {
                Connecter("admin", "Admin2026!");
                // The two sizes add up to 1,572,864 bytes, which is 1.5 × 1,048,576 and gives the
                // 1.50 MB total checked below.
                Banc.Attendre(() => ApiService.EnregistrerFichierAsync("a.jpg", "jpg", 1048576, "VALIDE", "/DEMO/a.jpg"));
                Banc.Attendre(() => ApiService.EnregistrerFichierAsync("b.txt", "txt", 524288, "VALIDE", "/DEMO/b.txt"));

                object stats = Banc.Attendre<object>(async () => await ApiService.GetDashboardStatsAsync());
                Assert.Equal(2, Banc.Lire(stats, "TotalUsers"));
                Assert.Equal(2, Banc.Lire(stats, "TotalFiles"));
                // The expected text is formatted with the current culture, so it matches whatever
                // decimal separator the stats code gets from that same culture.
                Assert.Equal((1.5).ToString("0.00") + " MB", Banc.Lire(stats, "TotalSpaceStr"));
                // The history covers seven days, oldest first, so row 6 is today and counts the
                // two files just recorded.
                var jours = (DataTable)Banc.Lire(stats, "Historique7Jours");
                Assert.Equal(7, jours.Rows.Count);
                Assert.Equal(DateTime.Today, jours.Rows[6]["jour"]);
                Assert.Equal(2, jours.Rows[6]["nb"]);
            }
        }

        /// <summary>
        /// Today's count, this month's count and active users are told apart by a file dated in
        /// another month and by a deactivated account.
        /// </summary>
        [Fact]
        public void TableauDeBord_CartesDuJourDuMoisEtUtilisateursActifs()
        {
            // Un scan d'un mois passé s'ajoute aux données de départ du serveur
            var donnees = JObject.Parse(File.ReadAllText(Path.Combine(Banc.Racine, "stubs", "api_data.json")));
            ((JArray)donnees["fichiers"]).Add(JObject.FromObject(new { id = 1, nom_fichier = "ancien.jpg", type_fichier = "jpg", taille_octets = 10, statut_upload = "VALIDE", chemin_ftp = "/DEMO/ancien.jpg", created_at = "2020-01-15T10:00:00", client = 1 }));
            // The changed data goes to a temporary file that ServeurApi passes to the server with
            // --data.
            string chemin = Path.GetTempFileName();
            File.WriteAllText(chemin, donnees.ToString());
            using (new ServeurApi(chemin))
            using (var ctx = Banc.Connecter("admin", "Admin2026!"))
            {
                Banc.Attendre(() => ApiService.EnregistrerFichierAsync("a.jpg", "jpg", 10, "VALIDE", "/DEMO/a.jpg"));
                Banc.Attendre(() => ApiService.EnregistrerFichierAsync("b.txt", "txt", 10, "VALIDE", "/DEMO/b.txt"));
                // User 3 is deactivated, so only one of the two accounts that admin sees remains
                // counted as active.
                Assert.True(Banc.Attendre(() => ApiService.ModifierStatutUtilisateurAsync(3, false)));
                Banc.ContexteUi();
                using (var f = new FormAdmin(ctx))
                {
                    f.Show();
                    Assert.True(Banc.FinChargement());
                    var aujourdhui = Banc.Champ<Label>(f, "lblStatScansToday");
                    // The label is polled until it leaves "0", because its value can still be
                    // arriving after the loading screen has closed.
                    Assert.True(Banc.Pomper(() => aujourdhui.Text != "0"));
                    Assert.Equal("2", aujourdhui.Text);
                    // The month count stays at 2: the file dated January 2020 is in the data but
                    // outside the current month.
                    Assert.Equal("2", Banc.Champ<Label>(f, "lblStatScansMonth").Text);
                    Assert.Equal("1", Banc.Champ<Label>(f, "lblStatUsers").Text);
                }
            }
            File.Delete(chemin);
        }

        /// <summary>
        /// Each failure must end in a message other than "Succès", and no half-created account or
        /// company may remain afterwards.
        /// </summary>
        [Fact]
        public void FormAdmin_EchecsDeLApi_JamaisAnnoncesReussis()
        {
            using (new ServeurApi())
            using (var ctx = Banc.Connecter("superadmin", "Super2026!"))
            {
                Banc.ContexteUi();
                using (var f = new FormAdmin(ctx))
                {
                    f.Show();
                    Assert.True(Banc.FinChargement());
                    // Société au code déjà pris : ni administrateur sans société, ni « Succès »
                    Assert.NotEqual("Succès", NouvelleSociete(f, "Cabinet Bis", "demo", "Luc Bis", "luc@bis.example", "Luc2026!")[1]);
                    Assert.Null(Ligne(Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()), "username", "luc@bis.example"));
                    // Administrateur sans nom : refusé, aucune société créée
                    Assert.Equal("Erreur", NouvelleSociete(f, "Cabinet Ter", "ter", "", "eve@ter.example", "Eve2026!")[1]);
                    // The code was entered as "ter" and is looked up as "TER", so the check relies
                    // on codes being stored in upper case.
                    Assert.Null(Ligne(Banc.Attendre(() => ApiService.GetClientsAsync()), "code_client", "TER"));

                    // Nouveau mot de passe d'un compte supprimé entre-temps : l'erreur est affichée
                    var utilisateurs = Banc.Champ<DataGridView>(f, "dgvUsers");
                    Banc.Champ<TabControl>(f, "tabAdmin").SelectedTab = Banc.Champ<TabPage>(f, "tabUsers");
                    // The three rows are the accounts the superadmin sees; the grid is polled
                    // because the tab loads its rows asynchronously.
                    Assert.True(Banc.Pomper(() => utilisateurs.Rows.Count == 3));
                    utilisateurs.ClearSelection();
                    utilisateurs.Rows.Cast<DataGridViewRow>().Single(r => r.Cells["username"].Value.ToString() == "utilisateur").Selected = true;
                    // The selected row's account, id 3, is deleted on the server behind the form's
                    // back, so the password reset that follows targets an account that no longer
                    // exists.
                    Assert.True(Banc.Attendre(() => ApiService.SupprimerUtilisateurAsync(3)));
                    using (var dialogues = new Dialogues(d =>
                    {
                        var saisie = d.Controls.OfType<TextBox>().SingleOrDefault();
                        if (saisie == null) return;
                        saisie.Text = "Nouveau2026";
                        d.DialogResult = DialogResult.OK;
                    }))
                    {
                        // The first dialog is the password prompt, answered with the only text box
                        // it holds; the second must be the error message.
                        Bouton(f, "tabUsers", "Reset").PerformClick();
                        Assert.True(Banc.Pomper(() => dialogues.Titres.Count == 2), string.Join(" | ", dialogues.Titres));
                        Assert.Equal("Erreur", dialogues.Titres[1]);
                    }
                }
            }
        }

        [Fact]
        public void FormAdmin_ServeurInjoignable_ErreursDitesConfigurationIntacte()
        {
            using (new ServeurApi())
            using (var ctx = Banc.Connecter("admin", "Admin2026!"))
            {
                // A known configuration is saved first, so that a reload which fails is told apart
                // from one that returns this data.
                Assert.True(Banc.Attendre(() => ApiService.UpdateConfigFtpAsync("ftp.cabinet.example", "scan", "chiffre", "/Docs/", "")));
                Banc.ContexteUi();
                using (var dialogues = new Dialogues())
                using (var f = new FormAdmin(ctx))
                {
                    f.Show();
                    Assert.True(Banc.FinChargement());

                    // Serveur injoignable : une liste illisible est une erreur, pas une liste vide ; les cartes et la configuration relues le disent
                    string api = ApiService.BaseUrl;
                    // PortLibre returns a port it has just released, so nothing should be
                    // listening there and every API call fails to connect.
                    ApiService.BaseUrl = $"http://127.0.0.1:{Banc.PortLibre()}/api";
                    // Assert.Throws requires the exact type Exception; Attendre unwraps the task's
                    // exception through GetAwaiter, so the original one is compared.
                    Assert.Throws<Exception>(() => Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()));
                    foreach (string chargement in new[] { "ChargerStats", "ChargerConfig" })
                    {
                        // ChargerStats and ChargerConfig are private and return a Task; each is
                        // started by reflection and the message loop is pumped until it completes,
                        // so its error dialog and its label updates are processed.
                        var t = (System.Threading.Tasks.Task)typeof(FormAdmin).GetMethod(chargement, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                        Assert.True(Banc.Pomper(() => t.IsCompleted));
                    }
                    Assert.Equal("-", Banc.Champ<Label>(f, "lblStatScansToday").Text);
                    var config = Banc.Champ<TabPage>(f, "tabConfig");
                    // The configuration tab is disabled after a failed reload, and at least one
                    // error dialog was shown.
                    Assert.False(config.Enabled);
                    Assert.NotEmpty(dialogues.Titres);

                    // Serveur revenu : le formulaire n'enregistre pas une configuration qu'il n'a pas pu relire
                    ApiService.BaseUrl = api;
                    Banc.Champ<TabControl>(f, "tabAdmin").SelectedTab = config;
                    Bouton(f, "tabConfig", "Enregistrer").PerformClick();
                    // Waits only three seconds for a "Succès" that must never come, so this test
                    // always takes at least that long.
                    Assert.False(Banc.Pomper(() => dialogues.Titres.Contains("Succès"), 3));
                }
            }
        }

        [Fact]
        public void Utilisateurs_AjoutStatutMotDePasseSuppression()
        {
            using (new ServeurApi())
            {
                Connecter("admin", "Admin2026!");
                // The account is attached to company 1 with the role "USER".
                Assert.True(Banc.Attendre(() => ApiService.AjouterUtilisateurAsync("Marc Leroy", "marc.leroy@corp.com", "Marc2026!", "USER", 1)));
                var marc = Ligne(Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()), "username", "marc.leroy@corp.com");
                // The first name is expected to come from the first word of the full name given at
                // creation.
                Assert.Equal("Marc", marc["first_name"]);
                Assert.Equal("Cabinet Démo", marc["societe"]);
                int id = Convert.ToInt32(marc["id"]);

                Assert.True(Banc.Attendre(() => ApiService.ModifierStatutUtilisateurAsync(id, false)));
                Assert.Equal(false, Ligne(Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()), "id", id)["is_active"]);
                // The account is re-enabled before the login with the new password below.
                Assert.True(Banc.Attendre(() => ApiService.ModifierStatutUtilisateurAsync(id, true)));

                Assert.True(Banc.Attendre(() => ApiService.ResetMotDePasseAsync(id, "Nouveau2026")));
                Connecter("marc.leroy@corp.com", "Nouveau2026");

                // Logging in as Marc switched the server session, so admin logs in again before
                // deleting him.
                Connecter("admin", "Admin2026!");
                Assert.True(Banc.Attendre(() => ApiService.SupprimerUtilisateurAsync(id)));
                Assert.Null(Ligne(Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()), "id", id));
            }
        }

        [Fact]
        public void Utilisateurs_ErreursDeCreation()
        {
            using (new ServeurApi())
            {
                Connecter("admin", "Admin2026!");
                // A login that is already taken is refused with an exception whose message starts
                // with the name of the field at fault.
                var pris = Assert.Throws<Exception>(() => Banc.Attendre(() => ApiService.AjouterUtilisateurAsync("Autre Admin", "admin", "x", "USER", 1)));
                Assert.StartsWith("Identifiant : ", pris.Message);
                var vide = Assert.Throws<Exception>(() => Banc.Attendre(() => ApiService.AjouterUtilisateurAsync("Sans Mdp", "sans.mdp", "", "USER", 1)));
                Assert.StartsWith("Mot de passe : ", vide.Message);
            }
        }

        [Fact]
        public void Societes_CreationProlongationPostesStatutSuppression()
        {
            using (new ServeurApi())
            {
                Connecter("superadmin", "Super2026!");
                // AjouterClientAsync returns the new company's id, which the account below is
                // attached to.
                int id = Banc.Attendre(() => ApiService.AjouterClientAsync("Notaires Réunis", "NOTR", new DateTime(2027, 6, 30), 5));
                // The role is given in lower case; the check further down expects it back as
                // "ADMIN".
                Assert.True(Banc.Attendre(() => ApiService.AjouterUtilisateurAsync("Paul Notaire", "paul@notr.example", "Paul2026!", "admin", id)));
                var notr = Ligne(Banc.Attendre(() => ApiService.GetClientsAsync()), "id", id);
                Assert.Equal(new DateTime(2027, 6, 30), Convert.ToDateTime(notr["date_fin_licence"]));
                // The column is converted to Int64, so the check holds whether the server sends an
                // int or a long.
                Assert.Equal(5L, Convert.ToInt64(notr["max_machines"]));

                Assert.True(Banc.Attendre(() => ApiService.ProlongerAbonnementClientAsync(id, new DateTime(2028, 1, 15), 7)));
                Assert.True(Banc.Attendre(() => ApiService.ModifierStatutClientAsync(id, "INACTIF")));
                notr = Ligne(Banc.Attendre(() => ApiService.GetClientsAsync()), "id", id);
                Assert.Equal(new DateTime(2028, 1, 15), Convert.ToDateTime(notr["date_fin_licence"]));
                Assert.Equal("INACTIF", notr["statut"]);

                // Seats are reset on company 1, and the superadmin's machine list must then be
                // empty.
                Assert.True(Banc.Attendre(() => ApiService.ReinitialiserPostesClientAsync(1)));
                Assert.Equal(0, Banc.Attendre(() => ApiService.GetMachinesAsync()).Rows.Count);

                Connecter("paul@notr.example", "Paul2026!");
                // Paul is expected to get id 4, after the three accounts of the starting data.
                Assert.Equal("ADMIN", Ligne(Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()), "id", 4)["role"]);
                Connecter("superadmin", "Super2026!");
                // Only the superadmin may delete a company; the deletion must also remove Paul's
                // account.
                Assert.True(Banc.Attendre(() => ApiService.SupprimerClientAsync(id)));
                Assert.Null(Ligne(Banc.Attendre(() => ApiService.GetClientsAsync()), "id", id));
                Assert.Null(Ligne(Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()), "username", "paul@notr.example"));
            }
        }

        [Fact]
        public void Portee_AdminVoitSaSociete_SuperadminVoitTout()
        {
            using (new ServeurApi())
            {
                Connecter("superadmin", "Super2026!");
                // A positive id confirms the creation and gives the superadmin a second company to
                // see.
                Assert.True(Banc.Attendre(() => ApiService.AjouterClientAsync("Autre", "AUTRE", DateTime.Today.AddYears(1), 1)) > 0);
                Assert.Equal(3, Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()).Rows.Count);
                Assert.Equal(2, Banc.Attendre(() => ApiService.GetClientsAsync()).Rows.Count);

                Connecter("admin", "Admin2026!");
                Assert.Equal(2, Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()).Rows.Count);
                Assert.Equal("DEMO", Banc.Attendre(() => ApiService.GetClientsAsync()).Rows.Cast<DataRow>().Single()["code_client"]);
                // An admin's attempt to create a company returns 0 instead of an id.
                Assert.Equal(0, Banc.Attendre(() => ApiService.AjouterClientAsync("Refusée", "NON", DateTime.Today, 1)));
            }
        }

        [Fact]
        public void HistoriqueEtJournal_LignesDeLApi()
        {
            using (new ServeurApi())
            {
                Connecter("admin", "Admin2026!");
                Assert.True(Banc.Attendre(() => ApiService.EnregistrerFichierAsync("scan.jpg", "jpg", 10, "VALIDE", "/DEMO/scan.jpg")));
                Assert.True(Banc.Attendre(() => ApiService.EnvoyerLogAsync("CONNEXION", "Connexion réussie.", "", "")));

                var fichier = Banc.Attendre(() => ApiService.GetFichiersAsync()).Rows.Cast<DataRow>().Single();
                Assert.Equal("scan.jpg", fichier["nom_fichier"]);
                Assert.Equal("VALIDE", fichier["statut_upload"]);
                var log = Banc.Attendre(() => ApiService.GetLogsAsync()).Rows.Cast<DataRow>().Single();
                Assert.Equal("CONNEXION", log["action"]);
                // The log line is attributed to the account that is logged in, not to a name sent
                // with the call.
                Assert.Equal("admin", log["utilisateur"]);
            }
        }

        [Fact]
        public void Configuration_RevientALaReouverture()
        {
            using (new ServeurApi())
            {
                Connecter("admin", "Admin2026!");
                Assert.True(Banc.Attendre(() => ApiService.UpdateConfigFtpAsync("ftp.cabinet.example", "scan", "chiffre", "/Docs/", "AA:BB")));

                // The result is read as dynamic, so each field name must match what the server
                // returns.
                dynamic conf = Banc.Attendre<object>(async () => await ApiService.GetConfigFtpAsync());
                Assert.Equal("ftp.cabinet.example", (string)conf.ftp_host);
                Assert.Equal("scan", (string)conf.ftp_user);
                Assert.Equal("/Docs/", (string)conf.ftp_base_path);
                Assert.Equal("AA:BB", (string)conf.ftp_fingerprint);
            }
        }

        [Fact]
        public void Machines_BloquerPuisDebloquer()
        {
            using (new ServeurApi())
            {
                Connecter("admin", "Admin2026!");
                // ToggleMachineActiveAsync flips the flag, so two calls bring machine 1 back to
                // active.
                Assert.True(Banc.Attendre(() => ApiService.ToggleMachineActiveAsync(1)));
                Assert.Equal(false, Banc.Attendre(() => ApiService.GetMachinesAsync()).Rows[0]["is_active"]);
                Assert.True(Banc.Attendre(() => ApiService.ToggleMachineActiveAsync(1)));
                Assert.Equal(true, Banc.Attendre(() => ApiService.GetMachinesAsync()).Rows[0]["is_active"]);
            }
        }

        [Fact]
        public void FormAdmin_Superadmin_LicenceExpireeAfficheeExpire()
        {
            using (new ServeurApi())
            using (var ctx = Banc.Connecter("superadmin", "Super2026!"))
            {
                // The licence end date is set to yesterday, so the status shown must be derived
                // from that date.
                Assert.True(Banc.Attendre(() => ApiService.ProlongerAbonnementClientAsync(1, DateTime.Today.AddDays(-1), 3)));
                Banc.ContexteUi();
                using (var f = new FormAdmin(ctx))
                {
                    f.Show();
                    Assert.True(Banc.FinChargement());
                    var societes = Banc.Champ<DataGridView>(f, "dgvClients");
                    // Polls until the grid is bound to a one-row DataTable, which is the
                    // superadmin's view of the starting data.
                    Assert.True(Banc.Pomper(() => societes.DataSource is DataTable t && t.Rows.Count == 1));
                    Assert.Equal("EXPIRÉ", ((DataTable)societes.DataSource).Rows[0]["statut"]);
                }
            }
        }

        [Fact]
        public void FormAdmin_Admin_SansSocietesNiColonneSociete()
        {
            using (new ServeurApi())
            using (var ctx = Banc.Connecter("admin", "Admin2026!"))
            {
                Banc.ContexteUi();
                using (var f = new FormAdmin(ctx))
                {
                    f.Show();
                    Assert.True(Banc.FinChargement());
                    // For an admin, the form leaves the companies tab field null.
                    Assert.Null(Banc.Champ<TabPage>(f, "tabClients"));
                    Banc.Champ<TabControl>(f, "tabAdmin").SelectedTab = Banc.Champ<TabPage>(f, "tabUsers");
                    var utilisateurs = Banc.Champ<DataGridView>(f, "dgvUsers");
                    // The company column is still present in the grid's data but must be hidden.
                    Assert.True(Banc.Pomper(() => utilisateurs.Columns.Contains("societe") && utilisateurs.Rows.Count == 2));
                    Assert.False(utilisateurs.Columns["societe"].Visible);
                }
            }
        }
    }
}
