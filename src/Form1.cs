/*
 * Main window after login: it shows the user, the company and the current destination folder, and
 * offers actions for scanning, OCR, documents, administration, profile, FTP password and logout. A
 * scan starts as a photo picked from the capture folder and confirmed in FormPreview. It is then
 * saved as a timestamped JPEG in the scans folder and recorded in the database under the chosen
 * destination, which SyncService later uploads. OCR runs this same executable again in a separate
 * process with --ocr on a copy of the last scan, then reads back the text or error file that
 * process leaves. Picking a folder in FormHistory changes where later scans are recorded.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CSharp_CarmeraDll
{
    public class Form1 : Form
    {
        private const string DossierCapture = @"C:\pic";          // Photos prises par la caméra
        private const string DossierScans = @"C:\pic\preview\";   // Scans validés, envoyés par SyncService

        private ClariDocPro.AppContext _ctx;
        /// <summary>
        /// A logical server path such as "/ACME". It starts at the company root and changes only
        /// through the Documents dialog.
        /// </summary>
        private string _dossierDestination;
        /// <summary>
        /// The full local path of the last JPEG saved in this window; it stays null until the first
        /// scan, which BtnOcr_Click checks.
        /// </summary>
        private string _dernierScan;
        private Label lblUtilisateur, lblSociete, lblDossier, lblStatut;
        private Button btnAdmin, btnMdpFtp;
        private TextBox txtOcr;

        public Form1(ClariDocPro.AppContext ctx)
        {
            _ctx = ctx;
            // Computed once from the session's company code; later changes to CodeClient do not
            // update it.
            _dossierDestination = "/" + _ctx.Session.CodeClient;
            InitialiserComposants();
            // Runs on Load rather than in the constructor, so the warning opens once this form
            // exists to own it.
            Load += (s, e) => AvertirExpirationLicence();
        }

        private void InitialiserComposants()
        {
            Text = "ClairiDoc Pro";
            Size = new Size(820, 560);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ThemeManager.Background;

            // ── En-tête ───────────────────────────────────────────────────────
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = ThemeManager.ClairiBlue };
            lblUtilisateur = new Label { Text = "👤 " + _ctx.Session.NomComplet, Font = ThemeManager.GetFont(12, FontStyle.Bold), ForeColor = Color.White, Location = new Point(20, 10), Size = new Size(380, 26) };
            lblSociete = new Label { Text = "🏢 " + _ctx.Session.NomSociete, Font = ThemeManager.GetFont(10, FontStyle.Regular), ForeColor = Color.FromArgb(180, 210, 255), Location = new Point(20, 42), Size = new Size(380, 22) };
            lblDossier = new Label { Font = ThemeManager.GetFont(10, FontStyle.Bold), ForeColor = Color.White, Location = new Point(410, 26), Size = new Size(380, 24), TextAlign = ContentAlignment.MiddleRight };
            // Must come after lblDossier is created, because it writes into that label.
            AfficherDossier();
            pnlHeader.Controls.AddRange(new Control[] { lblUtilisateur, lblSociete, lblDossier });

            // ── Actions ───────────────────────────────────────────────────────
            var pnlActions = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 250, FlowDirection = FlowDirection.TopDown, Padding = new Padding(15), BackColor = ThemeManager.LightGray };
            var btnScanner = CreerBouton("📷  Scanner un document", ThemeManager.ClairiBlue);
            var btnOcr = CreerBouton("🔤  OCR du dernier scan", ThemeManager.DocBlue);
            var btnDocuments = CreerBouton("📂  Documents", ThemeManager.DocBlue);
            btnAdmin = CreerBouton("⚙  Administration", ThemeManager.Secondary);
            var btnProfil = CreerBouton("👤  Mon profil", ThemeManager.Secondary);
            btnMdpFtp = CreerBouton("🔑  Mot de passe FTP", ThemeManager.Secondary);
            var btnDeconnexion = CreerBouton("🚪  Déconnexion", Color.DarkRed);

            // Buttons the session does not allow are hidden, and the FlowLayoutPanel closes the
            // gap they leave.
            btnAdmin.Visible = _ctx.Session.EstAdmin;
            btnMdpFtp.Visible = _ctx.Session.PeutChangerMdpFtp;

            btnScanner.Click += BtnScanner_Click;
            btnOcr.Click += BtnOcr_Click;
            btnDocuments.Click += BtnDocuments_Click;
            btnAdmin.Click += (s, e) => { using (var f = new FormAdmin(_ctx)) f.ShowDialog(this); };
            // The header is refreshed after the dialog closes, in case the profile changed the
            // user's full name.
            btnProfil.Click += (s, e) => { using (var f = new FormProfil(_ctx)) f.ShowDialog(this); lblUtilisateur.Text = "👤 " + _ctx.Session.NomComplet; };
            btnMdpFtp.Click += BtnMdpFtp_Click;
            btnDeconnexion.Click += BtnDeconnexion_Click;
            pnlActions.Controls.AddRange(new Control[] { btnScanner, btnOcr, btnDocuments, btnAdmin, btnProfil, btnMdpFtp, btnDeconnexion });

            // ── Texte OCR et état ─────────────────────────────────────────────
            txtOcr = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = ThemeManager.GetFont(10, FontStyle.Regular), BackColor = Color.White };
            lblStatut = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                Font = ThemeManager.GetFont(9, FontStyle.Regular),
                ForeColor = ThemeManager.Secondary,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = _ctx.EstConnecteFtp ? "Serveur de fichiers connecté." : "Serveur de fichiers indisponible : mode hors-ligne."
            };

            // Docked controls are laid out in reverse order of addition. The header takes the top
            // first, then the status label takes the bottom and the action panel the left, and the
            // OCR box fills what remains, so reordering these lines changes the layout.
            Controls.Add(txtOcr);
            Controls.Add(pnlActions);
            Controls.Add(lblStatut);
            Controls.Add(pnlHeader);
        }

        private Button CreerBouton(string texte, Color fond)
        {
            // A width of 215 fits inside the 250-pixel action panel minus its 15-pixel padding on
            // each side.
            var btn = new Button { Text = texte, Size = new Size(215, 44), Margin = new Padding(0, 0, 0, 10), BackColor = fond, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = ThemeManager.GetFont(10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        private void AfficherDossier()
        {
            lblDossier.Text = "📁 Destination : " + _dossierDestination;
        }

        private void AvertirExpirationLicence()
        {
            var fin = _ctx.Session.DateFinLicence;
            // Example: an end date 20 days ahead gives a 20-day span, under 30, so the warning
            // opens; a date already past gives a negative span and also triggers it; no end date
            // shows nothing.
            if (fin.HasValue && fin.Value - DateTime.Now < TimeSpan.FromDays(30))
                new FormLicenceExpiration(fin.Value - DateTime.Now).Show(this);
        }

        // ── Scan ──────────────────────────────────────────────────────────────
        private async void BtnScanner_Click(object sender, EventArgs e)
        {
            // Creates the capture folder so the dialog's starting folder exists.
            Directory.CreateDirectory(DossierCapture);
            using (var ofd = new OpenFileDialog { Title = "Choisir la photo capturée", InitialDirectory = Path.GetFullPath(DossierCapture), Filter = "Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                using (var preview = new FormPreview(ofd.FileName))
                {
                    preview.ShowDialog(this);
                    // Closing the preview without validating saves nothing.
                    if (!preview.IsValidated) return;
                    try { await EnregistrerScanAsync(preview.FinalBitmap); }
                    catch (Exception ex) { MessageBox.Show("Erreur lors de l'enregistrement du scan : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
            }
        }

        public async Task EnregistrerScanAsync(Bitmap image)
        {
            Directory.CreateDirectory(DossierScans);
            // The file name is the local time to the second, in yyyyMMddHHmmss form.
            string chemin = Path.Combine(DossierScans, DateTime.Now.ToString("yyyyMMddHHmmss") + ".jpg");
            image.Save(chemin, ImageFormat.Jpeg);
            // Set before the database record, so OCR can still use the file if recording then
            // throws.
            _dernierScan = chemin;
            await EnregistrerFichierAsync(chemin, "jpg");
        }

        private async Task EnregistrerFichierAsync(string chemin, string type)
        {
            var s = _ctx.Session;
            // Records the bare file name, its size read from disk and the current destination;
            // SyncService rebuilds the local path from the scans folder and this name.
            await _ctx.Db.EnregistrerFichierAsync(s.ClientId, s.UserId, s.MachineId, Path.GetFileName(chemin), type, new FileInfo(chemin).Length, _dossierDestination);
            lblStatut.Text = $"{Path.GetFileName(chemin)} enregistré, en attente d'envoi vers {_dossierDestination}.";
        }

        // ── OCR (worker isolé : ce même programme lancé avec --ocr) ───────────
        private async void BtnOcr_Click(object sender, EventArgs e)
        {
            if (_dernierScan == null)
            {
                MessageBox.Show("Aucun scan à analyser : numérisez d'abord un document.", "OCR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The loader is hidden in finally, so it closes even when OCR throws.
            LoaderManager.ShowLoader(this, "Lecture OCR en cours");
            try { await OcrDernierScanAsync(); }
            catch (Exception ex) { MessageBox.Show("Erreur OCR : " + ex.Message, "OCR", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { LoaderManager.HideLoader(); }
        }

        public async Task OcrDernierScanAsync()
        {
            // Le worker reçoit des chemins Windows sous C:\pic\ (il remplace / par \)
            string image = DossierCapture + @"\ocr_" + Path.GetFileName(_dernierScan);
            string texte = Path.ChangeExtension(image, ".txt");
            // Outputs of an earlier run are removed first, so a stale text or error file is never
            // read as this run's result; File.Delete does nothing when the file is absent.
            foreach (var ancien in new[] { texte, image + ".err" }) File.Delete(ancien);
            File.Copy(_dernierScan, image, true);

            // Starts this same executable with --ocr, the image path and the output path, with no
            // window shown.
            using (var worker = Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, $"--ocr \"{image}\" \"{texte}\"") { UseShellExecute = false, CreateNoWindow = true }))
            {
                // Le worker se termine par Kill() : on juge par les fichiers qu'il laisse
                if (!await Task.Run(() => worker.WaitForExit(75000))) worker.Kill();
            }
            if (!File.Exists(texte))
                throw new Exception(File.Exists(image + ".err") ? File.ReadAllText(image + ".err") : "Aucun texte n'a été produit.");

            txtOcr.Text = File.ReadAllText(texte);
            // The text is saved next to the scan in the scans folder and recorded as a txt file
            // under the same destination.
            string cheminTxt = Path.ChangeExtension(_dernierScan, ".txt");
            File.WriteAllText(cheminTxt, txtOcr.Text);
            await EnregistrerFichierAsync(cheminTxt, "txt");
        }

        // ── Documents ─────────────────────────────────────────────────────────
        private void BtnDocuments_Click(object sender, EventArgs e)
        {
            using (var f = new FormHistory(_ctx))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // Only an OK result changes the destination; SelectedPath becomes the logical
                    // folder for later scans.
                    _dossierDestination = f.SelectedPath;
                    AfficherDossier();
                }
            }
        }

        // ── Mot de passe FTP local (chiffré dans SQLite) ──────────────────────
        private async void BtnMdpFtp_Click(object sender, EventArgs e)
        {
            string mdp = Microsoft.VisualBasic.Interaction.InputBox("Nouveau mot de passe du serveur FTP :", "Mot de passe FTP", "");
            // Cancel returns an empty string, so it is handled like an empty entry and changes
            // nothing.
            if (string.IsNullOrEmpty(mdp)) return;
            bool ok = await _ctx.Db.MettreAJourMotDePasseFtpAsync(_ctx.Session.ClientId, mdp);
            lblStatut.Text = ok ? "Mot de passe FTP enregistré (chiffré)." : "Échec de l'enregistrement du mot de passe FTP.";
        }

        // ── Déconnexion ───────────────────────────────────────────────────────
        private async void BtnDeconnexion_Click(object sender, EventArgs e)
        {
            // Close runs only after the awaited logout has completed.
            await _ctx.LogoutAsync();
            Close();
        }
    }
}
