using System;
using System.Drawing;
using System.Windows.Forms;
using BWSmartClientCore;

namespace JalnoVio
{
    /// <summary>
    /// The plain login pane of BWStdLoginPage: label7 shows messages, btnCancel ends the program
    /// through the controller.
    /// </summary>
    public class BWLoginPage1 : UserControl
    {
        BWController _uiCtrl;

        public BWLoginPage1(BWController c)
        {
            _uiCtrl = c;
            Label label7 = new Label { Name = "label7", AutoSize = false, Bounds = new Rectangle(12, 12, 400, 40) };
            Button btnCancel = new Button { Name = "btnCancel", Text = "Abbrechen", Bounds = new Rectangle(12, 60, 100, 26) };
            btnCancel.Click += new EventHandler(btnCancel_Click);
            Controls.Add(label7);
            Controls.Add(btnCancel);
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            _uiCtrl.shutdown();
        }
    }
}
