/*
 * Base for the hybrid and regular main windows; Launcher drives startup through these virtual
 * hooks, which do nothing or return null unless overridden.
 */
namespace JalnoVio {
    using System.Windows.Forms;
    using BWSmartClientCore;

    abstract class MainForm : Form {
        internal virtual BWController getController() {
            return null;
        }
        public virtual void createLoginPage(bool autoLogin) { }
        public virtual void login(string uri, string user, string passwd, string token, int lang) { }
        public virtual void deferredDlgInit() { }

    } // MainForm

} // ns JalnoVio
