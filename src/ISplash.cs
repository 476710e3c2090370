using System.Windows.Forms;

namespace JalnoVio
{
    /// <summary>
    /// Public interface for SplashWindow implementations
    /// </summary>
    public interface ISplash
    {
        /// <summary>
        /// Set progress indicator on splash window
        /// </summary>
        /// <param name="perc"></param>
        void setProgress(int perc);

        /// <summary>
        /// Set splash window status message
        /// </summary>
        /// <param name="msg"></param>
        void setStatus(string msg);
    }
}
