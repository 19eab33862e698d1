using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClariDocPro.Core;
using ClariDocPro.Models;
using ClariDocPro.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClariDocPro.Tests
{
    /// <summary>Banc d'essai : serveurs de test, base locale neuve, contexte connecté, formulaires pompés.</summary>
    static class Banc
    {
        public const string DossierScans = @"C:\pic\preview\";
        public static readonly string Racine = TrouverRacine();

        static string TrouverRacine()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d.FullName;
        }

        public static int PortLibre()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped so that the server
            // can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Process Lancer(string programme, string arguments, int port)
        {
            var p = new Process { StartInfo = new ProcessStartInfo(programme, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            p.Start();
            // Standard error is drained asynchronously so that a full pipe cannot block the child
            // process.
            p.BeginErrorReadLine();
            // Up to 200 tries, 50 ms apart, which is about 10 seconds. The sleep only follows a
            // failed try.
            for (int i = 0; i < 200; i++, Thread.Sleep(50))
            {
                try { using (new TcpClient("127.0.0.1", port)) return p; } catch (SocketException) { }
            }
            throw new Exception($"{programme} {arguments} n'écoute pas sur {port}");
        }

        // Base locale neuve à côté de l'exe, le dossier de travail étant celui du programme
        public static AppContext NouveauContexte()
        {
            // The local database path is relative, so the current directory must be the program's
            // folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // File.Delete does nothing when the file is absent.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local_claridoc.db"));
            Directory.CreateDirectory(DossierScans);
            return new AppContext(null, "CDL-DEFAULT");
        }

        public static AppContext Connecter(string utilisateur, string motDePasse)
        {
            var ctx = NouveauContexte();
            Assert.True(Attendre(() => ctx.LoginAsync(utilisateur, motDePasse)).Succes);
            return ctx;
        }

        // Réglages locaux du serveur FTP (hôte et utilisateur par défaut de la base), le mot de passe comme le pose Form1
        public static void ConfigurerFtp(AppContext ctx, int port, string motDePasse = ServeurFtp.MotDePasse)
        {
            Attendre(async () =>
            {
                var config = await ctx.Db.ObtenirConfigFtpAsync(0);
                config.FtpPort = port;
                await ctx.Db.MettreAJourConfigFtpAsync(config);
                // A null password skips setting it and counts as success.
                return motDePasse == null || await ctx.Db.MettreAJourMotDePasseFtpAsync(0, motDePasse);
            });
        }

        // Ce que fait AppContext.DemarrerAsync derrière la licence : Ftp connecté, SyncService démarré
        public static void BrancherFtp(AppContext ctx, ServeurFtp ftp, bool demarrerSync = false)
        {
            ConfigurerFtp(ctx, ftp.Port);
            var manager = Attendre(FabriqueFtp(ctx));
            Assert.NotNull(manager);
            Poser(ctx, "Ftp", manager);
            if (demarrerSync) DemarrerSync(ctx);
        }

        public static void DemarrerSync(AppContext ctx)
        {
            var sync = new SyncService(ctx.Db, FabriqueFtp(ctx));
            Poser(ctx, "Sync", sync);
            sync.Demarrer();
        }

        public static System.Collections.Generic.List<InfoFichier> FichiersLocaux(AppContext ctx, string statut)
        {
            return Attendre(() => ctx.Db.ListerFichiersAsync(0, null, statut));
        }

        // La fabrique de AppContext : config fraîche de SQLite, mot de passe déchiffré, FtpManager connecté ou null
        public static Func<Task<FtpManager>> FabriqueFtp(AppContext ctx)
        {
            return async () =>
            {
                var c = await ctx.Db.ObtenirConfigFtpAsync(0);
                string mdp = null;
                // If decryption fails, the password stays null and the connection attempt still
                // runs.
                try { mdp = CryptoManager.DecrypterMotDePasseFtp(c.FtpPasswordEnc, c.AesKeyHex, c.IvBaseHex); } catch { }
                var ftp = new FtpManager(new SessionUtilisateur
                {
                    CodeClient = ctx.Session?.CodeClient, FtpHost = c.FtpHost, FtpPort = c.FtpPort, FtpUser = c.FtpUser,
                    FtpPassword = mdp, FtpFingerprint = c.FtpFingerprint, FtpBasePath = c.FtpBasePath
                });
                // Null when the connection fails.
                return await ftp.ConnecterAsync() ? ftp : null;
            };
        }

        /// <summary>
        /// Task.Run runs f with no synchronization context. Blocking on GetResult then cannot wait
        /// on a continuation posted to the WinForms context, which only this thread could run.
        /// </summary>
        public static T Attendre<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();

        public static bool Jusqua(Func<bool> condition, int secondes = 20)
        {
            var fin = DateTime.Now.AddSeconds(secondes);
            while (DateTime.Now < fin)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            // One last check after the deadline.
            return condition();
        }

        // Les formulaires tournent sur le fil du test : contexte WinForms installé, messages pompés
        public static void ContexteUi() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

        // Avant de libérer le contexte : les opérations FTP lancées par un formulaire finissent sur le fil UI, pompé jusqu'à ce qu'elles aient rendu la connexion
        public static bool FinOperationsFtp(AppContext ctx) => Pomper(() => Champ<SemaphoreSlim>(ctx.Ftp, "_verrou").CurrentCount == 1);

        // Écran d'attente refermé : les chargements du formulaire sont finis, aucun ne se poursuit dans le test suivant
        public static bool FinChargement() => Pomper(() => typeof(CSharp_CarmeraDll.LoaderManager).GetField("loaderForm", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) == null);

        public static bool Pomper(Func<bool> condition, int secondes = 20)
        {
            var fin = DateTime.Now.AddSeconds(secondes);
            while (DateTime.Now < fin)
            {
                // Runs pending messages so that UI continuations and WinForms timers such as
                // Dialogues can fire. Jusqua does not pump, so it suits conditions that do not
                // depend on this thread.
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>
        /// Finds only non-public instance fields declared on the runtime type, not fields private
        /// to a base class. Throws if the field is missing.
        /// </summary>
        public static T Champ<T>(object o, string nom) => (T)o.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static object Lire(object o, string propriete) => o.GetType().GetProperty(propriete).GetValue(o);

        public static void Poser(object o, string propriete, object valeur) => o.GetType().GetProperty(propriete).SetValue(o, valeur);
    }

    /// <summary>Le remplaçant de l'API (stubs/api_server.py) sur un port libre, ses données de départ.</summary>
    sealed class ServeurApi : IDisposable
    {
        private readonly Process _process;

        public ServeurApi(string donnees = null)
        {
            int port = Banc.PortLibre();
            // The path is quoted so that it survives spaces.
            string data = donnees == null ? "" : $" --data \"{donnees}\"";
            _process = Banc.Lancer("python3", $"\"{Path.Combine(Banc.Racine, "stubs", "api_server.py")}\" --port {port}{data}", port);
            ApiService.BaseUrl = $"http://127.0.0.1:{port}/api";
            // Clears any token issued by a previous server.
            ApiService.Token = null;
        }

        public void Dispose() => _process.Kill();
    }

    /// <summary>Les dialogues modaux ouverts pendant le test : titre noté, réponse donnée (sinon fermés), sans attendre l'utilisateur.</summary>
    sealed class Dialogues : IDisposable
    {
        public readonly List<string> Titres = new List<string>();
        /// <summary>
        /// A WinForms timer ticks on this thread whenever messages are pumped, including inside a
        /// modal dialog's own loop. That lets it answer dialogs opened by ShowDialog.
        /// </summary>
        private readonly System.Windows.Forms.Timer _minuterie = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly HashSet<Form> _vus = new HashSet<Form>();

        public Dialogues(Action<Form> repondre = null)
        {
            _minuterie.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.OfType<Form>().ToList())
                {
                    // Only visible modal forms are handled. The form under test is left alone.
                    if (!f.Modal || !f.Visible) continue;
                    // Un dialogue encore visible au tour suivant n'est noté qu'une fois
                    if (_vus.Add(f))
                    {
                        Titres.Add(f.Text);
                        repondre?.Invoke(f);
                    }
                    // When the responder has set DialogResult, that alone closes a modal.
                    // Otherwise the dialog is closed unanswered.
                    if (f.DialogResult == DialogResult.None) f.Close();
                }
            };
            _minuterie.Start();
        }

        public void Dispose() => _minuterie.Dispose();
    }

    /// <summary>Le serveur FTP de Debian (pyftpdlib) sur un port, dans un dossier temporaire.</summary>
    sealed class ServeurFtp : IDisposable
    {
        public const string MotDePasse = "secret-ftp";
        public readonly int Port;
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "claridoc-ftp-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public ServeurFtp(int port = 0)
        {
            // 0 means pick a free port.
            Port = port == 0 ? Banc.PortLibre() : port;
            Directory.CreateDirectory(Dossier);
            _process = Banc.Lancer("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {Port} -u claridoc_ftp -P {MotDePasse} -d \"{Dossier}\" -w", Port);
        }

        // Chemin sur le disque du serveur d'un chemin logique (/CODE/...), sous le FtpBasePath par défaut
        public string Disque(string cheminLogique) => Path.Combine(Dossier, "ClariDoc_Cloud", cheminLogique.TrimStart('/'));

        public SessionUtilisateur Session(string motDePasse = MotDePasse) => new SessionUtilisateur
        {
            CodeClient = "DEMO", FtpHost = "127.0.0.1", FtpPort = Port, FtpUser = "claridoc_ftp", FtpPassword = motDePasse, FtpBasePath = "/ClariDoc_Cloud/"
        };

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            // Failure to delete the folder is ignored.
            try { Directory.Delete(Dossier, true); } catch { }
        }
    }
}
