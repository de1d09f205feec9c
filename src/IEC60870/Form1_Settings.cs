using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IEC60870
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// This is the root element name of every configuration file written and read.
        /// </summary>
        private const string ConfigFileRoot = "IEC60870";
        private const string ConfigFileFilter = "Configuration files (*.xml)|*.xml|All files (*.*)|*.*";
        /// <summary>
        /// This key lies under the current user and holds File0, File1 and so on for the remembered
        /// files.
        /// </summary>
        private const string RememberedFilesKey = "Software\\BRAVIRA\\IEC";

        // Configuration view
        internal RadioButton TCPRadioButton, SerialRadioButton;
        internal TextBox ControllingIPTextBox, ControlledIPTextBox, IPPortTextBox, ControllingComPortTextBox, ControlledComPortTextBox;
        internal ComboBox BaudRateComboBox;
        internal Label LicenseStatusLabel;
        internal TextBox[] LicenseCodeTextBoxes;
        internal Button RequestLicenseButton, InstallLicenseButton;

        // IEC view
        internal TextBox T1TextBox, T2TextBox, T3TextBox, KTextBox, WTextBox, LinkAddressTextBox, ResponseTimeoutTextBox,
                         PeriodicTextBox, BackgroundTextBox, DeadbandTextBox, LocalFreezePeriodTextBox, Class12PollPeriodTextBox, FailureLimitTextBox;
        internal ComboBox DataLinkAddressSizeComboBox, CommonAddressSizeComboBox, ObjectAddressSizeComboBox, CauseOfTransmissionSizeComboBox,
                          EventTimeFormatComboBox, CounterModeComboBox;
        internal CheckBox ShortAckCheckBox, RequireSelectCheckBox, DataLinkConfirmCheckBox;
        internal RadioButton SinglePointsPackedRadioButton, SinglePointsNotPackedRadioButton, BackgroundClass1RadioButton, BackgroundClass2RadioButton;
        internal GroupBox EventSelectionGroupBox;
        internal ASDUEvent_t[] ASDUEvents;

        // Every setting by its name in a configuration file, its start value, and the number boxes with the value they stand for
        private Dictionary<string, Control> Settings = new Dictionary<string, Control>();
        /// <summary>
        /// ShowStartValues uses these for New and before a file is read.
        /// </summary>
        private Dictionary<Control, string> StartValues = new Dictionary<Control, string>();
        private Dictionary<TextBox, Func<int>> NumberBoxes = new Dictionary<TextBox, Func<int>>();
        /// <summary>
        /// This is null until a file is opened or saved, and again after New.
        /// </summary>
        internal string ConfigFileName;

        /// <summary>
        /// Settings whose Apply does nothing are read from their controls through these properties
        /// at the time of use.
        /// </summary>
        internal string ControllingStationIPAddress { get { return ControllingIPTextBox.Text; } }
        internal string ControlledStationIPAddress { get { return ControlledIPTextBox.Text; } }
        internal string ComPortToControlling { get { return ControllingComPortTextBox.Text; } }
        internal string ComPortToControlled { get { return ControlledComPortTextBox.Text; } }
        internal int BaudRate { get { return Utilities.IntConvertWithDefault(BaudRateComboBox.Text, (int)IEC101Message_e.DefaultBaudRate); } }
        internal bool SinglePointsPacked { get { return SinglePointsPackedRadioButton.Checked; } }
        internal bool BackgroundClass1 { get { return BackgroundClass1RadioButton.Checked; } }
        internal bool RequireSelect { get { return RequireSelectCheckBox.Checked; } }
        internal bool UseShortAck { get { return ShortAckCheckBox.Checked; } }

        // Events logs only the ASDU types whose box is checked
        //
        internal bool IsEventSelected(ASDUTypes_e ASDUType)
        {
            // A type with no check box counts as not selected.
            foreach (ASDUEvent_t Entry in ASDUEvents)
                if (!Entry.IsLabel && Entry.ASDUType == ASDUType)
                    return Entry.CB.Checked;
            return false;
        }

        #region Configuration view

        private void InitConfigurationView()
        {
            // Both station IP boxes start at this machine's address.
            string LocalAddress = TCP.GetLocalIpAddress();

            GroupBox Media = AddGroupBox(ConfigForm, (int)ConfigComponents_e.CommMediaGroupBoxX, (int)ConfigComponents_e.CommMediaGroupBoxY, (int)ConfigComponents_e.CommMediaGroupBoxWidth,
                                         (int)ConfigComponents_e.CommMediaGroupBoxHeight, "Communication medium: TCP/IP (IEC 60870-5-104) or serial (IEC 60870-5-101)");
            TCPRadioButton = Add<RadioButton>(Media, (int)ConfigComponents_e.TCPX, (int)ConfigComponents_e.SerialandTCPY, (int)ConfigComponents_e.SerialX - (int)ConfigComponents_e.TCPX, "TCP/IP");
            SerialRadioButton = Add<RadioButton>(Media, (int)ConfigComponents_e.SerialX, (int)ConfigComponents_e.SerialandTCPY, 100, "Serial");
            // Only the TCP button is a setting, so choosing Serial clears it and applies "False".
            // Changing the medium refreshes the address sizes.
            AddSetting(TCPRadioButton, "TCP", UserEntries.IEC60870_5_104.ToString(), Value => { UserEntries.IEC60870_5_104 = (Value == "True"); ApplyAddressSizes(); });
            // Nothing is applied here. BaudRate reads the box when needed, falling back to
            // DefaultBaudRate through IntConvertWithDefault.
            BaudRateComboBox = AddChoice(Media, (int)ConfigComponents_e.BaudRateLabelX, (int)ConfigComponents_e.ComPortLabelX, (int)ConfigComponents_e.SerialandTCPY,
                                         (int)ConfigComponents_e.ComPortTextBoxLength, "Baud rate", "BaudRate",
                                         new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" }, ((int)IEC101Message_e.DefaultBaudRate).ToString(), Value => { });

            Add<Label>(Media, (int)ConfigComponents_e.IPAddressLabelX, (int)ConfigComponents_e.IPAddressLabelY, (int)ConfigComponents_e.IPAddressTextBoxLength, "IP address");
            Add<Label>(Media, (int)ConfigComponents_e.ComPortLabelX, (int)ConfigComponents_e.IPAddressLabelY, (int)ConfigComponents_e.ComPortTextBoxLength + 100, "COM port");
            Add<Label>(Media, (int)ConfigComponents_e.ControllingX, (int)ConfigComponents_e.ControllingY + 3, (int)ConfigComponents_e.IPAddressLabelX - (int)ConfigComponents_e.ControllingX, "Controlling station");
            Add<Label>(Media, (int)ConfigComponents_e.ControlledX, (int)ConfigComponents_e.ControlledY + 3, (int)ConfigComponents_e.IPAddressLabelX - (int)ConfigComponents_e.ControlledX, "Controlled station");
            ControllingIPTextBox = AddSetting(Add<TextBox>(Media, (int)ConfigComponents_e.IPAddressLabelX, (int)ConfigComponents_e.ControllingY, (int)ConfigComponents_e.IPAddressTextBoxLength, ""),
                                              "ControllingIPAddress", LocalAddress, Value => { });
            ControlledIPTextBox = AddSetting(Add<TextBox>(Media, (int)ConfigComponents_e.IPAddressLabelX, (int)ConfigComponents_e.ControlledY, (int)ConfigComponents_e.IPAddressTextBoxLength, ""),
                                             "ControlledIPAddress", LocalAddress, Value => { });
            ControllingComPortTextBox = AddSetting(Add<TextBox>(Media, (int)ConfigComponents_e.ComPortLabelX, (int)ConfigComponents_e.ControllingY, (int)ConfigComponents_e.ComPortTextBoxLength, ""),
                                                   "ControllingComPort", "COM1", Value => { });
            ControlledComPortTextBox = AddSetting(Add<TextBox>(Media, (int)ConfigComponents_e.ComPortLabelX, (int)ConfigComponents_e.ControlledY, (int)ConfigComponents_e.ComPortTextBoxLength, ""),
                                                  "ControlledComPort", "COM2", Value => { });
            IPPortTextBox = AddNumber(Media, (int)ConfigComponents_e.IPPortLabelX, (int)ConfigComponents_e.IPAddressLabelX, (int)ConfigComponents_e.IPPortLabelY, (int)ConfigComponents_e.IPPortTextBoxLength,
                                      "IP port", "IPPort", (int)IEC104Message_e.DefaultIPPort, () => UserEntries.IPPort, Value => UserEntries.IPPort = Value);

            // Licence box: status and codes as the licence check has them
            GroupBox License = AddGroupBox(ConfigForm, (int)ConfigComponents_e.LicenseGroupBoxX, (int)ConfigComponents_e.LicenseGroupBoxY, (int)ConfigComponents_e.LicenseGroupBoxWidth,
                                           (int)ConfigComponents_e.LicenseGroupBoxHeight, "License");
            LicenseStatusLabel = Add<Label>(License, (int)ConfigComponents_e.LicenseStatusLabelX, (int)ConfigComponents_e.LicenseStatusLabelY, (int)ConfigComponents_e.LicenseGroupBoxWidth - 20, "");
            Add<Label>(License, (int)ConfigComponents_e.LicenseInfoLabelX, (int)ConfigComponents_e.LicenseInfoLabelY + 3, 110, "Codes, adapter");
            LicenseCodeTextBoxes = new TextBox[]
            {
                Add<TextBox>(License, (int)ConfigComponents_e.LicenseInfoTextBox1X, (int)ConfigComponents_e.LicenseInfoLabelY, (int)ConfigComponents_e.LicenseInfoTextBox1Width, ""),
                Add<TextBox>(License, (int)ConfigComponents_e.LicenseInfoTextBox2X, (int)ConfigComponents_e.LicenseInfoLabelY, (int)ConfigComponents_e.LicenseInfoTextBox2Width, ""),
                Add<TextBox>(License, (int)ConfigComponents_e.LicenseInfoTextBox3X, (int)ConfigComponents_e.LicenseInfoLabelY, (int)ConfigComponents_e.LicenseInfoTextBox3Width, ""),
                Add<TextBox>(License, (int)ConfigComponents_e.LicenseInfoTextBox4X, (int)ConfigComponents_e.LicenseInfoLabelY, (int)ConfigComponents_e.LicenseInfoTextBox4Width, ""),
                Add<TextBox>(License, (int)ConfigComponents_e.LicenseInfoTextBox5X, (int)ConfigComponents_e.LicenseInfoLabelY, (int)ConfigComponents_e.LicenseInfoTextBox5Width, "")
            };
            // The codes come only from the licence check, never from typing.
            foreach (TextBox Box in LicenseCodeTextBoxes)
                Box.ReadOnly = true;
            RequestLicenseButton = Add<Button>(License, (int)ConfigComponents_e.LicenseRequestButtonX, (int)ConfigComponents_e.LicenseRequestButtonY, 180, "Request License");
            InstallLicenseButton = Add<Button>(License, (int)ConfigComponents_e.LicenseInstallButtonX, (int)ConfigComponents_e.LicenseInstallButtonY, 180, "Install License");
            RequestLicenseButton.Height = InstallLicenseButton.Height = 30;
            RequestLicenseButton.Click += Security.RequestLicense_click;
            // The status and codes are shown again after an install.
            InstallLicenseButton.Click += (s, e) => { Security.InstallLicenseFile_Click(s, e); ShowLicense(); };
            ShowLicense();

            // This fills the remembered files under File from the registry without adding any.
            RememberFile(null);
        }

        private void ShowLicense()
        {
            string A = "", B = "", C = "", D = "", Adapter = "", Status = "";

            // The boxes follow the order Security fills them: A to D, then the adapter.
            Security.RetrieveLicenseText(ref A, ref B, ref C, ref D, ref Adapter, ref Status);
            LicenseStatusLabel.Text = Status;
            LicenseCodeTextBoxes[0].Text = A;
            LicenseCodeTextBoxes[1].Text = B;
            LicenseCodeTextBoxes[2].Text = C;
            LicenseCodeTextBoxes[3].Text = D;
            LicenseCodeTextBoxes[4].Text = Adapter;
        }

        #endregion Configuration view

        #region IEC view

        private void InitIECView()
        {
            int LabelX, BoxX;

            // 104 link
            GroupBox G104 = AddGroupBox(IECForm, (int)IECFormComponents_e.IEC104GroupBox_X, (int)IECFormComponents_e.IEC104GroupBox_Y, (int)IECFormComponents_e.IEC104GroupBoxWidth,
                                        (int)IECFormComponents_e.IEC104GroupBoxHeight, "IEC 60870-5-104");
            LabelX = (int)IECFormComponents_e.TLabel_X;
            BoxX = (int)IECFormComponents_e.TTextBox_X;
            int Width = (int)IECFormComponents_e.TMAXTextBoxWidth;
            T1TextBox = AddNumber(G104, LabelX, BoxX, (int)IECFormComponents_e.T1_Y, Width, "t1 timeout (s)", "T1", (int)IEC104Message_e.DefaultT1, () => UserEntries.Baseline_T1, Value => UserEntries.Baseline_T1 = Value);
            T2TextBox = AddNumber(G104, LabelX, BoxX, (int)IECFormComponents_e.T2_Y, Width, "t2 ack timeout (s)", "T2", (int)IEC104Message_e.DefaultT2, () => UserEntries.Baseline_T2, Value => UserEntries.Baseline_T2 = Value);
            T3TextBox = AddNumber(G104, LabelX, BoxX, (int)IECFormComponents_e.T3_Y, Width, "t3 test period (s)", "T3", (int)IEC104Message_e.DefaultT3, () => UserEntries.Baseline_T3, Value => UserEntries.Baseline_T3 = Value);
            LabelX = (int)IECFormComponents_e.MaxLabel_X;
            BoxX = (int)IECFormComponents_e.MaxTextBox_X;
            KTextBox = AddNumber(G104, LabelX, BoxX, (int)IECFormComponents_e.MaxXmt_Y, Width, "k (max unacked sent)", "K", (int)IEC104Message_e.DefaultK, () => UserEntries.BaseLine_K, Value => UserEntries.BaseLine_K = Value);
            WTextBox = AddNumber(G104, LabelX, BoxX, (int)IECFormComponents_e.MaxRcv_Y, Width, "w (ack after received)", "W", (int)IEC104Message_e.DefaultW, () => UserEntries.BaseLine_W, Value => UserEntries.BaseLine_W = Value);

            // 101 link
            GroupBox G101 = AddGroupBox(IECForm, (int)IECFormComponents_e.IEC101GroupBox_X, (int)IECFormComponents_e.IEC101GroupBox_Y, (int)IECFormComponents_e.IEC101GroupBoxWidth,
                                        (int)IECFormComponents_e.IEC101GroupBoxHeight, "IEC 60870-5-101");
            LabelX = (int)IECFormComponents_e.IEC101SizeLabel_X;
            BoxX = (int)IECFormComponents_e.IEC101SizeComboBox_X;
            DataLinkAddressSizeComboBox = AddChoice(G101, LabelX, BoxX, (int)IECFormComponents_e.IEC101DataLinkSize_Y, Width, "Data link address size", "DataLinkAddressSize",
                                                    new[] { "0", "1", "2" }, UserEntries.DataLinkAddressSize.ToString(), Value => ApplyAddressSizes());
            CommonAddressSizeComboBox = AddChoice(G101, LabelX, BoxX, (int)IECFormComponents_e.IEC101CommonSize_Y, Width, "Common address size", "CommonAddressSize",
                                                  new[] { "1", "2" }, UserEntries.CommonAddressSize.ToString(), Value => ApplyAddressSizes());
            ObjectAddressSizeComboBox = AddChoice(G101, LabelX, BoxX, (int)IECFormComponents_e.IEC101ObjectSize_Y, Width, "Object address size", "ObjectAddressSize",
                                                  new[] { "1", "2", "3" }, UserEntries.ObjectAddressSize.ToString(), Value => ApplyAddressSizes());
            CauseOfTransmissionSizeComboBox = AddChoice(G101, LabelX, BoxX, (int)IECFormComponents_e.IEC101CauseSize_Y, Width, "Cause of transm. size", "CauseOfTransmissionSize",
                                                        new[] { "1", "2" }, UserEntries.CauseOfTransmissionSize.ToString(), Value => ApplyAddressSizes());
            ResponseTimeoutTextBox = AddNumber(G101, (int)IECFormComponents_e.IEC101ResponseTimeoutLabel_X, (int)IECFormComponents_e.IEC101ResponseTimeoutTextBox_X,
                                               (int)IECFormComponents_e.IEC101ResponseTimeoutTextBox_Y, Width, "Response timeout (s)", "ResponseTimeout",
                                               (int)IEC104Message_e.DefaultResponseTimeout, () => UserEntries.ResponseTimeout, Value => UserEntries.ResponseTimeout = Value);
            // Start values taken from UserEntries are those it holds when the view is built. New
            // returns to them, not to fixed defaults.
            LinkAddressTextBox = AddNumber(G101, (int)IECFormComponents_e.IEC101OptionsLabel_X, (int)IECFormComponents_e.IEC101OptionsData_X, (int)IECFormComponents_e.IEC101DataLink_Y, Width,
                                           "Link address", "LinkAddress", UserEntries.LinkAdrs, () => UserEntries.LinkAdrs, Value => UserEntries.LinkAdrs = Value);
            ShortAckCheckBox = AddSetting(Add<CheckBox>(G101, (int)IECFormComponents_e.IEC101OptionsLabel_X, (int)IECFormComponents_e.IEC101ShortAck_Y, 250, "Short ack (E5)"),
                                          "ShortAck", "False", Value => { });

            // Controlled station
            GroupBox Station = AddGroupBox(IECForm, (int)IECFormComponents_e.IECControlledGroupBox_X, (int)IECFormComponents_e.IECControlledGroupBox_Y, (int)IECFormComponents_e.IECControlledGroupBoxWidth,
                                           (int)IECFormComponents_e.IECControlledGroupBoxHeight, "Controlled station");
            // The width changes here and holds for the station and controlling-station boxes.
            Width = (int)IECFormComponents_e.IECPeriodTextBoxWidth;
            PeriodicTextBox = AddNumber(Station, (int)IECFormComponents_e.IECPeriodicLabel_X, (int)IECFormComponents_e.IECPeriodicTextBox_X, (int)IECFormComponents_e.IECPeriodic_Y, Width,
                                        "Periodic period (s)", "PeriodicPeriod", (int)IECData_e.DefaultPeriodicScanValue, () => UserEntries.PeriodicPeriod, Value => UserEntries.PeriodicPeriod = Value);
            BackgroundTextBox = AddNumber(Station, (int)IECFormComponents_e.IECBackgroundLabel_X, (int)IECFormComponents_e.IECBackgroundTextBox_X, (int)IECFormComponents_e.IECBackground_Y, Width,
                                          "Background period (s)", "BackgroundPeriod", (int)IECData_e.DefaultBackgroundScanValue, () => UserEntries.BackgroundPeriod, Value => UserEntries.BackgroundPeriod = Value);
            DeadbandTextBox = AddNumber(Station, (int)IECFormComponents_e.IECDeadbandLabel_X, (int)IECFormComponents_e.IECDeadbandTextBox_X, (int)IECFormComponents_e.IECDeadbandTextBox_Y, Width,
                                        "Deadband (0.01 %)", "AnalogDeadband", (int)IECData_e.DefaultAnalogDeadbandValue, () => UserEntries.AnalogDeadbandValue, Value => UserEntries.AnalogDeadbandValue = Value);
            EventTimeFormatComboBox = AddChoice(Station, (int)IECFormComponents_e.IECEventTimeFormatLabel_X, (int)IECFormComponents_e.IECEventTimeComboBox_X, (int)IECFormComponents_e.IECEventTimeComboBox_Y,
                                                120, "Event time", "EventTimeFormat", new[] { "3-octet", "7-octet" }, UserEntries.UseSevenOctetTime ? "7-octet" : "3-octet",
                                                Value => UserEntries.UseSevenOctetTime = (Value == "7-octet"));
            RequireSelectCheckBox = AddSetting(Add<CheckBox>(Station, (int)IECFormComponents_e.IECRequireForControlsLabel_X, (int)IECFormComponents_e.IECRequireForControlsLabel_Y, 250,
                                                             "Require select for controls"), "RequireSelect", "False", Value => { });
            CounterModeComboBox = AddChoice(Station, (int)IECFormComponents_e.IECCounterFreezeComboBoxLabel_X, (int)IECFormComponents_e.IECCounterFreezeComboBox_X, (int)IECFormComponents_e.IECCounterFreezeComboBox_Y,
                                            100, "Counter freeze", "CounterMode", Enum.GetNames(typeof(CounterMode_e)), UserEntries.CounterMode.ToString(),
                                            Value => UserEntries.CounterMode = (CounterMode_e)Enum.Parse(typeof(CounterMode_e), Value));
            LocalFreezePeriodTextBox = AddNumber(Station, (int)IECFormComponents_e.IECLocalFreezePeriodLabel_X, (int)IECFormComponents_e.IECLocalFreezePeriodText_X, (int)IECFormComponents_e.IECLocalFreezePeriodText_Y,
                                                 Width, "Local freeze (s)", "LocalFreezePeriod", (int)IECData_e.DefaultLocalFreezeValue, () => UserEntries.LocalFreezePeriod, Value => UserEntries.LocalFreezePeriod = Value);

            // Each choice of two stands in a panel of its own so that its radio buttons go together
            Panel Packing = AddPanel(Station, (int)IECFormComponents_e.IECReportSinglePointPanel_X, (int)IECFormComponents_e.IECReportSinglePointPanel_Y, (int)IECFormComponents_e.IECReportSinglePointPanel_Width, "Single points");
            SinglePointsPackedRadioButton = Add<RadioButton>(Packing, (int)IECFormComponents_e.IECSinglePointsPacked_X, 0, 170, "Packed");
            SinglePointsNotPackedRadioButton = Add<RadioButton>(Packing, (int)IECFormComponents_e.IECSinglePointsNotPacked_X, 0, 170, "Not packed");
            // Only Packed is a setting, and its "False" start checks Not packed.
            AddSetting(SinglePointsPackedRadioButton, "SinglePointsPacked", "False", Value => { });
            Panel Background = AddPanel(Station, (int)IECFormComponents_e.IECBackgroundClassPanel_X, (int)IECFormComponents_e.IECBackgroundClassPanel_Y, (int)IECFormComponents_e.IECBackgroundClassPanel_Width, "Background class");
            BackgroundClass1RadioButton = Add<RadioButton>(Background, (int)IECFormComponents_e.IECBackgroundClass1_X, 0, 170, "Class 1");
            BackgroundClass2RadioButton = Add<RadioButton>(Background, (int)IECFormComponents_e.IECBackgroundClass2_X, 0, 170, "Class 2");
            // Only Class 1 is a setting, and its "False" start checks Class 2.
            AddSetting(BackgroundClass1RadioButton, "BackgroundClass1", "False", Value => { });

            // Controlling station
            GroupBox Controller = AddGroupBox(IECForm, (int)IECFormComponents_e.IECControllingGroupBox_X, (int)IECFormComponents_e.IECControllingGroupBox_Y, (int)IECFormComponents_e.IECControllingGroupBoxWidth,
                                              (int)IECFormComponents_e.IECControllingGroupBoxHeight, "Controlling station");
            DataLinkConfirmCheckBox = AddSetting(Add<CheckBox>(Controller, (int)IECFormComponents_e.IECUseDataLinkConfirmCheckBox_X, (int)IECFormComponents_e.IECUseDataLinkConfirmCheckBox_Y, 300,
                                                               "Use data link confirm"), "UseDataLinkConfirm", UserEntries.UseDataLinkConfirm.ToString(), Value => UserEntries.UseDataLinkConfirm = (Value == "True"));
            Class12PollPeriodTextBox = AddNumber(Controller, (int)IECFormComponents_e.IECClass12Label_X, (int)IECFormComponents_e.IECPeriodicTextBox_X, (int)IECFormComponents_e.IECClass12Label_Y,
                                                 Width, "Class 1/2 poll period (s)", "Class12PollPeriod", UserEntries.Class12PollPeriod, () => UserEntries.Class12PollPeriod, Value => UserEntries.Class12PollPeriod = Value);
            FailureLimitTextBox = AddNumber(Controller, (int)IECFormComponents_e.IECCounterFreezeComboBoxLabel_X, (int)IECFormComponents_e.IECCounterFreezeComboBox_X, (int)IECFormComponents_e.IECClass12Label_Y,
                                            Width, "Failure limit", "FailureLimit", (int)IECData_e.DefaultFailureLimit, () => UserEntries.ControlledStationFailureLimit, Value => UserEntries.ControlledStationFailureLimit = Value);

            InitEventSelection();
        }

        // 104 has its own fixed address sizes; those chosen here are the 101 ones. The medium is set before they are built.
        //
        private void ApplyAddressSizes()
        {
            // The sizes are not read until this box is assigned. Every call made while the boxes
            // are built returns here, including the start values AddChoice applies before it
            // returns a box.
            if (CauseOfTransmissionSizeComboBox == null)
                return;

            bool Is104 = UserEntries.IEC60870_5_104;
            // With 104 the fixed sizes win whatever the boxes show. int.Parse needs each box to
            // have an item selected, because with none SettingValue gives an empty string.
            UserEntries.DataLinkAddressSize = Is104 ? (int)IEC104Message_e.LinkAddressSize : int.Parse(SettingValue(DataLinkAddressSizeComboBox));
            UserEntries.CommonAddressSize = Is104 ? (int)IEC104Message_e.CommonAddressSize : int.Parse(SettingValue(CommonAddressSizeComboBox));
            UserEntries.ObjectAddressSize = Is104 ? (int)IEC104Message_e.ObjectAddressSize : int.Parse(SettingValue(ObjectAddressSizeComboBox));
            UserEntries.CauseOfTransmissionSize = Is104 ? (int)IEC104Message_e.CauseOfTransmissionSize : int.Parse(SettingValue(CauseOfTransmissionSizeComboBox));
        }

        // One check box per ASDU type, under the label of its group, in columns
        //
        private void InitEventSelection()
        {
            string[] GroupNames = { "Monitor direction", "Control direction", "System", "Parameter", "File" };
            // There is one more start than group names. Each group runs from its start up to, not
            // including, the next one, so "Monitor direction" covers 1 to 44.
            int[] GroupStarts = { 1, 45, 70, 110, 120, 128 };
            List<ASDUEvent_t> Entries = new List<ASDUEvent_t>();
            int RowHeight = 24, ColumnWidth = 178, Row = 0, Column = 0;

            EventSelectionGroupBox = AddGroupBox(IECForm, (int)IECFormComponents_e.EventSelectionGroupBox_X, (int)IECFormComponents_e.EventSelectionGroupBox_Y,
                                                 (int)IECFormComponents_e.EventSelectionGroupBox_Width, (int)IECFormComponents_e.EventSelectionGroupBox_Height, "Events logged");
            // Rows per column are counted below 30 pixels of title and margin. A height of 330
            // would give 12.
            int Rows = ((int)IECFormComponents_e.EventSelectionGroupBox_Height - 30) / RowHeight;
            for (int Group = 0; Group < GroupNames.Length; Group++)
            {
                // Only numbers defined in ASDUTypes_e get a box.
                ASDUTypes_e[] Types = Enumerable.Range(GroupStarts[Group], GroupStarts[Group + 1] - GroupStarts[Group])
                                                .Where(Type => Enum.IsDefined(typeof(ASDUTypes_e), Type)).Select(Type => (ASDUTypes_e)Type).ToArray();
                // A group that fits in a column is not split
                if (Row > 0 && Row + 1 + Types.Length > Rows)
                {
                    Column++;
                    Row = 0;
                }
                // The label sits 3 pixels lower and the check boxes 10 pixels further in, so the
                // boxes stand indented under it.
                Label Lab = Add<Label>(EventSelectionGroupBox, 10 + Column * ColumnWidth, 25 + 3 + Row++ * RowHeight, ColumnWidth, GroupNames[Group]);
                Lab.Font = new Font(Font, FontStyle.Bold);
                // Label entries have no ASDUType or check box, and IsEventSelected passes over
                // them.
                Entries.Add(new ASDUEvent_t { IsLabel = true, Lab = Lab, LabText = GroupNames[Group], EntriesThisGroup = Types.Length });
                foreach (ASDUTypes_e Type in Types)
                {
                    // A group longer than a whole column still breaks here.
                    if (Row == Rows)
                    {
                        Column++;
                        Row = 0;
                    }
                    CheckBox CB = Add<CheckBox>(EventSelectionGroupBox, 20 + Column * ColumnWidth, 25 + Row++ * RowHeight, ColumnWidth - 10, Type.ToString());
                    // Each type is a setting under its own name, and is logged by default.
                    Entries.Add(new ASDUEvent_t { ASDUType = Type, CB = AddSetting(CB, Type.ToString(), "True", Value => { }) });
                }
            }
            ASDUEvents = Entries.ToArray();
        }

        #endregion IEC view

        #region Settings

        private static T Add<T>(Control Parent, int X, int Y, int Width, string Text) where T : Control, new()
        {
            T Item = new T();

            Item.Location = new Point(X, Y);
            Item.Width = Width;
            Item.Text = Text;
            Parent.Controls.Add(Item);
            return Item;
        }

        private static GroupBox AddGroupBox(Control Parent, int X, int Y, int Width, int Height, string Text)
        {
            GroupBox Box = Add<GroupBox>(Parent, X, Y, Width, Text);
            Box.Height = Height;
            return Box;
        }

        private static Panel AddPanel(Control Parent, int X, int Y, int Width, string Text)
        {
            Panel Choice = Add<Panel>(Parent, X, Y, Width, "");
            Choice.Height = (int)FormDimensions_e.ShortenHeight;
            Add<Label>(Choice, (int)IECFormComponents_e.IECSinglePointReportingLabel_X, 3, 170, Text);
            return Choice;
        }

        // A number setting: text that does not parse keeps the value it had
        //
        private TextBox AddNumber(Control Parent, int LabelX, int X, int Y, int Width, string LabelText, string Name, int Start, Func<int> Get, Action<int> Set)
        {
            // The label sits 3 pixels lower to line its text up with the box, and it ends 5 pixels
            // before the box.
            Add<Label>(Parent, LabelX, Y + 3, X - LabelX - 5, LabelText);
            // Text that does not parse applies the current value again, so the setting keeps what
            // it had.
            TextBox Box = AddSetting(Add<TextBox>(Parent, X, Y, Width, ""), Name, Start.ToString(), Value => Set(Utilities.IntConvertWithDefault(Value, Get())));
            // On leaving, the box shows the value in effect, so text that did not parse is
            // replaced by the kept number.
            Box.Leave += (s, e) => Box.Text = Get().ToString();
            // OpenConfiguration uses this getter to show the applied value after a file is read.
            NumberBoxes[Box] = Get;
            return Box;
        }

        private ComboBox AddChoice(Control Parent, int LabelX, int X, int Y, int Width, string LabelText, string Name, string[] Items, string Start, Action<string> Apply)
        {
            Add<Label>(Parent, LabelX, Y + 3, X - LabelX - 5, LabelText);
            ComboBox Box = Add<ComboBox>(Parent, X, Y, Width, "");
            // Only listed items can be chosen, so SettingValue gives an item text or an empty
            // string.
            Box.DropDownStyle = ComboBoxStyle.DropDownList;
            Box.Items.AddRange(Items);
            return AddSetting(Box, Name, Start, Apply);
        }

        // A setting shows its start value and applies it; each later change is applied too, unless communication runs
        //
        private T AddSetting<T>(T Setting, string Name, string Start, Action<string> Apply) where T : Control
        {
            EventHandler Changed = (s, e) => SettingChanged(Setting, Apply);

            // Names must be unique across both views. A repeated name replaces the earlier control
            // here and in the file, while StartValues keeps both.
            Settings[Name] = Setting;
            StartValues[Setting] = Start;
            // This is shown before any handler is attached, so building the views raises no
            // SettingChanged. Apply is called directly instead.
            ShowSetting(Setting, Start);
            // Tag must hold the start value before the first change, because SettingChanged
            // compares against it.
            Setting.Tag = Start;
            // This runs while the views are only partly built, so an Apply must cope with controls
            // that are still null, as ApplyAddressSizes does.
            Apply(Start);
            // A radio button is the setting for its whole pair. Checking the other button clears
            // this one and raises its CheckedChanged.
            if (Setting is ComboBox)
                (Setting as ComboBox).SelectedIndexChanged += Changed;
            else if (Setting is CheckBox)
                (Setting as CheckBox).CheckedChanged += Changed;
            else if (Setting is RadioButton)
                (Setting as RadioButton).CheckedChanged += Changed;
            else
                Setting.TextChanged += Changed;
            return Setting;
        }

        // The last value applied stands in Tag, so that a refused change can be put back
        //
        private void SettingChanged(Control Setting, Action<string> Apply)
        {
            string Value = SettingValue(Setting);

            // ShowSetting below raises the change event again with the old value. This equality
            // makes that second call return at once, and it also skips values shown that equal the
            // one already applied.
            if (Value == (string)Setting.Tag)
                return;
            // While communication runs, a change is refused and the control is put back to the
            // value last applied, held in Tag.
            if (Utilities.CannotDoThisWhileRunning())
            {
                ShowSetting(Setting, (string)Setting.Tag);
                return;
            }
            Setting.Tag = Value;
            Apply(Value);
        }

        private static string SettingValue(Control Setting)
        {
            if (Setting is ComboBox)
                return Convert.ToString(((ComboBox)Setting).SelectedItem);
            if (Setting is CheckBox)
                return ((CheckBox)Setting).Checked.ToString();
            if (Setting is RadioButton)
                return ((RadioButton)Setting).Checked.ToString();
            return Setting.Text;
        }

        // A value that is no choice of a list is not shown; a radio button is cleared by checking the other one of its panel
        //
        private static void ShowSetting(Control Setting, string Value)
        {
            if (Setting is ComboBox)
            {
                // A start or file value outside the list leaves the current selection as it is.
                if (((ComboBox)Setting).Items.Contains(Value))
                    ((ComboBox)Setting).SelectedItem = Value;
            }
            else if (Setting is CheckBox)
                ((CheckBox)Setting).Checked = (Value == "True");
            else if (Setting is RadioButton)
                (Value == "True" ? (RadioButton)Setting : Setting.Parent.Controls.OfType<RadioButton>().First(Other => Other != Setting)).Checked = true;
            else
                Setting.Text = Value;
        }

        private void ShowStartValues()
        {
            foreach (KeyValuePair<Control, string> Start in StartValues)
                ShowSetting(Start.Key, Start.Value);
        }

        #endregion Settings

        #region Configuration files

        // Every setting of both views, the event selection and the controlled points
        //
        internal void SaveConfiguration(string FileName)
        {
            using (StreamWriter sw = new StreamWriter(FileName))
            {
                XMLSupport.StartFile(sw, ConfigFileRoot);
                foreach (KeyValuePair<string, Control> Setting in Settings)
                {
                    // ButtonBase covers check boxes and radio buttons. OpenConfiguration reads
                    // these back as a self-closing element when set.
                    if (Setting.Value is ButtonBase)
                        XMLSupport.WriteBooleanElement(sw, Setting.Key, SettingValue(Setting.Value) == "True");
                    else
                        XMLSupport.WriteElement(sw, Setting.Key, SettingValue(Setting.Value));
                }
                // Controlled points follow the settings, inside the same root element.
                Controlled.SaveXMLInformation(sw);
                XMLSupport.CloseFile(sw, ConfigFileRoot);
            }
            // This is set only after the file is written and closed.
            ConfigFileName = FileName;
            RememberFile(FileName);
        }

        // What the file does not name keeps its start value, except that a check box or radio button stands in it only when set
        //
        internal void OpenConfiguration(string FileName)
        {
            string Token = "", Value = "";
            Control Setting;
            Func<int> Get;

            // This is checked before anything is reset, so a refused open leaves every setting as
            // it was.
            if (Utilities.CannotDoThisWhileRunning())
                return;
            if (!File.Exists(FileName))
            {
                Utilities.LocalMessageBox("Cannot find " + FileName, "Open");
                return;
            }
            // Resetting first means anything the file leaves out keeps its start value.
            ShowStartValues();
            // Check boxes and radio buttons are then cleared, since the file holds an element only
            // for those set. An event check box whose start is "True" stays off unless the file
            // names it.
            foreach (Control Item in Settings.Values.Where(Item => Item is ButtonBase))
                ShowSetting(Item, "False");
            Controlled.Clear();

            using (StreamReader sr = new StreamReader(FileName))
            {
                while (XMLSupport.GetString(sr, ref Token))
                {
                    // A controlled row element carries attributes, so its start tag is followed by
                    // a space. ReadXMLRow reads the rest of it.
                    if (Token == "<ControlledRow ")
                        Controlled.ReadXMLRow(sr);
                    else if (Token.EndsWith("/>") && Settings.TryGetValue(Token.Substring(1, Token.Length - 3), out Setting))
                        ShowSetting(Setting, "True");
                    else if (Token.StartsWith("<") && Settings.TryGetValue(Token.Trim('<', '>'), out Setting) && XMLSupport.GetString(sr, ref Value))
                    {
                        // Showing the value raises the change event, which applies it.
                        ShowSetting(Setting, Value);
                        // A number box then shows the value in effect, not the text from the file.
                        if (Setting is TextBox && NumberBoxes.TryGetValue((TextBox)Setting, out Get))
                            Setting.Text = Get().ToString();
                    }
                }
            }
            // This is set only after the whole file is read, so a failed read keeps the previous
            // name.
            ConfigFileName = FileName;
            RememberFile(FileName);
        }

        // The parent items Config Files and Message Files come here too: they only open their menu
        //
        private void OpenToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (((ToolStripMenuItem)sender).HasDropDownItems)
                return;

            OpenFileDialog Dialog = new OpenFileDialog();
            Dialog.Filter = ConfigFileFilter;
            if (Dialog.ShowDialog() == DialogResult.OK)
                OpenConfiguration(Dialog.FileName);
        }

        private void SaveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // This is null before any open or save and after New, so Save then asks for a name.
            if (ConfigFileName == null)
                SaveAsToolStripMenuItem_Click(sender, e);
            else
                SaveConfiguration(ConfigFileName);
        }

        private void SaveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog Dialog = new SaveFileDialog();
            Dialog.Filter = ConfigFileFilter;
            if (Dialog.ShowDialog() == DialogResult.OK)
                SaveConfiguration(Dialog.FileName);
        }

        private void NewToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Utilities.CannotDoThisWhileRunning() ||
                Utilities.LocalMessageBox("Return every setting to its start value and empty both grids?", "New", "OK", "Cancel") != DialogResult.OK)
                return;

            // Unlike OpenConfiguration, buttons return to their own start values, so the event
            // check boxes are set again.
            ShowStartValues();
            Controlled.Clear();
            Controlling.Reset();
            // The next Save asks for a file name.
            ConfigFileName = null;
        }

        private void ReloadRememberedFile(object sender, EventArgs e)
        {
            // The item's text is the full path RememberFile put there.
            OpenConfiguration(((ToolStripMenuItem)sender).Text);
        }

        // The most recently opened or saved files stand under File, newest first; null only shows them
        //
        private void RememberFile(string FileName)
        {
            List<string> Names = new List<string>();

            // The full path is kept, so one file reached by different relative names is remembered
            // once.
            if (FileName != null)
                Names.Add(Path.GetFullPath(FileName));
            // CreateSubKey opens the key under the current user, creating it on first use.
            using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(RememberedFilesKey))
            {
                for (int i = 0; i < (int)MiscParameters_e.RememberedFiles; i++)
                {
                    string Name = Key.GetValue("File" + i) as string;
                    // Stored names follow the new one in their stored order, each once. With three
                    // slots, [A, B, C] and opening B gives [B, A, C], then opening D gives [D, B,
                    // A].
                    if (Name != null && !Names.Contains(Name))
                        Names.Add(Name);
                }
                // Only the first RememberedFiles names are written back, so the oldest beyond that
                // drops off. RememberedNamesToolStripMenuItem must hold at least that many items.
                for (int i = 0; i < (int)MiscParameters_e.RememberedFiles; i++)
                {
                    if (i < Names.Count)
                        Key.SetValue("File" + i, Names[i]);
                    RememberedNamesToolStripMenuItem[i].Text = i < Names.Count ? Names[i] : "";
                    RememberedNamesToolStripMenuItem[i].Visible = i < Names.Count;
                }
            }
        }

        #endregion Configuration files
    }
}
