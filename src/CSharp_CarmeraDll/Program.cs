/*
 * Provides the desktop entry point and the shared Windows Forms helpers. Main has two modes.
 * Started as "--ocr <image> <text>", it runs a one-shot OCR worker that loads a native DLL and
 * reports back only through side files and exit codes. Otherwise it reads settings from a config
 * file beside the executable, starts the application context, stops on a licence refusal, shows a
 * login dialog and then runs the main form. ThemeManager loads its fonts once and supplies colours
 * and fonts to the forms, and LoaderManager shows an animated loading window on its own thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CSharp_CarmeraDll
{
    // =========================================================================
    // Fenêtres communes et thème
    // =========================================================================
    public class FormLoader : Form
    {
        /// <summary>
        /// Drives the dot animation on the loader's own UI thread; it is stopped and disposed in
        /// OnFormClosed.
        /// </summary>
        private System.Windows.Forms.Timer tmr;
        private Label lbl;
        /// <summary>
        /// Number of dots currently shown, cycling from 0 to 3.
        /// </summary>
        private int dotCount = 0;
        public FormLoader(string message = "Chargement en cours")
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Size = new Size(260, 90);
            this.BackColor = Color.FromArgb(12, 68, 124);
            this.Opacity = 0.95;
            this.ShowInTaskbar = false;
            this.Padding = new Padding(2);
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = this.BackColor };
            lbl = new Label { Text = message + "...", ForeColor = Color.White, Font = new Font("Segoe UI", 11, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            p.Controls.Add(lbl); this.Controls.Add(p);
            tmr = new System.Windows.Forms.Timer { Interval = 400 };
            // dotCount goes 1, 2, 3, 0, 1, and so on, so every 400 ms the label shows one, two,
            // then three dots, then the bare message.
            tmr.Tick += (s, e) => { dotCount = (dotCount + 1) % 4; lbl.Text = message + new string('.', dotCount); };
            tmr.Start();
        }
        /// <summary>
        /// The timer is stopped before base closing so no further Tick writes to a label that is
        /// being torn down.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { tmr.Stop(); tmr.Dispose(); base.OnFormClosed(e); }
        /// <summary>
        /// With no window border, this draws a 2-pixel frame along the form edge; using Width - 1
        /// and Height - 1 keeps the right and bottom lines inside the drawable area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (var pen = new Pen(Color.FromArgb(20, 100, 180), 2)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }
    }

    /// <summary>
    /// Holds a single loader window in static fields, shown from any thread and closed by
    /// HideLoader.
    /// </summary>
    public static class LoaderManager
    {
        private static Thread loaderThread;
        private static FormLoader loaderForm;
        public static void ShowLoader(Form parent, string message = "Chargement en cours")
        {
            // Closes any loader still open, so a second call replaces the window instead of
            // stacking another one.
            HideLoader();
            // Rectangle.Empty means no parent, which leaves FormLoader's own CenterParent setting
            // in effect.
            Rectangle parentBounds = parent != null ? parent.Bounds : Rectangle.Empty;
            var affiche = new ManualResetEvent(false);
            // The loader gets its own thread and message loop, so it keeps animating while the
            // calling thread stays busy.
            loaderThread = new Thread(() => {
                loaderForm = new FormLoader(message);
                loaderForm.TopMost = true;
                loaderForm.Shown += (s, e) => affiche.Set();
                if (parentBounds != Rectangle.Empty) {
                    loaderForm.StartPosition = FormStartPosition.Manual;
                    // Centres on the parent by hand. For example, a parent at X = 100 with width
                    // 800 gives X = 100 + (800 - 260) / 2 = 370.
                    loaderForm.Location = new Point(parentBounds.X + (parentBounds.Width - loaderForm.Width)/2, parentBounds.Y + (parentBounds.Height - loaderForm.Height)/2);
                }
                Application.Run(loaderForm);
            });
            // WinForms message loops need STA. As a background thread, it does not keep the
            // process alive after the main thread ends.
            loaderThread.SetApartmentState(ApartmentState.STA); loaderThread.IsBackground = true; loaderThread.Start();
            affiche.WaitOne(); // HideLoader ne peut fermer la fenêtre qu'une fois celle-ci créée
        }
        /// <summary>
        /// The form belongs to the loader thread, so closing from another thread goes through
        /// Invoke. Closing it ends Application.Run there and lets the thread finish. Nulling the
        /// field makes repeated calls do nothing, and any exception, such as one from a form
        /// already disposed, is swallowed.
        /// </summary>
        public static void HideLoader()
        {
            try {
                if (loaderForm != null) {
                    if (loaderForm.InvokeRequired) loaderForm.Invoke(new Action(() => { loaderForm.Close(); loaderForm.Dispose(); }));
                    else { loaderForm.Close(); loaderForm.Dispose(); }
                    loaderForm = null;
                }
            } catch { }
        }
    }

    /// <summary>
    /// Dialog for editing the current session's name and login and for setting an optional new
    /// password, using the context passed in.
    /// </summary>
    public class FormProfil : Form
    {
        private TextBox txtNom, txtEmail, txtMdp;
        private Button btnEnregistrer;
        private ClariDocPro.AppContext _ctx;
        public FormProfil(ClariDocPro.AppContext ctx) { _ctx = ctx; InitialiserComposants(); }
        private void InitialiserComposants()
        {
            this.Text = "Mon Profil - ClairiDoc Pro"; this.Size = new Size(350, 320); this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.BackColor = ThemeManager.Background;
            Label lblTitre = new Label { Text = "Modifier mon profil", Font = ThemeManager.GetFont(12, FontStyle.Bold), Location = new Point(20, 20), Size = new Size(300, 25), ForeColor = ThemeManager.ClairiBlue };
            Label lblNom = new Label { Text = "Nom complet :", Font = ThemeManager.GetFont(9, FontStyle.Regular), Location = new Point(20, 60), Size = new Size(300, 18) };
            // Fields start with the session's current values.
            txtNom = new TextBox { Font = ThemeManager.GetFont(9, FontStyle.Regular), Location = new Point(20, 80), Size = new Size(290, 26), Text = _ctx.Session.Nom };
            Label lblEmail = new Label { Text = "Username / Login :", Font = ThemeManager.GetFont(9, FontStyle.Regular), Location = new Point(20, 120), Size = new Size(300, 18) };
            txtEmail = new TextBox { Font = ThemeManager.GetFont(9, FontStyle.Regular), Location = new Point(20, 140), Size = new Size(290, 26), Text = _ctx.Session.Email };
            Label lblMdp = new Label { Text = "Nouveau mot de passe (si inchangé, laisser vide) :", Font = ThemeManager.GetFont(8, FontStyle.Regular), Location = new Point(20, 180), Size = new Size(300, 18) };
            txtMdp = new TextBox { Font = ThemeManager.GetFont(9, FontStyle.Regular), Location = new Point(20, 200), Size = new Size(290, 26), PasswordChar = '●' };
            btnEnregistrer = new Button { Text = "Enregistrer les modifications", Font = ThemeManager.GetFont(9, FontStyle.Bold), Location = new Point(20, 240), Size = new Size(290, 36), BackColor = ThemeManager.ClairiBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnEnregistrer.Click += BtnEnregistrer_Click;
            this.Controls.AddRange(new Control[] { lblTitre, lblNom, txtNom, lblEmail, txtEmail, lblMdp, txtMdp, btnEnregistrer });
        }
        /// <summary>
        /// Blank name or login stops with a message. A password request is sent only when the
        /// password box has text. The session is updated and the dialog closed only when that
        /// request returns true; on false nothing changes and the dialog stays open. Exceptions
        /// from the request are shown in a message box.
        /// </summary>
        private async void BtnEnregistrer_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtNom.Text) || string.IsNullOrWhiteSpace(txtEmail.Text)) { MessageBox.Show("Le nom et l'email sont obligatoires."); return; }
            try {
                bool ok = true;
                // An empty password box means keep the current one, so ok stays true and no
                // request is made.
                if (!string.IsNullOrEmpty(txtMdp.Text)) ok = await ClariDocPro.Services.ApiService.ChangePasswordAsync(txtMdp.Text);
                if (ok) {
                    // Stored trimmed; whitespace-only input was already rejected above.
                    _ctx.Session.Nom = txtNom.Text.Trim(); _ctx.Session.Email = txtEmail.Text.Trim();
                    MessageBox.Show("Profil mis à jour avec succès !", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.Close();
                }
            } catch (Exception ex) { MessageBox.Show("Erreur lors de la mise à jour : " + ex.Message); }
        }
    }

    /// <summary>
    /// Shared palette and font factory for the forms.
    /// </summary>
    public static class ThemeManager
    {
        public static readonly Color ClairiBlue = Color.FromArgb(10, 72, 114);
        public static readonly Color DocBlue = Color.FromArgb(55, 141, 226); 
        public static readonly Color Secondary = Color.FromArgb(40, 40, 40);
        public static readonly Color Background = Color.White; 
        public static readonly Color LightGray = Color.FromArgb(240, 242, 245);

        /// <summary>
        /// Kept in a static field so the families loaded from files stay usable for the life of the
        /// process.
        /// </summary>
        private static System.Drawing.Text.PrivateFontCollection _pfc = new System.Drawing.Text.PrivateFontCollection();
        private static FontFamily _poppinsFamily;
        private static bool _isFontLoaded = false;

        /// <summary>
        /// Runs once, before the first use of any member, so fonts are loaded before the first
        /// GetFont call.
        /// </summary>
        static ThemeManager()
        {
            LoadFonts();
        }

        private static void LoadFonts()
        {
            try
            {
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                string projectDir = currentDir;
                
                // Si on est dans bin/Debug ou bin/Release, on remonte de 2 niveaux
                if (currentDir.Contains("\\bin\\"))
                {
                    // Example: base directory C:\app\bin\Debug\ is trimmed to C:\app\bin\Debug,
                    // its parent is C:\app\bin, and that folder's parent, C:\app, becomes the
                    // project root.
                    DirectoryInfo info = Directory.GetParent(currentDir.TrimEnd('\\')); // bin
                    projectDir = info.Parent.FullName; // Racine du projet
                }

                string fontsDir = Path.Combine(projectDir, "Assets", "Fonts");
                
                string fontBold = Path.Combine(fontsDir, "Poppins-Bold.ttf");
                string fontRegular = Path.Combine(fontsDir, "Poppins-Regular.ttf");

                // Missing files are skipped without error. If neither file exists, Families is
                // empty and GetFont falls back.
                if (File.Exists(fontBold)) _pfc.AddFontFile(fontBold);
                if (File.Exists(fontRegular)) _pfc.AddFontFile(fontRegular);

                if (_pfc.Families.Length > 0)
                {
                    // Only the first family is kept; bold or regular is then picked through the
                    // style passed to the Font constructor.
                    _poppinsFamily = _pfc.Families[0];
                    _isFontLoaded = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves _isFontLoaded false, so every GetFont call falls back to the
                // system font.
                Console.WriteLine("Erreur chargement police : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a new Font on each call, using the loaded family when available and the system
        /// font otherwise.
        /// </summary>
        public static Font GetFont(float size, FontStyle style = FontStyle.Regular)
        {
            if (_isFontLoaded)
                return new Font(_poppinsFamily, size, style);
            return new Font("Segoe UI", size, style);
        }

        // Méthode pour appliquer le thème à un contrôle
        public static void ApplyTheme(Control parent)
        {
            // Recurses into containers first, then replaces only Label and Button fonts while
            // keeping each one's size and style. Other control types are left untouched.
            foreach (Control c in parent.Controls)
            {
                if (c.HasChildren) ApplyTheme(c);
                if (c is Label label) {
                    label.Font = GetFont(label.Font.Size, label.Font.Style);
                }
                if (c is Button btn) {
                    btn.Font = GetFont(btn.Font.Size, btn.Font.Style);
                }
            }
        }
    }

    // =========================================================================
    // Point d'entrée
    // =========================================================================
    static class Program
    {
        /// <summary>
        /// These two kernel32 imports are used only by the OCR worker to prepare native loading.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// The native OCR entry point. DllImport resolves it on first call, so the worker sets
        /// search paths and loads the module before calling it.
        /// </summary>
        [DllImport("DoccameraDll.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int bOCRImage(string ImagePathName, short iLanguageType, short iFileType, string filePathName);

        /// <summary>
        /// WinForms and the dialogs shown here need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // MODE WORKER OCR ISOLÉ (Lancé en sous-processus)
            if (args.Length >= 3 && args[0] == "--ocr")
            {
                // Worker mode returns before any UI setup: args[1] is the image path and args[2]
                // the output text path.
                RunOcrWorker(args[1], args[2]);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Configuration de l'URL de l'API et du Code Client
            string apiUrl = LireValeurConfig("ApiUrl", "http://127.0.0.1:8000/api");
            // Both values come from claridoc.config; the defaults apply when the file or key is
            // missing or its value is empty.
            string codeClient = LireValeurConfig("CodeClient", "CDL-DEFAULT"); // À configurer par client

            // Passer l'URL au service
            ClariDocPro.Services.ApiService.BaseUrl = apiUrl;

            try
            {
                // The context is disposed on every exit from this block, including a licence
                // refusal and a cancelled login.
                using (var ctx = new ClariDocPro.AppContext(null, codeClient))
                {
                    // Startup is awaited synchronously, which blocks this thread before any
                    // message loop exists.
                    var demarrage = ctx.DemarrerAsync().GetAwaiter().GetResult();

                    if (!demarrage.PeutOuvrir)
                    {
                        // Only the machine-not-authorized status gets a built-in message with the
                        // hardware ID; any other refusal shows the message returned in the startup
                        // result.
                        string msg = demarrage.StatutLicence == ClariDocPro.Models.StatutLicence.MACHINE_NON_AUTORISEE
                            ? $"Ce PC n'est pas autorisé.\nCode Hardware ID : {demarrage.HardwareId}\n\nUne activation est nécessaire pour ce poste."
                            : demarrage.MessageLicence;

                        if (string.IsNullOrEmpty(msg)) msg = "Erreur de licence inconnue. Vérifiez la console serveur.";
                        
                        // Sauvegarder dans un fichier pour débug pro-actif
                        try { System.IO.File.WriteAllText("startup_msg.log", msg); } catch {}

                        MessageBox.Show(msg, "ClariDoc Pro - Erreur de démarrage", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // An unavailable FTP server only triggers a warning; startup continues.
                    if (!demarrage.FtpConnecte)
                    {
                        MessageBox.Show($"Serveur FTP local indisponible.\nMode hors-ligne activé.", "Avertissement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    using (var login = new FormLogin(ctx))
                    {
                        // Any result other than OK, including closing the dialog, ends the
                        // application.
                        if (login.ShowDialog() != DialogResult.OK) return;
                    }

                    // Runs the main form's loop here until it closes, while the context is still
                    // open in the enclosing using.
                    Application.Run(new Form1(ctx));
                }
            }
            catch (Exception ex)
            {
                // Exceptions from startup, login or the main form all end here with a single
                // message.
                MessageBox.Show("Erreur critique au démarrage :\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reports to the caller only through files and exit codes. On completion it writes the
        /// native return value to "&lt;text&gt;.ret". On failure it writes "&lt;image&gt;.err" and
        /// exits with 3 when the DLL cannot be loaded or 2 on an exception. A trace log at a fixed
        /// path is recreated on each run.
        /// </summary>
        private static void RunOcrWorker(string imgPath, string txtPath)
        {
            string logPath = @"C:\pic\OCR_debug.log";
            // Forward slashes become backslashes so the native call receives Windows-style paths.
            imgPath = imgPath.Replace("/", "\\");
            txtPath = txtPath.Replace("/", "\\");

            // Deleting the old log makes each run's trace start empty.
            try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
            // Write errors are ignored so logging can never abort the OCR run.
            Action<string> Log = (msg) => {
                string line = DateTime.Now.ToString("HH:mm:ss.fff") + " | " + msg + Environment.NewLine;
                try { File.AppendAllText(logPath, line); } catch { }
            };

            try
            {
                Log("=== OCR WORKER DÉMARRÉ ===");
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                Log("exeDir             : " + exeDir);
                Log("imgPath            : " + imgPath);
                Log("txtPath            : " + txtPath);

                // Localiser la DLL
                string dllPath = Path.Combine(exeDir, "DoccameraDll.dll");
                // Falls back to a DoccameraDll subfolder when the DLL is not beside the
                // executable.
                if (!File.Exists(dllPath)) dllPath = Path.Combine(exeDir, "DoccameraDll", "DoccameraDll.dll");
                
                string baseDir = Path.GetDirectoryName(dllPath);
                Log("DLL choisie        : " + dllPath + " (existe=" + File.Exists(dllPath) + ")");

                // 1. Définir le dossier courant sur celui de la DLL
                Log("Tentative SetCurrentDirectory sur : " + baseDir);
                // Any relative path used during the native call then resolves against the DLL's
                // folder.
                if (Directory.Exists(baseDir))
                {
                    Directory.SetCurrentDirectory(baseDir);
                    Log("SetCurrentDirectory → OK");
                }

                // 2. Chercher HCOCR
                string[] searchDirs = { Path.Combine(exeDir, "HCOCR", "lib"),
                                        Path.Combine(exeDir, "DoccameraDll", "HCOCR", "lib"),
                                        Path.Combine(baseDir, "HCOCR", "lib"),
                                        @"C:\HCOCR\lib" };
                string hcocrDir = "";
                // Candidates are tried in the listed order and the first existing one wins;
                // hcocrDir stays empty if none exist.
                foreach (var d in searchDirs) {
                    Log("Recherche HCOCR dans : " + d);
                    if (Directory.Exists(d)) { hcocrDir = d; Log("👉 TROUVÉ : " + hcocrDir); break; }
                }

                if (!string.IsNullOrEmpty(hcocrDir))
                {
                    // The folder is added to the DLL search path for later dependency loads. PATH
                    // is also prepended, unless the folder already appears in it as a substring.
                    bool ok = SetDllDirectory(hcocrDir);
                    Log("SetDllDirectory(" + hcocrDir + ") → " + ok);
                    
                    // Ajouter au PATH local aussi
                    string currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
                    if (!currentPath.Contains(hcocrDir)) {
                        Environment.SetEnvironmentVariable("PATH", hcocrDir + ";" + currentPath);
                        Log("PATH système mis à jour.");
                    }
                }

                // Forcer le chargement pour la trace
                IntPtr hModule = LoadLibrary(dllPath);
                // Read right after LoadLibrary, because SetLastError = true captures the error
                // only until the next failing interop call.
                int lastError = Marshal.GetLastWin32Error();
                Log("Handle DLL : 0x" + hModule.ToString("X") + " (Win32Err=" + lastError + ")");
                
                // A zero handle means the module or one of its dependencies failed to load; the
                // Win32 code goes into the .err file.
                if (hModule == IntPtr.Zero) {
                    Log("❌ ÉCHEC : Impossible de charger DoccameraDll.dll");
                    try { File.WriteAllText(imgPath + ".err", "LoadLibrary échoué, code Win32=" + lastError); } catch { }
                    Environment.Exit(3);
                    return;
                }

                Log(">>> APPEL bOCRImage (Timeout attendu 75s côté appelant)...");
                // Blocking native call; the two zero arguments are passed as-is.
                int r = bOCRImage(imgPath, 0, 0, txtPath);
                Log("<<< RETOUR bOCRImage : " + r);

                // Whether the text file exists is only logged; the return code below is written
                // either way.
                bool exists = File.Exists(txtPath);
                Log("Fichier texte créé : " + exists);
                
                if (exists) {
                    Log("Succès : Fichier généré (" + new FileInfo(txtPath).Length + " octets)");
                }
                
                Log("=== OCR WORKER TERMINÉ AVEC SUCCÈS ===");
                // The caller reads the native return code from this file, whether or not the text
                // file was produced.
                try { File.WriteAllText(txtPath + ".ret", r.ToString()); } catch { }
                // Ends the worker at once by killing its own process instead of returning to Main.
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception ex)
            {
                Log("❌ EXCEPTION : " + ex.Message);
                // Exit code 2 together with the exception message in "<image>.err" signals an
                // exception during the run.
                try { File.WriteAllText(imgPath + ".err", ex.Message); } catch { }
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Reads simple key=value lines, skipping blank lines, # comments and [section] headers.
        /// Keys match case-insensitively, and the first line with a non-empty value wins. For
        /// example, "codeclient= X1 " returns "X1" for CodeClient. An empty "Key=" line is skipped
        /// and the search continues, and any read error returns the default.
        /// </summary>
        private static string LireValeurConfig(string cle, string valeurParDefaut = "")
        {
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "claridoc.config");
                if (File.Exists(configPath))
                {
                    var lignes = File.ReadAllLines(configPath, System.Text.Encoding.UTF8);
                    foreach (var ligne in lignes)
                    {
                        var l = ligne.Trim();
                        if (string.IsNullOrEmpty(l) || l.StartsWith("#") || l.StartsWith("[")) continue;
                        if (l.StartsWith(cle + "=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Takes the text after the key and its '=' sign, which is cle.Length +
                            // 1 characters in.
                            string valeur = l.Substring(cle.Length + 1).Trim();
                            if (!string.IsNullOrEmpty(valeur)) return valeur;
                        }
                    }
                }
            }
            catch { }
            return valeurParDefaut;
        }
    }
}
