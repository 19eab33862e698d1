/*
 * Shows a dialog that browses an FTP folder tree next to a grid of file records, and returns the
 * chosen folder path. The constructor builds the controls and icons, then loads the tree from a
 * root named after the session client code. Selecting a node stores its Tag in currentFtpPath and
 * refills the grid. The refill registers files that exist only on the server, then shows the
 * records stored under that folder. Context-menu actions call the FTP service and reload the tree
 * or the grid when they succeed.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ClariDocPro;
using ClariDocPro.Services;

namespace CSharp_CarmeraDll
{
    /// <summary>
    /// Returns its result through DialogResult and SelectedPath: SelectedPath is set only by the
    /// green button, so callers should read it only after ShowDialog returns OK.
    /// </summary>
    public class FormHistory : Form
    {
        /// <summary>
        /// Each node's Tag holds that folder's full FTP path with one leading slash, built downward
        /// from the root; the folder actions and the grid refresh read their paths from these tags.
        /// </summary>
        private TreeView tvFolders;
        private DataGridView dgvFiles;
        /// <summary>
        /// Supplies the session (client code, admin flag), the FTP service and the FTP connection
        /// flag that the handlers below depend on.
        /// </summary>
        private ClariDocPro.AppContext _ctx;
        private Label lblSelectedFolder;
        private ImageList imageListIcons;
        public string SelectedPath { get; private set; }
        /// <summary>
        /// Folder currently shown in the grid and base for file rename, delete and download paths;
        /// it stays "/" until a node is selected, and async grid refreshes compare against it to
        /// drop stale results.
        /// </summary>
        private string currentFtpPath = "/"; 

        /// <summary>
        /// Order matters: InitialiserIcones assigns its image list to tvFolders, so the tree must
        /// already exist, and RafraichirDossiers then adds nodes that use the "folder" key.
        /// </summary>
        public FormHistory(ClariDocPro.AppContext ctx)
        {
            _ctx = ctx;
            this.Text = "ClairiDoc Pro - Gestionnaire de Fichiers & Historique";
            this.Size = new Size(1100, 750);
            StartPosition = FormStartPosition.CenterParent;
            this.Icon = SystemIcons.Application;
            this.BackColor = ThemeManager.Background;

            InitializeComponents();
            InitialiserIcones();
            RafraichirDossiers(); 
        }

        private void InitializeComponents()
        {
            // === TOP BAR (HEADER & UPLOAD BUTTON) ===
            Panel header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = ThemeManager.ClairiBlue };
            Label lblTitle = new Label { Text = "📂 EXPLORATEUR DE DOCUMENTS", ForeColor = Color.White, Font = ThemeManager.GetFont(12, FontStyle.Bold), Location = new Point(20, 18), AutoSize = true };
            header.Controls.Add(lblTitle);

            Button btnSelect = new Button { 
                Text = "✅ UTILISER CE DOSSIER", 
                Width = 200, 
                Dock = DockStyle.Right,
                BackColor = Color.FromArgb(40, 167, 69), 
                ForeColor = Color.White, 
                FlatStyle = FlatStyle.Flat, 
                Font = ThemeManager.GetFont(10, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(10)
            };
            // Because currentFtpPath starts as "/", clicking before any selection still closes
            // with OK and returns "/".
            btnSelect.Click += (s, e) => {
                if (!string.IsNullOrEmpty(currentFtpPath))
                {
                    this.SelectedPath = currentFtpPath; 
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            };
            
            // Padding
            header.Padding = new Padding(0, 5, 10, 5);
            header.Controls.Add(btnSelect);
            this.Controls.Add(header);

            // === TREE VIEW & DGV PANELS ===
            // We use a SplitContainer to separate tree (left) and files (right)
            SplitContainer splitContainer = new SplitContainer { 
                Dock = DockStyle.Fill, 
                SplitterDistance = 300 // Espace réduit à gauche pour maximiser le tableau !
            };
            this.Controls.Add(splitContainer);
            // A Fill control brought to the front of the z-order is docked last, so it takes only
            // the space the top header leaves.
            splitContainer.BringToFront(); // Ensure it is below header but visible!
            splitContainer.SplitterDistance = 300; // Une fois ancré à la taille de la fenêtre

            // --- TREEVIEW (GAUCHE) ---
            tvFolders = new TreeView { 
                Dock = DockStyle.Fill, 
                BorderStyle = BorderStyle.FixedSingle, 
                Font = new Font("Segoe UI", 10)
            };
            // AfterSelect drives the grid; NodeMouseClick makes a right-click select the node
            // first, so the context menu acts on the folder under the mouse.
            tvFolders.AfterSelect += TvFolders_AfterSelect;
            tvFolders.NodeMouseClick += TvFolders_NodeMouseClick;
            
            splitContainer.Panel1.Controls.Add(tvFolders);

            // Context Menu for TreeView
            var ctxMenuFolder = new ContextMenuStrip();
            // Keep this order: CtxMenuFolder_Opening enables and hides items by index, with 1 as
            // rename and 2 as delete.
            var menuNewFolder = new ToolStripMenuItem("📁 Nouveau dossier", null, CtxMenuFolder_NewFolder_Click);
            var menuRenameFolder = new ToolStripMenuItem("✏️ Renommer", null, CtxMenuFolder_Rename_Click);
            var menuDeleteFolder = new ToolStripMenuItem("🗑️ Supprimer", null, CtxMenuFolder_Delete_Click);
            ctxMenuFolder.Items.AddRange(new ToolStripItem[] { menuNewFolder, menuRenameFolder, menuDeleteFolder });
            tvFolders.ContextMenuStrip = ctxMenuFolder;
            ctxMenuFolder.Opening += CtxMenuFolder_Opening;

            // --- DATAGRID ET BARRE D'ACTIONS (DROITE) ---
            Panel mainContentPanel = new Panel { Dock = DockStyle.Fill };
            splitContainer.Panel2.Controls.Add(mainContentPanel);

            // Top toolbar
            Panel toolbarPanel = new Panel { 
                Dock = DockStyle.Top, 
                Height = 50, 
                BackColor = Color.FromArgb(245, 245, 245) 
            };

            lblSelectedFolder = new Label { 
                Text = "Sélectionnez un dossier...", 
                Location = new Point(15, 15), 
                AutoSize = true, 
                Font = new Font("Segoe UI", 9, FontStyle.Italic)
            };

            Button btnRefreshFiles = new Button { Text = "🔄 Rafraichir", Location = new Point(600, 10), Width = 100, Height = 30 };
            // The lambda reads currentFtpPath when clicked, so it refreshes whichever folder is
            // selected at that moment.
            btnRefreshFiles.Click += (s, e) => RafraichirGrilleFichiers(currentFtpPath);

            toolbarPanel.Controls.Add(lblSelectedFolder);
            toolbarPanel.Controls.Add(btnRefreshFiles);

            mainContentPanel.Controls.Add(toolbarPanel);

            // Bottom Grid
            dgvFiles = new DataGridView { 
                Dock = DockStyle.Fill, 
                AutoGenerateColumns = true, 
                ReadOnly = true, 
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, 
                BackgroundColor = Color.White, 
                BorderStyle = BorderStyle.None, 
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(245, 245, 245) }
            };
            dgvFiles.CellDoubleClick += DgvFiles_CellDoubleClick;
            dgvFiles.CellMouseDown += DgvFiles_CellMouseDown;
            
            mainContentPanel.Controls.Add(dgvFiles);
            // Brought to the front so the Fill grid docks after the top toolbar and is not drawn
            // underneath it.
            dgvFiles.BringToFront();

            // Context Menu for DataGridView
            var ctxMenuFile = new ContextMenuStrip();
            // Keep this order: CtxMenuFile_Opening hides index 1 (delete) for non-admins.
            var menuRenameFile = new ToolStripMenuItem("✏️ Renommer", null, CtxMenuFile_Rename_Click);
            var menuDeleteFile = new ToolStripMenuItem("🗑️ Supprimer", null, CtxMenuFile_Delete_Click);
            ctxMenuFile.Items.AddRange(new ToolStripItem[] { menuRenameFile, menuDeleteFile });
            dgvFiles.ContextMenuStrip = ctxMenuFile;
            ctxMenuFile.Opening += CtxMenuFile_Opening;
        }

        /// <summary>
        /// Draws four 20x20 icons at runtime and registers them under the keys "folder", "pdf",
        /// "jpg" and "txt", which tree nodes and the grid's image column look up. Any drawing
        /// failure is swallowed; if it happens before the last step, the tree gets no image list
        /// and later lookups find no images.
        /// </summary>
        private void InitialiserIcones()
        {
            imageListIcons = new ImageList();
            imageListIcons.ImageSize = new Size(20, 20);
            
            try 
            {
                Bitmap imgFolder = new Bitmap(20, 20);
                using (Graphics g = Graphics.FromImage(imgFolder)) {
                    g.FillPolygon(Brushes.Gold, new[] { new Point(2, 4), new Point(10, 4), new Point(12, 2), new Point(18, 2), new Point(18, 16), new Point(2, 16) });
                }
                imageListIcons.Images.Add("folder", imgFolder);

                Bitmap imgPdf = new Bitmap(20, 20);
                using (Graphics g = Graphics.FromImage(imgPdf)) {
                    g.FillRectangle(Brushes.Firebrick, 2, 2, 16, 16);
                    g.DrawString("P", new Font("Arial", 10, FontStyle.Bold), Brushes.White, 3, 2);
                }
                imageListIcons.Images.Add("pdf", imgPdf);

                Bitmap imgJpg = new Bitmap(20, 20);
                using (Graphics g = Graphics.FromImage(imgJpg)) {
                    g.FillRectangle(Brushes.DodgerBlue, 2, 2, 16, 16);
                    g.DrawString("i", new Font("Arial", 10, FontStyle.Bold), Brushes.White, 5, 2);
                }
                imageListIcons.Images.Add("jpg", imgJpg);

                Bitmap imgTxt = new Bitmap(20, 20);
                using (Graphics g = Graphics.FromImage(imgTxt)) {
                    g.FillRectangle(Brushes.Gray, 2, 2, 16, 16);
                    g.DrawString("T", new Font("Arial", 10, FontStyle.Bold), Brushes.White, 4, 2);
                }
                imageListIcons.Images.Add("txt", imgTxt);

                // Assigned last, only after every icon was drawn.
                tvFolders.ImageList = imageListIcons;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the tree from scratch, and every folder create, rename and delete calls it, so
        /// the tree never keeps local edits. The root is the session client code, or the literal
        /// fallback when there is no session or the code is blank; its Tag is that name with a
        /// leading slash, e.g. code ABC gives Tag "/ABC".
        /// </summary>
        private void RafraichirDossiers()
        {
            tvFolders.Nodes.Clear();
            string racine = string.IsNullOrWhiteSpace(_ctx.Session?.CodeClient) ? "SA-0000" : _ctx.Session.CodeClient;
            
            TreeNode rootNode = new TreeNode(racine)
            {
                ImageKey = "folder",
                SelectedImageKey = "folder",
                Tag = "/" + racine 
            };
            
            tvFolders.Nodes.Add(rootNode);
            // The load is started without awaiting, so Expand runs at once and children appear
            // under the already expanded root as each listing completes.
            ChargerSousDossiers(rootNode, "/" + racine);
            rootNode.Expand();
        }

        /// <summary>
        /// Walks the FTP tree depth-first with one listing per folder: each child node is added and
        /// its own load is started without awaiting, so sibling subtrees load concurrently and the
        /// whole hierarchy is fetched up front. A failed listing for a folder, including a null
        /// result, quietly leaves that node without children.
        /// </summary>
        private async void ChargerSousDossiers(TreeNode parentNode, string ftpPath)
        {
            try
            {
                var folders = await _ctx.Ftp.ListerSousDossiersAsync(ftpPath);
                foreach (var folder in folders)
                {
                    // TrimEnd drops trailing slashes from the parent, e.g. "/ABC/" and "Docs" give
                    // "/ABC/Docs", and with parent "/" the result is "/Docs"; Replace then turns
                    // any doubled slash into a single one.
                    string fullPath = (ftpPath.TrimEnd('/') + "/" + folder).Replace("//", "/");
                    TreeNode node = new TreeNode(folder)
                    {
                        ImageKey = "folder",
                        SelectedImageKey = "folder",
                        Tag = fullPath
                    };
                    parentNode.Nodes.Add(node);
                    ChargerSousDossiers(node, fullPath); 
                }
            }
            catch { }
        }

        /// <summary>
        /// Nodes without a Tag are ignored; otherwise the label, the stored path and the grid all
        /// follow the selected node.
        /// </summary>
        private void TvFolders_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node?.Tag != null)
            {
                currentFtpPath = e.Node.Tag.ToString();
                lblSelectedFolder.Text = "📁 Dossier : " + currentFtpPath;
                RafraichirGrilleFichiers(currentFtpPath);
            }
        }

        /// <summary>
        /// Reloads the grid for path in three stages: fetch every API record, register FTP-only
        /// files when connected, then keep the records that belong to this folder. Another
        /// selection or action can start a new run before this one ends, so the result is shown
        /// only if path still equals currentFtpPath. Any exception from the API or FTP calls ends
        /// in a message box.
        /// </summary>
        private async void RafraichirGrilleFichiers(string path)
        {
            try
            {
                // 1. Fetch ALL files from database globally
                var listeGlobale = await ApiService.GetFichiersAsync();
                // Clone copies only the schema, so listeFiltree starts empty but has the columns
                // that ImportRow needs.
                DataTable listeFiltree = listeGlobale.Clone();
                bool dbModified = false;
                // Names of plain files in this FTP folder, compared case-insensitively; used in
                // stage 3 to hide records whose file is gone from the server.
                var surServeur = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // 2. Fetch actually existing files on the FTP server in this specific path
                if (_ctx.EstConnecteFtp)
                {
                    var fichiersFtp = await _ctx.Ftp.ListerContenusAsync(path);
                    if (fichiersFtp != null && listeGlobale != null)
                    {
                        foreach (var ftpFile in fichiersFtp)
                        {
                            // Subfolders are skipped, so only files are registered or counted as
                            // present.
                            if (ftpFile.EstDossier) continue;
                            surServeur.Add(ftpFile.Nom);

                            // Suffix that a stored path must end with: for path "/ABC" and file
                            // "a.pdf" this gives "/ABC/a.pdf"; leading slashes are trimmed and one
                            // is added back, so exactly one remains.
                            string expectedForFtpFile = "/" + (path.TrimEnd('/') + "/" + ftpFile.Nom).Replace("//", "/").TrimStart('/');
                            bool existeEnDB = false;

                            // Every record is scanned for every FTP file, so the cost grows with
                            // records times files.
                            foreach (DataRow row in listeGlobale.Rows)
                            {
                                if (row["chemin_ftp"] != DBNull.Value && row["nom_fichier"] != DBNull.Value)
                                {
                                    // Backslashes become slashes and one leading slash is forced,
                                    // so "ABC\a.pdf" and "/ABC/a.pdf" both compare as
                                    // "/ABC/a.pdf". EndsWith lets stored paths carry extra leading
                                    // segments, and the slash at the start of the suffix keeps
                                    // "/XABC/a.pdf" from matching.
                                    string dbChemin = "/" + row["chemin_ftp"].ToString().Replace("\\", "/").TrimStart('/');
                                    if (dbChemin.EndsWith(expectedForFtpFile, StringComparison.OrdinalIgnoreCase))
                                    {
                                        existeEnDB = true;
                                        break;
                                    }
                                }
                            }

                            if (!existeEnDB)
                            {
                                // The extension is lowercased without its dot, e.g. "Scan.PDF"
                                // gives "pdf"; a name with no extension is recorded as "inconnu".
                                string ext = System.IO.Path.GetExtension(ftpFile.Nom).TrimStart('.').ToLower();
                                if (string.IsNullOrEmpty(ext)) ext = "inconnu";
                                // The record is stored with status VALIDE and the path the FTP
                                // listing reports, and each registration is awaited one after
                                // another.
                                await ApiService.EnregistrerFichierAsync(ftpFile.Nom, ext, ftpFile.Taille, "VALIDE", ftpFile.CheminFtp);
                                dbModified = true;
                                // The log call is not awaited, so logging runs alongside the rest
                                // of the scan.
                                _ = ApiService.EnvoyerLogAsync($"SCAN_{ext.ToUpper()}", $"Fichier détecté manuellement sur le serveur et synchronisé : {ftpFile.Nom}", ftpFile.Nom, ext.ToUpper());
                            }
                        }
                    }

                    // After any registration the records are fetched again so the new rows show
                    // up, and the empty clone is rebuilt from the new table.
                    if (dbModified)
                    {
                        listeGlobale = await ApiService.GetFichiersAsync();
                        listeFiltree = listeGlobale.Clone();
                    }
                }

                // 3. Filter by path using the database
                if (listeGlobale != null)
                {
                    foreach (DataRow row in listeGlobale.Rows)
                    {
                        if (row["chemin_ftp"] != DBNull.Value && row["nom_fichier"] != DBNull.Value)
                        {
                            string cheminFtp = "/" + row["chemin_ftp"].ToString().Replace("\\", "/").TrimStart('/');
                            
                            string nomFichier = row["nom_fichier"].ToString();
                            string expectedSuffix = "/" + (path.TrimEnd('/') + "/" + nomFichier).Replace("//", "/").TrimStart('/');

                            // A record is kept when its path ends with this folder plus its own
                            // name, e.g. "/ABC/a.pdf" for path "/ABC", so files in subfolders do
                            // not match. When connected, the name must also be in surServeur; when
                            // offline, every matching record is kept.
                            if (cheminFtp.EndsWith(expectedSuffix, StringComparison.OrdinalIgnoreCase) && (!_ctx.EstConnecteFtp || surServeur.Contains(nomFichier)))
                            {
                                listeFiltree.ImportRow(row);
                            }
                        }
                    }
                }

                if (path != currentFtpPath) return; // Un autre dossier a été choisi entre-temps : sa propre liste s'affiche
                dgvFiles.DataSource = listeFiltree;

                // The name check keeps a single icon column across repeated refreshes.
                if (!dgvFiles.Columns.Contains("imgCol"))
                {
                    DataGridViewImageColumn imgCol = new DataGridViewImageColumn();
                    imgCol.Name = "imgCol";
                    imgCol.HeaderText = "";
                    imgCol.Width = 30;
                    dgvFiles.Columns.Insert(0, imgCol);
                }

                // Add custom icons based on extension
                foreach (DataGridViewRow row in dgvFiles.Rows)
                {
                    // Icons are chosen by lowercase extension; anything other than pdf, jpg/jpeg
                    // or txt gets the pdf icon.
                    if (dgvFiles.Columns.Contains("nom_fichier") && row.Cells["nom_fichier"]?.Value != null)
                    {
                        string name = row.Cells["nom_fichier"].Value.ToString().ToLower();
                        if (name.EndsWith(".pdf")) row.Cells["imgCol"].Value = imageListIcons.Images["pdf"];
                        else if (name.EndsWith(".jpg") || name.EndsWith(".jpeg")) row.Cells["imgCol"].Value = imageListIcons.Images["jpg"];
                        else if (name.EndsWith(".txt")) row.Cells["imgCol"].Value = imageListIcons.Images["txt"];
                        else row.Cells["imgCol"].Value = imageListIcons.Images["pdf"];
                    }
                }

                if (dgvFiles.Columns.Count > 0)
                {
                    // Only the header text changes; the columns themselves come from the table's
                    // schema through AutoGenerateColumns.
                    if (dgvFiles.Columns.Contains("statut_upload")) dgvFiles.Columns["statut_upload"].HeaderText = "☁️ STATUT CLOUD";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur chargement fichiers : " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the double-clicked file and ignores header double-clicks (RowIndex -1). A copy
        /// already in the local preview folder opens directly; otherwise the file is downloaded
        /// there first. The name comes from the row but the FTP path uses currentFtpPath, so the
        /// grid must show that folder.
        /// </summary>
        private async void DgvFiles_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
            {
                string fileName = dgvFiles.Rows[e.RowIndex].Cells["nom_fichier"].Value?.ToString().Trim();
                if (string.IsNullOrEmpty(fileName)) return;
                
                string localTempDir = @"C:\pic\preview\"; // Utilise le dossier demandé
                if (!System.IO.Directory.Exists(localTempDir))
                {
                    System.IO.Directory.CreateDirectory(localTempDir);
                }

                string localPath = System.IO.Path.Combine(localTempDir, fileName);
                // Path.Combine returns fileName alone when it is rooted, and ".." segments can
                // climb out of the folder; any name whose resolved path leaves the preview folder
                // is refused here.
                if (!EstDansDossier(localPath, localTempDir))
                {
                    MessageBox.Show("Nom de fichier invalide.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // 1. Si le fichier existe déjà dans localTempDir (ex grâce au Scan), on ouvre DIRECTEMENT sans FTP !
                if (System.IO.File.Exists(localPath))
                {
                    LancerFichier(localPath);
                    return;
                }

                // 2. Fallback: S'il n'histe pas en local, on le télécharge du serveur
                this.Cursor = Cursors.WaitCursor;
                try 
                {
                    // e.g. currentFtpPath "/ABC" and "a.pdf" give "/ABC/a.pdf".
                    string ftpFullPath = currentFtpPath.TrimEnd('/') + "/" + fileName;
                    string downloadPath = await _ctx.Ftp.DownloadFichierAsync(ftpFullPath, localTempDir);

                    // The returned path comes from the FTP service rather than from fileName, so
                    // it is checked against the preview folder again before it is opened.
                    if (!string.IsNullOrEmpty(downloadPath) && EstDansDossier(downloadPath, localTempDir) && System.IO.File.Exists(downloadPath))
                    {
                        LancerFichier(downloadPath);
                    }
                    else
                    {
                        MessageBox.Show("Échec du téléchargement.\nLe fichier n'a pas pu être récupéré depuis le serveur.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally 
                { 
                    // Restores the cursor whether the download succeeds, fails or throws.
                    this.Cursor = Cursors.Default; 
                }
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and tests for a prefix. A separator is added to the
        /// base first, so for folder "D:\x" the path "D:\x2\f" does not count as inside. Case is
        /// ignored, as in Windows paths, and any path that GetFullPath rejects gives false.
        /// </summary>
        private static bool EstDansDossier(string chemin, string dossier)
        {
            try
            {
                string baseFull = System.IO.Path.GetFullPath(dossier);
                if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    baseFull += System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(chemin);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the file through the shell with its associated program. If that throws, for
        /// example when no program is associated, it opens Explorer with the file selected, and
        /// shows the error only if that also fails.
        /// </summary>
        private void LancerFichier(string path)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch
            {
                try {
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
                } catch (Exception ex) {
                    MessageBox.Show("Impossible d'accéder au fichier : " + ex.Message);
                }
            }
        }

        private void TvFolders_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Selecting on right-click makes SelectedNode, which the folder menu handlers
                // read, match the node that was clicked.
                tvFolders.SelectedNode = e.Node;
            }
        }

        private void DgvFiles_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Row -1 is the header; a right-click on a real row makes it the only selection, so
            // the file menu acts on that row.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                dgvFiles.ClearSelection();
                dgvFiles.Rows[e.RowIndex].Selected = true;
            }
        }

        /// <summary>
        /// Cancels the menu when nothing is selected. Rename and delete are disabled for the root,
        /// matching the handlers, which return when the node has no parent, and delete is shown
        /// only to admins.
        /// </summary>
        private void CtxMenuFolder_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ContextMenuStrip cms = sender as ContextMenuStrip;
            var node = tvFolders.SelectedNode;
            if (cms == null || node == null) { e.Cancel = true; return; }
            
            bool isRoot = (node.Parent == null);
            cms.Items[1].Enabled = !isRoot; 
            cms.Items[2].Enabled = !isRoot; 
            cms.Items[2].Visible = (_ctx.Session != null && _ctx.Session.EstAdmin);
        }

        private void CtxMenuFile_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ContextMenuStrip cms = sender as ContextMenuStrip;
            // With no selected row the menu does not open, so the file handlers always have a row
            // to read.
            if (cms == null || dgvFiles.SelectedRows.Count == 0) { e.Cancel = true; return; }
            cms.Items[1].Visible = (_ctx.Session != null && _ctx.Session.EstAdmin);
        }

        /// <summary>
        /// Creates parentPath + "/" + name, e.g. "/ABC" and "Docs" give "/ABC/Docs", then rebuilds
        /// the whole tree, which clears the selection. A blank or cancelled prompt does nothing.
        /// </summary>
        private async void CtxMenuFolder_NewFolder_Click(object sender, EventArgs e)
        {
            var node = tvFolders.SelectedNode;
            if (node == null) return;

            string parentPath = node.Tag.ToString();
            string newName = PromptInputDialog("Nom du nouveau dossier :");
            
            if (!string.IsNullOrWhiteSpace(newName))
            {
                this.Cursor = Cursors.WaitCursor;
                if (await _ctx.Ftp.CreerDossierAsync(parentPath + "/" + newName)) RafraichirDossiers();
                else MessageBox.Show("Erreur lors de la création du dossier.");
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Old and new paths are built from the parent's Tag and the node text, so the node text
        /// must equal the folder name on the server, as it does for nodes built by
        /// ChargerSousDossiers. An unchanged name skips the server call.
        /// </summary>
        private async void CtxMenuFolder_Rename_Click(object sender, EventArgs e)
        {
            var node = tvFolders.SelectedNode;
            if (node == null || node.Parent == null) return;

            string parentPath = node.Parent.Tag.ToString();
            string oldName = node.Text;
            string newName = PromptInputDialog("Nouveau nom du dossier :", oldName);
            
            if (!string.IsNullOrWhiteSpace(newName) && newName != oldName)
            {
                this.Cursor = Cursors.WaitCursor;
                if (await _ctx.Ftp.RenommerAsync(parentPath + "/" + oldName, parentPath + "/" + newName)) RafraichirDossiers();
                else MessageBox.Show("Erreur lors du renommage.");
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Deletes the folder with isDirectory true after a Yes/No confirmation whose message says
        /// its contents go too; on success the tree is rebuilt.
        /// </summary>
        private async void CtxMenuFolder_Delete_Click(object sender, EventArgs e)
        {
            var node = tvFolders.SelectedNode;
            if (node == null || node.Parent == null) return;

            string parentPath = node.Parent.Tag.ToString();
            string folderName = node.Text;
            
            if (MessageBox.Show($"Voulez-vous vraiment supprimer le dossier '{folderName}' et tout son contenu ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                this.Cursor = Cursors.WaitCursor;
                bool success = await _ctx.Ftp.SupprimerAsync(parentPath + "/" + folderName, isDirectory: true);
                if (success) RafraichirDossiers();
                else MessageBox.Show("Erreur lors de la suppression.");
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Only the part before the extension is edited and the old extension is added back, e.g.
        /// "report.pdf" renamed to "final" becomes "final.pdf". Only the server file is renamed; on
        /// the following refresh the new name is handled like any file found only on the server.
        /// </summary>
        private async void CtxMenuFile_Rename_Click(object sender, EventArgs e)
        {
            if (dgvFiles.SelectedRows.Count == 0) return;
            string oldName = dgvFiles.SelectedRows[0].Cells["nom_fichier"].Value.ToString();
            
            // Separate name and extension
            string extension = System.IO.Path.GetExtension(oldName);
            string nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(oldName);

            string newNameWithoutExt = PromptInputDialog("Nouveau nom du fichier :", nameWithoutExt);
            if (!string.IsNullOrWhiteSpace(newNameWithoutExt) && newNameWithoutExt != nameWithoutExt)
            {
                string newName = newNameWithoutExt + extension;
                this.Cursor = Cursors.WaitCursor;
                if (await _ctx.Ftp.RenommerAsync(currentFtpPath + "/" + oldName, currentFtpPath + "/" + newName)) RafraichirGrilleFichiers(currentFtpPath);
                else MessageBox.Show("Erreur lors du renommage.");
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Deletes only on the server; when connected, the refresh then hides the record because
        /// its name is no longer in surServeur.
        /// </summary>
        private async void CtxMenuFile_Delete_Click(object sender, EventArgs e)
        {
            if (dgvFiles.SelectedRows.Count == 0) return;
            string fileName = dgvFiles.SelectedRows[0].Cells["nom_fichier"].Value.ToString();
            
            if (MessageBox.Show($"Voulez-vous vraiment supprimer le fichier '{fileName}' ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                this.Cursor = Cursors.WaitCursor;
                bool success = await _ctx.Ftp.SupprimerAsync(currentFtpPath + "/" + fileName, isDirectory: false);
                if (success) RafraichirGrilleFichiers(currentFtpPath);
                else MessageBox.Show("Erreur lors de la suppression.");
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Shows a modal input box and returns the trimmed text on Valider or Enter, or an empty
        /// string on Annuler, Escape or closing; callers treat empty or whitespace input as a
        /// cancel.
        /// </summary>
        private string PromptInputDialog(string text, string defaultValue = "")
        {
            Form prompt = new Form()
            {
                Width = 400, Height = 160,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = "Saisie requise",
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false
            };
            Label textLabel = new Label() { Left = 20, Top = 20, Text = text, AutoSize = true };
            TextBox inputBox = new TextBox() { Left = 20, Top = 50, Width = 340, Text = defaultValue };
            Button confirmation = new Button() { Text = "Valider", Left = 260, Width = 100, Top = 85, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 167, 69), ForeColor = Color.White };
            Button cancel = new Button() { Text = "Annuler", Left = 150, Width = 100, Top = 85, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Color.LightGray };
            
            prompt.Controls.Add(inputBox);
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(cancel);
            prompt.Controls.Add(textLabel);
            // AcceptButton and CancelButton map Enter and Escape to the two buttons, whose
            // DialogResult values close the dialog.
            prompt.AcceptButton = confirmation;
            prompt.CancelButton = cancel;
            
            // inputBox.Text is read before the using block disposes the dialog.
            using (prompt) return prompt.ShowDialog() == DialogResult.OK ? inputBox.Text.Trim() : "";
        }
    }
}
