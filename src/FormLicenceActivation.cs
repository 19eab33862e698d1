/*
 * Shows a fixed dialog that asks for an activation code and sends it, with the hardware identifier
 * supplied by the caller, to ApiService.VerifierLicenceHybrideAsync. On success it stores the
 * returned encrypted key, AES key and IV through DatabaseManager, then closes with
 * DialogResult.OK. A refused or throwing verification leaves the dialog open and shows the reason
 * in lblMessage. The Quit button ends the whole process instead of only closing the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ClariDocPro.Services;
using ClariDocPro.Models;

namespace CSharp_CarmeraDll
{
    public class FormLicenceActivation : Form
    {
        private TextBox txtCode;
        private Label lblMessage;
        private Button btnActiver, btnQuitter;
        /// <summary>
        /// Caller-supplied identifier, sent unchanged with every activation attempt from this
        /// dialog.
        /// </summary>
        private string _hardwareId;

        /// <summary>
        /// A non-null errorMessage replaces the default explanation and turns it dark red, so a
        /// caller can show why an earlier check failed.
        /// </summary>
        public FormLicenceActivation(string hardwareId, string errorMessage = null)
        {
            _hardwareId = hardwareId;
            Text = "ClariDoc Pro - Activation Requise";
            Size = new Size(500, 350);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            Icon = SystemIcons.Warning;

            InitializeComponents(errorMessage);
        }

        private void InitializeComponents(string errorMessage)
        {
            Panel panelProp = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(12, 68, 124) };
            Label lblTitre = new Label { Text = "🔒 ACTIVATION DU POSTE", ForeColor = Color.White, Font = new Font("Segoe UI", 14, FontStyle.Bold), Location = new Point(20, 15), AutoSize = true };
            panelProp.Controls.Add(lblTitre);
            Controls.Add(panelProp);

            Label lblExplication = new Label
            {
                Text = errorMessage ?? "Ce poste n'est pas reconnu par le serveur central.\nVeuillez saisir le code d'activation fourni par votre administrateur pour lier cette machine à votre licence.",
                Location = new Point(30, 80),
                Size = new Size(420, 60),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = errorMessage != null ? Color.DarkRed : Color.Black,
                TextAlign = ContentAlignment.TopCenter
            };
            Controls.Add(lblExplication);

            Label lblCode = new Label { Text = "Code d'Activation :", Location = new Point(30, 150), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            Controls.Add(lblCode);

            // Upper casing means lowercase typing reaches the server upper-cased; the click
            // handler also trims it before sending.
            txtCode = new TextBox { Location = new Point(30, 175), Size = new Size(420, 30), Font = new Font("Segoe UI", 12), CharacterCasing = CharacterCasing.Upper, TextAlign = HorizontalAlignment.Center };
            Controls.Add(txtCode);

            // Shared status line for local validation, the in-progress notice, server refusals and
            // exception text; its colour is switched for each case.
            lblMessage = new Label { Location = new Point(30, 215), Size = new Size(420, 40), Font = new Font("Segoe UI", 9, FontStyle.Italic), ForeColor = Color.DarkRed, TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblMessage);

            btnActiver = new Button { Text = "ACTIVER LE POSTE", Location = new Point(100, 260), Size = new Size(160, 40), BackColor = Color.FromArgb(40, 167, 69), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold), Cursor = Cursors.Hand };
            btnActiver.Click += BtnActiver_Click;
            Controls.Add(btnActiver);

            btnQuitter = new Button { Text = "QUITTER", Location = new Point(280, 260), Size = new Size(100, 40), BackColor = Color.LightGray, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold), Cursor = Cursors.Hand };
            // Environment.Exit ends the process with code 0, so a ShowDialog caller never receives
            // a DialogResult.
            btnQuitter.Click += (s, e) => { Environment.Exit(0); };
            Controls.Add(btnQuitter);
        }

        private async void BtnActiver_Click(object sender, EventArgs e)
        {
            string code = txtCode.Text.Trim();
            // Input that is empty or only whitespace trims to empty and is rejected here without
            // any server call.
            if (string.IsNullOrEmpty(code))
            {
                lblMessage.Text = "Veuillez saisir un code valide.";
                return;
            }

            // Input is disabled while the request runs, so a second click cannot start a parallel
            // activation; the finally block re-enables both controls.
            btnActiver.Enabled = false;
            txtCode.Enabled = false;
            lblMessage.Text = "Validation en cours...";
            lblMessage.ForeColor = Color.DarkBlue;

            try
            {
                // The response is dynamic, so Success, CleChiffree, AesKeyHex, IvHex and Message
                // are resolved at run time; a missing member throws and is reported by the catch
                // below.
                dynamic response = await ApiService.VerifierLicenceHybrideAsync(_hardwareId, code);
                if (response.Success)
                {
                    string cle = response.CleChiffree;
                    string aes = response.AesKeyHex;
                    string iv = response.IvHex;

                    // The DatabaseManager is built with null and disposed right after the licence
                    // is saved, before the success message appears.
                    using (var db = new DatabaseManager(null))
                    {
                        await db.SauvegarderLicenceLocaleAsync(cle, aes, iv);
                    }

                    MessageBox.Show("Activation réussie ! Le poste est maintenant lié à la licence.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // DialogResult.OK tells the ShowDialog caller that this machine is now
                    // activated.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // A null Message from the server falls back to a generic error text.
                    lblMessage.Text = response.Message ?? "Erreur lors de l'activation.";
                    lblMessage.ForeColor = Color.DarkRed;
                }
            }
            catch (Exception ex)
            {
                lblMessage.Text = "Erreur: " + ex.Message;
                lblMessage.ForeColor = Color.DarkRed;
            }
            finally
            {
                btnActiver.Enabled = true;
                txtCode.Enabled = true;
            }
        }
    }
}
