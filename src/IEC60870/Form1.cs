using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("IEC60870.Tests")]

namespace IEC60870
{
    public static class Program
    {
        /// <summary>
        /// The main window holds every view; closing it ends the program.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }

    /*****************************************************************************/
    public partial class Form1 : Form
    {
        public const string ThisName = "Form1";

        internal ControllingUI Controlling;
        internal Controlled Controlled;
        internal BRAVIRASecurity Security;

        private IContainer components;
        internal System.Windows.Forms.Timer OneSecondTimer;
        internal BackgroundWorker IECWorker;
        internal MenuStrip BRAVIRAMenu_Strip;
        internal StatusStrip ViewStatusStrip;
        internal ToolStripSeparator ToolStripSeparator1;
        internal ToolStripMenuItem[] RememberedNamesToolStripMenuItem;

        internal ToolStripMenuItem FileToolStripMenuItem, ConfigurationToolStripMenuItem, OpenMessagesToolStripMenuItem, SaveMessagesToolStripMenuItem,
                                   OpenConfigToolStripMenuItem, ExitToolStripMenuItem, SaveConfigToolStripMenuItem, SaveAsConfigToolStripMenuItem,
                                   NewToolStripMenuItem, MessagesFileToolStripMenuItem;
        internal ToolStripMenuItem UndockToolStripMenuItem, UndockConfigToolStripMenuItem, UndockIECToolStripMenuItem, UndockControlledToolStripMenuItem,
                                   UndockControllingToolStripMenuItem, UndockMessagesToolStripMenuItem, UndockEventToolStripMenuItem, UndockPointListToolStripMenuItem;
        internal ToolStripMenuItem DockToolStripMenuItem, DockConfigToolStripMenuItem, DockIECToolStripMenuItem, DockControlledToolStripMenuItem,
                                   DockControllingToolStripMenuItem, DockMessagesToolStripMenuItem, DockEventToolStripMenuItem, DockAllToolStripMenuItem,
                                   DockPointListToolStripMenuItem;
        internal ToolStripMenuItem EmptyEditToolStripMenuItem, MessagesEditToolStripMenuItem, MessagesFindToolStripMenuItem, MessagesFindNextToolStripMenuItem,
                                   MessagesFindPreviousToolStripMenuItem, ClearMessagesViewToolStripMenuItem, PauseCommMessagesToolStripMenuItem;
        internal ToolStripMenuItem ViewsToolStripMenuItem, WindowToolStripMenuItem, ConfigurationViewToolStripMenuItem, IECViewToolStripMenuItem,
                                   ControlledStationViewToolStripMenuItem, ControllingStationViewToolStripMenuItem, CascadeToolStripMenuItem,
                                   TileToolStripMenuItem, EventViewToolStripMenuItem, MessagesViewToolStripMenuItem, PointListViewToolStripMenuItem;
        internal ToolStripMenuItem CommToolStripMenuItem, ControllingToolStripMenuItem, ControlledToolStripMenuItem, ListenToolStripMenuItem,
                                   StopCommToolStripMenuItem, TimeOfDayToolStripMenuItem, TCountdownItems, CommunicationStateInfo;
        internal ToolStripStatusLabel ConfigurationStatusLabel, IECStatusLabel, ControlledStatusLabel, ControllingStatusLabel,
                                      MessagesStatusLabel, EventStatusLabel, PointListStatusLabel;

        // The seven views, each an MDI child until it is undocked
        internal Form ConfigForm, IECForm, ControllingForm, ControlledForm, MessagesForm, EventForm, PointListForm;
        internal Form[] Views;
        private Dictionary<Form, Panel> Bodies = new Dictionary<Form, Panel>();
        internal Dictionary<Form, Form> UndockedWindows = new Dictionary<Form, Form>();

