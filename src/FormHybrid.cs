using BWSmartClientCore;

namespace JalnoVio
{
    /// <summary>
    /// Main window of hybrid mode: Form1 run by a BWHybridController on the same content pane.
    /// </summary>
    internal class FormHybrid : Form1
    {
        protected override BWController createController(BWContentPane view)
        {
            return new BWHybridController(this, view);
        }
    }
}
