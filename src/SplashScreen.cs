using System.Drawing;
using System.Windows.Forms;

namespace JalnoVio
{
    /// <summary>
    /// The splash window named by LAF splashscreen/impl: the title, a status line and the
    /// progress. Splash runs it on its own thread and fades it out.
    /// </summary>
    public class SplashScreen : Form, ISplash
    {
        Label _status = new Label();
        ProgressBar _progress = new ProgressBar();

        public SplashScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            Size = new Size(420, 160);
            Controls.Add(new Label { Text = BWLAF.getDefaultTitle(), Font = new Font(Font.FontFamily, 14f), Bounds = new Rectangle(20, 30, 380, 40) });
            _status.Bounds = new Rectangle(20, 90, 380, 20);
            _progress.Bounds = new Rectangle(20, 120, 380, 14);
            Controls.Add(_status);
            Controls.Add(_progress);
        }

        /// <summary>
        /// Splash calls these on every tick; only a change repaints, since under Mono each
        /// repaint from this thread competes with the main window's thread for the display.
        /// </summary>
        public void setProgress(int perc)
        {
            if (_progress.Value != perc) _progress.Value = perc;
        }

        public void setStatus(string msg)
        {
            if (_status.Text != msg) _status.Text = msg;
        }
    }
}
