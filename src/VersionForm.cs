/*
 * Builds a dialog that cannot be resized, centred on its parent and titled with the default title,
 * showing the version and the build as two labels.
 */
using System.Drawing;
using System.Windows.Forms;
using BWSmartClientCore;

namespace JalnoVio
{
    /// <summary>
    /// Shows the version and build of the program.
    /// </summary>
    public class VersionForm : Form
    {
        public VersionForm()
        {
            Text = BWLAF.getDefaultTitle();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            // ClientSize leaves out the border and caption, so the full 80 pixels hold both
            // labels, at y 12 and 40.
            ClientSize = new Size(300, 80);
            Controls.Add(new Label { Name = "lblVersion", Text = "Version " + BWVersion.AppVersion, Bounds = new Rectangle(12, 12, 276, 20) });
            Controls.Add(new Label { Name = "lblBuild", Text = "Build " + BWVersion.AppBuild, Bounds = new Rectangle(12, 40, 276, 20) });
        }
    }
}
