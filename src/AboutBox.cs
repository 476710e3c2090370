/*
 * Shows a modal information box, owned by the given window, with the default title, the version
 * and the build on three lines.
 */
using System.Windows.Forms;
using BWSmartClientCore;

namespace JalnoVio
{
    /// <summary>
    /// The about box of the client.
    /// </summary>
    public static class AboutBox
    {
        public static void showAbout(IWin32Window owner)
        {
            MessageBox.Show(owner, string.Format("{0}\nVersion {1}\nBuild {2}", BWLAF.getDefaultTitle(), BWVersion.AppVersion, BWVersion.AppBuild),
                BWLAF.getFieldText("about", "Info"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
