/*
 * Warning dialog shown before a licence expires. The constructor receives the remaining time,
 * turns it into a French sentence with FormaterTempsRestant and lays out fixed labels, a clickable
 * support contact line and a button that only closes the dialog. Colours and fonts come mostly
 * from ThemeManager, with a few fixed orange and grey values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CSharp_CarmeraDll
{
    public class FormLicenceExpiration : Form
    {
        public FormLicenceExpiration(TimeSpan tempsRestant)
        {
            Text = "Avertissement - Licence";
            Size = new Size(460, 320);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = ThemeManager.Background;

            var lIcon = new Label { Text = "⚠️", Font = new Font("Segoe UI Emoji", 28), Location = new Point(0, 20), Size = new Size(460, 45), TextAlign = ContentAlignment.MiddleCenter };
            var lTitre = new Label { Text = "Votre licence expire bientôt !", Font = ThemeManager.GetFont(12, FontStyle.Bold), ForeColor = Color.FromArgb(200, 80, 0), Location = new Point(0, 70), Size = new Size(460, 25), TextAlign = ContentAlignment.MiddleCenter };

            string textTemps = FormaterTempsRestant(tempsRestant);
            var lTemps = new Label { Text = textTemps, Font = ThemeManager.GetFont(10, FontStyle.Regular), ForeColor = ThemeManager.Secondary, Location = new Point(30, 105), Size = new Size(400, 50), TextAlign = ContentAlignment.MiddleCenter };

            var lConseil = new Label { Text = "Contactez le support pour renouveler votre licence.", Font = ThemeManager.GetFont(8.5f, FontStyle.Regular), ForeColor = Color.FromArgb(100, 130, 160), Location = new Point(0, 160), Size = new Size(460, 18), TextAlign = ContentAlignment.MiddleCenter };

            var lContact = new Label
            {
                Text = "+00 000 000 000  |  contact@support.example",
                Font = ThemeManager.GetFont(8.5f, FontStyle.Underline),
                ForeColor = ThemeManager.ClairiBlue,
                Location = new Point(0, 180),
                Size = new Size(460, 18),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            // Opens a mail link through the shell; any failure, such as no registered mail
            // handler, is swallowed so the dialog stays usable.
            lContact.Click += (s, e) => { try { System.Diagnostics.Process.Start("mailto:contact@support.example"); } catch { } };

            Button btnFermer = new Button
            {
                Text = "J'ai compris",
                Font = ThemeManager.GetFont(9, FontStyle.Bold),
                BackColor = Color.FromArgb(200, 80, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(165, 220),
                Size = new Size(130, 36),
                Cursor = Cursors.Hand
            };
            // A zero border keeps the flat button a solid coloured block.
            btnFermer.FlatAppearance.BorderSize = 0;
            btnFermer.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { lIcon, lTitre, lTemps, lConseil, lContact, btnFermer });
        }

        /// <summary>
        /// Picks the largest whole unit. At least one day gives days plus the leftover hours, at
        /// least one hour gives hours plus the leftover minutes, and anything shorter gives minutes
        /// only. Example: 2 days 5 h 30 min yields "2 jour(s) et 5 heure(s)", and 3 h 20 min yields
        /// "3 heure(s) et 20 minute(s)".
        /// </summary>
        private string FormaterTempsRestant(TimeSpan t)
        {
            if (t.TotalDays >= 1)
            {
                // The cast truncates, so 1.9 days shows as 1 day, and t.Hours carries the rest of
                // the partial day.
                int j = (int)t.TotalDays;
                int h = t.Hours;
                return $"Il vous reste {j} jour(s) et {h} heure(s)\navant l'expiration de votre licence.";
            }
            else if (t.TotalHours >= 1)
            {
                int h = (int)t.TotalHours;
                int m = t.Minutes;
                return $"Il vous reste {h} heure(s) et {m} minute(s)\navant l'expiration de votre licence.";
            }
            else
            {
                // Anything under one hour, zero included, switches to the urgent wording; 59.9
                // minutes truncates to 59.
                int m = (int)t.TotalMinutes;
                return $"⛔ Il vous reste seulement {m} minute(s) !\nRenouvelez immédiatement votre licence.";
            }
        }
    }
}
