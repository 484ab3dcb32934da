using System.Windows.Forms;

namespace ObeliskServer.Forms
{
    /// <summary>
    /// Debug window that AppMain holds a reference to; it has no controls.
    /// </summary>
    public class FrmDebug : Form
    {
    }
}
