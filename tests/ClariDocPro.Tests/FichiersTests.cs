/*
 * Integration tests for FTP transfer and browsing, run against a local FTP server started per test
 * (ServeurFtp) and, where needed, an API server (ServeurApi) and a UI context. Each test builds
 * its state through the Banc helpers, drives FtpManager, the sync loop or FormHistory, and then
 * checks the server's disk folder (ftp.Disque) and the local file statuses. Calls that return
 * tasks are resolved with Banc.Attendre. Conditions that settle later are polled with Banc.Jusqua,
 * or with Banc.Pomper when the UI message loop must keep running.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClariDocPro.Services;
using CSharp_CarmeraDll;
using Xunit;

namespace ClariDocPro.Tests
{
    public class FichiersTests
    {
        [Fact]
        public void Sync_ServeurArrete_LeScanAttendSonRetour()
        {
            // The port is taken before any server listens on it, so the sync loop first meets a
            // closed port and then, once ServeurFtp binds the same port, a live server.
            int port = Banc.PortLibre();
            using (var ctx = Banc.NouveauContexte())
            {
                string nom = Guid.NewGuid().ToString("N") + ".jpg";
                // Three bytes are written to disk, and the same size, 3, is passed when
                // registering the file. The file then waits in the local database until it is
                // uploaded to /DEMO.
                File.WriteAllBytes(Path.Combine(Banc.DossierScans, nom), new byte[] { 0xFF, 0xD8, 0xFF });
                Banc.Attendre(() => ctx.Db.EnregistrerFichierAsync(1, 2, null, nom, "jpg", 3, "/DEMO"));
                Banc.ConfigurerFtp(ctx, port);

                // With no server on the configured port, the FTP factory must yield null instead
                // of a connected manager.
                Assert.Null(Banc.Attendre(Banc.FabriqueFtp(ctx)));
                Banc.DemarrerSync(ctx);
                // The six-second wait gives the sync loop time to run while the server is down.
                // The file must still be EN_ATTENTE afterwards, which shows a failed attempt does
                // not drop or mark the file.
                System.Threading.Thread.Sleep(6000);
                Assert.Single(Banc.FichiersLocaux(ctx, "EN_ATTENTE"));

                using (var ftp = new ServeurFtp(port))
                {
                    // Once the server starts, the pending file must reach the server's /DEMO
                    // folder without being queued again, and its local status must switch to
                    // VALIDE.
                    Assert.True(Banc.Jusqua(() => File.Exists(ftp.Disque("/DEMO/" + nom))));
                    Assert.True(Banc.Jusqua(() => Banc.FichiersLocaux(ctx, "VALIDE").Count == 1));
                    Assert.Empty(Banc.FichiersLocaux(ctx, "EN_ATTENTE"));
                }
            }
        }

        [Fact]
        public void Connexion_MauvaisMotDePasseOuCertificat_Refusee()
        {
            using (var ftp = new ServeurFtp())
            {
                // A session built with a wrong password must make ConnecterAsync return false
                // rather than throw.
                Assert.False(Banc.Attendre(() => new FtpManager(ftp.Session("faux")).ConnecterAsync()));

                int port = Banc.PortLibre();
                // Starts an external FTPS server script with the port, user, shared password and
                // the plain server's folder as arguments. The script prints the certificate
                // fingerprint on its first stdout line, which is why stdout is redirected.
                var ftps = new Process { StartInfo = new ProcessStartInfo("/usr/bin/python3", $"\"{Path.Combine(Banc.Racine, "tests", "ClariDocPro.Tests", "ftps_server.py")}\" {port} claridoc_ftp {ServeurFtp.MotDePasse} \"{ftp.Dossier}\"") { UseShellExecute = false, RedirectStandardOutput = true } };
                ftps.Start();
                // The FTPS process is killed in finally, so it does not outlive a failed
                // assertion.
                try
                {
                    string empreinte = ftps.StandardOutput.ReadLine();
                    var session = ftp.Session();
                    session.FtpPort = port;
                    session.FtpFingerprint = empreinte;
                    var bon = new FtpManager(session);
                    // With the matching fingerprint, the manager connects and can create a folder
                    // over the encrypted channel.
                    Assert.True(Banc.Attendre(() => bon.ConnecterAsync()));
                    Assert.True(Banc.Attendre(() => bon.CreerDossierAsync("/DEMO/Chiffre")));

                    // Only the first two characters of the fingerprint are replaced, so the value
                    // keeps its format but no longer matches. The connection must then be refused.
                    session.FtpFingerprint = "00" + empreinte.Substring(2);
                    Assert.False(Banc.Attendre(() => new FtpManager(session).ConnecterAsync()));
                }
                finally { ftps.Kill(); }
            }
        }

        [Fact]
        public void Explorateur_DossiersEtFichiersDuServeur()
        {
            using (var ftp = new ServeurFtp())
            using (var manager = new FtpManager(ftp.Session()))
            {
                Assert.True(Banc.Attendre(() => manager.ConnecterAsync()));
                // Setting the client code must create the /DEMO folder on the server. This happens
                // without a task to await, hence the polling.
                manager.UpdateCodeClient("DEMO");
                Assert.True(Banc.Jusqua(() => Directory.Exists(ftp.Disque("/DEMO"))));
                string local = Path.GetTempFileName();
                File.WriteAllText(local, "contenu du scan");

                Assert.True(Banc.Attendre(() => manager.CreerDossierAsync("/DEMO/Contrats")));
                // /DEMO/Factures was never created, so this upload shows that missing remote
                // folders are created along the path.
                Assert.True(Banc.Attendre(() => manager.UploadFichierAsync(local, "/DEMO/Factures/f1.txt")));
                Assert.True(Banc.Attendre(() => manager.UploadFichierAsync(local, "/DEMO/Factures/f2.txt")));

                // Listing /DEMO returns only folder names. They are sorted because the server's
                // order is not relied on.
                Assert.Equal(new[] { "Contrats", "Factures" }, Banc.Attendre(() => manager.ListerSousDossiersAsync("/DEMO")).OrderBy(n => n));
                var contenus = Banc.Attendre(() => manager.ListerContenusAsync("/DEMO/Factures")).OrderBy(e => e.Nom).ToList();
                Assert.Equal(new[] { "f1.txt", "f2.txt" }, contenus.Select(e => e.Nom));
                Assert.All(contenus, e => Assert.False(e.EstDossier));
                // 15 is the byte length of "contenu du scan" (7 + 1 + 2 + 1 + 4), written without
                // a BOM. CheminFtp must be the full remote path, not just the name.
                Assert.Equal(15, contenus[0].Taille);
                Assert.Equal("/DEMO/Factures/f1.txt", contenus[0].CheminFtp);
            }
        }

        [Fact]
        public void Explorateur_TelechargeRenommeSupprime()
        {
            using (var ftp = new ServeurFtp())
            using (var manager = new FtpManager(ftp.Session()))
            {
                // The remote tree is seeded directly on the server's disk, so it exists before the
                // manager connects.
                Directory.CreateDirectory(ftp.Disque("/DEMO/Factures/Anciennes"));
                File.WriteAllText(ftp.Disque("/DEMO/Factures/a.txt"), "facture A");
                File.WriteAllText(ftp.Disque("/DEMO/Factures/Anciennes/b.txt"), "facture B");
                Assert.True(Banc.Attendre(() => manager.ConnecterAsync()));
                string dossierLocal = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dossierLocal);

                string telecharge = Banc.Attendre(() => manager.DownloadFichierAsync("/DEMO/Factures/a.txt", dossierLocal));
                Assert.Equal("facture A", File.ReadAllText(telecharge));
                // Downloading a file that does not exist must return null instead of a local path.
                Assert.Null(Banc.Attendre(() => manager.DownloadFichierAsync("/DEMO/Factures/absent.txt", dossierLocal)));

                Assert.True(Banc.Attendre(() => manager.RenommerAsync("/DEMO/Factures/a.txt", "/DEMO/Factures/a-2026.txt")));
                // RenommerAsync also moves whole folders; b.txt must follow its folder to
                // Archives.
                Assert.True(Banc.Attendre(() => manager.RenommerAsync("/DEMO/Factures/Anciennes", "/DEMO/Factures/Archives")));
                Assert.True(File.Exists(ftp.Disque("/DEMO/Factures/a-2026.txt")));
                Assert.True(File.Exists(ftp.Disque("/DEMO/Factures/Archives/b.txt")));

                Assert.True(Banc.Attendre(() => manager.SupprimerAsync("/DEMO/Factures/a-2026.txt", isDirectory: false)));
                // Deleting a folder with isDirectory: true removes its contents too, so Factures
                // ends up empty. A second delete of the same folder must report false.
                Assert.True(Banc.Attendre(() => manager.SupprimerAsync("/DEMO/Factures/Archives", isDirectory: true)));
                Assert.Empty(Directory.GetFileSystemEntries(ftp.Disque("/DEMO/Factures")));
                Assert.False(Banc.Attendre(() => manager.SupprimerAsync("/DEMO/Factures/Archives", isDirectory: true)));
            }
        }

        [Fact]
        public void FormHistory_FichiersDuDossier_PuisChoixDuDossier()
        {
            using (new ServeurApi())
            using (var ftp = new ServeurFtp())
            using (var ctx = Banc.Connecter("admin", "Admin2026!"))
            {
                Directory.CreateDirectory(ftp.Disque("/DEMO/Contrats"));
                Directory.CreateDirectory(ftp.Disque("/DEMO/Factures"));
                File.WriteAllText(ftp.Disque("/DEMO/Factures/f1.jpg"), "image");
                File.WriteAllText(ftp.Disque("/DEMO/Factures/f2.txt"), "texte");
                // The test FTP server is attached to the logged-in context before the form opens,
                // so FormHistory reads the seeded tree.
                Banc.BrancherFtp(ctx, ftp);

                Banc.ContexteUi();
                using (var f = new FormHistory(ctx))
                try
                {
                    f.Show();
                    var arbre = Banc.Champ<TreeView>(f, "tvFolders");
                    var grille = Banc.Champ<DataGridView>(f, "dgvFiles");
                    // The root node must be DEMO with exactly two children, Contrats and Factures,
                    // once the asynchronous load finishes.
                    Assert.True(Banc.Pomper(() => arbre.Nodes[0].Nodes.Count == 2));
                    Assert.Equal("DEMO", arbre.Nodes[0].Text);

                    // Fichiers inconnus de l'API : enregistrés, puis listés
                    arbre.SelectedNode = arbre.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Factures");
                    Assert.True(Banc.Pomper(() => grille.Rows.Count == 2 && grille.Columns.Contains("nom_fichier")));
                    var api = Banc.Attendre(() => ApiService.GetFichiersAsync());
                    // Selecting Factures registered both server files with the API, one row per
                    // remote path.
                    Assert.Equal(new[] { "/DEMO/Factures/f1.jpg", "/DEMO/Factures/f2.txt" }, api.Rows.Cast<DataRow>().Select(r => r["chemin_ftp"].ToString()).OrderBy(c => c));

                    // Un fichier supprimé du serveur quitte la grille
                    Assert.True(Banc.Attendre(() => ctx.Ftp.SupprimerAsync("/DEMO/Factures/f2.txt", isDirectory: false)));
                    // Selecting the root and then Factures again forces a fresh load of Factures.
                    // A repeated selection of the same node might not.
                    arbre.SelectedNode = arbre.Nodes[0];
                    arbre.SelectedNode = arbre.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Factures");
                    Assert.True(Banc.Pomper(() => grille.Rows.Count == 1 && grille.Rows[0].Cells["nom_fichier"].Value?.ToString() == "f1.jpg"));

                    // Chargement d'un dossier choisi avant, fini après : la grille garde le dossier courant
                    typeof(FormHistory).GetMethod("RafraichirGrilleFichiers", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { "/DEMO" });
                    // Pomper must time out with the grid still at one row, which shows the late
                    // /DEMO result was discarded.
                    Assert.False(Banc.Pomper(() => grille.Rows.Count != 1, 6));

                    // The button is looked up by its text among the buttons of the form's
                    // top-level panels. Single fails if there is not exactly one match.
                    var utiliser = f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text.Contains("UTILISER CE DOSSIER"));
                    utiliser.PerformClick();
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                    // The chosen path is the selected tree folder, returned with DialogResult.OK.
                    Assert.Equal("/DEMO/Factures", f.SelectedPath);
                }
                finally { Assert.True(Banc.FinOperationsFtp(ctx)); }
            }
        }
    }
}
