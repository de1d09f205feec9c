/*
 * Field widths, padding and a dividing-line length for laying out decoded message text; the Form1
 * part here adds nothing.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;

internal enum MessagesDisplay_e
{
    ObjectAddressWidth = 7,
    FlagsWidth=13,
    ValueWidth=10,
    TimeWidth=28,
    Padding=5,
    DividingLineLength=60
}

namespace IEC60870
{
    /*****************************************************************/
    public partial class Form1 : Form
    {
    }
}
