/*
 * Shows a loaded image in a dialog where the user can rotate, mirror, crop and adjust brightness,
 * contrast and saturation, then accept or reject the result. originalBitmap and
 * currentWorkingBitmap receive every rotation, flip and crop together, so they always share the
 * same geometry. currentDisplayedBitmap is rebuilt from currentWorkingBitmap by UpdateImageColor
 * after every slider move or geometric change. Cropping is a left-button drag on the picture box
 * that records a selection in control coordinates, and applying it maps that rectangle into bitmap
 * pixels. After the dialog closes, the caller reads IsValidated and, when it is true, FinalBitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace CSharp_CarmeraDll
{
    public class FormPreview : Form
    {
        // --- UI Components ---
        private PictureBox pictureBoxPreview;
        private Panel pnlRight;
        private Panel pnlBottom;
        
        // Transformation Controls
        private TrackBar tbBrightness, tbContrast, tbSaturation;
        private Label lblBrightness, lblContrast, lblSaturation;
        private Button btnValidate, btnRetake;
        private Button btnRot90, btnRotMinus90, btnMirH, btnMirV;
        private Button btnCropApply, btnCropCancel;

        // --- Image State ---
        private Bitmap originalBitmap;      // L'image brute chargée (sans modifs)
        private Bitmap currentWorkingBitmap;// L'image produite jusqu'ici (Résultat stable)
        private Bitmap currentDisplayedBitmap; // L'image affichée (avec modif en cours)
        
        // Cropping State
        private bool isCropping = false;
        /// <summary>
        /// cropStart and cropEnd are picture-box client coordinates taken from mouse events.
        /// cropRect is their normalized rectangle, and Rectangle.Empty means there is no selection,
        /// which also suppresses the overlay in Paint.
        /// </summary>
        private Point cropStart;
        private Point cropEnd;
        private Rectangle cropRect;

        // --- Public Properties ---
        public bool IsValidated { get; private set; } = false;
        /// <summary>
        /// Stays null unless Valider is clicked. It is an independent clone, so disposing the
        /// form's own bitmaps in OnFormClosing does not affect it.
        /// </summary>
        public Bitmap FinalBitmap { get; private set; }

        public FormPreview(string imagePath)
        {
            this.Text = "Prévisualisation et Ajustements";
            this.Size = new Size(1000, 700);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            // The controls must exist before the image loads, because the try block assigns
            // pictureBoxPreview.Image.
            InitializeComponents();
            
            // Chargement de l'image initiale
            try 
            {
                using (var img = Image.FromFile(imagePath))
                {
                    // Copying into a new Bitmap lets the Image from FromFile be disposed at the
                    // end of the using block, so the form works only on its own pixel copies.
                    originalBitmap = new Bitmap(img);
                    currentWorkingBitmap = (Bitmap)originalBitmap.Clone();
                    currentDisplayedBitmap = (Bitmap)currentWorkingBitmap.Clone();
                }
                pictureBoxPreview.Image = currentDisplayedBitmap;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur au chargement de l'image: " + ex.Message);
                // When loading fails, all three bitmaps stay null. The close is attached to Load,
                // so the dialog shuts as soon as it is shown.
                this.Load += (s, e) => this.Close(); // Rien à retoucher ni à valider
            }
        }

        private void InitializeComponents()
        {
            // Layout
            pnlRight = new Panel { Dock = DockStyle.Right, Width = 250, BackColor = Color.FromArgb(245, 245, 245), Padding = new Padding(10) };
            pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            
            pictureBoxPreview = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Black
            };
            // Events Image
            pictureBoxPreview.MouseDown += pictureBoxPreview_MouseDown;
            pictureBoxPreview.MouseMove += pictureBoxPreview_MouseMove;
            pictureBoxPreview.MouseUp += pictureBoxPreview_MouseUp;
            pictureBoxPreview.Paint += pictureBoxPreview_Paint;

            // The Fill control is added first, so docking lays it out last and it takes only the
            // space left by the two panels. The bottom panel, added last, spans the full width
            // under the right panel.
            this.Controls.Add(pictureBoxPreview);
            this.Controls.Add(pnlRight);
            this.Controls.Add(pnlBottom);

            // --- Boutons Bas (Valider/Reprendre) ---
            btnValidate = new Button { 
                Text = "✔ Valider", Width = 120, Height = 40, Left = ClientSize.Width - 140 - pnlRight.Width, Top = 10, 
                BackColor = ThemeManager.ClairiBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = ThemeManager.GetFont(10, FontStyle.Bold)
            };
            btnRetake = new Button { 
                Text = "✖ Reprendre", Width = 120, Height = 40, Left = btnValidate.Left - 130, Top = 10, 
                BackColor = Color.DarkRed, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = ThemeManager.GetFont(10, FontStyle.Bold)
            };
            pnlBottom.Controls.Add(btnValidate);
            pnlBottom.Controls.Add(btnRetake);
            
            // Listeners Bas
            btnValidate.Click += (s, e) => { IsValidated = true; FinalBitmap = (Bitmap)currentDisplayedBitmap.Clone(); this.Close(); };
            // Leaves FinalBitmap null, so the caller has no image to use.
            btnRetake.Click += (s, e) => { IsValidated = false; this.Close(); };

            // --- Controles Droite ---
            int y = 20;
            
            // Rotation & Miroir
            Label lblRot = new Label { Text = "🔄 Rotation & Miroir", Left = 10, Top = y, AutoSize = true, Font = ThemeManager.GetFont(9, FontStyle.Bold) };
            // y is a running vertical cursor: each section header or row advances it, so inserting
            // a control means shifting every later offset.
            y += 30;
            btnRot90 = CreateSideButton("↻ 90°", 10, y);
            btnRotMinus90 = CreateSideButton("↺ -90°", 120, y);
            y += 40;
            btnMirH = CreateSideButton("⇔ Miroir H", 10, y);
            btnMirV = CreateSideButton("⇕ Miroir V", 120, y);

            btnRot90.Click += (s, e) => ApplyTransform(RotateFlipType.Rotate90FlipNone);
            // A -90° rotation is expressed as a 270° clockwise rotation.
            btnRotMinus90.Click += (s, e) => ApplyTransform(RotateFlipType.Rotate270FlipNone);
            btnMirH.Click += (s, e) => ApplyTransform(RotateFlipType.RotateNoneFlipX);
            // Rotating 180° and then flipping on X gives the same pixels as a vertical flip.
            btnMirV.Click += (s, e) => ApplyTransform(RotateFlipType.Rotate180FlipX);

            // Recadrage
            y += 50;
            Label lblCrop = new Label { Text = "✂ Cadrage (Dessinez sur l'image)", Left = 10, Top = y, AutoSize = true, Font = ThemeManager.GetFont(9, FontStyle.Bold) };
            y += 30;
            btnCropApply = CreateSideButton("Appliquer", 10, y);
            btnCropCancel = CreateSideButton("Annuler", 120, y);
            btnCropApply.Click += btnApplyCrop_Click; // Logique complexe dédiée
            btnCropCancel.Click += (s, e) => { 
                // originalBitmap already carries every rotation and crop applied so far, so this
                // clone restores the same geometry. The visible effect is resetting the sliders
                // and clearing the selection.
                currentWorkingBitmap.Dispose();
                currentWorkingBitmap = (Bitmap)originalBitmap.Clone(); 
                // Reset filtres
                tbBrightness.Value=0; tbContrast.Value=0; tbSaturation.Value=10; 
                lblBrightness.Text = "Luminosité : 0"; lblContrast.Text = "Contraste : 0"; lblSaturation.Text = "Saturation : 100";
                cropRect = Rectangle.Empty;
                UpdateImageColor();
            };

            // Filtres Couleurs
            y += 60;
            Label lblAdj = new Label { Text = "🎨 Ajustements Couleurs", Left = 10, Top = y, AutoSize = true, Font = ThemeManager.GetFont(9, FontStyle.Bold) };
            y += 30;
            
            lblBrightness = new Label { Text = "Luminosité : 0", Left = 10, Top = y, AutoSize = true };
            y += 20;
            // Brightness and contrast both range from -100 to 100 and start at their neutral value
            // of 0.
            tbBrightness = CreateTrackBar(-100, 100, 0, y);
            y += 50;

            lblContrast = new Label { Text = "Contraste : 0", Left = 10, Top = y, AutoSize = true };
            y += 20;
            tbContrast = CreateTrackBar(-100, 100, 0, y);
            y += 50;

            lblSaturation = new Label { Text = "Saturation : 100", Left = 10, Top = y, AutoSize = true };
            y += 20;
            tbSaturation = CreateTrackBar(0, 30, 10, y); // 0 a 3.0 (div 10)

            // Listeners Filtres
            tbBrightness.Scroll += (s, e) => { 
                lblBrightness.Text = $"Luminosité : {tbBrightness.Value}"; 
                UpdateImageColor(); 
            };
            tbContrast.Scroll += (s, e) => { 
                lblContrast.Text = $"Contraste : {tbContrast.Value}"; 
                UpdateImageColor(); 
            };
            tbSaturation.Scroll += (s, e) => { 
                // The label shows the slider as a percentage, so a slider value of 15 reads
                // "Saturation : 150".
                lblSaturation.Text = $"Saturation : {tbSaturation.Value * 10}"; 
                UpdateImageColor(); 
            };

            // Ajout des contrôles à pnlRight
            pnlRight.Controls.AddRange(new Control[] { 
                lblRot, btnRot90, btnRotMinus90, btnMirH, btnMirV, 
                lblCrop, btnCropApply, btnCropCancel,
                lblAdj, lblBrightness, tbBrightness, lblContrast, tbContrast, lblSaturation, tbSaturation 
            });
        }

        // --- Helpers Création ---
        private Button CreateSideButton(string text, int x, int y)
        {
            // Each button is 100 px wide, so the two per row at x=10 and x=120 leave a 10 px gap.
            var btn = new Button { Text = text, Left = x, Top = y, Width = 100, Height = 35, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btn.FlatAppearance.BorderColor = Color.Gray;
            return btn;
        }
        private TrackBar CreateTrackBar(int min, int max, int val, int y)
        {
            // A width of 210 keeps the slider inside the 250 px right panel once its 10 px padding
            // is counted.
            return new TrackBar { Minimum = min, Maximum = max, Value = val, Left = 10, Top = y, Width = 210, TickStyle = TickStyle.None };
        }

        // --- LOGIQUE TRANSFORMATIONS ---

        private void ApplyTransform(RotateFlipType type)
        {
            // Rotation/Miroir appliquée directement sur l'original & working pour que ça persiste
            originalBitmap.RotateFlip(type);
            // Both bitmaps must receive the same transform, or the crop (which reuses one
            // rectangle on both) and Annuler would operate on mismatched geometry.
            currentWorkingBitmap.RotateFlip(type);
            UpdateImageColor(); // Met à jour l'affichage (applique filtres existants s'il y en a)
        }

        private void UpdateImageColor()
        {
            // GDI+ colour components are 0 to 1, so slider 40 becomes 0.4. The last matrix row
            // adds 0.4 to R, G and B, for example 0.3 becomes 0.7, with results clamped to the
            // range.
            float bVal = tbBrightness.Value / 100f;
            // Slider 50 gives 1.5 here, and squaring it gives c = 2.25. Slider -100 gives 0, which
            // makes c = 0 and flattens every channel to t = 0.5.
            float cVal = (100 + tbContrast.Value) / 100f;
            float sVal = (tbSaturation.Value / 10f);

            // Matrice Luminosité
            float[][] ptsB = {
                new float[] { 1,0,0,0,0 }, new float[] { 0,1,0,0,0 }, new float[] { 0,0,1,0,0 }, new float[] { 0,0,0,1,0 }, new float[] { bVal,bVal,bVal,0,1 }
            };
            // Matrice Contraste
            float c = cVal * cVal;
            // The offset t pivots contrast around mid-grey: the output is (x − 0.5)·c + 0.5. With
            // c = 2.25, t = −0.625, so 0.5 stays 0.5 and 0.6 becomes 0.725.
            float t = (1f - c) / 2f;
            float[][] ptsC = {
                new float[] { c,0,0,0,0 }, new float[] { 0,c,0,0,0 }, new float[] { 0,0,c,0,0 }, new float[] { 0,0,0,1,0 }, new float[] { t,t,t,0,1 }
            };
            // Matrice Saturation
            float sr = (1 - sVal) * 0.3086f, sg = (1 - sVal) * 0.6094f, sb = (1 - sVal) * 0.0820f;
            float[][] ptsS = {
                new float[] { sr + sVal, sr, sr, 0, 0 }, new float[] { sg, sg + sVal, sg, 0, 0 }, new float[] { sb, sb, sb + sVal, 0, 0 }, new float[] { 0,0,0,1,0 }, new float[] { 0,0,0,0,1 }
            };

            ColorMatrix cmB = new ColorMatrix(ptsB);
            ColorMatrix cmC = new ColorMatrix(ptsC);
            ColorMatrix cmS = new ColorMatrix(ptsS);

            // On applique sur currentWorkingBitmap (qui a déjà les rotations)
            Bitmap tempB = ApplyColorMatrix(currentWorkingBitmap, cmB);
            Bitmap tempC = ApplyColorMatrix(tempB, cmC);
            Bitmap finalTemp = ApplyColorMatrix(tempC, cmS);
            
            // Dispose l'ancienne image affichée si ce n'est pas currentWorkingBitmap
            if (currentDisplayedBitmap != null && currentDisplayedBitmap != currentWorkingBitmap) 
                currentDisplayedBitmap.Dispose();

            currentDisplayedBitmap = finalTemp;
            pictureBoxPreview.Image = currentDisplayedBitmap;

            // Cleanup
            tempB.Dispose(); tempC.Dispose(); 
            // finalTemp gardé en mémoire comme currentDisplayedBitmap
        }

        private Bitmap ApplyColorMatrix(Bitmap source, ColorMatrix cm)
        {
            // The destination rectangle matches the source size in pixels, so DrawImage only
            // recolours and does not scale. The Bitmap(width, height) constructor produces a 32bpp
            // ARGB image regardless of the source format.
            Bitmap result = new Bitmap(source.Width, source.Height);
            using (Graphics g = Graphics.FromImage(result))
            {
                using (ImageAttributes attr = new ImageAttributes())
                {
                    attr.SetColorMatrix(cm);
                    g.DrawImage(source, new Rectangle(0, 0, result.Width, result.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attr);
                }
            }
            return result;
        }

        // --- LOGIQUE RECADRAGE ---
        private void pictureBoxPreview_MouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a selection, and doing so discards any previous one.
            if (e.Button == MouseButtons.Left) { isCropping = true; cropStart = e.Location; cropEnd = e.Location; cropRect = Rectangle.Empty; }
        }
        private void pictureBoxPreview_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves without a pressed left button are ignored. While dragging, Invalidate triggers
            // Paint to redraw the overlay live.
            if (!isCropping) return;
            cropEnd = e.Location;
            cropRect = GetNormalizedRect(cropStart, cropEnd);
            pictureBoxPreview.Invalidate();
        }
        private void pictureBoxPreview_MouseUp(object sender, MouseEventArgs e)
        {
            // A click without a drag leaves a zero-size rectangle, which Paint ignores and the
            // crop button rejects.
            if (e.Button == MouseButtons.Left) { isCropping = false; cropEnd = e.Location; cropRect = GetNormalizedRect(cropStart, cropEnd); pictureBoxPreview.Invalidate(); }
        }
        private void pictureBoxPreview_Paint(object sender, PaintEventArgs e)
        {
            // Paint draws on top of the picture box image in client coordinates, the same space as
            // cropRect.
            if (cropRect.Width > 0 && cropRect.Height > 0)
            {
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) 
                using (Region excludeRegion = new Region(pictureBoxPreview.ClientRectangle))
                {
                    // Subtracting the selection from the whole client area dims everything outside
                    // the crop with a 120-alpha black.
                    excludeRegion.Exclude(cropRect);
                    e.Graphics.FillRegion(brush, excludeRegion);
                }
                using (Pen pen = new Pen(Color.White, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                {
                    e.Graphics.DrawRectangle(pen, cropRect);
                }
                // Handles
                int handleSize = 8;
                using (SolidBrush handleBrush = new SolidBrush(Color.White))
                {
                    // Each handle is an 8 px square centred on one corner of the selection. The
                    // four calls cover top-left, top-right, bottom-left and bottom-right.
                    e.Graphics.FillRectangle(handleBrush, cropRect.Left - handleSize/2, cropRect.Top - handleSize/2, handleSize, handleSize);
                    e.Graphics.FillRectangle(handleBrush, cropRect.Right - handleSize/2, cropRect.Top - handleSize/2, handleSize, handleSize);
                    e.Graphics.FillRectangle(handleBrush, cropRect.Left - handleSize/2, cropRect.Bottom - handleSize/2, handleSize, handleSize);
                    e.Graphics.FillRectangle(handleBrush, cropRect.Right - handleSize/2, cropRect.Bottom - handleSize/2, handleSize, handleSize);
                }
            }
        }
        private Rectangle GetNormalizedRect(Point p1, Point p2)
        {
            // Dragging from (50,80) back to (20,30) gives (20,30,30,50), so the rectangle is valid
            // whichever way the user drags.
            return new Rectangle(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Abs(p1.X - p2.X), Math.Abs(p1.Y - p2.Y));
        }
        
        // --- APPLICATION DU CROP ---
        private void btnApplyCrop_Click(object sender, EventArgs e)
        {
            // The 10 px minimum is measured in picture-box pixels, before conversion to bitmap
            // size.
            if (cropRect.Width < 10 || cropRect.Height < 10) { MessageBox.Show("Sélectionnez une zone plus grande."); return; }
            
            // Calcul coordonnées Reelles
            Rectangle realRect = ConvertToBitmapCoords(cropRect, currentWorkingBitmap, pictureBoxPreview);
            // A selection lying entirely in the letterbox area clamps to an empty or negative size
            // and is silently ignored.
            if (realRect.Width <= 0 || realRect.Height <= 0) return;

            // Crop sur l'image actuelle (déjà tournée)
            Bitmap newWorking = currentWorkingBitmap.Clone(realRect, currentWorkingBitmap.PixelFormat);
            
            // Crop également sur l'original pour garder la cohérence Zoom/Filtres ultérieurs
            Bitmap newOriginal = originalBitmap.Clone(realRect, originalBitmap.PixelFormat);

            currentWorkingBitmap.Dispose();
            originalBitmap.Dispose();

            currentWorkingBitmap = newWorking;
            originalBitmap = newOriginal;
            
            // The sliders keep their values, so UpdateImageColor reapplies the current adjustments
            // to the cropped image.
            cropRect = Rectangle.Empty;
            UpdateImageColor(); // Rafraichir affichage
        }

        private Rectangle ConvertToBitmapCoords(Rectangle screenRect, Bitmap bmp, PictureBox pb)
        {
            // Zoom mode fits the whole image, so the larger ratio is the
            // bitmap-pixels-per-screen-pixel factor. Example: a 1600×1200 bitmap in an 800×640 box
            // gives ratios 2 and 1.875, so scale = 2.
            float ratioW = (float)bmp.Width / pb.Width;
            float ratioH = (float)bmp.Height / pb.Height;
            // Calcul du facteur d'échelle du mode Zoom
            float scale = Math.Max(ratioW, ratioH);
            
            // Correction du décalage de l'image centrée en SizeMode Zoom
            float offsetX = (pb.Width - (bmp.Width / scale)) / 2;
            // The image is drawn 800×600 inside 640, so offsetY = 20 and offsetX = 0. A screen
            // rectangle (100,120,200,100) then maps to (200,200,400,200).
            float offsetY = (pb.Height - (bmp.Height / scale)) / 2;
            
            int x = (int)((screenRect.X - offsetX) * scale);
            int y = (int)((screenRect.Y - offsetY) * scale);
            int w = (int)(screenRect.Width * scale);
            int h = (int)(screenRect.Height * scale);

            // Bornes
            if (x < 0) { w += x; x = 0; }
            if (y < 0) { h += y; y = 0; }
            // The width and height are trimmed so the rectangle never extends past the right or
            // bottom edge of the bitmap.
            w = Math.Min(w, bmp.Width - x); h = Math.Min(h, bmp.Height - y);

            return new Rectangle(x, y, w, h);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Each bitmap is null-checked because a failed load leaves all three unset.
            if (originalBitmap != null) originalBitmap.Dispose();
            if (currentWorkingBitmap != null) currentWorkingBitmap.Dispose();
            if (currentDisplayedBitmap != null) 
                currentDisplayedBitmap.Dispose(); // Nettoyage standard
            
            // Note: ne pas dispose FinalBitmap (copie de l'image affichée) car il est retourné au parent.
            
            base.OnFormClosing(e);
        }
    }
}
