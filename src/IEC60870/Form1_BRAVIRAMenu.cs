/*
 * Builds the main window's menu bar, hidden remembered-file slots and view status labels, and
 * wires each item's click handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;

namespace IEC60870
{
    public partial class Form1 : Form
    {
        #region INITIALISE FORM

        /// <summary>
        /// Layout stays suspended until every item is added, so strips and form lay out once at the
        /// end.
        /// </summary>
        private void InitializeComponent()
        {
            this.Font = new System.Drawing.Font("Arial", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);

            Controlling     = new ControllingUI(Font);
            Controlled      = new Controlled(Font);
            ToolStripSeparator1 = new ToolStripSeparator();

            RememberedNamesToolStripMenuItem = new ToolStripMenuItem[(int)MiscParameters_e.RememberedFiles];

            for (int i = 0; i < (int)MiscParameters_e.RememberedFiles; i++) RememberedNamesToolStripMenuItem[i] = new ToolStripMenuItem();
  
            components                            = new System.ComponentModel.Container();
            OneSecondTimer                        = new System.Windows.Forms.Timer(this.components);
            BRAVIRAMenu_Strip                       = new System.Windows.Forms.MenuStrip();
            UndockToolStripMenuItem               = new System.Windows.Forms.ToolStripMenuItem();
            UndockConfigToolStripMenuItem         = new System.Windows.Forms.ToolStripMenuItem();
            UndockIECToolStripMenuItem            = new System.Windows.Forms.ToolStripMenuItem();
            UndockControlledToolStripMenuItem     = new System.Windows.Forms.ToolStripMenuItem();
            UndockControllingToolStripMenuItem    = new System.Windows.Forms.ToolStripMenuItem();
            UndockMessagesToolStripMenuItem       = new System.Windows.Forms.ToolStripMenuItem();
            UndockEventToolStripMenuItem          = new System.Windows.Forms.ToolStripMenuItem();
            UndockPointListToolStripMenuItem      = new System.Windows.Forms.ToolStripMenuItem();
            DockConfigToolStripMenuItem           = new System.Windows.Forms.ToolStripMenuItem();
            DockIECToolStripMenuItem              = new System.Windows.Forms.ToolStripMenuItem();
            DockControlledToolStripMenuItem       = new System.Windows.Forms.ToolStripMenuItem();
            DockControllingToolStripMenuItem      = new System.Windows.Forms.ToolStripMenuItem();
            DockMessagesToolStripMenuItem         = new System.Windows.Forms.ToolStripMenuItem();
            DockEventToolStripMenuItem            = new System.Windows.Forms.ToolStripMenuItem();
            DockAllToolStripMenuItem              = new System.Windows.Forms.ToolStripMenuItem();
            DockPointListToolStripMenuItem        = new System.Windows.Forms.ToolStripMenuItem();

            DockToolStripMenuItem                 = new System.Windows.Forms.ToolStripMenuItem();
            FileToolStripMenuItem                 = new System.Windows.Forms.ToolStripMenuItem();
            ConfigurationToolStripMenuItem        = new System.Windows.Forms.ToolStripMenuItem();
            OpenMessagesToolStripMenuItem         = new System.Windows.Forms.ToolStripMenuItem();
            SaveMessagesToolStripMenuItem	      = new System.Windows.Forms.ToolStripMenuItem();
            OpenConfigToolStripMenuItem           = new System.Windows.Forms.ToolStripMenuItem();
            ExitToolStripMenuItem                 = new System.Windows.Forms.ToolStripMenuItem();
            SaveConfigToolStripMenuItem           = new System.Windows.Forms.ToolStripMenuItem();
            SaveAsConfigToolStripMenuItem         = new System.Windows.Forms.ToolStripMenuItem();
            NewToolStripMenuItem                  = new System.Windows.Forms.ToolStripMenuItem();
            MessagesFileToolStripMenuItem         = new System.Windows.Forms.ToolStripMenuItem();

            EmptyEditToolStripMenuItem            = new System.Windows.Forms.ToolStripMenuItem();
            MessagesEditToolStripMenuItem         = new System.Windows.Forms.ToolStripMenuItem();
            MessagesFindToolStripMenuItem         = new System.Windows.Forms.ToolStripMenuItem();
            MessagesFindNextToolStripMenuItem     = new System.Windows.Forms.ToolStripMenuItem();
            MessagesFindPreviousToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            ClearMessagesViewToolStripMenuItem    = new System.Windows.Forms.ToolStripMenuItem();

            ViewsToolStripMenuItem                = new System.Windows.Forms.ToolStripMenuItem();
            WindowToolStripMenuItem               = new System.Windows.Forms.ToolStripMenuItem();
            ConfigurationViewToolStripMenuItem    = new System.Windows.Forms.ToolStripMenuItem();
            IECViewToolStripMenuItem              = new System.Windows.Forms.ToolStripMenuItem();
            ControlledStationViewToolStripMenuItem = new ToolStripMenuItem();
            ControllingStationViewToolStripMenuItem = new ToolStripMenuItem();     
            CascadeToolStripMenuItem              = new System.Windows.Forms.ToolStripMenuItem();
            TileToolStripMenuItem                 = new System.Windows.Forms.ToolStripMenuItem();
            EventViewToolStripMenuItem            = new System.Windows.Forms.ToolStripMenuItem();
            MessagesViewToolStripMenuItem         = new System.Windows.Forms.ToolStripMenuItem();
            PointListViewToolStripMenuItem        = new System.Windows.Forms.ToolStripMenuItem();

            CommToolStripMenuItem                 = new System.Windows.Forms.ToolStripMenuItem();
            ControllingToolStripMenuItem          = new System.Windows.Forms.ToolStripMenuItem();
            ControlledToolStripMenuItem           = new System.Windows.Forms.ToolStripMenuItem();
            ListenToolStripMenuItem               = new System.Windows.Forms.ToolStripMenuItem();
            StopCommToolStripMenuItem             = new System.Windows.Forms.ToolStripMenuItem();
            PauseCommMessagesToolStripMenuItem    = new System.Windows.Forms.ToolStripMenuItem();

            TimeOfDayToolStripMenuItem            = new System.Windows.Forms.ToolStripMenuItem();
            TCountdownItems                       = new System.Windows.Forms.ToolStripMenuItem();
            CommunicationStateInfo                = new System.Windows.Forms.ToolStripMenuItem();

            ViewStatusStrip                       = new System.Windows.Forms.StatusStrip();
            ConfigurationStatusLabel              = new System.Windows.Forms.ToolStripStatusLabel();
            IECStatusLabel                        = new System.Windows.Forms.ToolStripStatusLabel();
            ControlledStatusLabel                 = new System.Windows.Forms.ToolStripStatusLabel();
            ControllingStatusLabel                = new System.Windows.Forms.ToolStripStatusLabel();
            MessagesStatusLabel                   = new System.Windows.Forms.ToolStripStatusLabel();
            EventStatusLabel                      = new System.Windows.Forms.ToolStripStatusLabel();
            PointListStatusLabel                  = new System.Windows.Forms.ToolStripStatusLabel();

            IECWorker                             = new System.ComponentModel.BackgroundWorker();

            BRAVIRAMenu_Strip.SuspendLayout();
            ViewStatusStrip.SuspendLayout();
            SuspendLayout();
            BRAVIRAMenu_Strip.Items.AddRange(new ToolStripItem[] { FileToolStripMenuItem,
                                                                 Controlling.ControllingEditToolStripMenuItem,
                                                                 Controlled.ControlledEditToolStripMenuItem,
                                                                 EmptyEditToolStripMenuItem,
                                                                 MessagesEditToolStripMenuItem,
                                                                 ViewsToolStripMenuItem,
                                                                 WindowToolStripMenuItem,
                                                                 CommToolStripMenuItem,
                                                                 TCountdownItems, TimeOfDayToolStripMenuItem,
                                                                 CommunicationStateInfo });
            BRAVIRAMenu_Strip.Location = new Point(0, 0);
            BRAVIRAMenu_Strip.Name = "BRAVIRAMenu_Strip";
            BRAVIRAMenu_Strip.Size = new Size(1539, 24);
            BRAVIRAMenu_Strip.TabIndex = 0;
            BRAVIRAMenu_Strip.Text = "menuStrip1";

            FileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { ConfigurationToolStripMenuItem,
                                                                               MessagesFileToolStripMenuItem,
                                                                               NewToolStripMenuItem,
                                                                               ExitToolStripMenuItem });
            FileToolStripMenuItem.Name = "FileToolStripMenuItem";
            FileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            FileToolStripMenuItem.Text = "File";


            DockToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { DockConfigToolStripMenuItem,
                                                                               DockIECToolStripMenuItem,
                                                                               DockControlledToolStripMenuItem,
                                                                               DockControllingToolStripMenuItem,
                                                                               DockMessagesToolStripMenuItem,
                                                                               DockEventToolStripMenuItem,
                                                                               DockPointListToolStripMenuItem,
                                                                               DockAllToolStripMenuItem });
            DockToolStripMenuItem.Name = "DockToolStripMenuItem";
            DockToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            DockToolStripMenuItem.Text = "Dock";

            UndockToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { UndockConfigToolStripMenuItem,
                                                                                 UndockIECToolStripMenuItem,
                                                                                 UndockControlledToolStripMenuItem,
                                                                                 UndockControllingToolStripMenuItem,
                                                                                 UndockMessagesToolStripMenuItem,
                                                                                 UndockEventToolStripMenuItem,
                                                                                 UndockPointListToolStripMenuItem});
            UndockToolStripMenuItem.Name = "UndockToolStripMenuItem";
            UndockToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            UndockToolStripMenuItem.Text = "Undock";


            DockConfigToolStripMenuItem.Name = "DockConfigToolStripMenuItem";
            DockConfigToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            DockConfigToolStripMenuItem.Text = "Configuration";
            DockConfigToolStripMenuItem.Click += new System.EventHandler(DockConfigForm_Click);

            DockIECToolStripMenuItem.Name = "DockIECToolStripMenuItem";
            DockIECToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            DockIECToolStripMenuItem.Text = "IEC";
            DockIECToolStripMenuItem.Click += new System.EventHandler(DockIECForm_Click);

            DockControllingToolStripMenuItem.Name = "DockControllingToolStripMenuItem";
            DockControllingToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            DockControllingToolStripMenuItem.Text = "Controlling Station";
            DockControllingToolStripMenuItem.Click += new System.EventHandler(DockControllingForm_Click);

            DockControlledToolStripMenuItem.Name = "DockControlledToolStripMenuItem";
            DockControlledToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            DockControlledToolStripMenuItem.Text = "Controlled Station";
            DockControlledToolStripMenuItem.Click += new System.EventHandler(DockControlledForm_Click);

            DockMessagesToolStripMenuItem.Name = "DockMessagesToolStripMenuItem";
            DockMessagesToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            DockMessagesToolStripMenuItem.Text = "Messages";
            DockMessagesToolStripMenuItem.Click += new System.EventHandler(DockMessagesForm_Click);

            DockEventToolStripMenuItem.Name = "DockEventToolStripMenuItem";
            DockEventToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            DockEventToolStripMenuItem.Text = "Events";
            DockEventToolStripMenuItem.Click += new System.EventHandler(DockEventForm_Click);

            DockPointListToolStripMenuItem.Name = "DockPointListToolStripMenuItem";
            DockPointListToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            DockPointListToolStripMenuItem.Text = "Point List";
            DockPointListToolStripMenuItem.Click += new System.EventHandler(DockPointListForm_Click);

            DockAllToolStripMenuItem.Name = "DockAllToolStripMenuItem";
            DockAllToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            DockAllToolStripMenuItem.Text = "* ALL *";
            DockAllToolStripMenuItem.Click += new System.EventHandler(DockAllViews_Click);

            UndockConfigToolStripMenuItem.Name = "UndockConfigToolStripMenuItem";
            UndockConfigToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            UndockConfigToolStripMenuItem.Text = "Configuration";
            UndockConfigToolStripMenuItem.Click += new System.EventHandler(UndockConfigForm_Click);

            UndockIECToolStripMenuItem.Name = "UndockIECToolStripMenuItem";
            UndockIECToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            UndockIECToolStripMenuItem.Text = "IEC";
            UndockIECToolStripMenuItem.Click += new System.EventHandler(UndockIECForm_Click);

            UndockControllingToolStripMenuItem.Name = "UndockControllingToolStripMenuItem";
            UndockControllingToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            UndockControllingToolStripMenuItem.Text = "Controlling Station";
            UndockControllingToolStripMenuItem.Click += new System.EventHandler(UndockControllingForm_Click);

            UndockControlledToolStripMenuItem.Name = "UndockControlledToolStripMenuItem";
            UndockControlledToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            UndockControlledToolStripMenuItem.Text = "Controlled Station";
            UndockControlledToolStripMenuItem.Click += new System.EventHandler(UndockControlledForm_Click);

            UndockMessagesToolStripMenuItem.Name = "UndockMessagesToolStripMenuItem";
            UndockMessagesToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            UndockMessagesToolStripMenuItem.Text = "Messages";
            UndockMessagesToolStripMenuItem.Click += new System.EventHandler(UndockMessagesForm_Click);

            UndockEventToolStripMenuItem.Name = "UndockEventToolStripMenuItem";
            UndockEventToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            UndockEventToolStripMenuItem.Text = "Events";
            UndockEventToolStripMenuItem.Click += new System.EventHandler(UndockEventForm_Click);

            UndockPointListToolStripMenuItem.Name = "UndockPointListToolStripMenuItem";
            UndockPointListToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            UndockPointListToolStripMenuItem.Text = "Point List";
            UndockPointListToolStripMenuItem.Click += new System.EventHandler(UndockPointListForm_Click);


            ConfigurationToolStripMenuItem.Name = "ConfigurationToolStripMenuItem";
            ConfigurationToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            ConfigurationToolStripMenuItem.Text = "Config Files";
            ConfigurationToolStripMenuItem.Click += new EventHandler(OpenToolStripMenuItem_Click);
            ConfigurationToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { OpenConfigToolStripMenuItem,
                                                                                        SaveConfigToolStripMenuItem,
                                                                                        SaveAsConfigToolStripMenuItem }); 

            MessagesFileToolStripMenuItem.Name = "MessagesFileToolStripMenuItem";
            MessagesFileToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            MessagesFileToolStripMenuItem.Text = "Message Files";
            MessagesFileToolStripMenuItem.Click += new EventHandler(OpenToolStripMenuItem_Click);
            MessagesFileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { OpenMessagesToolStripMenuItem,
                                                                                        SaveMessagesToolStripMenuItem });

            OpenConfigToolStripMenuItem.Name = "OpenConfigToolStripMenuItem";
            OpenConfigToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            OpenConfigToolStripMenuItem.Text = "Open";
            OpenConfigToolStripMenuItem.Click += new EventHandler(OpenToolStripMenuItem_Click);        

            OpenMessagesToolStripMenuItem.Name  = "OpenMessagesToolStripMenuItem";
            OpenMessagesToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            OpenMessagesToolStripMenuItem.Text = "Open";
            OpenMessagesToolStripMenuItem.Click += new System.EventHandler(OpenMessagesToolStripMenuItem_Click);

            SaveMessagesToolStripMenuItem.Name  = "SaveMessagesToolStripMenuItem";
            SaveMessagesToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            SaveMessagesToolStripMenuItem.Text = "Save";
            SaveMessagesToolStripMenuItem.Click += new System.EventHandler(SaveMessagesToolStripMenuItem_Click);

            ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
            ExitToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            ExitToolStripMenuItem.Text = "Exit";
            ExitToolStripMenuItem.Click += new System.EventHandler(ExitToolStripMenuItem_Click);

            SaveConfigToolStripMenuItem.Name = "SaveConfigToolStripMenuItem";
            SaveConfigToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            SaveConfigToolStripMenuItem.Text = "Save";
            SaveConfigToolStripMenuItem.Click += new System.EventHandler(SaveToolStripMenuItem_Click);

            SaveAsConfigToolStripMenuItem.Name = "SaveAsConfigToolStripMenuItem";
            SaveAsConfigToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            SaveAsConfigToolStripMenuItem.Text = "Save As";
            SaveAsConfigToolStripMenuItem.Click += new System.EventHandler(SaveAsToolStripMenuItem_Click);

            NewToolStripMenuItem.Name = "NewToolStripMenuItem";
            NewToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            NewToolStripMenuItem.Text = "New";
            NewToolStripMenuItem.Click += new System.EventHandler(NewToolStripMenuItem_Click);

            ToolStripSeparator1.Name = "ToolStripSeparator1";
            ToolStripSeparator1.Size = new System.Drawing.Size(143, 6);
            FileToolStripMenuItem.DropDownItems.Add(ToolStripSeparator1); 

            for (int i = 0; i < (int)MiscParameters_e.RememberedFiles; i++)
            {
                RememberedNamesToolStripMenuItem[i].Size = new System.Drawing.Size(37, 20);
                RememberedNamesToolStripMenuItem[i].Text = "";
                RememberedNamesToolStripMenuItem[i].Visible = false;
                RememberedNamesToolStripMenuItem[i].Click += ReloadRememberedFile;
                FileToolStripMenuItem.DropDownItems.Add(RememberedNamesToolStripMenuItem[i]);
            }

       
            // Edit - for configuration and IEC forms. 

            EmptyEditToolStripMenuItem.Name = "EmptyEditToolStripMenuItem";
            EmptyEditToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            EmptyEditToolStripMenuItem.Text = "Edit";
            EmptyEditToolStripMenuItem.Enabled = false;


            // Edit - for messages

            MessagesEditToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { MessagesFindToolStripMenuItem,
                                                                                       MessagesFindNextToolStripMenuItem,
                                                                                       MessagesFindPreviousToolStripMenuItem,
                                                                                       ClearMessagesViewToolStripMenuItem,
                                                                                       PauseCommMessagesToolStripMenuItem });
            MessagesEditToolStripMenuItem.Name = "MessagesEditToolStripMenuItem";
            MessagesEditToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            MessagesEditToolStripMenuItem.Text = "Edit";

            MessagesFindToolStripMenuItem.Name = "MessagesFindToolStripMenuItem";
            MessagesFindToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            MessagesFindToolStripMenuItem.Text = "Find";
            MessagesFindToolStripMenuItem.ToolTipText = "Search Messages View";
            MessagesFindToolStripMenuItem.Click += new EventHandler(MessagesFindToolStripMenuItem_Click);

            MessagesFindNextToolStripMenuItem.Name = "MessagesFindNextToolStripMenuItem";
            MessagesFindNextToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            MessagesFindNextToolStripMenuItem.Text = "Find Next";
            MessagesFindNextToolStripMenuItem.Click += new EventHandler(MessagesFindNextToolStripMenuItem_Click);

            ClearMessagesViewToolStripMenuItem.Name = "ClearMessagesViewToolStripMenuItem";
            ClearMessagesViewToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            ClearMessagesViewToolStripMenuItem.Text = "Clear";
            ClearMessagesViewToolStripMenuItem.Click += new EventHandler(ClearMessagesViewToolStripMenuItem_Click);

            MessagesFindPreviousToolStripMenuItem.Name = "MessagesFindPreviousToolStripMenuItem";
            MessagesFindPreviousToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            MessagesFindPreviousToolStripMenuItem.Text = "Find Previous";
            MessagesFindPreviousToolStripMenuItem.Click += new EventHandler(MessagesFindPreviousToolStripMenuItem_Click);


            ViewsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { ConfigurationViewToolStripMenuItem,
                                                                                IECViewToolStripMenuItem,
                                                                                ControllingStationViewToolStripMenuItem,
                                                                                ControlledStationViewToolStripMenuItem,
                                                                                MessagesViewToolStripMenuItem,
                                                                                EventViewToolStripMenuItem,
                                                                                PointListViewToolStripMenuItem });
            ViewsToolStripMenuItem.Name = "ViewsToolStripMenuItem";
            ViewsToolStripMenuItem.Size = new System.Drawing.Size(49, 20);
            ViewsToolStripMenuItem.Text = "Views";

            WindowToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { CascadeToolStripMenuItem,
                                                                                 TileToolStripMenuItem,
                                                                                 UndockToolStripMenuItem,
                                                                                 DockToolStripMenuItem});

            WindowToolStripMenuItem.Name = "WindowToolStripMenuItem";
            WindowToolStripMenuItem.Size = new System.Drawing.Size(49, 20);
            WindowToolStripMenuItem.Text = "Window";

            ConfigurationViewToolStripMenuItem.Name = "ConfigurationViewToolStripMenuItem";
            ConfigurationViewToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            ConfigurationViewToolStripMenuItem.Text = "Configuration";
            ConfigurationViewToolStripMenuItem.Click += new EventHandler(configurationToolStripMenuItem_Click);

            IECViewToolStripMenuItem.Name = "IECViewToolStripMenuItem";
            IECViewToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            IECViewToolStripMenuItem.Text = "IEC";
            IECViewToolStripMenuItem.Click += new EventHandler(IECToolStripMenuItem_Click);

            CascadeToolStripMenuItem.Name = "CascadeToolStripMenuItem";
            CascadeToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            CascadeToolStripMenuItem.Text = "Cascade";
            CascadeToolStripMenuItem.Click += new EventHandler(CascadeToolStripMenuItem_Click);

            TileToolStripMenuItem.Name = "TileToolStripMenuItem";
            TileToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            TileToolStripMenuItem.Text = "Tile";
            TileToolStripMenuItem.Click += new EventHandler(TileToolStripMenuItem_Click);

            ControlledStationViewToolStripMenuItem.Name = "ControlledStationViewToolStripMenuItem";
            ControlledStationViewToolStripMenuItem.Size = new Size(170, 22);
            ControlledStationViewToolStripMenuItem.Text = "Controlled Station";
            ControlledStationViewToolStripMenuItem.Click += new System.EventHandler(ControlledStationToolStripMenuItem_Click);

            ControllingStationViewToolStripMenuItem.Name = "ControllingStationViewToolStripMenuItem";
            ControllingStationViewToolStripMenuItem.Size = new Size(170, 22);
            ControllingStationViewToolStripMenuItem.Text = "Controlling Station";
            ControllingStationViewToolStripMenuItem.Click += new System.EventHandler(ControllingStationToolStripMenuItem_Click);

            MessagesViewToolStripMenuItem.Name = "MessagesViewToolStripMenuItem";
            MessagesViewToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            MessagesViewToolStripMenuItem.Text = "Messages";
            MessagesViewToolStripMenuItem.Click += new EventHandler(MessagesToolStripMenuItem_Click);

            EventViewToolStripMenuItem.Name = "EventViewToolStripMenuItem";
            EventViewToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            EventViewToolStripMenuItem.Text = "Events";
            EventViewToolStripMenuItem.Click += new EventHandler(EventToolStripMenuItem_Click);

            PointListViewToolStripMenuItem.Name = "PointListViewToolStripMenuItem";
            PointListViewToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            PointListViewToolStripMenuItem.Text = "Point List";
            PointListViewToolStripMenuItem.Click += new EventHandler(PointListToolStripMenuItem_Click);

            CommToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { ControllingToolStripMenuItem, ControlledToolStripMenuItem, ListenToolStripMenuItem, StopCommToolStripMenuItem });
            CommToolStripMenuItem.Name = "CommToolStripMenuItem";
            CommToolStripMenuItem.Size = new System.Drawing.Size(106, 20);
            CommToolStripMenuItem.Text = "Communication";

            ControllingToolStripMenuItem.Name = "StartControllingToolStripMenuItem";
            ControllingToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            ControllingToolStripMenuItem.Text = "Controlling";
            ControllingToolStripMenuItem.Click += new System.EventHandler(StartControllingToolStripMenuItem_Click);

            ControlledToolStripMenuItem.Name = "StartControlledToolStripMenuItem";
            ControlledToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            ControlledToolStripMenuItem.Text = "Controlled";
            ControlledToolStripMenuItem.Click += new System.EventHandler(StartControlledToolStripMenuItem_Click);

            ListenToolStripMenuItem.Name = "ListenToolStripMenuItem";
            ListenToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            ListenToolStripMenuItem.Text = "Listen";
            ListenToolStripMenuItem.Click += new System.EventHandler(ListenToolStripMenuItem_Click);

            StopCommToolStripMenuItem.Name = "StopCommToolStripMenuItem";
            StopCommToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            StopCommToolStripMenuItem.Text = "Stop";
            StopCommToolStripMenuItem.Click += new System.EventHandler(StopCommToolStripMenuItem_Click);

            PauseCommMessagesToolStripMenuItem.Name = "PauseCommMessagesToolStripMenuItem";
            PauseCommMessagesToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            PauseCommMessagesToolStripMenuItem.Text = "Pause Scrolling";
            PauseCommMessagesToolStripMenuItem.Click += new System.EventHandler(PauseCommToolStripMenuItem_Click);

            TimeOfDayToolStripMenuItem.Alignment = ToolStripItemAlignment.Right;
            TimeOfDayToolStripMenuItem.Enabled = false;
            TimeOfDayToolStripMenuItem.Name = "TimeOfDayToolStripMenuItem";
            TimeOfDayToolStripMenuItem.Size = new System.Drawing.Size(12, 20);

            TCountdownItems.Alignment = ToolStripItemAlignment.Right;
            TCountdownItems.Enabled = false;
            TCountdownItems.Name = "TCountdownItems";
            TCountdownItems.Size = new System.Drawing.Size(12, 20);
            TCountdownItems.Visible = false;

            CommunicationStateInfo.Alignment = ToolStripItemAlignment.Right;
            CommunicationStateInfo.Enabled = false;
            CommunicationStateInfo.Name = "CommunicationStateInfo";
            CommunicationStateInfo.Size = new Size(12, 20);

            ViewStatusStrip.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            ViewStatusStrip.BackColor = System.Drawing.Color.White;
            ViewStatusStrip.Dock = System.Windows.Forms.DockStyle.None;
            ViewStatusStrip.Items.AddRange(new ToolStripItem[] { ConfigurationStatusLabel,  IECStatusLabel,
                                                           ControllingStatusLabel, ControlledStatusLabel,
                                                           MessagesStatusLabel,  EventStatusLabel, PointListStatusLabel });
            ViewStatusStrip.Location = new Point(0, -264);
            ViewStatusStrip.Name = "ViewStatusStrip";
            ViewStatusStrip.Padding = new System.Windows.Forms.Padding(1, 0, 16, 0);
            ViewStatusStrip.Size = new Size(223, 29);
            ViewStatusStrip.TabIndex = 0;
            ViewStatusStrip.SizingGrip = false;

            // 
            // ConfigurationStatusLabel
            // 

            InitStatusLabel(ref ConfigurationStatusLabel);
            ConfigurationStatusLabel.Name = "ConfigurationStatusLabel";
            ConfigurationStatusLabel.Text = "Config";

            ConfigurationStatusLabel.Click += new System.EventHandler(ConfigurationStatusLabel_Click);

            //
            // IECStatusLabel
            //

            InitStatusLabel(ref IECStatusLabel);
            IECStatusLabel.Name = "IECStatusLabel";
            IECStatusLabel.Text = "IEC";
            IECStatusLabel.Click += new System.EventHandler(IECStatusLabel_Click);

            // 
            // ControlledStatusLabel
            // 

            InitStatusLabel(ref ControlledStatusLabel);
            ControlledStatusLabel.Name = "ChangeEventsStatusLabel";
            ControlledStatusLabel.Text = "Controlled";
            ControlledStatusLabel.Click += new System.EventHandler(ControlledStatusLabel_Click);

            // 
            // ControllingStatusLabel
            // 

            InitStatusLabel(ref ControllingStatusLabel);
            ControllingStatusLabel.Name = "ControllingStatusLabel";
            ControllingStatusLabel.Text = "Controlling";
            ControllingStatusLabel.Click += new System.EventHandler(ControllingStatusLabel_Click);

            // 
            // MessagesStatusLabel
            // 

            InitStatusLabel(ref MessagesStatusLabel);
            MessagesStatusLabel.Name = "MessagesStatusLabel";
            MessagesStatusLabel.Text = "Messages";
            MessagesStatusLabel.Click += new System.EventHandler(MessagesStatusLabel_Click);

            // 
            // EventStatusLabel
            // 

            InitStatusLabel(ref EventStatusLabel);
            EventStatusLabel.Name = "EventStatusLabel";
            EventStatusLabel.Text = "Events";
            EventStatusLabel.Click += new System.EventHandler(EventStatusLabel_Click);

            // 
            // PointListStatusLabel
            // 

            InitStatusLabel(ref PointListStatusLabel);
            PointListStatusLabel.Name = "PointListStatusLabel";
            PointListStatusLabel.Text = "Point List";
            PointListStatusLabel.Click += new System.EventHandler(PointListStatusLabel_Click);

            IECWorker.WorkerReportsProgress = true;
            IECWorker.WorkerSupportsCancellation = true;

            AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new Size(1539, 820);

            Controls.Add(ViewStatusStrip);
            Controls.Add(BRAVIRAMenu_Strip);

            MainMenuStrip = BRAVIRAMenu_Strip;
            Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            Name = Form1.ThisName;
            Text = "BRAVIRA-IEC-60870";
        
            BRAVIRAMenu_Strip.ResumeLayout(false);
            BRAVIRAMenu_Strip.PerformLayout();
            ViewStatusStrip.ResumeLayout(false);
            ViewStatusStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
            
        }
        #endregion    
    }
}
