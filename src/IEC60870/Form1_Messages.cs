using System;
using System.Windows.Forms;

namespace IEC60870
{
    // SKELETON: to be written by the messages work (issues 4 and 6)
    public partial class Form1 : Form
    {
        private void InitMessagesView() { }
        private void ResizeMessagesView() { }
        internal void ShowIECMessage(ref IECMessage_t IECMessage) { }
        internal void CountTimeout() { }
        private void MessagesFindToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void MessagesFindNextToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void MessagesFindPreviousToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void ClearMessagesViewToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void PauseCommToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void OpenMessagesToolStripMenuItem_Click(object sender, EventArgs e) { }
        private void SaveMessagesToolStripMenuItem_Click(object sender, EventArgs e) { }
    }
}