        /*****************************************************************************/
        public Form1()
        {
            IEC.Init_IEC();
            InitializeComponent();

            IsMdiContainer = true;
            WindowState = FormWindowState.Maximized;
            ViewStatusStrip.Dock = DockStyle.Bottom;
            Utilities.PreferredFont = Font;
            Security = new BRAVIRASecurity();

            PointView.Init_PointView();
            // Controlling and Controlled are used here but never created in this constructor, so
            // InitializeComponent must create them first.
            Controlling.InitControllingDataGrid();

            ConfigForm      = NewView("Configuration");
            IECForm         = NewView("IEC");
            ControllingForm = NewView("Controlling Station");
            ControlledForm  = NewView("Controlled Station");
            MessagesForm    = NewView("Messages");
            EventForm       = NewView("Events");
            PointListForm   = NewView("Point List");
            Views = new Form[] { ConfigForm, IECForm, ControllingForm, ControlledForm, MessagesForm, EventForm, PointListForm };

            Controlling.AddDataGridViewToForm(ref ControllingForm);
            Controlled.AddDataGridViewToForm(ref ControlledForm);
            PointListForm.Controls.Add(PointView.PointListView);
            EventLog.AddEventLog(ref EventForm, (int)EventComponents_e.EventLog_X, (int)EventComponents_e.EventLog_Y);
            InitConfigurationView();
            InitIECView();
            InitMessagesView();

            // Each view's content stands in one body panel, which undocking moves to a window of its own
            foreach (Form View in Views)
            {
                Panel Body = new Panel();
                Body.Dock = DockStyle.Fill;
                Body.AutoScroll = true;
                // A control has only one parent, so adding it to Body takes it out of
                // View.Controls. Index 0 is therefore always the next control, and the loop stops
                // once View is empty.
                while (View.Controls.Count > 0)
                    Body.Controls.Add(View.Controls[0]);
                View.Controls.Add(Body);
                // This must be filled before the Resize handlers below run. ViewBody looks the
                // panel up here and throws for any form not in Views.
                Bodies[View] = Body;
            }
            // The handler is hooked on the body rather than the view, so column sizing keeps
            // working after the body moves into an undocked window.
            ViewBody(ControllingForm).Resize += (s, e) => Controlling.AdjustControllingColumns(ViewBody(ControllingForm).ClientSize.Width, ViewBody(ControllingForm).ClientSize.Height, 0);
            ViewBody(ControlledForm).Resize += (s, e) => Controlled.AdjustControlledColumns(ViewBody(ControlledForm).ClientSize.Width, ViewBody(ControlledForm).ClientSize.Height, 0);
            ViewBody(PointListForm).Resize += (s, e) => PointView.AdjustPointListColumns(ViewBody(PointListForm).ClientSize.Width, ViewBody(PointListForm).ClientSize.Height);
            // The event log keeps a 10 pixel margin left and right and 20 above and below; for
            // example, a 1000 × 600 body gives a 980 × 560 log.
            ViewBody(EventForm).Resize += (s, e) => EventLog.SetLocationAndSize((int)EventComponents_e.EventLog_X, (int)EventComponents_e.EventLog_Y,
                                             ViewBody(EventForm).ClientSize.Width - 2 * (int)EventComponents_e.EventLog_X, ViewBody(EventForm).ClientSize.Height - 2 * (int)EventComponents_e.EventLog_Y);
            ViewBody(MessagesForm).Resize += (s, e) => ResizeMessagesView();
            // ActiveMdiChild is null when no child is active, and ShowEditMenuFor ignores that
            // case.
            MdiChildActivate += (s, e) => ShowEditMenuFor(ActiveMdiChild);

            foreach (Form View in Views)
            {
                // Every view starts at 1580 × 825 pixels, that is 1600 - 20 by 900 - 75.
                View.Size = new Size((int)FormDimensions_e.StartupWindowWidth - (int)FormDimensions_e.FormBorderSize,
                                     (int)FormDimensions_e.StartupWindowHeight - (int)FormDimensions_e.StatusBarYDelta);
                View.Show();
            }

            OneSecondTimer.Interval = 1000;
            OneSecondTimer.Tick += new EventHandler(OneSecondTimer_Tick);
            OneSecondTimer.Start();
            IECWorker.DoWork += new DoWorkEventHandler(IECWorker_DoWork);
            IECWorker.ProgressChanged += new ProgressChangedEventHandler(IECWorker_ProgressChanged);
            FormClosing += (s, e) => StopCommunication();

            // All seven views have just been shown, with Point List last and on top. Deferring to
            // Shown brings the Configuration view to the front once the window is on screen.
            Shown += (s, e) => ShowView(ConfigForm);
        }

