/*
 * Lazily picks one update launcher per process: UpdateLauncher when upgrguid is set, otherwise
 * UpdateLauncherFr.
 */
using System;

namespace JalnoVio
{
    internal class UpdateLauncherFactory
    {
        private static UpdateLauncherIfc _instance;

        internal static UpdateLauncherIfc DefaultLauncher
        {
            get
            {
                if(_instance == null)
                {
                    // With null as the default, an unset or empty upgrguid selects
                    // UpdateLauncherFr.
                    if (!String.IsNullOrEmpty(StartParams.getParam(StartParams.ParamKey.upgrguid, null)))
                        _instance = new UpdateLauncher();
                    else
                        _instance = new UpdateLauncherFr();
                }
                return _instance;
            }
        }                
    }
}
