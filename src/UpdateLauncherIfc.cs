using System;

namespace JalnoVio {

    /// <summary>
    /// Abstraction for checking for an updater and starting it.
    /// </summary>
    interface UpdateLauncherIfc {
        bool IsUpdaterAvailable();
        /// <summary>
        /// The optional delegate lets the caller shut the client down in an orderly way before an
        /// update.
        /// </summary>
        bool StartUpdate(String usr, ShutdownDelegate sd = null);
    }
}