        // Create one view; closing it only hides it so that it can be shown again from Views
        //
        private Form NewView(string Title)
        {
            Form View = new Form();

            View.Text = Title;
            View.Font = Font;
            View.MdiParent = this;
            View.StartPosition = FormStartPosition.Manual;
            View.Location = new Point(0, 0);
            View.AutoScroll = true;
            // Only a close by the user is turned into a hide. Closes caused by the main window are
            // not cancelled, so the program can still exit.
            View.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; View.Hide(); } };
            View.Activated += (s, e) => ShowEditMenuFor(View);
            return View;
        }

        private void InitStatusLabel(ref ToolStripStatusLabel Label)
        {
            Label.BorderSides = ToolStripStatusLabelBorderSides.All;
            Label.BorderStyle = Border3DStyle.Raised;
            Label.IsLink = true;
            Label.Size = new Size(80, 24);
        }

        #region Views and windows

        // Bring a view to the front, wherever it stands
        //
        internal void ShowView(Form View)
        {
            Form Window;

            // An undocked view stays hidden and its window is shown instead, because the window
            // now holds the body.
            if (UndockedWindows.TryGetValue(View, out Window))
            {
                Window.Show();
                Window.BringToFront();
                Window.Activate();
                return;
            }
            View.Show();
            // Show on its own leaves a minimized view minimized.
            if (View.WindowState == FormWindowState.Minimized)
                View.WindowState = FormWindowState.Normal;
            View.BringToFront();
            View.Activate();
            // This is called directly because Activated does not fire again for a view that is
            // already active.
            ShowEditMenuFor(View);
        }

        // The Edit menu shown is the one of the active view
        //
        private void ShowEditMenuFor(Form View)
        {
            if (View == null)
                return;

            Controlling.ControllingEditToolStripMenuItem.Visible = (View == ControllingForm);
            Controlled.ControlledEditToolStripMenuItem.Visible = (View == ControlledForm);
            MessagesEditToolStripMenuItem.Visible = (View == MessagesForm);
            // Exactly one Edit menu is visible at a time; views without an Edit menu of their own
            // get the empty one.
            EmptyEditToolStripMenuItem.Visible = !(View == ControllingForm || View == ControlledForm || View == MessagesForm);
        }

        // The panel that holds what a view shows, docked or not
        //
        internal Control ViewBody(Form View)
        {
            return Bodies[View];
        }

