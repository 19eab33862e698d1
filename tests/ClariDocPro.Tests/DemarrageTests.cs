/*
 * Covers what happens before the main screen opens: startup with no reachable server, the STA
 * entry point, licence activation, the login form, the loading screen, FTP password encryption and
 * the local licence store. Each test that needs a server starts the stub API with ServeurApi, and
 * each that touches the local database gets a fresh one from Banc.NouveauContexte. Forms are shown
 * on the test thread after Banc.ContexteUi, read through their private fields, and pumped with
 * Banc.Pomper whenever their result arrives asynchronously.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ClariDocPro.Core;
using ClariDocPro.Models;
using ClariDocPro.Services;
using CSharp_CarmeraDll;
using Xunit;

namespace ClariDocPro.Tests
{
    public class DemarrageTests
    {
        [Fact]
        public void Demarrage_ServeurInjoignable_SArreteSurLErreurReseau()
        {
            // No ServeurApi is started; BaseUrl is pointed at a port that was just released, so
            // the licence check cannot reach any server.
            ApiService.BaseUrl = $"http://127.0.0.1:{Banc.PortLibre()}/api";
            using (var ctx = Banc.NouveauContexte())
            {
                var r = Banc.Attendre(() => ctx.DemarrerAsync());

                Assert.False(r.PeutOuvrir);
                Assert.Equal(StatutLicence.ERREUR_RESEAU, r.StatutLicence);
                Assert.StartsWith("Erreur de connexion au serveur API.", r.MessageLicence);
            }
        }

        [Fact]
        public void PointDEntree_FilSTA()
        {
            // Fenêtres, presse-papiers et boîtes de fichiers du programme exigent que Main tourne sur un fil STA
            Assert.NotNull(typeof(FormLogin).Assembly.EntryPoint.GetCustomAttribute<STAThreadAttribute>());
        }

        [Fact]
        public void Activation_CodeVideOuRefuseParLeServeur()
        {
            using (new ServeurApi())
            {
                Banc.ContexteUi();
                // The fingerprint is the first 16 bytes of a SHA-256 hash of the machine name,
                // processor count, platform and 64-bit flag, written as 32 hex digits.
                using (var f = new FormLicenceActivation(HardwareFingerprint.Generer(), "Ce poste n'est pas reconnu par le serveur central."))
                {
                    f.Show();
                    var message = Banc.Champ<Label>(f, "lblMessage");
                    var activer = Banc.Champ<Button>(f, "btnActiver");

                    // An empty code is rejected at once, so the message is checked without
                    // pumping.
                    activer.PerformClick();
                    Assert.Equal("Veuillez saisir un code valide.", message.Text);

                    Banc.Champ<TextBox>(f, "txtCode").Text = "ABCD-1234";
                    activer.PerformClick();
                    // The server's refusal arrives asynchronously, so the label is polled, and the
                    // form must not close with OK.
                    Assert.True(Banc.Pomper(() => message.Text == "Code d'activation invalide ou déjà utilisé."), message.Text);
                    Assert.NotEqual(DialogResult.OK, f.DialogResult);
                }
            }
        }

        [Fact]
        public void Login_RemplitLaSessionEtEnvoieLeJeton()
        {
            using (new ServeurApi())
            using (var ctx = Banc.NouveauContexte())
            {
                Banc.ContexteUi();
                using (var f = new FormLogin(ctx))
                {
                    f.Show();
                    Banc.Champ<TextBox>(f, "txtEmail").Text = "admin";
                    Banc.Champ<TextBox>(f, "txtMotDePasse").Text = "Admin2026!";
                    Banc.Champ<Button>(f, "btnConnexion").PerformClick();
                    Assert.True(Banc.Pomper(() => f.DialogResult == DialogResult.OK));
                }

                // The session fields come from the login response for the admin account.
                Assert.Equal(2, ctx.Session.UserId);
                Assert.Equal("ADMIN", ctx.Session.Role);
                Assert.Equal("Cabinet Démo", ctx.Session.NomSociete);
                Assert.Equal("DEMO", ctx.Session.CodeClient);
                // Le jeton part avec l'appel suivant : seuls les utilisateurs de la société reviennent
                Assert.Equal(2, Banc.Attendre(() => ApiService.GetUtilisateursDataTableAsync()).Rows.Count);
            }
        }

        [Fact]
        public void EcranDeChargement_RefermeSitotOuvert()
        {
            // Réponse immédiate : l'écran est refermé avant même d'avoir été dessiné, son fil se termine
            LoaderManager.ShowLoader(null, "Authentification sécurisée en cours");
            // HideLoader is called straight after ShowLoader, and the loader thread read by
            // reflection must then end within five seconds.
            LoaderManager.HideLoader();
            var chargement = (Thread)typeof(LoaderManager).GetField("loaderThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(chargement.Join(5000));
        }

        [Fact]
        public void Login_ChampsVides_Refuses()
        {
            // No server is started: empty fields must be refused before any network call.
            using (var ctx = Banc.NouveauContexte())
            {
                Banc.ContexteUi();
                using (var f = new FormLogin(ctx))
                {
                    f.Show();
                    var email = Banc.Champ<TextBox>(f, "txtEmail");
                    email.Text = "admin";
                    // Entrée dans le nom d'utilisateur : le champ la garde pour passer au mot de passe, le bouton par défaut ne la prend pas
                    var entree = Message.Create(email.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Return, IntPtr.Zero);
                    // MessageNeeded means the text box keeps the key itself, so the form's default
                    // button does not see it and no error appears.
                    Assert.Equal(PreProcessControlState.MessageNeeded, email.PreProcessControlMessage(ref entree));
                    Assert.Equal("", Banc.Champ<Label>(f, "lblErreur").Text);

                    Banc.Champ<Button>(f, "btnConnexion").PerformClick();

                    Assert.Equal("Tous les champs sont requis.", Banc.Champ<Label>(f, "lblErreur").Text);
                    Assert.Null(ctx.Session);
                }
            }
        }

        [Fact]
        public void CryptoManager_AllerRetour_EtMauvaiseCle()
        {
            var cles = CryptoManager.GenererNouvellesCles();
            var autres = CryptoManager.GenererNouvellesCles();
            string chiffre = CryptoManager.ChiffrerMotDePasseFtp("mot de passe FTP é", cles.AesKeyHex, cles.IvHex);

            Assert.NotEqual("mot de passe FTP é", chiffre);
            Assert.Equal("mot de passe FTP é", CryptoManager.DecrypterMotDePasseFtp(chiffre, cles.AesKeyHex, cles.IvHex));
            string avecMauvaiseCle;
            // With another key, decryption may throw a CryptographicException or return other
            // text; either way, the original text must not come back.
            try { avecMauvaiseCle = CryptoManager.DecrypterMotDePasseFtp(chiffre, autres.AesKeyHex, cles.IvHex); }
            catch (System.Security.Cryptography.CryptographicException) { avecMauvaiseCle = null; }
            Assert.NotEqual("mot de passe FTP é", avecMauvaiseCle);
        }

        [Fact]
        public void LicenceLocale_SauvegardeeEtRelue()
        {
            using (var ctx = Banc.NouveauContexte())
            {
                // The local database is new, so no licence is stored yet.
                Assert.Null(Banc.Attendre<object>(async () => await ctx.Db.GetLicenceLocaleAsync()));
                Banc.Attendre(async () => { await ctx.Db.SauvegarderLicenceLocaleAsync("ancienne", "00", "11"); return true; });
                // Saving a second time replaces the first licence, and only the values from this
                // call are read back.
                Banc.Attendre(async () => { await ctx.Db.SauvegarderLicenceLocaleAsync("Q0xF", "A1B2", "C3D4"); return true; });

                object licence = Banc.Attendre<object>(async () => await ctx.Db.GetLicenceLocaleAsync());
                Assert.Equal("Q0xF", Banc.Lire(licence, "CleChiffree"));
                Assert.Equal("A1B2", Banc.Lire(licence, "AesKeyHex"));
                Assert.Equal("C3D4", Banc.Lire(licence, "IvHex"));
            }
        }
    }
}
