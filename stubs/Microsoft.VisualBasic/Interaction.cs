// Stand-in for Microsoft.VisualBasic.Interaction (absent from Debian's Mono):
// only InputBox, the member FormAdmin calls, as a small input dialog.
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.VisualBasic
{
    public static class Interaction
    {
        public static string InputBox(string Prompt, string Title = "", string DefaultResponse = "", int XPos = -1, int YPos = -1)
        {
            // An empty Title leaves the caption blank in this stub, whereas the library's InputBox
            // shows the application name when Title is omitted.
            using (var dlg = new Form { Text = Title, Size = new Size(400, 160), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                dlg.StartPosition = XPos < 0 || YPos < 0 ? FormStartPosition.CenterParent : FormStartPosition.Manual;
                dlg.Location = new Point(XPos, YPos);
                var lbl = new Label { Text = Prompt, Location = new Point(15, 12), Size = new Size(360, 34) };
                var txt = new TextBox { Text = DefaultResponse, Location = new Point(15, 50), Size = new Size(355, 26) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(190, 85), Size = new Size(85, 28) };
                var annuler = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Location = new Point(285, 85), Size = new Size(85, 28) };
                dlg.Controls.AddRange(new Control[] { lbl, txt, ok, annuler });
                dlg.AcceptButton = ok;
                dlg.CancelButton = annuler;
                return dlg.ShowDialog() == DialogResult.OK ? txt.Text : "";
            }
        }
    }
}
