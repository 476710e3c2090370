using System;
using System.Linq;
using System.Windows.Forms;
using BWSmartClientCore;
using Xunit;
using Xunit.Abstractions;
namespace JalnoVio.Tests
{
    public class ZzDiagTmp
    {
        ITestOutputHelper _o; public ZzDiagTmp(ITestOutputHelper o) { _o = o; }
        [Fact]
        public void Diag()
        {
            BWLAF.Default.setValue(true, "dialog", "tabstrip", "visible");
            Form1 f = Ui.show<Form1>();
            Ui.waitFor(() => false, 1500);
            var p = Ui.find<ToolStripContainer>(f, "raftingContainer").TopToolStripPanel;
            foreach (Control c in p.Controls) _o.WriteLine(c.Name + " " + c.Bounds + " vis=" + c.Visible + " items=" + ((ToolStrip)c).Items.Count);
            _o.WriteLine("panel " + p.Bounds + " content " + Ui.find<ToolStripContainer>(f, "raftingContainer").ContentPanel.Bounds);
            foreach (ToolStripPanelRow r in p.Rows) _o.WriteLine("row " + r.Bounds + " " + string.Join(",", r.Controls.Select(c => c.Name)));
            f.Dispose();
            BWLAF.Default.setValue(false, "dialog", "tabstrip", "visible");
        }
    }
}
