using System;
using System.Linq;
using System.Windows.Forms;
using BWSmartClientCore;
using Xunit;

namespace JalnoVio.Tests
{
    public class HybridScratchX : IClassFixture<HybridServer>
    {
        readonly HybridServer _srv;
        public HybridScratchX(HybridServer srv) { _srv = srv; }

        [Fact]
        public void Modal()
        {
            HybridForm f = Ui.show<HybridForm>();
            f.Ctrl.initLogin();
            Assert.True(Ui.waitFor(() => f.Seen.Last() == "idle"));
            f.login(_srv.App.Uri, "demo", "demo", "", 0);
            Assert.True(Ui.waitFor(() => f.saw("status Hybrid-Modus aktiv")));
            var dlg = new BWDialog("d1", "Modal", new Panel()) { modal = true };
            f.Ctrl.openDialog(dlg, new System.Drawing.Size(100, 100), null, null);
            Console.Error.WriteLine("SCRATCH after open: enabled=" + f.Browser.Enabled + " last=" + f.Scripts.Last());
            f.Ctrl.popupDlgClosed(dlg);
            Console.Error.WriteLine("SCRATCH after close: enabled=" + f.Browser.Enabled + " last=" + f.Scripts.Last());
            BWHotKeyHook.process(f, f, Keys.Shift | Keys.F6);
            Console.Error.WriteLine("SCRATCH hotkey ok");
            f.Ctrl.shutdown();
            Console.Error.WriteLine("SCRATCH shutdown: " + string.Join(" | ", f.Scripts.Skip(f.Scripts.Count - 3)));
            f.Dispose();
        }
    }
}
