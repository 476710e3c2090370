/*
 * Declares a callback type that receives a single on/off state.
 */
using System;
using System.Windows.Forms;

namespace JalnoVio {
    internal delegate void ViewportHandler(Boolean state);
}
