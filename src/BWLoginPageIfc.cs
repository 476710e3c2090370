/*
 * Defines a process-selection callback and the contract for a login page that provides, enables,
 * shows errors in and disposes its pane.
 */
using System.Windows.Forms;


namespace JalnoVio {
    public delegate void SelectProcess(BWSmartClientCore.BWPrcInfo pi);

    public interface BWLoginPageIfc {
        System.Windows.Forms.Control createPane();
        void enablePane(bool enable);
        void setError(string title, string msg);
        void setNavStrip(ToolStrip s);
        void postInit();
        void dispose();
    }
}
