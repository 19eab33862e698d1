/*
 * Login dialog that passes a user name and password to the shared AppContext's LoginAsync. Once
 * the login succeeds and a CONNEXION log entry has been sent through ApiService, it closes with
 * DialogResult.OK. Rejected logins count down from three attempts held in the form; at zero the
 * fields and button stay disabled for the rest of the dialog's life. A LoaderManager overlay
 * covers the form during the request. Enter in the user field moves focus to the password field,
 * and Enter in the password field runs the same handler as the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ClariDocPro.Services;

namespace CSharp_CarmeraDll
{
    public class FormLogin : Form
    {
        /// <summary>
        /// Context that performs the actual login; this form only reads the Succes and Message
        /// fields of its result.
        /// </summary>
        private ClariDocPro.AppContext _ctx;
        private Label lblSousTitre, lblEmail, lblMotDePasse;
        private TextBox txtEmail, txtMotDePasse;
        private Button btnConnexion;
        private Label lblErreur, lblContact;
        /// <summary>
        /// Attempts left for this dialog instance. It drops only when the server rejects a login,
        /// not on empty fields or network exceptions.
        /// </summary>
        private int tentativesRestantes = 3;

        public FormLogin(ClariDocPro.AppContext ctx)
        {
            _ctx = ctx;
            InitialiserComposants();
        }

        private void InitialiserComposants()
        {
            Text = "ClairiDoc Pro - Espace Cloud";
            Size = new Size(520, 470);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = ThemeManager.Background;

            var panelLogo = new Panel { Location = new Point(0, 30), Size = new Size(520, 50), BackColor = Color.Transparent };
            var lClairi = new Label { Text = "Clairi", Font = ThemeManager.GetFont(24, FontStyle.Bold), ForeColor = ThemeManager.ClairiBlue, AutoSize = true, Location = new Point(150, 5) };
            // Each logo piece is placed at a fixed offset from the previous label, so changing
            // these font sizes also needs the offsets adjusted.
            var lDoc = new Label { Text = "Doc", Font = ThemeManager.GetFont(24, FontStyle.Bold), ForeColor = ThemeManager.DocBlue, AutoSize = true, Location = new Point(lClairi.Location.X + 80, 5) };
            var lPro = new Label { Text = "Pro", Font = ThemeManager.GetFont(13, FontStyle.Bold), ForeColor = ThemeManager.DocBlue, AutoSize = true, Location = new Point(lDoc.Location.X + 70, 12) };
            panelLogo.Controls.Add(lClairi); panelLogo.Controls.Add(lDoc); panelLogo.Controls.Add(lPro);

            lblSousTitre = new Label { Text = "Connexion à votre espace distant", Font = ThemeManager.GetFont(11, FontStyle.Regular), ForeColor = Color.FromArgb(120, 120, 120), Location = new Point(0, 85), Size = new Size(520, 25), TextAlign = ContentAlignment.MiddleCenter };

            var separator = new Panel { BackColor = ThemeManager.LightGray, Location = new Point(60, 115), Size = new Size(400, 1) };

            lblEmail = new Label { Text = "Nom d'utilisateur", Font = ThemeManager.GetFont(9, FontStyle.Bold), ForeColor = ThemeManager.Secondary, Location = new Point(90, 135), Size = new Size(340, 22) };
            txtEmail = new TextBox { Font = ThemeManager.GetFont(11, FontStyle.Regular), Location = new Point(90, 160), Size = new Size(340, 30), BorderStyle = BorderStyle.FixedSingle };

            lblMotDePasse = new Label { Text = "Mot de passe", Font = ThemeManager.GetFont(9, FontStyle.Bold), ForeColor = ThemeManager.Secondary, Location = new Point(90, 205), Size = new Size(340, 22) };
            txtMotDePasse = new TextBox { Font = ThemeManager.GetFont(11, FontStyle.Regular), Location = new Point(90, 230), Size = new Size(340, 30), PasswordChar = '●', BorderStyle = BorderStyle.FixedSingle };

            txtEmail.PreviewKeyDown += (s, e) => { if (e.KeyCode == Keys.Return) e.IsInputKey = true; }; // Entrée va au champ suivant, pas au bouton par défaut
            txtEmail.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) txtMotDePasse.Focus(); };
            // The handler ignores sender and e, so calling it directly with nulls behaves like a
            // button click.
            txtMotDePasse.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) BtnConnexion_Click(null, null); };

            lblErreur = new Label { Text = "", Font = ThemeManager.GetFont(10, FontStyle.Regular), ForeColor = Color.FromArgb(180, 40, 40), Location = new Point(90, 265), Size = new Size(340, 36), TextAlign = ContentAlignment.MiddleCenter };

            btnConnexion = new Button
            {
                Text = "Se connecter",
                Font = ThemeManager.GetFont(13, FontStyle.Bold),
                BackColor = ThemeManager.ClairiBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(90, 305),
                Size = new Size(340, 50),
                Cursor = Cursors.Hand
            };
            btnConnexion.FlatAppearance.BorderSize = 0;
            btnConnexion.Click += new EventHandler(BtnConnexion_Click);

            var lblBas = new Label { Text = "v3.0 — ClairiDoc Pro Identity", Font = ThemeManager.GetFont(9, FontStyle.Regular), ForeColor = Color.FromArgb(180, 180, 180), Location = new Point(0, 375), Size = new Size(520, 20), TextAlign = ContentAlignment.MiddleCenter };

            lblContact = new Label
            {
                Text = "Support : +00 000 000 000\ncontact@support.example",
                Font = ThemeManager.GetFont(9, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 130, 160),
                Location = new Point(0, 395),
                Size = new Size(520, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            lblContact.Click += (s, e) => { try { System.Diagnostics.Process.Start("mailto:contact@support.example"); } catch { } };

            Controls.Add(panelLogo);
            Controls.Add(lblSousTitre);
            Controls.Add(separator);
            Controls.Add(lblEmail);
            Controls.Add(txtEmail);
            Controls.Add(lblMotDePasse);
            Controls.Add(txtMotDePasse);
            Controls.Add(lblErreur);
            Controls.Add(btnConnexion);
            Controls.Add(lblBas);
            Controls.Add(lblContact);

            AcceptButton = btnConnexion;
        }

        private async void BtnConnexion_Click(object sender, EventArgs e)
        {
            // Once locked, further clicks or Enter presses do nothing.
            if (tentativesRestantes <= 0) return;

            string user = txtEmail.Text.Trim();
            // Only the user name is trimmed; spaces at either end of the password count as part of
            // it.
            string mdp = txtMotDePasse.Text;

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(mdp))
            {
                lblErreur.Text = "Tous les champs sont requis.";
                return;
            }

            // The button is disabled to block a second concurrent login; the finally block
            // restores it unless the lockout was reached.
            btnConnexion.Enabled = false;
            btnConnexion.Text = "Connexion...";

            try
            {
                LoaderManager.ShowLoader(this, "Authentification sécurisée en cours");
                var result = await _ctx.LoginAsync(user, mdp);
                // The loader is hidden before the result is handled on either outcome; the catch
                // hides it again when an exception skips this line.
                LoaderManager.HideLoader();

                if (result.Succes)
                {
                    // The CONNEXION log is awaited before the dialog closes, so it completes first
                    // or its exception goes to the catch.
                    await ApiService.EnvoyerLogAsync("CONNEXION", "Connexion réussie depuis l'application Bureau.", "", "");
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // Example: the first rejection leaves 2 and shows the server message followed
                    // by "(2 tentative(s) restante(s))", and the third reaches 0 and locks the
                    // form.
                    tentativesRestantes--;
                    if (tentativesRestantes <= 0)
                    {
                        lblErreur.Text = "Trop de tentatives échouées.\nApplication bloquée.";
                        btnConnexion.Text = "Verrouillé";
                        txtEmail.Enabled = txtMotDePasse.Enabled = false;
                    }
                    else
                    {
                        lblErreur.Text = result.Message + $"\n({tentativesRestantes} tentative(s) restante(s))";
                        // Only the password is cleared, so the user name stays filled in for the
                        // retry.
                        txtMotDePasse.Clear();
                        txtMotDePasse.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                LoaderManager.HideLoader();
                // Network exceptions consume no attempt; the raw exception text is shown in a
                // separate message box.
                lblErreur.Text = "Erreur fatale de connexion au réseau.";
                MessageBox.Show(ex.Message, "Erreur Réseau", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // When locked, the button stays disabled and keeps its "Verrouillé" label.
                if (tentativesRestantes > 0)
                {
                    btnConnexion.Enabled = true;
                    btnConnexion.Text = "Se connecter";
                }
            }
        }
    }
}
