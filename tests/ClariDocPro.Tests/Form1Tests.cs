/*
 * UI and integration tests for the main form Form1 and its preview dialog FormPreview. They cover
 * scanning to JPEG and syncing it, cropping in the preview, OCR, the FTP password update, the
 * licence-expiry warning, role-based buttons and logout. Test pages are drawn in memory by Page,
 * and buttons are found by their text through Bouton. Private preview handlers and fields are
 * reached by reflection, through Souris and Banc.Champ, so a rename of those members breaks these
 * tests.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClariDocPro.Services;
using CSharp_CarmeraDll;
using Xunit;

namespace ClariDocPro.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// Draws each text line in black on a white page 1200 wide. The page is 140 pixels taller
        /// per line plus 60, so one line gives 1200 x 200. The 48-point font leaves large, clear
        /// text for OCR.
        /// </summary>
        static Bitmap Page(params string[] lignes)
        {
            var page = new Bitmap(1200, 140 * lignes.Length + 60);
            using (var g = Graphics.FromImage(page))
            using (var police = new Font("DejaVu Sans", 48))
            {
                g.Clear(Color.White);
                for (int i = 0; i < lignes.Length; i++) g.DrawString(lignes[i], police, Brushes.Black, 40, 40 + 140 * i);
            }
            return page;
        }

        /// <summary>
        /// Expects exactly one FlowLayoutPanel among the form's direct controls and exactly one
        /// button in it whose text contains the given text. Otherwise Single throws.
        /// </summary>
        static Button Bouton(Form f, string texte) => f.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text.Contains(texte));

        [Fact]
        public void Scan_EnregistreLeJpegPuisLEnvoieSurLeServeur()
        {
            using (new ServeurApi())
            using (var ftp = new ServeurFtp())
            using (var ctx = Banc.Connecter("admin", "Admin2026!"))
            {
                Banc.ContexteUi();
                using (var f = new Form1(ctx))
                {
                    f.Show();
                    // The scan task is pumped to completion on the UI thread. A faulted task would
                    // leave Exception non-null.
                    var scan = f.EnregistrerScanAsync(Page("SCAN"));
                    Assert.True(Banc.Pomper(() => scan.IsCompleted));
                    Assert.Null(scan.Exception);
                }

                // The scan must leave exactly one pending file, of type jpg and in the logical
                // folder /DEMO.
                var enAttente = Banc.FichiersLocaux(ctx, "EN_ATTENTE").Single();
                Assert.Equal("jpg", enAttente.TypeFichier);
                Assert.Equal("/DEMO", enAttente.DossierLogique);
                using (var jpeg = Image.FromFile(Path.Combine(Banc.DossierScans, enAttente.NomFichier)))
                {
                    // The raw format GUID proves the file on disk is really JPEG-encoded. The
                    // width shows the 1200-pixel page was not resized.
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, jpeg.RawFormat.Guid);
                    Assert.Equal(1200, jpeg.Width);
                }

                // Sync only starts after the local checks, so the pending state could be asserted
                // first.
                Banc.BrancherFtp(ctx, ftp, demarrerSync: true);
                string chemin = "/DEMO/" + enAttente.NomFichier;
                Assert.True(Banc.Jusqua(() => File.Exists(ftp.Disque(chemin))));
                Assert.True(Banc.Jusqua(() => Banc.FichiersLocaux(ctx, "VALIDE").Count == 1));
                Assert.Equal(chemin, Banc.Attendre(() => ApiService.GetFichiersAsync()).Rows[0]["chemin_ftp"]);
                // The API log is polled for a SCAN_JPG row naming this file, as logging may land
                // after the upload.
                Assert.True(Banc.Jusqua(() => Banc.Attendre(() => ApiService.GetLogsAsync()).Rows.Cast<DataRow>()
                    .Any(r => r["action"].ToString() == "SCAN_JPG" && r["nom_fichier"].ToString() == enAttente.NomFichier)));
            }
        }

        /// <summary>
        /// Calls a private mouse handler directly with a null sender and a left-button event. The
        /// float coordinates are truncated to int, so 7.9 becomes 7.
        /// </summary>
        static void Souris(FormPreview p, string gestionnaire, float x, float y) => typeof(FormPreview).GetMethod(gestionnaire, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(p, new object[] { null, new MouseEventArgs(MouseButtons.Left, 1, (int)x, (int)y, 0) });

        [Fact]
        public void Apercu_AnnulerLeCadrage_CadrageDepuisLaMarge_ImageIllisible()
        {
            Banc.ContexteUi();
            string chemin = Path.GetTempFileName();
            Page("APERCU").Save(chemin, System.Drawing.Imaging.ImageFormat.Png);
            using (var p = new FormPreview(chemin))
            {
                p.Show();
                // Luminosité réglée, zone dessinée, puis « Annuler » : réglages, étiquettes et zone remis à zéro
                var luminosite = Banc.Champ<TrackBar>(p, "tbBrightness");
                luminosite.Value = 50;
                // Setting TrackBar.Value does not raise Scroll, so OnScroll is invoked by
                // reflection to run the handler that updates the label.
                typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(luminosite, new object[] { EventArgs.Empty });
                Assert.Equal("Luminosité : 50", Banc.Champ<Label>(p, "lblBrightness").Text);
                Souris(p, "pictureBoxPreview_MouseDown", 100, 100);
                Souris(p, "pictureBoxPreview_MouseUp", 300, 200);
                Banc.Champ<Button>(p, "btnCropCancel").PerformClick();
                Assert.Equal("Luminosité : 0", Banc.Champ<Label>(p, "lblBrightness").Text);
                Assert.Equal(Rectangle.Empty, Banc.Champ<Rectangle>(p, "cropRect"));

                // Zone commencée dans la marge au-dessus de l'image (1200 x 200, en mode Zoom) : seules ses 100 premières lignes sont gardées
                var image = Banc.Champ<PictureBox>(p, "pictureBoxPreview");
                // In Zoom mode the image is scaled by the larger of the two ratios and centred
                // vertically. For example, in a 600 x 400 box, echelle = max(2, 0.5) = 2, the
                // image is 100 high on screen, and marge = (400 - 100) / 2 = 150.
                float echelle = Math.Max(1200f / image.Width, 200f / image.Height), marge = (image.Height - 200 / echelle) / 2;
                // The drag starts halfway into the top margin and ends 100 image rows below the
                // image's top edge. The crop must clamp to the image and keep about 100 rows, with
                // a tolerance of 98 to 102 for rounding.
                Souris(p, "pictureBoxPreview_MouseDown", 10, marge / 2);
                Souris(p, "pictureBoxPreview_MouseUp", 300, marge + 100 / echelle);
                Banc.Champ<Button>(p, "btnCropApply").PerformClick();
                Assert.InRange(Banc.Champ<Bitmap>(p, "currentWorkingBitmap").Height, 98, 102);
            }

            // Image illisible : l'erreur est dite, puis l'aperçu se referme sans rien à valider
            File.WriteAllText(chemin, "pas une image");
            // The test expects at least one entry in dialogues.Titres while the preview loads
            // unreadable content.
            using (var dialogues = new Dialogues())
            using (var p = new FormPreview(chemin))
            {
                p.Show();
                // Show returns with the form already hidden, because loading failed and the
                // preview closed itself.
                Assert.False(p.Visible);
                Assert.NotEmpty(dialogues.Titres);
            }
        }

        [Fact]
        public void Ocr_DuDernierScan_TexteAfficheEnregistre()
        {
            using (new ServeurApi())
            using (var ctx = Banc.Connecter("admin", "Admin2026!"))
            {
                Banc.ContexteUi();
                using (var f = new Form1(ctx))
                {
                    f.Show();
                    var scan = f.EnregistrerScanAsync(Page("FACTURE CLARIDOC", "Bonjour le monde"));
                    Assert.True(Banc.Pomper(() => scan.IsCompleted));
                    var ocr = f.OcrDernierScanAsync();
                    // OCR gets a much larger pump budget than the scan.
                    Assert.True(Banc.Pomper(() => ocr.IsCompleted, 80));
                    Assert.Null(ocr.Exception);

                    string texte = Banc.Champ<TextBox>(f, "txtOcr").Text;
                    Assert.Contains("FACTURE CLARIDOC", texte);
                    Assert.Contains("Bonjour le monde", texte);
                }

                // The recognised text is also saved as a pending txt file next to the scans.
                var txt = Banc.FichiersLocaux(ctx, "EN_ATTENTE").Single(i => i.TypeFichier == "txt");
                Assert.Contains("Bonjour le monde", File.ReadAllText(Path.Combine(Banc.DossierScans, txt.NomFichier)));
            }
        }

        [Fact]
        public void MotDePasseFtp_AlimenteLaConnexionSuivante()
        {
            using (var ftp = new ServeurFtp())
            using (var ctx = Banc.NouveauContexte())
            {
                // With no password configured, the factory must not produce a manager.
                Banc.ConfigurerFtp(ctx, ftp.Port, motDePasse: null);
                Assert.Null(Banc.Attendre(Banc.FabriqueFtp(ctx)));

                Assert.True(Banc.Attendre(() => ctx.Db.MettreAJourMotDePasseFtpAsync(0, ServeurFtp.MotDePasse)));

                // The stored field must differ from the plain password, so it is not kept in
                // clear.
                Assert.NotEqual(ServeurFtp.MotDePasse, Banc.Attendre(() => ctx.Db.ObtenirConfigFtpAsync(0)).FtpPasswordEnc);
                // The next manager from the factory picks up the new password and is connected.
                using (var suivante = Banc.Attendre(Banc.FabriqueFtp(ctx)))
                    Assert.True(suivante.EstConnecte);
            }
        }

        [Fact]
        public void AvertissementExpiration_SousTrenteJoursSeulement()
        {
            using (new ServeurApi())
            using (var ctx = Banc.Connecter("admin", "Admin2026!"))
            {
                Banc.ContexteUi();
                // The extra minute keeps the remaining time at 10 days and 0 hours by the time the
                // form computes it. Without it, a few elapsed milliseconds would show 9 days and
                // 23 hours.
                ctx.Session.DateFinLicence = DateTime.Now.AddDays(10).AddMinutes(1);
                using (var f = new Form1(ctx))
                {
                    f.Show();
                    var avertissement = Assert.IsType<FormLicenceExpiration>(Assert.Single(f.OwnedForms));
                    Assert.Contains(avertissement.Controls.OfType<Label>(), l => l.Text.StartsWith("Il vous reste 10 jour(s) et 0 heure(s)"));
                }

                ctx.Session.DateFinLicence = DateTime.Now.AddDays(60);
                using (var f = new Form1(ctx))
                {
                    f.Show();
                    // Pumping for a short budget gives any deferred warning a chance to appear
                    // before checking that none is owned.
                    Banc.Pomper(() => false, 1);
                    Assert.Empty(f.OwnedForms);
                }
            }
        }

        [Fact]
        public void Boutons_SelonLeRole()
        {
            using (new ServeurApi())
            using (var ctx = Banc.Connecter("utilisateur", "User2026!"))
            {
                Banc.ContexteUi();
                // Each role maps to the expected visibility. USER sees neither button, ADMIN sees
                // Administration only, and BOSS and SUPERADMIN see both.
                foreach (var (role, admin, mdpFtp) in new[] { ("USER", false, false), ("ADMIN", true, false), ("BOSS", true, true), ("SUPERADMIN", true, true) })
                {
                    ctx.Session.Role = role;
                    using (var f = new Form1(ctx))
                    {
                        f.Show();
                        Assert.Equal(admin, Bouton(f, "Administration").Visible);
                        Assert.Equal(mdpFtp, Bouton(f, "Mot de passe FTP").Visible);
                    }
                }
            }
        }

        [Fact]
        public void Deconnexion_EcritLogoutEtFermeLaFenetre()
        {
            using (new ServeurApi())
            using (var ctx = Banc.Connecter("admin", "Admin2026!"))
            {
                Banc.ContexteUi();
                var f = new Form1(ctx);
                f.Show();
                Bouton(f, "Déconnexion").PerformClick();
                // Logout closes and disposes the form and clears the session.
                Assert.True(Banc.Pomper(() => f.IsDisposed));
                Assert.Null(ctx.Session);

                using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local_claridoc.db")))
                using (var cmd = new SQLiteCommand("SELECT user_id FROM logs WHERE action = 'LOGOUT'", conn))
                {
                    conn.Open();
                    // The first LOGOUT row in the local database must carry user id 2.
                    Assert.Equal(2L, Convert.ToInt64(cmd.ExecuteScalar()));
                }
            }
        }
    }
}
