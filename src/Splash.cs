/*
 * Shows a splash window on its own STA background thread with its own message loop. Callers only
 * write _status, _progress and _stopRequest; a 30 ms timer on the splash thread copies them into
 * the ISplash window and, after stop, lowers its opacity by 0.1 per tick before closing it. The
 * window class is created by name from this assembly.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace JalnoVio {

    public class Splash {
        Thread _thread;
        System.Windows.Forms.Timer _timer;
        bool _stopRequest;
        ISplash _impl;

        /// <summary>
        /// Starts a "JalnoVio.SplashScreen" splash on first access; Launcher uses its own instance
        /// instead.
        /// </summary>
        public static Splash Default {
            get {
                if ( _default == null ) {
                    _default = new Splash();
                    _default.start("JalnoVio.SplashScreen");
                }
                return _default;
            }
        }
        private string _status = string.Empty;
        private int _progress = 0;

        public Splash() {
        }

        public void start(string impl) {
            _thread = new Thread(new ParameterizedThreadStart(ShowForm));
            // As a background thread it cannot keep the process alive; WinForms needs the STA
            // apartment.
            _thread.IsBackground = true;
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start(impl);
            // Under Mono, text layout breaks when two threads set it up at once, so the caller
            // goes on only once the splash window is built.
            while (_impl == null && _thread.IsAlive) Thread.Sleep(10);
        }

        public void stop() {
            // Returns at once; the fade and close happen later on the splash thread.
            _stopRequest = true;
            _thread = null;
        }

        public void setStatus(string s) {
            _status = s;
        }

        public void setProgress(int perc) {
            _progress = perc;
        }

        [STAThread]
        void ShowForm(object oimpl) {
            // If no type has that name or it does not implement ISplash, _impl stays null and
            // Application.Run fails, ending the thread so the wait loop in start exits through
            // IsAlive.
            _impl = Assembly.GetExecutingAssembly().CreateInstance(oimpl.ToString()) as ISplash;
            startUpdateTimer();
            Application.Run(_impl as Form);
        }

        void startUpdateTimer() {
            if ( _timer == null ) {
                _timer = new System.Windows.Forms.Timer();
                // From opacity 1.0 the fade takes about ten ticks, roughly 300 ms.
                _timer.Interval = 30;
                _timer.Tick += new EventHandler(_timer_Tick);
                _timer.Start();
            }
        }

        void stopUpdateTimer() {
            if ( _timer != null ) {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// The timer was created on the splash thread, so Tick runs there, where the form may be
        /// touched.
        /// </summary>
        void _timer_Tick(object sender, EventArgs e) {
            if (_impl != null) {
                _impl.setStatus(_status);
                _impl.setProgress(_progress);
                if (_stopRequest) {
                    var frm = _impl as Form;
                    if (frm.Opacity > 0)
                        frm.Opacity -= 0.10f;
                    else {
                        stopUpdateTimer();
                        frm.Close();
                    }
                }
            }
        }

        private static Splash _default = null;

    }
}
