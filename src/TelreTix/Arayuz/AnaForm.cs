using System.Windows.Forms;

namespace TelreTix.Arayuz
{
    // Smallest compiling declaration; the window is issue 5.
    internal sealed class AnaForm : Form
    {
        public AnaForm(bool tepsidenBasla, bool? zorlaEk) { }
    }
}
