/*
 * Masks for fields of a seven-octet time: minutes in six bits and hours in five share their octets
 * with a 0x80 flag, then day of month, month and year.
 */
using System.Windows.Forms;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using NetFwTypeLib;
using Microsoft.Win32;
using System.Management;
using System.Numerics;


public enum IECLongTime_t
{
    MinutesMask = 0x3f,
    ValidMask = 0x80,
    HoursMask = 0x1f,
    SummerTimeMask = 0x80,
    DayOfMonthMask = 0x1f,
    MonthMask = 0x0f, YearMask = 0x7f
}

namespace IEC60870
{
    /*****************************************************************************/
    public partial class Form1 : Form
    {
    }
}
