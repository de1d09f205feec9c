using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.Numerics;

namespace IEC60870
{
    /*****************************************************************************/
    public partial class Form1 : Form
    {
    }
}