        // An undocked view becomes a window of its own; docking puts it back inside
        //
        internal void UndockView(Form View)
        {
            // Undocking the same view a second time does nothing, so one view never gets two
            // windows.
            if (UndockedWindows.ContainsKey(View))
                return;

            Form Window = new Form();
            Window.Text = View.Text;
            Window.Font = Font;
            Window.Size = View.Size;
            // This moves the body out of the view, leaving the view as an empty shell that is
            // hidden below.
            Window.Controls.Add(Bodies[View]);
            Window.Activated += (s, e) => ShowEditMenuFor(View);
            // Closing the undocked window docks the view back instead of destroying the body.
            Window.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; DockView(View); } };
            UndockedWindows[View] = Window;
            View.Hide();
            Window.Show();
        }

        internal void DockView(Form View)
        {
            Form Window;

            if (UndockedWindows.TryGetValue(View, out Window))
            {
                // The entry is removed first so that ShowView below takes the docked path.
                UndockedWindows.Remove(View);
                // The body must come back before the window is disposed, because disposing a form
                // disposes the controls still inside it.
                View.Controls.Add(Bodies[View]);
                Window.Hide();
                Window.Dispose();
            }
            // This also runs for a view that was never undocked, so docking doubles as bringing
            // the view to the front.
            ShowView(View);
        }

        private void configurationToolStripMenuItem_Click(object sender, EventArgs e) { ShowView(ConfigForm); }
        private void IECToolStripMenuItem_Click(object sender, EventArgs e) { ShowView(IECForm); }
        private void ControllingStationToolStripMenuItem_Click(object sender, EventArgs e) { ShowView(ControllingForm); }
        private void ControlledStationToolStripMenuItem_Click(object sender, EventArgs e) { ShowView(ControlledForm); }
        private void MessagesToolStripMenuItem_Click(object sender, EventArgs e) { ShowView(MessagesForm); }
        private void EventToolStripMenuItem_Click(object sender, EventArgs e) { ShowView(EventForm); }
        private void PointListToolStripMenuItem_Click(object sender, EventArgs e) { ShowView(PointListForm); }

        private void ConfigurationStatusLabel_Click(object sender, EventArgs e) { ShowView(ConfigForm); }
        private void IECStatusLabel_Click(object sender, EventArgs e) { ShowView(IECForm); }
        private void ControllingStatusLabel_Click(object sender, EventArgs e) { ShowView(ControllingForm); }
        private void ControlledStatusLabel_Click(object sender, EventArgs e) { ShowView(ControlledForm); }
        private void MessagesStatusLabel_Click(object sender, EventArgs e) { ShowView(MessagesForm); }
        private void EventStatusLabel_Click(object sender, EventArgs e) { ShowView(EventForm); }
        private void PointListStatusLabel_Click(object sender, EventArgs e) { ShowView(PointListForm); }

        private void CascadeToolStripMenuItem_Click(object sender, EventArgs e) { LayoutMdi(MdiLayout.Cascade); }
        private void TileToolStripMenuItem_Click(object sender, EventArgs e) { LayoutMdi(MdiLayout.TileVertical); }

        private void UndockConfigForm_Click(object sender, EventArgs e) { UndockView(ConfigForm); }
        private void UndockIECForm_Click(object sender, EventArgs e) { UndockView(IECForm); }
        private void UndockControllingForm_Click(object sender, EventArgs e) { UndockView(ControllingForm); }
        private void UndockControlledForm_Click(object sender, EventArgs e) { UndockView(ControlledForm); }
        private void UndockMessagesForm_Click(object sender, EventArgs e) { UndockView(MessagesForm); }
        private void UndockEventForm_Click(object sender, EventArgs e) { UndockView(EventForm); }
        private void UndockPointListForm_Click(object sender, EventArgs e) { UndockView(PointListForm); }

        private void DockConfigForm_Click(object sender, EventArgs e) { DockView(ConfigForm); }
        private void DockIECForm_Click(object sender, EventArgs e) { DockView(IECForm); }
        private void DockControllingForm_Click(object sender, EventArgs e) { DockView(ControllingForm); }
        private void DockControlledForm_Click(object sender, EventArgs e) { DockView(ControlledForm); }
        private void DockMessagesForm_Click(object sender, EventArgs e) { DockView(MessagesForm); }
        private void DockEventForm_Click(object sender, EventArgs e) { DockView(EventForm); }
        private void DockPointListForm_Click(object sender, EventArgs e) { DockView(PointListForm); }

        private void DockAllViews_Click(object sender, EventArgs e)
        {
            // Each DockView also shows its view, so the last one in Views, Point List, ends up in
            // front.
            foreach (Form View in Views)
                DockView(View);
        }

        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, which calls StopCommunication again, so StopCommunication
            // must cope with running twice.
            StopCommunication();
            Close();
        }

        #endregion Views and windows
    }
}
