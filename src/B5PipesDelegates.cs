/*
 * Declares the exit codes the external updater returns, plus callback signatures for starting,
 * shutting down and reporting application server and service state.
 */
using BFivePipes;

namespace JalnoVio {
    public enum UpdaterExitCode: int {
        RetOk = 0, ErrUpdSvcNotInstalled = 1, ErrUpdSvcNotRunning = 2, ErrCmdLineParamsWrong = 3, ErrAlreadyRunning = 4, ErrInstallingUpdate = 5,
        UnknownError = 10, InfoNoUpdateAvailable = 11, InfoUpdateInstalled = 12, InfoUpdateAvailable = 13
    }

    internal delegate void StarterDelegate(int rc);
    internal delegate bool ShutdownDelegate(int code);

    internal delegate void AppServerStateDelegate(PipeMsg.AppServerState aps);
    internal delegate void AppServiceStateDelegate(PipeMsg.AppServiceState aps);
}
