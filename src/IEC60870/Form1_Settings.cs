using System;
using System.Windows.Forms;

namespace IEC60870
{
    // SKELETON: to be written by the settings work (issue 3)
    public partial class Form1 : Form
    {
        internal string ControllingStationIPAddress { get { return ""; } }
        internal string ControlledStationIPAddress { get { return ""; } }
        internal string ComPortToControlling { get { return ""; } }
        internal string ComPortToControlled { get { return ""; } }
        internal int BaudRate { get { return 9600; } }
        internal bool SinglePointsPacked { get { return false; } }
        internal bool BackgroundClass1 { get { return false; } }
        internal bool RequireSelect { get { return false; } }
        internal bool UseShortAck { get { return false; } }
        internal bool IsEventSelected(ASDUTypes_e ASDUType) { return false; }
        private void InitConfigurationView() { }
        private void InitIECView() { }
        private void OpenToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void SaveToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void SaveAsToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void NewToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void ReloadRememberedFile(object sender, EventArgs e) { }
    }
}
