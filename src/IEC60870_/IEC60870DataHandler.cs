using System.Windows.Forms;
using System.Net.Sockets;

namespace IEC60870_
{
    public partial class IEC60870DataHandler : Form
    {
    }
}
