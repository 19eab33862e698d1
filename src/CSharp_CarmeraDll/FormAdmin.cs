/*
 * Builds a tabbed administration window whose contents depend on the session role. A SUPERADMIN
 * gets an extra companies tab, a companies KPI card and a licence alerts box; other roles get a
 * live subscription countdown, and the company column is hidden in their users grid. The
 * constructor builds every tab synchronously and then starts ChargerDonnees, which calls each
 * ApiService loader in turn under one loader overlay. Each tab pairs a Build method that creates
 * its grid or panel with a Charger method that replaces that control's DataSource or fields.
 * Action handlers call an ApiService mutation and then rerun the matching Charger method so the
 * grid shows the server state. State shared across methods is the _ctx session, currentStats
 * (written by ChargerStats and read by the chart painter) and _btnToggleUser, whose label follows
 * the selected user's status.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ClariDocPro;
using ClariDocPro.Services;
using AppContext = ClariDocPro.AppContext;

namespace CSharp_CarmeraDll
{
    /// <summary>
    /// Administration window built entirely in code. Every control is created in the Build methods
    /// and filled by the Charger methods, so both groups must keep agreeing on column and field
    /// names.
    /// </summary>
    public class FormAdmin : Form
    {
        /// <summary>
        /// Host of all pages. The order of the TabPages.Add calls in InitialiserComposants is the
        /// order the tabs appear on screen.
        /// </summary>
        private TabControl tabAdmin;
        private TabPage tabDashboard;
        /// <summary>
        /// tabClients is only created when IsSuperAdmin is true and stays null otherwise.
        /// BuildTabClients and ChargerClients may therefore only run behind that same check.
        /// </summary>
        private TabPage tabUsers, tabLogs, tabConnexions, tabConfig, tabAppareils, tabClients;
        /// <summary>
        /// Gives access to Session (role, client id, user id, company code, licence end) for the
        /// role checks, and to Db, which the config save handler uses to read the local licence.
        /// </summary>
        private AppContext _ctx;

        // Composants utilisateurs
        private DataGridView dgvUsers;
        /// <summary>
        /// MettreAJourBoutonToggle rewrites its text and colours on each selection change, so the
        /// label always offers the opposite of the selected user's current state.
        /// </summary>
        private Button _btnToggleUser; // Désactiver / réactiver l'utilisateur choisi
        // Composants logs fichiers
        private DataGridView dgvLogs;
        // Composants logs connexions
        private DataGridView dgvConnexions;
        // Composants config
        private TextBox txtCheminSauvegarde, txtFormatNom;
        /// <summary>
        /// Filled by ChargerConfig and read back by the save handler in BuildTabConfig. txtFtpPass
        /// holds a placeholder after loading, not the real password.
        /// </summary>
        private TextBox txtFtpHost, txtFtpUser, txtFtpPass, txtFtpFingerprint;
        // Composants appareils
        private DataGridView dgvAppareils;
        
        // Composants Dashboard
        private Label lblStatScansToday, lblStatScansMonth, lblStatUsers, lblStatClients;
        /// <summary>
        /// pnlAlerts exists only for a super admin, and ChargerStats checks it for null. pnlChart
        /// is always created and is drawn by PnlChart_Paint.
        /// </summary>
        private Panel pnlAlerts, pnlChart;
        /// <summary>
        /// Declared dynamic, so member names such as ScansAujourdhui or Historique7Jours are
        /// resolved at run time; a missing member throws then, not at compile time. It stays null
        /// until the first ChargerStats call, which makes the painter return early.
        /// </summary>
        private dynamic currentStats;
        private DataGridView dgvClients;

        /// <summary>
        /// Exact, case-sensitive match on the role string. A null session yields false, so the form
        /// then behaves as a company-level admin.
        /// </summary>
        private bool IsSuperAdmin => _ctx.Session?.Role == "SUPERADMIN";
        /// <summary>
        /// Null for a super admin, meaning no single company. Otherwise it is the session's client
        /// id, or null when there is no session.
        /// </summary>
        private int? CurrentClientId => IsSuperAdmin ? (int?)null : _ctx.Session?.ClientId;

        /// <summary>
        /// The controls must exist before any data arrives, so the UI is built first and loading is
        /// started afterwards.
        /// </summary>
        public FormAdmin(AppContext ctx)
        {
            _ctx = ctx;
            // Must run before ChargerDonnees: every loader writes into grids, labels and text
            // boxes that are created here.
            InitialiserComposants();
            // ChargerDonnees is async void, so the constructor returns at its first await and the
            // window can appear while data is still loading behind the overlay.
            ChargerDonnees();
        }

        private void InitialiserComposants()
        {
            this.Text = "ClariDoc Pro — Administration";
            Size = new Size(900, 620);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(800, 550);
            BackColor = Color.White;

            // ── Header ────────────────────────────────────────────────────────
            var pnlHeader = new Panel
            {
                BackColor = ThemeManager.ClairiBlue,
                Dock = DockStyle.Top,
                Height = 55
            };
            // Filled label across the header. lblUser is placed at a fixed position over its right
            // side.
            var lblTitre = new Label
            {
                Text = "  ⚙  Administration — ClairiDoc Pro",
                Font = ThemeManager.GetFont(13, FontStyle.Bold),
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // With a null session the concatenation gives just the prefix, because concatenating a
            // null string adds nothing. The fixed x of 700 assumes the initial 900-pixel width.
            var lblUser = new Label
            {
                Text = "Connecté : " + _ctx.Session?.NomComplet,
                Font = ThemeManager.GetFont(9, FontStyle.Regular),
                ForeColor = Color.FromArgb(180, 210, 255),
                Location = new Point(700, 18),
                Size = new Size(180, 20)
            };
            pnlHeader.Controls.Add(lblTitre);
            pnlHeader.Controls.Add(lblUser);

            // ── Onglets ───────────────────────────────────────────────────────
            tabAdmin = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5f)
            };

            tabDashboard = new TabPage("🏠  Accueil");
            tabUsers = new TabPage("👤  Utilisateurs");
            tabLogs = new TabPage("📋  Historique des scans");
            tabConnexions = new TabPage("📋  Journal d'Audit");
            tabConfig = new TabPage("⚙  Configuration");
            tabAppareils = new TabPage("🖥  Appareils");

            tabAdmin.TabPages.Add(tabDashboard);
            tabAdmin.TabPages.Add(tabUsers);
            // The companies page is inserted right after Users, and only for a super admin. It is
            // built here because tabClients only exists inside this branch.
            if (IsSuperAdmin)
            {
                tabClients = new TabPage("🏢  Sociétés");
                tabAdmin.TabPages.Add(tabClients);
                BuildTabClients();
            }
            tabAdmin.TabPages.Add(tabLogs);
            tabAdmin.TabPages.Add(tabConnexions);
            tabAdmin.TabPages.Add(tabConfig);
            tabAdmin.TabPages.Add(tabAppareils);

            // Runs after every page has been added. Each Build method fills its own page, and
            // BuildTabClients has already run above when needed.
            BuildTabDashboard();
            BuildTabUtilisateurs();
            BuildTabLogs();
            BuildTabConnexions();
            BuildTabConfig();
            BuildTabAppareils();

            // The Fill-docked tab control is added before the Top-docked header. With this order
            // the header takes its 55-pixel strip and the tabs fill the rest instead of lying
            // under it.
            Controls.Add(tabAdmin);
            Controls.Add(pnlHeader);
        }

        // ── Onglet Utilisateurs ───────────────────────────────────────────────
        private void BuildTabUtilisateurs()
        {
            // The grid is read-only with full-row selection. The handlers below rely on
            // SelectedRows[0] to read the id, username and is_active cells of the chosen user.
            dgvUsers = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvUsers.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
            dgvUsers.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            dgvUsers.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 240, 251);
            dgvUsers.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(12, 68, 124);

            var pnlBtns = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                BackColor = Color.FromArgb(245, 248, 255),
                Padding = new Padding(8)
            };

            // CreerBouton returns 160×34 buttons. The Location calls below space them 170 pixels
            // apart along the bottom panel.
            var btnAdd = CreerBouton("➕  Ajouter", Color.FromArgb(12, 68, 124), Color.White);
            _btnToggleUser = CreerBouton("⛔  Désactiver", Color.FromArgb(252, 235, 235), Color.FromArgb(121, 31, 31));
            var btnDel = CreerBouton("🗑  Supprimer", Color.Red, Color.White);
            var btnReset = CreerBouton("🔑  Reset mot de passe", Color.FromArgb(241, 239, 232), Color.FromArgb(68, 68, 65));
            var btnRefresh = CreerBouton("↻  Actualiser", Color.FromArgb(225, 245, 238), Color.FromArgb(8, 80, 65));

            btnAdd.Location = new Point(10, 10);
            _btnToggleUser.Location = new Point(180, 10);
            btnDel.Location = new Point(350, 10);
            btnReset.Location = new Point(520, 10);
            btnRefresh.Location = new Point(710, 10);
            
            btnAdd.Click += (s, e) => AjouterUtilisateur();
            _btnToggleUser.Click += (s, e) => BasculerStatutUtilisateur();
            btnDel.Click += (s, e) => SupprimerUtilisateur();
            btnReset.Click += (s, e) => ResetMotDePasse();
            // The loader overlay wraps the reload, and finally hides it even if the await throws.
            // ChargerUtilisateurs reports its own errors, so the button stays usable.
            btnRefresh.Click += async (s, e) => { LoaderManager.ShowLoader(this, "Actualisation"); try { await ChargerUtilisateurs(); } finally { LoaderManager.HideLoader(); } };

            // Every selection change, including the one caused by a rebinding, restyles the toggle
            // button for the newly selected row.
            dgvUsers.SelectionChanged += (s, e) => MettreAJourBoutonToggle();
            // Colonnes générées à l'affichage de l'onglet : masquage une fois la liaison faite
            dgvUsers.DataBindingComplete += (s, e) =>
            {
                // DataSource is replaced on each load and the grid regenerates its columns, so
                // this check runs after every binding. Contains avoids an exception when the
                // returned table has no societe column.
                if (!IsSuperAdmin && dgvUsers.Columns.Contains("societe"))
                {
                    dgvUsers.Columns["societe"].Visible = false;
                }
            };

            pnlBtns.Controls.AddRange(new Control[] { btnAdd, _btnToggleUser, btnDel, btnReset, btnRefresh });
            tabUsers.Controls.Add(dgvUsers);
            tabUsers.Controls.Add(pnlBtns);
        }

        /// <summary>
        /// Replaces the users grid with the table returned by the API. A failure is shown in a
        /// message box and not rethrown, so ChargerDonnees and the action handlers go on with their
        /// next step.
        /// </summary>
        private async System.Threading.Tasks.Task ChargerUtilisateurs()
        {
            try
            {
                dgvUsers.DataSource = await ApiService.GetUtilisateursDataTableAsync();
            }
            catch (Exception ex) { MessageBox.Show("Erreur chargement utilisateurs : " + ex.Message); }
        }

        /// <summary>
        /// Builds a modal creation dialog in code and posts the new user to the API. It is async
        /// void so a Click lambda can call it; its callers cannot await it or catch its exceptions.
        /// </summary>
        private async void AjouterUtilisateur()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Nouvel utilisateur";
                // The dialog height depends on the role: the super admin version also holds the
                // company label and combo box.
                dlg.Size = new Size(380, IsSuperAdmin ? 400 : 350);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.BackColor = Color.White;

                // Each field takes a label at y and its input 22 pixels lower, with y moving down
                // 55 per field. From 20 the steps go 75 (email), 130 (password), 185 (role), and
                // 245 for the buttons after the final +60.
                int y = 20;
                var lblNom = new Label { Text = "Nom complet :", Location = new Point(20, y), Size = new Size(200, 20) };
                var txtNom = new TextBox { Location = new Point(20, y + 22), Size = new Size(320, 26) };
                y += 55;
                
                var lblEmail = new Label { Text = "Email / Identifiant de connexion :", Location = new Point(20, y), Size = new Size(300, 20) };
                var txtEmail = new TextBox { Location = new Point(20, y + 22), Size = new Size(320, 26) };
                
                // Auto-génération de l'email à partir du nom
                txtNom.TextChanged += (s, e) => {
                    if (string.IsNullOrWhiteSpace(txtEmail.Text) || txtEmail.Tag?.ToString() == "auto")
                    {
                        txtEmail.Text = txtNom.Text.Trim().ToLower().Replace(" ", ".") + "@corp.com";
                        txtEmail.Tag = "auto";
                    }
                };
                // Enter fires on any focus, including tabbing through the field. After that,
                // typing the name no longer overwrites the email unless the email is cleared,
                // because the empty check in the handler still applies.
                txtEmail.Enter += (s, e) => txtEmail.Tag = "manual";
                
                y += 55;
                var lblMdp = new Label { Text = "Mot de passe :", Location = new Point(20, y), Size = new Size(200, 20) };
                var txtMdp = new TextBox { Location = new Point(20, y + 22), Size = new Size(320, 26), PasswordChar = '●' };

                y += 55;
                var lblRole = new Label { Text = "Rôle :", Location = new Point(20, y), Size = new Size(100, 20) };
                var cbRole = new ComboBox
                {
                    Location = new Point(20, y + 22),
                    Size = new Size(130, 26),
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                // USER is the only role offered here. Selecting index 0 ensures SelectedItem is
                // never null when it is read at creation time.
                cbRole.Items.Add("USER");
                cbRole.SelectedIndex = 0;

                ComboBox cbSociete = null;
                if (IsSuperAdmin)
                {
                    var lblSoc = new Label { Text = "Société :", Location = new Point(170, y), Size = new Size(100, 20) };
                    cbSociete = new ComboBox
                    {
                        Location = new Point(170, y + 22),
                        Size = new Size(170, 26),
                        DropDownStyle = ComboBoxStyle.DropDownList
                    };
                    // The company list is awaited before the dialog opens. Binding DisplayMember
                    // to nom and ValueMember to id makes SelectedValue give the company id and
                    // SelectedItem a DataRowView.
                    var dtSoc = await ApiService.GetClientsAsync();
                    cbSociete.DataSource = dtSoc;
                    cbSociete.DisplayMember = "nom";
                    cbSociete.ValueMember = "id";
                    
                    dlg.Controls.Add(lblSoc);
                    dlg.Controls.Add(cbSociete);
                }
                // The role row sits at y = 185, so this larger step puts the buttons at 245,
                // leaving room under the combo boxes.
                y += 60;

                var btnOk = new Button { Text = "CRÉER", Location = new Point(80, y), Size = new Size(100, 32), DialogResult = DialogResult.OK };
                var btnAnnuler = new Button { Text = "ANNULER", Location = new Point(200, y), Size = new Size(100, 32), DialogResult = DialogResult.Cancel };
                btnOk.BackColor = Color.FromArgb(12, 68, 124);
                btnOk.ForeColor = Color.White;
                btnOk.FlatStyle = FlatStyle.Flat;

                // lblSoc and cbSociete were added earlier inside the super admin branch. Only the
                // controls common to every role are added here.
                dlg.Controls.AddRange(new Control[] { lblNom, txtNom, lblEmail, txtEmail, lblMdp, txtMdp, lblRole, cbRole, btnOk, btnAnnuler });

                // The fields are checked only after the dialog has closed. On a blank field the
                // method shows a message and returns, and the administrator has to open the dialog
                // again.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    if (string.IsNullOrWhiteSpace(txtNom.Text) || string.IsNullOrWhiteSpace(txtEmail.Text) || string.IsNullOrWhiteSpace(txtMdp.Text))
                    {
                        MessageBox.Show("Tous les champs sont obligatoires."); return;
                    }
                    try
                    {
                        // A super admin picks the target company in the combo box, converted from
                        // SelectedValue. Everyone else can only create users in their own session
                        // company.
                        int targetClientId = IsSuperAdmin ? Convert.ToInt32(cbSociete.SelectedValue) : _ctx.Session.ClientId;
                        // The login is trimmed and lower-cased before it is sent and displayed.
                        // The name is trimmed, and the password is sent exactly as typed.
                        string finalEmail = txtEmail.Text.Trim().ToLower();
                        await ApiService.AjouterUtilisateurAsync(txtNom.Text.Trim(), finalEmail, txtMdp.Text, cbRole.SelectedItem.ToString(), targetClientId);
                        
                        string codeSoc = "";
                        if (IsSuperAdmin)
                        {
                            // The combo box is bound to the client table, so its selected item is
                            // a DataRowView and code_client can be read from it directly.
                            var row = (DataRowView)cbSociete.SelectedItem;
                            codeSoc = row["code_client"].ToString();
                        }
                        else
                        {
                            codeSoc = _ctx.Session.CodeClient;
                        }

                        // The summary repeats the company code, login and typed password so the
                        // administrator can pass all three on to the new user.
                        string recap = $"Utilisateur créé avec succès !\n\nIdentifiants à donner au user :\n" +
                                       $"----------------------------------\n" +
                                       $"Code Société : {codeSoc}\n" +
                                       $"Email / Login : {finalEmail}\n" +
                                       $"Mot de passe  : {txtMdp.Text}\n" +
                                       $"----------------------------------";
                        
                        MessageBox.Show(recap, "Accès Utilisateur", MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // Runs only after a successful creation. If the API call throws, the catch
                        // shows the error and the grid is left as it was.
                        await ChargerUtilisateurs();
                    }
                    catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Keeps the toggle button consistent with the selected row. With no selection or no
        /// is_active column it falls back to the Désactiver style.
        /// </summary>
        private void MettreAJourBoutonToggle()
        {
            // Guards against a selection event that fires before the button has been assigned.
            if (_btnToggleUser == null) return;

            if (dgvUsers.SelectedRows.Count == 0 || !dgvUsers.Columns.Contains("is_active"))
            {
                _btnToggleUser.Text = "⛔  Désactiver";
                _btnToggleUser.BackColor = Color.FromArgb(252, 235, 235);
                _btnToggleUser.ForeColor = Color.FromArgb(121, 31, 31);
                return;
            }

            var row = dgvUsers.SelectedRows[0];
            var val = row.Cells["is_active"].Value?.ToString() ?? "";
            // Three textual forms count as active: "True" from a boolean cell, "1" from a numeric
            // cell and "ACTIF" from a text cell. Anything else, including an empty or null cell,
            // counts as inactive.
            bool estActif = val == "True" || val == "1" || val == "ACTIF";

            if (estActif)
            {
                _btnToggleUser.Text = "⛔  Désactiver";
                _btnToggleUser.BackColor = Color.FromArgb(252, 235, 235);
                _btnToggleUser.ForeColor = Color.FromArgb(121, 31, 31);
            }
            else
            {
                _btnToggleUser.Text = "✅  Réactiver";
                _btnToggleUser.BackColor = Color.FromArgb(225, 245, 238);
                _btnToggleUser.ForeColor = Color.FromArgb(8, 80, 65);
            }
        }

        /// <summary>
        /// Reads the id, status and username from the selected row. It uses the same three-way
        /// active test as MettreAJourBoutonToggle, so the action matches the button label.
        /// </summary>
        private async void BasculerStatutUtilisateur()
        {
            if (dgvUsers.SelectedRows.Count == 0) { MessageBox.Show("Sélectionnez un utilisateur."); return; }
            int id    = Convert.ToInt32(dgvUsers.SelectedRows[0].Cells["id"].Value);
            string actuelStr = dgvUsers.SelectedRows[0].Cells["is_active"].Value?.ToString() ?? "";
            bool estActif = (actuelStr == "True" || actuelStr == "1" || actuelStr == "ACTIF");
            string nom = dgvUsers.SelectedRows[0].Cells["username"].Value.ToString();

            // Only a non-super-admin is stopped from changing an account whose username is exactly
            // "admin"; a super admin may toggle it.
            if (nom == "admin" && !IsSuperAdmin) { MessageBox.Show("Le compte admin ne peut pas être désactivé."); return; }

            // The target state is the inverse of the current one. For example, a cell holding
            // "ACTIF" gives estActif = true, nouvelEtat = false, and the prompt asks to
            // "désactiver".
            bool nouvelEtat = !estActif; // true = ACTIF, false = INACTIF
            string action = nouvelEtat ? "réactiver" : "désactiver";
            var r = MessageBox.Show($"Voulez-vous {action} l'utilisateur '{nom}' ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes)
            {
                // The overlay covers both the status update and the reload, and finally removes it
                // even if either call throws.
                LoaderManager.ShowLoader(this, $"Mise à jour du compte '{nom}'...");
                try
                {
                    await ApiService.ModifierStatutUtilisateurAsync(id, nouvelEtat);
                    await ChargerUtilisateurs();
                }
                finally { LoaderManager.HideLoader(); }
            }
        }

        /// <summary>
        /// Permanently deletes the selected user after confirmation. Two accounts are refused
        /// whatever the role: the one named exactly "admin" and the caller's own account.
        /// </summary>
        private async void SupprimerUtilisateur()
        {
            if (dgvUsers.SelectedRows.Count == 0) { MessageBox.Show("Sélectionnez un utilisateur."); return; }
            int id  = Convert.ToInt32(dgvUsers.SelectedRows[0].Cells["id"].Value);
            string nom = dgvUsers.SelectedRows[0].Cells["username"].Value.ToString();
            
            if (nom == "admin")
            {
                MessageBox.Show("Le compte administrateur principal ne peut pas être supprimé.");
                return;
            }
            // Compares the row id with the session's UserId so an administrator cannot delete the
            // account they are logged in with.
            if (id == _ctx.Session.UserId)
            {
                MessageBox.Show("Vous ne pouvez pas supprimer votre propre compte.");
                return;
            }

            var r = MessageBox.Show(
                $"ATTENTION : Voulez-vous vraiment SUPPRIMER définitivement l'utilisateur '{nom}' ainsi que tout son historique ?\n\nCette action est irréversible.", 
                "Confirmation de suppression", 
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Warning);

            if (r == DialogResult.Yes)
            {
                try
                {
                    // A false return is turned into an exception so the same catch reports it. The
                    // reload and the success message only run when the deletion returns true.
                    if (!await ApiService.SupprimerUtilisateurAsync(id)) throw new Exception("Erreur lors de la suppression de l'utilisateur.");
                    await ChargerUtilisateurs();
                    MessageBox.Show("Utilisateur supprimé avec succès.");
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }

        /// <summary>
        /// Sets a new password for the selected user, typed into the Visual Basic InputBox (this
        /// needs a reference to Microsoft.VisualBasic).
        /// </summary>
        private async void ResetMotDePasse()
        {
            if (dgvUsers.SelectedRows.Count == 0) { MessageBox.Show("Sélectionnez un utilisateur."); return; }
            int id  = Convert.ToInt32(dgvUsers.SelectedRows[0].Cells["id"].Value);
            string nom = dgvUsers.SelectedRows[0].Cells["username"].Value.ToString();

            string nouveauMdp = Microsoft.VisualBasic.Interaction.InputBox(
                $"Nouveau mot de passe pour '{nom}' :", "Reset mot de passe", "");

            // InputBox returns an empty string on Cancel, so Cancel, an empty answer and a
            // whitespace-only answer all do nothing.
            if (!string.IsNullOrWhiteSpace(nouveauMdp))
            {
                // The boolean result only selects the message. The grid is not reloaded because no
                // password data is shown in it.
                if (await ApiService.ResetMotDePasseAsync(id, nouveauMdp))
                    MessageBox.Show("Mot de passe réinitialisé.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show("Erreur lors de la réinitialisation du mot de passe.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Onglets Logs ──────────────────────────────────────────────────────
        private void BuildTabLogs()
        {
            // Same read-only, full-row setup as the users grid. Only the header colours differ.
            dgvLogs = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvLogs.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
            dgvLogs.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            dgvLogs.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(225, 245, 238);
            dgvLogs.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(8, 80, 65);

            var pnlBtns = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                BackColor = Color.FromArgb(245, 250, 248),
                Padding = new Padding(8)
            };

            var btnRefresh = CreerBouton("↻  Actualiser",  Color.FromArgb(225, 245, 238), Color.FromArgb(8, 80, 65));
            btnRefresh.Location = new Point(8, 10);
            // ChargerLogs catches its own errors; the finally block still makes sure the overlay
            // is hidden.
            btnRefresh.Click += async (s, e) => { LoaderManager.ShowLoader(this, "Analyse des logs"); try { await ChargerLogs(); } finally { LoaderManager.HideLoader(); } };

            var btnExport = CreerBouton("💾  Exporter (Excel)", Color.FromArgb(241, 239, 232), Color.FromArgb(68, 68, 65));
            btnExport.Location = new Point(178, 10);
            // The suggested file name is the prefix followed by today's date as eight digits, year
            // then month then day.
            btnExport.Click += (s, e) => ExporterDgvVersCsv(dgvLogs, "Rapport_Scans_" + DateTime.Now.ToString("yyyyMMdd"));

            var lblInfo = new Label
            {
                Text = "Historique des documents numérisés et envoyés",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(120, 120, 120),
                Location = new Point(350, 18),
                Size = new Size(400, 20)
            };

            pnlBtns.Controls.Add(btnRefresh);
            pnlBtns.Controls.Add(btnExport);
            pnlBtns.Controls.Add(lblInfo);

            tabLogs.Controls.Add(dgvLogs);
            tabLogs.Controls.Add(pnlBtns);
        }

        /// <summary>
        /// Loads the scan history into dgvLogs. If the grid does not exist yet, it shows a
        /// diagnostic box and returns; any load error is shown with its stack trace.
        /// </summary>
        private async System.Threading.Tasks.Task ChargerLogs()
        {
            if (dgvLogs == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "[DEBUG] dgvLogs est NULL — BuildTabLogs() n'a pas été appelé.",
                    "Debug Logs");
                return;
            }
            try
            {
                // Replaces the whole grid content, so columns follow whatever table
                // GetFichiersAsync returns.
                dgvLogs.DataSource = await ApiService.GetFichiersAsync();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Erreur logs :\n" + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds the audit journal tab the same way as the scans tab, with its own colours, label
        /// and export name.
        /// </summary>
        private void BuildTabConnexions()
        {
            dgvConnexions = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvConnexions.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
            dgvConnexions.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            dgvConnexions.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 240, 251);
            dgvConnexions.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(12, 68, 124);

            var pnlBtns = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                BackColor = Color.FromArgb(245, 248, 255),
                Padding = new Padding(8)
            };

            var btnRefresh = CreerBouton("↻  Actualiser", Color.FromArgb(232, 240, 251), Color.FromArgb(12, 68, 124));
            btnRefresh.Location = new Point(8, 10);
            // ChargerLogsConnexions handles its own errors; finally only needs to remove the
            // overlay.
            btnRefresh.Click += async (s, e) => { LoaderManager.ShowLoader(this, "Chargement historique"); try { await ChargerLogsConnexions(); } finally { LoaderManager.HideLoader(); } };

            var btnExport = CreerBouton("💾  Exporter (Excel)", Color.FromArgb(241, 239, 232), Color.FromArgb(68, 68, 65));
            btnExport.Location = new Point(178, 10);
            btnExport.Click += (s, e) => ExporterDgvVersCsv(dgvConnexions, "Rapport_Connexions_" + DateTime.Now.ToString("yyyyMMdd"));

            var lblInfo = new Label
            {
                Text = "Journal d'audit complet (connexions et actions système)",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(120, 120, 120),
                Location = new Point(350, 18),
                Size = new Size(400, 20)
            };

            pnlBtns.Controls.Add(btnRefresh);
            pnlBtns.Controls.Add(btnExport);
            pnlBtns.Controls.Add(lblInfo);

            tabConnexions.Controls.Add(dgvConnexions);
            tabConnexions.Controls.Add(pnlBtns);
        }

        /// <summary>
        /// Loads the audit journal from GetLogsAsync, with the same null guard and error display as
        /// ChargerLogs.
        /// </summary>
        private async System.Threading.Tasks.Task ChargerLogsConnexions()
        {
            if (dgvConnexions == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "[DEBUG] dgvConnexions est NULL — BuildTabConnexions() n'a pas été appelé.",
                    "Debug Connexions");
                return;
            }
            try
            {
                dgvConnexions.DataSource = await ApiService.GetLogsAsync();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Erreur logs connexions :\n" + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        // ── Onglet Configuration ──────────────────────────────────────────────
        private void BuildTabConfig()
        {
            // Fields are placed at absolute positions. The 30-pixel padding does not move them
            // because every Location is set explicitly.
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(30) };

            var lblTitre = new Label
            {
                Text = "Paramètres de l'application",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(12, 68, 124),
                Location = new Point(30, 25),
                Size = new Size(400, 28)
            };

            var lblChemin = new Label
            {
                Text = "Chemin de sauvegarde par défaut :",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = new Point(30, 75),
                Size = new Size(300, 20)
            };
            txtCheminSauvegarde = new TextBox
            {
                Font = new Font("Segoe UI", 10f),
                Location = new Point(30, 98),
                Size = new Size(500, 28)
            };

            var btnBrowse = new Button
            {
                Text = "📁 Parcourir",
                Location = new Point(540, 96),
                Size = new Size(110, 30),
                Cursor = Cursors.Hand
            };
            // Writes the chosen folder into the save path box. Cancelling the folder dialog leaves
            // the current text unchanged.
            btnBrowse.Click += (s, e) =>
            {
                using (var fbd = new FolderBrowserDialog())
                    if (fbd.ShowDialog() == DialogResult.OK)
                        txtCheminSauvegarde.Text = fbd.SelectedPath;
            };

            var lblFormat = new Label
            {
                Text = "Format du nom de fichier automatique :",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = new Point(30, 148),
                Size = new Size(300, 20)
            };
            txtFormatNom = new TextBox
            {
                Font = new Font("Segoe UI", 10f),
                Location = new Point(30, 170),
                Size = new Size(300, 28)
            };
            var lblExemple = new Label
            {
                Text = "Exemple : yyyyMMddHHmmss → 20250115143022",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(130, 130, 130),
                Location = new Point(30, 202),
                Size = new Size(400, 18)
            };

            var lblFtpTitre = new Label
            {
                Text = "Serveur FTP Local (Centralisation des scans) :",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = new Point(30, 240),
                Size = new Size(350, 20)
            };

            var lblFtpHost = new Label { Text = "IP du serveur :", Location = new Point(30, 265), Size = new Size(120, 20) };
            txtFtpHost = new TextBox { Font = new Font("Segoe UI", 10f), Location = new Point(160, 262), Size = new Size(200, 28) };

            var lblFtpUser = new Label { Text = "Utilisateur :", Location = new Point(30, 305), Size = new Size(120, 20) };
            txtFtpUser = new TextBox { Font = new Font("Segoe UI", 10f), Location = new Point(160, 302), Size = new Size(200, 28) };

            var lblFtpPass = new Label { Text = "Mot de passe :", Location = new Point(30, 345), Size = new Size(120, 20) };
            txtFtpPass = new TextBox { Font = new Font("Segoe UI", 10f), Location = new Point(160, 342), Size = new Size(200, 28), PasswordChar = '●' };

            var lblFtpFingerprint = new Label { Text = "Certificat Serveur (TLS) :", Location = new Point(30, 385), Size = new Size(150, 20) };
            txtFtpFingerprint = new TextBox { Font = new Font("Segoe UI", 10f), Location = new Point(160, 382), Size = new Size(490, 28) };

            var btnSave = new Button
            {
                Text = "✅  Enregistrer la configuration",
                Font = ThemeManager.GetFont(10, FontStyle.Bold),
                BackColor = ThemeManager.ClairiBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(30, 440),
                Size = new Size(280, 40),
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            // The save runs in three steps: read the local licence, encrypt the FTP password if a
            // new one was typed, then send all fields to the API in one call.
            btnSave.Click += async (s, e) => {
                LoaderManager.ShowLoader(this, "Sauvegarde de la configuration");
                try
                {
                    var licenceLoc = await _ctx.Db.GetLicenceLocaleAsync();
                    string encPass = txtFtpPass.Text;
                    
                    // Encryption runs only when the field is non-empty, does not contain "***" and
                    // a local licence exists. An untouched placeholder from ChargerConfig is
                    // therefore sent as it is, and with no licence the typed text is sent
                    // unchanged.
                    if (!string.IsNullOrEmpty(txtFtpPass.Text) && !txtFtpPass.Text.Contains("***") && licenceLoc != null)
                    {
                        // The AES key and IV come from the local licence as hex strings.
                        encPass = ClariDocPro.Core.CryptoManager.ChiffrerMotDePasseFtp(
                            txtFtpPass.Text, licenceLoc.AesKeyHex.ToString(), licenceLoc.IvHex.ToString());
                    }

                    // The save path box doubles as the FTP base path: ChargerConfig fills it from
                    // ftp_base_path and it is sent back here.
                    bool ok = await ApiService.UpdateConfigFtpAsync(
                        txtFtpHost.Text, txtFtpUser.Text, encPass, txtCheminSauvegarde.Text, txtFtpFingerprint.Text);

                    // The boolean result only selects the message. Exceptions go to the catch, and
                    // finally always hides the overlay.
                    if (ok) MessageBox.Show("Configuration enregistrée sur le cloud.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else MessageBox.Show("Erreur lors de l'enregistrement de la configuration.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur: " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { LoaderManager.HideLoader(); }
            };

            pnl.Controls.Add(lblTitre);
            pnl.Controls.Add(lblChemin);
            pnl.Controls.Add(txtCheminSauvegarde);
            pnl.Controls.Add(btnBrowse);
            pnl.Controls.Add(lblFormat);
            pnl.Controls.Add(txtFormatNom);
            pnl.Controls.Add(lblExemple);
            pnl.Controls.Add(lblFtpTitre);
            pnl.Controls.Add(lblFtpHost);
            pnl.Controls.Add(txtFtpHost);
            pnl.Controls.Add(lblFtpUser);
            pnl.Controls.Add(txtFtpUser);
            pnl.Controls.Add(lblFtpPass);
            pnl.Controls.Add(txtFtpPass);
            pnl.Controls.Add(lblFtpFingerprint);
            pnl.Controls.Add(txtFtpFingerprint);
            pnl.Controls.Add(btnSave);

            tabConfig.Controls.Add(pnl);
        }

        /// <summary>
        /// Fills the configuration fields from the server. A null response is turned into an
        /// exception so it follows the same path as a failed call.
        /// </summary>
        private async System.Threading.Tasks.Task ChargerConfig()
        {
            try
            {
                // Its members (ftp_host, ftp_user, ftp_base_path, ftp_fingerprint) are read by
                // name. A null member becomes an empty string through ?. and ??.
                var conf = await ApiService.GetConfigFtpAsync();
                if (conf != null)
                {
                    txtCheminSauvegarde.Text = conf.ftp_base_path?.ToString() ?? "";
                    txtFtpHost.Text = conf.ftp_host?.ToString() ?? "";
                    txtFtpUser.Text = conf.ftp_user?.ToString() ?? "";
                    // The stored password is never shown. This placeholder contains "***", which
                    // is what the save handler tests to avoid encrypting and sending it as a new
                    // password.
                    txtFtpPass.Text = "********"; // On affiche des étoiles
                    txtFtpFingerprint.Text = conf.ftp_fingerprint?.ToString() ?? "";
                }
                else throw new Exception("le serveur n'a pas renvoyé la configuration.");
            }
            catch (Exception ex)
            {
                // Nothing in this class enables the tab again, so it stays disabled for the life
                // of the form once loading has failed.
                tabConfig.Enabled = false; // Des champs vides enregistrés écraseraient la configuration du serveur
                MessageBox.Show("Erreur configuration : " + ex.Message);
            }
        }

#region Onglet Appareils
        /// <summary>
        /// Builds the machines tab: a read-only grid with a block/unblock button and a refresh
        /// button.
        /// </summary>
        private void BuildTabAppareils()
        {
            dgvAppareils = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvAppareils.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
            dgvAppareils.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            dgvAppareils.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(241, 239, 232);
            dgvAppareils.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(68, 68, 65);

            var pnlAppareilsBtns = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                BackColor = Color.FromArgb(248, 248, 245),
                Padding = new Padding(8)
            };

            var btnToggle = CreerBouton("Bloquer / Débloquer", Color.FromArgb(12, 68, 124), Color.White);
            var btnRefreshA = CreerBouton("↻  Actualiser", Color.FromArgb(241, 239, 232), Color.FromArgb(68, 68, 65));

            btnToggle.Location = new Point(8, 10);
            btnRefreshA.Location = new Point(200, 10);

            // Sends only the selected machine id; the resulting state comes from the API call, and
            // the grid is reloaded afterwards. There is no catch, but finally still removes the
            // overlay.
            btnToggle.Click += async (s, e) => {
                if (dgvAppareils.SelectedRows.Count == 0) { MessageBox.Show("Sélectionnez une machine."); return; }
                int machineId = Convert.ToInt32(dgvAppareils.SelectedRows[0].Cells["id"].Value);
                LoaderManager.ShowLoader(this, "Mise à jour...");
                try { await ApiService.ToggleMachineActiveAsync(machineId); await ChargerAppareils(); }
                finally { LoaderManager.HideLoader(); }
            };
            btnRefreshA.Click += async (s, e) => { LoaderManager.ShowLoader(this, "Actualisation..."); try { await ChargerAppareils(); } finally { LoaderManager.HideLoader(); } };

            pnlAppareilsBtns.Controls.Add(btnToggle);
            pnlAppareilsBtns.Controls.Add(btnRefreshA);

            tabAppareils.Controls.Add(dgvAppareils);
            tabAppareils.Controls.Add(pnlAppareilsBtns);
        }

        /// <summary>
        /// Replaces the machines grid with the API result and reports failures in a message box
        /// instead of rethrowing.
        /// </summary>
        private async System.Threading.Tasks.Task ChargerAppareils()
        {
            try
            {
                dgvAppareils.DataSource = await ApiService.GetMachinesAsync();
            }
            catch (Exception ex) { MessageBox.Show("Erreur machines : " + ex.Message); }
        }
#endregion

        // ── Chargement global ─────────────────────────────────────────────────
        private async void ChargerDonnees()
        {
            // The loaders run one after another, not in parallel, under a single overlay.
            // ChargerStats has no catch, so an exception there skips every later loader and goes
            // straight to finally.
            LoaderManager.ShowLoader(this, "Initialisation de l'espace de travail");
            try
            {
                await ChargerStats();
                await ChargerUtilisateurs();
                // dgvClients only exists for a super admin, so the companies load is limited to
                // that role.
                if (IsSuperAdmin) await ChargerClients();
                await ChargerLogs();
                await ChargerLogsConnexions();
                await ChargerConfig();
                await ChargerAppareils();
            }
            finally
            {
                LoaderManager.HideLoader();
            }
        }

        #region Onglet Dashboard
        /// <summary>
        /// A Fill-docked FlowLayoutPanel places the 200-pixel cards left to right. The
        /// 840-pixel-wide items (countdown, alerts, chart) each take a line of their own.
        /// </summary>
        private void BuildTabDashboard()
        {
            tabDashboard.BackColor = Color.FromArgb(245, 248, 255);
            tabDashboard.AutoScroll = true;

            // KPI Cards
            var flpKpi = new FlowLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(20) };
            
            // The out parameter stores each value label in a field, so ChargerStats can later
            // update the number without searching the card.
            flpKpi.Controls.Add(CreateKpiCard("Scans Aujourd'hui", "0", Color.FromArgb(12, 68, 124), out lblStatScansToday));
            flpKpi.Controls.Add(CreateKpiCard("Scans ce Mois", "0", Color.FromArgb(46, 204, 113), out lblStatScansMonth));
            flpKpi.Controls.Add(CreateKpiCard("Utilisateurs Actifs", "0", Color.FromArgb(230, 126, 34), out lblStatUsers));
            
            if (IsSuperAdmin)
            {
                // lblStatClients stays null for other roles, which is why ChargerStats checks it
                // before writing.
                flpKpi.Controls.Add(CreateKpiCard("Sociétés Total", "0", Color.FromArgb(155, 89, 182), out lblStatClients));
            }

            // ── Affichage permanent de l'abonnement pour les clients ──────────────────────────
            if (!IsSuperAdmin && _ctx.Session?.DateFinLicence != null)
            {
                var lblAbonnementRestant = new Label
                {
                    Size = new Size(840, 50),
                    Margin = new Padding(0, 10, 0, 10),
                    Font = new Font("Segoe UI", 12, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.FromArgb(230, 240, 250),
                    ForeColor = Color.FromArgb(12, 68, 124),
                    BorderStyle = BorderStyle.FixedSingle
                };
                flpKpi.Controls.Add(lblAbonnementRestant);

                // Timer pour mettre à jour le temps restant toutes les secondes
                var timerAboDashboard = new System.Windows.Forms.Timer();
                timerAboDashboard.Interval = 1000;
                timerAboDashboard.Tick += (s, e) => {
                    // The remaining time is split into TimeSpan components. For example, 90061
                    // seconds left gives 1 day, 1 hour, 1 minute and 1 second.
                    var restant = _ctx.Session.DateFinLicence.Value - DateTime.Now;
                    // Once the end date has passed, the expiry text and colours are set and the
                    // timer stops, so the label stays on that message.
                    if (restant.TotalSeconds <= 0)
                    {
                        lblAbonnementRestant.Text = "Votre abonnement est expiré. Veuillez contacter l'administrateur.";
                        lblAbonnementRestant.BackColor = Color.LightPink;
                        lblAbonnementRestant.ForeColor = Color.DarkRed;
                        timerAboDashboard.Stop();
                    }
                    else
                    {
                        lblAbonnementRestant.Text = $"Temps restant sur votre abonnement : {restant.Days} Jours, {restant.Hours} Heures, {restant.Minutes} Minutes et {restant.Seconds} Secondes";
                    }
                };
                timerAboDashboard.Start();
                // The timer is not part of any component container, so it is disposed explicitly
                // when the form closes.
                this.FormClosed += (s, e) => timerAboDashboard.Dispose();
            }

            // The alerts group is created only for a super admin. ChargerStats fills pnlAlerts
            // after each statistics load.
            GroupBox grpAlertes = null;
            if (IsSuperAdmin)
            {
                grpAlertes = new GroupBox { Text = "⚠️ Alertes Licences (Fin sous 30 jours)", Size = new Size(840, 150), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Margin = new Padding(0, 20, 0, 0) };
                pnlAlerts = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(10) };
                grpAlertes.Controls.Add(pnlAlerts);
                flpKpi.Controls.Add(grpAlertes);
            }

            // Charts Area
            var grpCharts = new GroupBox { Text = "📈 Activité des 7 derniers jours", Size = new Size(840, 220), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Margin = new Padding(0, 20, 0, 0) };
            // Its contents come from currentStats through PnlChart_Paint. ChargerStats calls
            // Invalidate so the bars are redrawn after each load.
            pnlChart = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            pnlChart.Paint += PnlChart_Paint;
            grpCharts.Controls.Add(pnlChart);

            flpKpi.Controls.Add(grpCharts);

            tabDashboard.Controls.Add(flpKpi);
        }

        /// <summary>
        /// Returns a 200×100 white card with a grey title and a large value label in the accent
        /// colour. The accent border is redrawn on every Paint.
        /// </summary>
        private Panel CreateKpiCard(string title, string val, Color accent, out Label lblVal)
        {
            var card = new Panel { Size = new Size(200, 100), BackColor = Color.White, Margin = new Padding(0, 0, 10, 10) };
            card.Paint += (s, e) => {
                using (var pen = new Pen(accent, 4)) e.Graphics.DrawRectangle(pen, 0, 0, card.Width, card.Height);
            };
            
            var lblTitle = new Label { Text = title, Location = new Point(10, 15), Size = new Size(180, 20), Font = new Font("Segoe UI", 9f), ForeColor=Color.Gray };
            lblVal = new Label { Text = val, Location = new Point(10, 40), Size = new Size(180, 40), Font = new Font("Segoe UI", 20f, FontStyle.Bold), ForeColor=accent };
            card.Controls.Add(lblTitle);
            card.Controls.Add(lblVal);
            return card;
        }

        /// <summary>
        /// Fetches the dashboard figures and writes the three counters. It resets the clients KPI
        /// and the alerts box, then asks the chart to repaint; it has no catch, so errors reach
        /// ChargerDonnees.
        /// </summary>
        private async System.Threading.Tasks.Task ChargerStats()
        {
            currentStats = await ApiService.GetDashboardStatsAsync();
            lblStatScansToday.Text = currentStats.ScansAujourdhui.ToString();
            lblStatScansMonth.Text = currentStats.ScansMois.ToString();
            lblStatUsers.Text = currentStats.UtilisateursActifs.ToString();
            // The companies KPI is always set to "-" here; no figure from the stats is used for
            // it.
            if (IsSuperAdmin && lblStatClients != null) lblStatClients.Text = "-";

            if (IsSuperAdmin && pnlAlerts != null && currentStats != null)
            {
                // Clears the alerts panel and puts back a single "no alert" label, so repeated
                // loads never stack labels.
                pnlAlerts.Controls.Clear();
                pnlAlerts.Controls.Add(new Label { Text = "Aucune alerte pour le moment.", AutoSize = true, Location = new Point(10, 10), Font = new Font("Segoe UI", 9f, FontStyle.Italic) });
            }

            pnlChart.Invalidate();
        }

        private void PnlChart_Paint(object sender, PaintEventArgs e)
        {
            // Expects Historique7Jours to be a DataTable with nb and jour columns. With no stats,
            // no table or no rows, nothing is drawn.
            if (currentStats?.Historique7Jours == null || currentStats.Historique7Jours.Rows.Count == 0) return;

            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // For example, an 800×190 panel gives a chartHeight of 130 and a chartWidth of 740.
            int padding = 30;
            int chartHeight = pnlChart.Height - (padding * 2);
            int chartWidth = pnlChart.Width - (padding * 2);

            int count = currentStats.Historique7Jours.Rows.Count;
            // With 7 rows and a chartWidth of 740, 740/7 = 105 and 105 − 10 = 95 pixels per bar.
            // Dividing by at least 7 keeps bars from widening when there are fewer rows, and the
            // minimum width is 10.
            int barWidth = Math.Max(10, (chartWidth / Math.Max(count, 7)) - 10);

            // Starting at 1 keeps the division below from being by zero when every day is 0. The
            // largest day's bar fills chartHeight.
            int maxVal = 1;
            foreach (DataRow r in currentStats.Historique7Jours.Rows) { maxVal = Math.Max(maxVal, Convert.ToInt32(r["nb"])); }

            for (int i = 0; i < count; i++)
            {
                int nb = Convert.ToInt32(currentStats.Historique7Jours.Rows[i]["nb"]);
                DateTime jour = Convert.ToDateTime(currentStats.Historique7Jours.Rows[i]["jour"]);
                
                // For example, nb = 5, maxVal = 20 and chartHeight = 130 give 0.25 × 130 = 32.5,
                // truncated to 32 pixels.
                int barH = (int)((float)nb / maxVal * chartHeight);
                // Each bar is offset by its width plus a 10-pixel gap. With 95-pixel bars they
                // start at 30, 135, 240, and so on.
                int barX = padding + (i * (barWidth + 10));
                // Bars grow upward from a baseline set padding pixels above the panel's bottom
                // edge.
                int barY = pnlChart.Height - padding - barH;

                // The brush and both fonts are created for each bar and disposed by the using
                // blocks.
                using (var brush = new SolidBrush(Color.FromArgb(12, 68, 124)))
                using (var police = new Font("Segoe UI", 7))
                using (var policeGras = new Font("Segoe UI", 7, FontStyle.Bold))
                {
                    g.FillRectangle(brush, barX, barY, barWidth, barH);
                    // The dd/MM date is drawn just under the baseline, and the count in bold 15
                    // pixels above the top of the bar.
                    g.DrawString(jour.ToString("dd/MM"), police, Brushes.Gray, barX, pnlChart.Height - padding + 5);
                    g.DrawString(nb.ToString(), policeGras, Brushes.Black, barX, barY - 15);
                }
            }
        }
        #endregion

        #region Onglet Clients (Sociétés)
        /// <summary>
        /// Builds the companies grid and its six action buttons. The handlers read id, nom, statut,
        /// date_fin_licence and max_machines from the selected row.
        /// </summary>
        private void BuildTabClients()
        {
            dgvClients = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvClients.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 240, 251);
            dgvClients.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            
            var pnl = new Panel { Dock = DockStyle.Bottom, Height = 55, BackColor = Color.FromArgb(245, 248, 255), Padding = new Padding(8) };
            var btnNew = CreerBouton("➕  Nouvelle Société", Color.FromArgb(12, 68, 124), Color.White);
            var btnProlonger = CreerBouton("⌛  Prolonger", Color.FromArgb(232, 240, 251), Color.FromArgb(12, 68, 124));
            var btnRevoquer = CreerBouton("💻  Réinitialiser Postes", Color.FromArgb(255, 240, 200), Color.FromArgb(120, 60, 0));
            var btnToggle = CreerBouton("⛔  Statut", Color.FromArgb(241, 239, 232), Color.FromArgb(68, 68, 65));
            var btnDel = CreerBouton("🗑  Supprimer", Color.Red, Color.White);
            var btnRef = CreerBouton("↻  Actualiser", Color.FromArgb(225, 245, 238), Color.FromArgb(8, 80, 65));
            
            btnNew.Location = new Point(10, 10);
            btnProlonger.Location = new Point(180, 10);
            btnRevoquer.Location = new Point(350, 10);
            btnToggle.Location = new Point(520, 10);
            btnDel.Location = new Point(690, 10);
            btnRef.Location = new Point(860, 10);

            btnNew.Click += (s, e) => AjouterClient();
            btnProlonger.Click += (s, e) => ProlongerClient();
            btnRevoquer.Click += (s, e) => RevoquerPostesClient();
            btnToggle.Click += (s, e) => BasculerStatutClient();
            btnDel.Click += (s, e) => SupprimerClient();
            btnRef.Click += async (s, e) => { LoaderManager.ShowLoader(this, "Actualisation..."); try { await ChargerClients(); } finally { LoaderManager.HideLoader(); } };

            pnl.Controls.AddRange(new Control[] { btnNew, btnProlonger, btnRevoquer, btnToggle, btnDel, btnRef });
            tabClients.Controls.Add(dgvClients);
            tabClients.Controls.Add(pnl);
        }

        /// <summary>
        /// Loads the companies and shows "EXPIRÉ" for rows whose licence end has passed while their
        /// status is still ACTIF. The change exists only in the local table and is never sent to
        /// the server.
        /// </summary>
        private async System.Threading.Tasks.Task ChargerClients()
        {
            try 
            {
                var dt = await ApiService.GetClientsAsync();
                
                // On autorise la modification interne en lecture seule (comme pour les autres onglets)
                if (dt.Columns.Contains("statut"))
                    dt.Columns["statut"].ReadOnly = false;

                // Masquage visuel dynamique basé sur la date du VPS
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // Rows with no end date are left as they are.
                    if (row["date_fin_licence"] != DBNull.Value)
                    {
                        DateTime fin = Convert.ToDateTime(row["date_fin_licence"]);
                        // The end date is compared with local time, and only the exact status
                        // "ACTIF" is replaced, so INACTIF rows keep their value.
                        if (fin < DateTime.Now && row["statut"].ToString() == "ACTIF")
                        {
                            // BasculerStatutClient reads this cell, and anything other than
                            // "ACTIF" is toggled to "ACTIF". Toggling a company shown as EXPIRÉ
                            // therefore sends ACTIF.
                            row["statut"] = "EXPIRÉ";
                        }
                    }
                }
                // The table is marked up first and bound afterwards, so the grid only ever shows
                // the adjusted statuses.
                dgvClients.DataSource = dt;
            }
            catch (Exception ex) { MessageBox.Show("Erreur clients : " + ex.Message); }
        }

        /// <summary>
        /// Creates a company and then its first administrator from one dialog. The second API call
        /// only runs once the first has returned a non-zero id.
        /// </summary>
        private async void AjouterClient()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Nouvelle Société + Administrateur";
                // The dialog has no cancel button: closing it from the title bar returns Cancel,
                // and nothing is created.
                dlg.Size = new Size(420, 630);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.BackColor = Color.White;

                // Vertical layout from 15: code at 70, date at 125, posts at 180, separator at
                // 240, admin name at 280, email at 335, password at 390, and the 45-pixel button
                // at 455.
                int y = 15;
                var lblNom = new Label { Text = "Nom de la société :", Location = new Point(20, y), Size = new Size(360, 18), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
                var txtNom = new TextBox { Location = new Point(20, y + 20), Size = new Size(360, 26) };
                y += 55;

                var lblCode = new Label { Text = "Code Société (ex: SNCF) :", Location = new Point(20, y), Size = new Size(360, 18), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
                var txtCode = new TextBox { Location = new Point(20, y + 20), Size = new Size(360, 26) };
                y += 55;

                var lblDuree = new Label { Text = "Date d'expiration exacte de la licence :", Location = new Point(20, y), Size = new Size(360, 18), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
                // Defaults to one year from now. The custom format also shows hours and minutes
                // because the exact expiry moment is sent.
                var dtpFinLicence = new DateTimePicker
                {
                    Location = new Point(20, y + 20),
                    Size = new Size(360, 30),
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = "dd/MM/yyyy HH:mm",
                    Value = DateTime.Now.AddYears(1),
                    Font = new Font("Segoe UI", 11.5f),
                    Cursor = Cursors.Hand
                };
                y += 55;

                var lblPostes = new Label { Text = "Nombre de postes max (Pack) :", Location = new Point(20, y), Size = new Size(360, 18), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
                // The number of seats must be between 1 and 1000; the default is 3.
                var numPostes = new NumericUpDown { Location = new Point(20, y + 20), Size = new Size(360, 26), Minimum = 1, Maximum = 1000, Value = 3, Font = new Font("Segoe UI", 10f) };
                y += 60;

                // Line separator
                var line = new Panel { BackColor = Color.LightGray, Location = new Point(20, y), Size = new Size(360, 1) };
                
                var lblAdminTitre = new Label { Text = "IDENTIFIANTS ADMINISTRATEUR", Location = new Point(20, y + 10), Size = new Size(360, 18), Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.DarkBlue };
                y += 40;

                var lblAdminNom = new Label { Text = "Nom complet de l'admin :", Location = new Point(20, y), Size = new Size(360, 18) };
                var txtAdminNom = new TextBox { Location = new Point(20, y + 20), Size = new Size(360, 26) };
                y += 55;

                var lblAdminEmail = new Label { Text = "Email / Login :", Location = new Point(20, y), Size = new Size(360, 18) };
                var txtAdminEmail = new TextBox { Location = new Point(20, y + 20), Size = new Size(360, 26) };
                y += 55;

                var lblAdminPass = new Label { Text = "Mot de passe initial :", Location = new Point(20, y), Size = new Size(360, 18) };
                var txtAdminPass = new TextBox { Location = new Point(20, y + 20), Size = new Size(360, 26), PasswordChar = '●' };
                y += 65;

                var btnOk = new Button { Text = "CRÉER SOCIÉTÉ ET ADMIN", Location = new Point(20, y), Size = new Size(360, 45), DialogResult = DialogResult.OK };
                btnOk.BackColor = Color.FromArgb(12, 68, 124);
                btnOk.ForeColor = Color.White;
                btnOk.FlatStyle = FlatStyle.Flat;
                btnOk.Font = new Font("Segoe UI", 10f, FontStyle.Bold);

                dlg.Controls.AddRange(new Control[] { 
                    lblNom, txtNom, lblCode, txtCode, lblDuree, dtpFinLicence, lblPostes, numPostes, line,
                    lblAdminTitre, lblAdminNom, txtAdminNom, lblAdminEmail, txtAdminEmail, lblAdminPass, txtAdminPass,
                    btnOk
                });

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Only the five text fields are checked. The date picker and the numeric box
                    // always hold a value.
                    if (string.IsNullOrWhiteSpace(txtNom.Text) || string.IsNullOrWhiteSpace(txtCode.Text) || string.IsNullOrWhiteSpace(txtAdminNom.Text) ||
                        string.IsNullOrWhiteSpace(txtAdminEmail.Text) || string.IsNullOrWhiteSpace(txtAdminPass.Text))
                    {
                        MessageBox.Show("Tous les champs sont obligatoires.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
                    }

                    try
                    {
                        // The picker value is sent as it is, including the time of day.
                        DateTime dateFin = dtpFinLicence.Value;
                        
                        // 1. Créer la société
                        int newClientId = await ApiService.AjouterClientAsync(txtNom.Text.Trim(), txtCode.Text.Trim().ToUpper(), dateFin, (int)numPostes.Value);
                        // The company code is trimmed and upper-cased before sending. An id of 0
                        // is treated as failure and stops before the administrator is created.
                        if (newClientId == 0) throw new Exception("Erreur lors de la création de la société.");
                        
                        // 2. Créer l'admin rattaché
                        await ApiService.AjouterUtilisateurAsync(txtAdminNom.Text.Trim(), txtAdminEmail.Text.Trim(), txtAdminPass.Text, "admin", newClientId);

                        // Reached only after both calls succeed. If the administrator creation
                        // throws, the company has already been created and the catch shows the
                        // error.
                        MessageBox.Show("Société et Administrateur créés avec succès !", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex) { MessageBox.Show(ex.Message); }
                    // These reloads sit outside the try, so both grids are refreshed whether the
                    // creation succeeded or failed.
                    await ChargerClients();
                    await ChargerUtilisateurs(); // Rafraîchit la liste générale des users
                }
            }
        }

        /// <summary>
        /// Sets a new licence end date and seat count for the selected company. It does not open
        /// without a selection.
        /// </summary>
        private async void ProlongerClient()
        {
            if (dgvClients.SelectedRows.Count == 0) { MessageBox.Show("Sélectionnez une société."); return; }
            int id = Convert.ToInt32(dgvClients.SelectedRows[0].Cells["id"].Value);
            string nom = dgvClients.SelectedRows[0].Cells["nom"].Value.ToString();

            DateTime dateActuelle = DateTime.Now;
            // A company with no end date starts from the current moment.
            if (dgvClients.SelectedRows[0].Cells["date_fin_licence"].Value != DBNull.Value)
            {
                dateActuelle = Convert.ToDateTime(dgvClients.SelectedRows[0].Cells["date_fin_licence"].Value);
            }
            // A date already in the past is moved up to now. So an expired company's picker opens
            // at the current time, while a future end date is kept.
            if (dateActuelle < DateTime.Now) dateActuelle = DateTime.Now;

            using (var dlg = new Form())
            {
                dlg.Text = "Abonnement de : " + nom;
                dlg.Size = new Size(360, 280);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.BackColor = Color.White;

                var lbl = new Label { Text = "Sélectionnez la nouvelle date exacte :", Location = new Point(20, 20), Size = new Size(300, 20), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
                var dtpFin = new DateTimePicker { 
                    Location = new Point(20, 45), 
                    Size = new Size(300, 30), 
                    Format = DateTimePickerFormat.Custom, 
                    CustomFormat = "dd/MM/yyyy HH:mm", 
                    Value = dateActuelle,
                    Font = new Font("Segoe UI", 11.5f),
                    Cursor = Cursors.Hand
                };

                // Falls back to 3 when the max_machines column is missing or the cell is DBNull.
                // The value is then placed in a box limited to 1–1000, and a stored value outside
                // that range makes the assignment throw.
                int maxM = 3;
                if (dgvClients.Columns.Contains("max_machines") && dgvClients.SelectedRows[0].Cells["max_machines"].Value != DBNull.Value)
                    maxM = Convert.ToInt32(dgvClients.SelectedRows[0].Cells["max_machines"].Value);

                var lblM = new Label { Text = "Nombre de postes max :", Location = new Point(20, 95), Size = new Size(300, 20), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
                var numM = new NumericUpDown { Location = new Point(20, 120), Size = new Size(300, 30), Minimum = 1, Maximum = 1000, Value = maxM, Font = new Font("Segoe UI", 11.5f) };

                var btn = new Button { Text = "CONFIRMER L'EXPIRATION", Location = new Point(20, 170), Size = new Size(300, 38), DialogResult = DialogResult.OK };
                btn.BackColor = Color.FromArgb(12, 68, 124);
                btn.ForeColor = Color.White;
                btn.FlatStyle = FlatStyle.Flat;
                btn.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

                dlg.Controls.AddRange(new Control[] { lbl, dtpFin, lblM, numM, btn });

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Sends the chosen date and seat count, then reloads. There is no catch here,
                    // so the success message only appears when both awaits complete.
                    await ApiService.ProlongerAbonnementClientAsync(id, dtpFin.Value, (int)numM.Value);
                    await ChargerClients();
                    MessageBox.Show("Nouvelle date de licence enregistrée avec succès.", "Abonnement mis à jour", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Deletes the selected company after a confirmation. Without a selection it returns
        /// silently, with no message.
        /// </summary>
        private async void SupprimerClient()
        {
            if (dgvClients.SelectedRows.Count == 0) return;
            int id = Convert.ToInt32(dgvClients.SelectedRows[0].Cells["id"].Value);
            string nom = dgvClients.SelectedRows[0].Cells["nom"].Value.ToString();
            
            var r = MessageBox.Show($"ATTENTION : Voulez-vous vraiment SUPPRIMER complètement la société '{nom}' ?\n\nCela effacera TOUS les utilisateurs, TOUS les historiques de scans et TOUS les rapports associés.\n\nCette action est DEFINITIVE.", "CONFIRMATION CRITIQUE", MessageBoxButtons.YesNo, MessageBoxIcon.Stop);
            if (r == DialogResult.Yes)
            {
                try
                {
                    // A false return is turned into an exception so it is reported by the same
                    // catch as a network error.
                    if (!await ApiService.SupprimerClientAsync(id)) throw new Exception("Erreur lors de la suppression de la société.");
                    await ChargerClients();
                    // The users grid is reloaded too, because the confirmation text states that
                    // the company's users are removed with it.
                    await ChargerUtilisateurs();
                    MessageBox.Show("Société supprimée avec succès.");
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }

        /// <summary>
        /// Switches the selected company between ACTIF and INACTIF without asking for confirmation.
        /// Only an exact "ACTIF" becomes INACTIF; any other value, including "EXPIRÉ", becomes
        /// ACTIF.
        /// </summary>
        private async void BasculerStatutClient()
        {
            if (dgvClients.SelectedRows.Count == 0) return;
            int id = Convert.ToInt32(dgvClients.SelectedRows[0].Cells["id"].Value);
            string actuel = dgvClients.SelectedRows[0].Cells["statut"].Value.ToString();
            string nouveau = actuel == "ACTIF" ? "INACTIF" : "ACTIF";
            await ApiService.ModifierStatutClientAsync(id, nouveau);
            await ChargerClients();
        }

        /// <summary>
        /// Asks the API to reset the company's registered machines after a confirmation, then
        /// reloads the companies grid. Errors are shown in a message box.
        /// </summary>
        private async void RevoquerPostesClient()
        {
            if (dgvClients.SelectedRows.Count == 0) { MessageBox.Show("Sélectionnez une société."); return; }
            int id = Convert.ToInt32(dgvClients.SelectedRows[0].Cells["id"].Value);
            string nom = dgvClients.SelectedRows[0].Cells["nom"].Value.ToString();
            
            var r = MessageBox.Show($"Voulez-vous vraiment réinitialiser les postes de la société '{nom}' ?\nCeci permettra d'autoriser de nouveaux ordinateurs (dans la limite du pack).", "Réinitialiser Postes", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes)
            {
                try
                {
                    await ApiService.ReinitialiserPostesClientAsync(id);
                    await ChargerClients();
                    MessageBox.Show("Postes réinitialisés avec succès.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }
        #endregion

        #region Helpers génériques
        /// <summary>
        /// Writes every column of the grid, hidden ones included, to a semicolon-separated file: a
        /// header line, then one line per row. Both log tabs use it.
        /// </summary>
        private void ExporterDgvVersCsv(DataGridView dgv, string nomParDefaut)
        {
            // Both export grids have AllowUserToAddRows set to false, so a count of zero really
            // means no data.
            if (dgv.Rows.Count == 0) { MessageBox.Show("Il n'y a aucune donnée à exporter.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Fichier CSV (*.csv)|*.csv";
                sfd.FileName = nomParDefaut + ".csv";
                sfd.Title = "Exporter vers Excel";

                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // false overwrites any existing file. Encoding.UTF8 writes a byte order
                        // mark, which lets Excel detect the encoding of accented text.
                        using (var sw = new System.IO.StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8))
                        {
                            for (int i = 0; i < dgv.Columns.Count; i++)
                            {
                                // Header text is written as it is and not escaped, unlike the cell
                                // values below.
                                sw.Write(dgv.Columns[i].HeaderText);
                                if (i < dgv.Columns.Count - 1) sw.Write(";");
                            }
                            sw.WriteLine();

                            foreach (DataGridViewRow dr in dgv.Rows)
                            {
                                // Skips the placeholder row used for adding data, in case a grid
                                // allows adding rows.
                                if (!dr.IsNewRow)
                                {
                                    for (int i = 0; i < dgv.Columns.Count; i++)
                                    {
                                        string val = (dr.Cells[i].Value != null) ? dr.Cells[i].Value.ToString() : "";
                                        // For example, a value "a;b" is written as "a,b", which
                                        // keeps the number of fields per line the same.
                                        val = val.Replace(";", ","); // Sécurité : échapper les ; dans les données
                                        sw.Write(val);
                                        if (i < dgv.Columns.Count - 1) sw.Write(";");
                                    }
                                    sw.WriteLine();
                                }
                            }
                        }
                        MessageBox.Show("L'exportation a été réalisée avec succès.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Une erreur est survenue lors de l'exportation :\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        
        /// <summary>
        /// Shared button style: flat, 160×34, Segoe UI 9, hand cursor and a light grey border.
        /// Callers set Location and Click themselves.
        /// </summary>
        private Button CreerBouton(string texte, Color bg, Color fg)
        {
            var btn = new Button
            {
                Text = texte,
                BackColor = bg,
                ForeColor = fg,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                Size = new Size(160, 34),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            return btn;
        }
        #endregion
    }
}
