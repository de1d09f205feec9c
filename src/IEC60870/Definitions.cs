/*
 * Holds the shared constants and plain data types of an IEC 60870-5-101/104 tool: layout
 * coordinates for its Windows Forms views, protocol codes, bit masks and octet offsets, license
 * and state enums, and structs that carry a parsed frame. A frame is kept in IECMessage_t as raw
 * header and data bytes plus one ASDUInformation_t per information object. Several layout members
 * are computed from others, so moving one box moves those placed relative to it. Many enums are
 * read as plain numbers through int casts, and some give two names one value, whose meaning then
 * depends on context.
 */
using System;
using System.Resources;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace IEC60870
{
  /*****************************************************************************/
  public enum FormDimensions_e
  {
    /// <summary>
    /// NarrowWidth, ShortenHeight and MenuStripYLocation all equal 30; that suits int use such as
    /// T2_Y, but Enum.ToString on 30 may return any of the three names.
    /// </summary>
    NarrowWidth = 30,
    ShortenHeight = 30,
    MenuStripYLocation = 30,
    StatusBarYDelta = 75,
    FormBorderSize = 20,
    TextBoxHeight = 20,
    StartupWindowWidth = 1600,
    StartupWindowHeight = 900
  }

  /*****************************************************************************/
  /*****************************************************************************/
  public enum EventComponents_e
  {
    EventLog_X = 10,
    EventLog_Y = 20,
  }
  /*****************************************************************************/
  /*****************************************************************************/
  public enum MessagesComponents_e
  {
    /// <summary>
    /// Statistic boxes come in pairs 60 apart, controlling at 120 and 180 and controlled at 370 and
    /// 430, each 50 wide; each label sits 100 left of its first box, as 20 to 120.
    /// </summary>
    StatisticsTextBox_Width = 50,
    CommStatistics_Y = 20,
    ControllingLabel_X = 20,
    ControlledLabel_X = 270,
    TimeoutLabel_X = 520,
    ControlledGoodTextBox_X = 370,
    ControlledBadTextBox_X = 430,
    ControllingGoodTextBox_X = 120,
    ControllingBadTextBox_X = 180,
    TimeoutTextBox_X = 620,
    M_X = 10,
    M_Y = 50,
  }
  /*****************************************************************************/
  /*****************************************************************************/
  public enum IECFormComponents_e
  {
    /// <summary>
    /// Two columns: the 104 and 101 boxes at X 10 and 650 wide end at 660, and the controlled and
    /// controlling boxes start at X 680, leaving a 20-unit gap.
    /// </summary>
    IEC104GroupBox_X = 10,
    IEC104GroupBox_Y = 10,
    IEC104GroupBoxWidth = 650,
    IEC104GroupBoxHeight = 140,
    IEC101GroupBox_X = 10,
    IEC101GroupBox_Y = 170,
    IEC101GroupBoxWidth = 650,
    IEC101GroupBoxHeight = 190,
    IECControlledGroupBox_X = 680,
    IECControlledGroupBox_Y = IEC104GroupBox_Y,
    IECControlledGroupBoxWidth = 600,
    IECControlledGroupBoxHeight = 260,
    IECControllingGroupBox_X = IECControlledGroupBox_X,
    /// <summary>
    /// Derived: 10 + 260 + 10 = 280, a 10-unit gap below the controlled box; X aliases the
    /// controlled box's X.
    /// </summary>
    IECControllingGroupBox_Y = IECControlledGroupBox_Y + IECControlledGroupBoxHeight + 10,
    IECControllingGroupBoxWidth = 600,
    IECControllingGroupBoxHeight = 80,

    EventSelectionGroupBox_X = 10,
    /// <summary>
    /// Derived: 170 + 190 + 10 = 370, following the bottom of the 101 box; width 1270 from X 10
    /// ends at 1280, where the 680 + 600 column ends.
    /// </summary>
    EventSelectionGroupBox_Y = IEC101GroupBox_Y + IEC101GroupBoxHeight + 10,
    EventSelectionGroupBox_Height = 350,
    EventSelectionGroupBox_Width = 1270,

    TLabel_X = 20,
    TTextBox_X = 180,
    T1_Y = 30,

    /// <summary>
    /// T rows step by ShortenHeight: T1 30, T2 60, T3 90. The (int) cast is required because a
    /// member of another enum is not implicitly an int inside this initializer.
    /// </summary>
    T2_Y = IECFormComponents_e.T1_Y + (int)FormDimensions_e.ShortenHeight,
    T3_Y = T2_Y + (int)FormDimensions_e.ShortenHeight,
    TMAXTextBoxWidth = 50,
    MaxLabel_X = 260,
    MaxTextBox_X = 420,
    MaxXmt_Y = 30,
    MaxRcv_Y = 60,

    IEC101SizeLabel_X = 20,
    IEC101SizeComboBox_X = 220,
    IEC101DataLinkSize_Y = 30,
    IEC101DataLink_Y = 30,
    IEC101CommonSize_Y = 60,
    IEC101ObjectSize_Y = 90,
    IEC101CauseSize_Y = 120,

    IEC101ResponseTimeoutTextBox_X = 220,
    IEC101ResponseTimeoutTextBox_Y = 150,
    IEC101ResponseTimeoutLabel_X = 20,
    IEC101ResponseTimeoutLabel_Y = 150,
    IECResponseTimeoutTextBoxWidth = 120,

    IEC101OptionsLabel_X = 360,
    IEC101OptionsData_X = 460,

    IEC101BalancedMode_Y = 60,
    IEC101ShortAck_Y = 90,
    IEC101DirFlag_Y = 120,

    IEC101DataLinkLabel_X = 20,
    IEC101DataLinkLabel_Y = 30,
    IEC101dDataLinkTextBox_X = 220,
    IEC101DataLinkTextBox_Y = 30,

    IECPeriodicLabel_X = 20,
    IECBackgroundLabel_X = 20,
    IECPeriodicTextBox_X = 220,
    IECBackgroundTextBox_X = 220,
    IECPeriodic_Y = 30,
    IECBackground_Y = 60,
    IECControlledDataLinkTextBoxWidth = 50,
    IECPeriodTextBoxWidth = 50,

    IECDeadbandLabel_X = 20,
    IECDeadbandLabel_Y = 90,
    IECDeadbandTextBox_X = 220,
    IECDeadbandTextBox_Y = 90,

    IECEventTimeFormatLabel_X = 20,
    IECEventTimeFormatLabel_Y = 120,
    IECEventTimeComboBox_X = 150,
    IECEventTimeComboBox_Y = 120,
    IECReportSinglePointPanel_X = 10,
    IECReportSinglePointPanel_Y = 180,
    IECBackgroundClassPanel_X = 10,
    IECBackgroundClassPanel_Y = 210,
    IECSinglePointsPacked_X = 370,
    IECSinglePointsPacked_Y = 10,
    IECSinglePointsNotPacked_X = 190,
    IECSinglePointsNotPacked_Y = 10,
    IECReportSinglePointPanel_Height = 40,
    IECReportSinglePointPanel_Width = 560,
    IECBackgroundClassPanel_Height = 40,
    IECBackgroundClassPanel_Width = 560,
    IECSinglePointReportingLabel_X = 10,
    IECSinglePointReportingLabel_Y = 10,
    IECBackgroundClassLabel_X = 10,
    IECBackgroundClassLabel_Y = 10,
    IECBackgroundClass1_X = 190,
    IECBackgroundClass1_Y = 10,
    IECBackgroundClass2_X = 370,
    IECBackgroundClass2_Y = 10,
    IECRequireForControlsLabel_X = 20,
    IECRequireForControlsLabel_Y = 160,
    IECRequireSelectCheckBox_X = 150,
    IECRequireSelectCheckBox_Y = 160,

    IECCounterFreezeComboBox_X = 460,
    IECCounterFreezeComboBox_Y = 30,
    IECCounterFreezeComboBoxLabel_X = 290,
    IECCounterFreezeComboBoxLabel_Y = 30,
    IECCounterFreezeLocalRemoteLabel_X = 300,
    IECCounterRequireInterrogationLabel_X = 300,
    IECCounterFreezeLocalRemoteLabel_Y = 60,
    IECCounterRequireInterrogationLabel_Y = 90,
    IECCounterFreezeLocalRemoteText_X = 460,
    IECCounterFreezeLocalRemoteText_Y = 60,
    IECCounterRequireInterrogationText_X = 460,
    IECCounterRequireInterrogationText_Y = 90,
    IECLocalFreezePeriodLabel_X = 290,
    IECLocalFreezePeriodLabel_Y = 120,
    IECLocalFreezePeriodText_X = 460,
    IECLocalFreezePeriodText_Y = 120,
    /// <summary>
    /// A count, not a coordinate; it equals the number of members of CounterMode_e, four.
    /// </summary>
    IECCounterFreezeOptions = 4,

    IECUseDataLinkConfirmCheckBox_X = 10,
    IECUseDataLinkConfirmCheckBox_Y = 20,
    IECClass12Label_X = 10,
    IECClass12Label_Y = 50,
    IECClass12PeriodTextBox_Length = 30,
    IECFailureLimitTextBox_Length = 30,
  }
  /*****************************************************************************/
  /*****************************************************************************/
  public enum ConfigComponents_e
  {
    CommMediaGroupBoxX = 10,
    CommMediaGroupBoxY = 10,
    CommMediaGroupBoxWidth = 700,
    CommMediaGroupBoxHeight = 200,
    LicenseGroupBoxX = CommMediaGroupBoxX,
    /// <summary>
    /// Derived: 10 + 200 + 10 = 220, so the license box sits 10 below the comm media box with the
    /// same X and the same width of 700.
    /// </summary>
    LicenseGroupBoxY = CommMediaGroupBoxY + CommMediaGroupBoxHeight + 10,
    LicenseGroupBoxWidth = CommMediaGroupBoxWidth,
    LicenseGroupBoxHeight = 200,
    SerialX = 90,
    BaudRateLabelX = 270,
    SerialandTCPY = 20,
    TCPX = 10,
    ControllingX = 10,
    ControllingY = SerialandTCPY + 70,
    ControlledX = 10,
    ControlledY = ControllingY + 30,
    IPAddressLabelX = 140,
    IPPortLabelX = 10,
    IPAddressLabelY = SerialandTCPY + 40,
    IPPortLabelY = IPAddressLabelY + 90,
    IPAddressTextBoxLength = 150,
    IPPortTextBoxLength = 50,
    ComPortLabelX = 360,
    ComPortTextBoxLength = 100,

    LicenseStatusLabelX = 10,
    LicenseStatusLabelY = 30,
    LicenseInfoLabelX = 10,
    LicenseInfoLabelY = 60,
    /// <summary>
    /// Info boxes step 100 from X 130 to 530; the first four are 90 wide, leaving 10 between, and
    /// the fifth, 150 wide, ends at 680 inside the 700-wide box.
    /// </summary>
    LicenseInfoTextBox1X = LicenseInfoLabelX + 120,
    LicenseInfoTextBox2X = LicenseInfoLabelX + 220,
    LicenseInfoTextBox3X = LicenseInfoLabelX + 320,
    LicenseInfoTextBox4X = LicenseInfoLabelX + 420,
    LicenseInfoTextBox5X = LicenseInfoLabelX + 520,
    LicenseInfoTextBox1Width = 90,
    LicenseInfoTextBox2Width = 90,
    LicenseInfoTextBox3Width = 90,
    LicenseInfoTextBox4Width = 90,
    LicenseInfoTextBox5Width = 150,
    LicenseRequestButtonX = LicenseStatusLabelX + 120,
    LicenseRequestButtonY = LicenseInfoLabelY + 40,
    LicenseInstallButtonX = LicenseRequestButtonX + 200,
    LicenseInstallButtonY = LicenseInfoLabelY + 40,

    RevisionHistoryButton_X = 250,
    /// <summary>
    /// Both sit under the license box: button Y 220 + 200 + 25 = 445, label Y 450 at X 20.
    /// </summary>
    RevisionHistoryButton_Y = LicenseGroupBoxY + LicenseGroupBoxHeight + 25,
    ProductReleaseLabelX = LicenseGroupBoxX + 10,
    ProductReleaseLabelY = LicenseGroupBoxY + LicenseGroupBoxHeight + 30,

  }
}
  /*****************************************************************************/
  /*****************************************************************************/
  public enum RandomKeys : uint { A = 0x4328bfe1, B = 0xe43ea790, C = 0x136799aa, D = 0xd89ef27d }
  /// <summary>
  /// Uninitialized is 0, so a field of this type that was never assigned reads as Uninitialized.
  /// </summary>
  public enum LicenseStatus_e { Uninitialized, LicenseValid, NoLicenseFile, InvalidLicenseFile, LicenseExpired, InvalidChangeOfDate, ProductNotLicensed, USBRemoved, LicenseValidOnUSB }
  /// <summary>
  /// Distinct bits that combine with OR, e.g. DNP | IEC = 0x09, and are tested with &amp;; without
  /// a Flags attribute, ToString on 9 gives "9".
  /// </summary>
  public enum LicenseFlags_e { DNP = 0x01, MSTP = 0x02, MSTPTools = 0x04, IEC = 0x08 }
  /*****************************************************************************/
  /*****************************************************************************/
  internal struct SavedMessages_t
  {
    public bool Shown;
    public int FirstIndexIntoRichTextBox;
    public int LastIndexIntoRichTextBox;
    public RichTextBox Rtb;
    public SavedMessageType_e mt;
    public int DataLength;
    public DateTime ArrivalTime;
    public byte[] Data;
  }

  /*****************************************************************************/
  /// <summary>
  /// IEC 60870-5-101/104 type identifications; Undefined marks a type not yet known.
  /// </summary>
  public enum ASDUTypes_e
  {
    /// <summary>
    /// Undefined is 0, the default of a new struct field; codes 22 to 29 and 41 to 44 have no
    /// member, so casting them yields an unnamed value.
    /// </summary>
    Undefined = 0,
    M_SP_NA_1 = 1, M_SP_TA_1 = 2, M_DP_NA_1 = 3, M_DP_TA_1 = 4, M_ST_NA_1 = 5, M_ST_TA_1 = 6, M_BO_NA_1 = 7, M_BO_TA_1 = 8,
    M_ME_NA_1 = 9, M_ME_TA_1 = 10, M_ME_NB_1 = 11, M_ME_TB_1 = 12, M_ME_NC_1 = 13, M_ME_TC_1 = 14, M_IT_NA_1 = 15, M_IT_TA_1 = 16,
    M_EP_TA_1 = 17, M_EP_TB_1 = 18, M_EP_TC_1 = 19, M_PS_NA_1 = 20, M_ME_ND_1 = 21,
    /// <summary>
    /// Codes 30 to 40 are the forms with a seven-octet time tag, the range IECMessageType_e bounds
    /// with FirstSevenOctetTimeASDU and HighestMonitoredASDU.
    /// </summary>
    M_SP_TB_1 = 30, M_DP_TB_1 = 31, M_ST_TB_1 = 32, M_BO_TB_1 = 33, M_ME_TD_1 = 34, M_ME_TE_1 = 35, M_ME_TF_1 = 36, M_IT_TB_1 = 37,
    M_EP_TD_1 = 38, M_EP_TE_1 = 39, M_EP_TF_1 = 40,
    /// <summary>
    /// Alias of M_EP_TF_1 (40) for range tests; as two names share 40, ToString on it may return
    /// either.
    /// </summary>
    HighestInformationASDUInMonitorDirection = M_EP_TF_1,
    C_SC_NA_1 = 45, C_DC_NA_1 = 46, C_RC_NA_1 = 47, C_SE_NA_1 = 48, C_SE_NB_1 = 49, C_SE_NC_1 = 50, C_BO_NA_1 = 51,
    M_EI_NA_1 = 70,
    C_IC_NA_1 = 100, C_CI_NA_1 = 101, C_RD_NA_1 = 102, C_CS_NA_1 = 103, C_TS_NA_1 = 104, C_RP_NA_1 = 105, C_CD_NA_1 = 106, C_TS_TA_1 = 107,
    P_ME_NA_1 = 110, P_ME_NB_1 = 111, P_ME_NC_1 = 112, P_AC_NA_1 = 113,
    F_FR_NA_1 = 120, F_SR_NA_1 = 121, F_SC_NA_1 = 122, F_LS_NA_1 = 123, F_AF_NA_1 = 124, F_SG_NA_1 = 125, F_DR_TA_1 = 126, F_SC_NB_1 = 127
  }
  /*****************************************************************************/
  /// <summary>
  /// Causes of transmission; 20 to 36 follow the qualifier of interrogation, and the negative
  /// confirm bit (0x40) is ORed on by the callers.
  /// </summary>
  public enum CauseOfTransmission_e
  {
    /// <summary>
    /// Example: an activation confirm is 7, and with the negative bit 0x40 it goes out as 0x47.
    /// </summary>
    Periodic = 1, BackgroundScan = 2, Spontaneous = 3, Initialized = 4, Requested = 5, Activation = 6, ActivationConfirm = 7,
    Deactivation = 8, DeactivationConfirm = 9, ActivationTermination = 10, CausedByRemoteCommand = 11, CausedByLocalCommand = 12, FileTransfer = 13,
    /// <summary>
    /// Implicit numbering: Group n Interrogation is 20 + n, so Group16Interrogation is 36; QOI_e
    /// uses the same numbers, so a QOI value equals the cause of its replies.
    /// </summary>
    StationInterrogation = 20, Group1Interrogation, Group2Interrogation, Group3Interrogation, Group4Interrogation, Group5Interrogation,
    Group6Interrogation, Group7Interrogation, Group8Interrogation, Group9Interrogation, Group10Interrogation, Group11Interrogation,
    Group12Interrogation, Group13Interrogation, Group14Interrogation, Group15Interrogation, Group16Interrogation,
    /// <summary>
    /// CounterInterrogation is 37 and CounterGroup n Interrogation 37 + n, up to 41, so a QCC_e
    /// request of 1 to 4 maps to 37 + n and the general request 5 maps to 37.
    /// </summary>
    CounterInterrogation = 37, CounterGroup1Interrogation, CounterGroup2Interrogation, CounterGroup3Interrogation, CounterGroup4Interrogation,
    UnknownType = 44, UnknownCause = 45, UnknownCommonAddress = 46, UnknownObjectAddress = 47
  }
  /// <summary>
  /// Qualifier of command: QU in bits 2 to 6 (pulse), or the step direction in the low two bits.
  /// </summary>
  public enum Command_e { NextStepLower = 1, NextStepHigher = 2, ShortPulse = 4, LongPulse = 8, Persistent = 12 }
  public enum COI_e { LocalPowerSwitchOn = 0, LocalManualReset = 1, RemoteReset = 2 }
  /// <summary>
  /// Acknowledge file or section qualifier: the low nibble says what is acknowledged, the high
  /// nibble why a transfer failed.
  /// </summary>
  public enum AFQ_e
  {
    /// <summary>
    /// Read the parts with &amp; 0x0f and &amp; 0xf0: 0x24 is NegativeSectionTransfer with
    /// ChecksumFailed. The high-nibble codes repeat in SCQ_e.
    /// </summary>
    NotUsed = 0, PositiveFileTransfer = 1, NegativeFileTransfer = 2, PositiveSectionTransfer = 3, NegativeSectionTransfer = 4,
    MemoryNotAvailable = 0x10, ChecksumFailed = 0x20, UnexpectedService = 0x30, UnexpectedFileName = 0x40, UnexpectedSectionName = 0x50
  }
  public enum CommState_e { Inactive, Listening, ConnectedFrom, ConnectedTo, SerialActive, Eavesdropping }
  /// <summary>
  /// Counter acquisition modes A to D of IEC 60870-5-101 section 7.4.12, in the order of the IEC view's choice.
  /// </summary>
  public enum CounterMode_e { ModeA, ModeB, ModeC, ModeD }
  /*****************************************************************************/
  public struct Flags_t
  {
    /// <summary>
    /// SL1 to SL3, SIE and SRD have bits of the same names in SPE_e, CL1 to CL3 in OCI_e, and LPC
    /// and POP in QPM_e.
    /// </summary>
    public bool BL, SB, NT, IV, EI, CY, T, Threshold, LowLimit, HighLimit, LPC, POP, MCD, GS, SL1, SL2, SL3, SIE, SRD, CL1, CL2, CL3, GC, CYForced, CA, OV;
    public int TotalsSeqNo;
  }
  public struct FileInfo_t
  {
    public NameAndSize_t File;
    public NameAndSize_t Section;
    public byte Checksum;
  }
  /*****************************************************************************/
  public struct ASDUInformation_t
  {
    /// <summary>
    /// Value and FloatValue side by side let integer and floating point readings share one struct;
    /// which one holds the reading follows from the ASDU type.
    /// </summary>
    public int ObjectAddress;
    public int Value;
    public float FloatValue;
    public int Qualifier;
    public int Length;
    public Flags_t Flags;
    public IECTime_t EventTime;
    public IECTime_t QueryLogRangeStartTime;
    public FileInfo_t FileInfo;
  }
  /*****************************************************************************/
  public enum OperationalMode_e { Controlling, Controlled, Inactive, Listen }
  internal enum SavedMessageType_e {Controlling, Controlled, Text}
  public enum ListeningState_e { Listening, Connected, Uninitialized };
  internal enum MiscParameters_e
  {
      MaxSleepMessages = 500,
      RememberedFiles = 3,
      NumberOfSavedMessages = 500,
      InputBufferSize = 300,
      MinMessages = 50
  };
  /*****************************************************************************/
  public enum TCPParameters_e
  {
      /// <summary>
      /// 2404 is the registered IEC 60870-5-104 TCP port; IEC104Message_e.DefaultIPPort repeats it.
      /// </summary>
      IPPort = 2404,
      MaxEavesdropEntries = 1000
  }
  /*****************************************************************************/
  /*****************************************************************************/
  public struct SavedEavesdropMessage_t
  {
        public int  SourceIP;
        public int SourcePort;
        public int Length;
        public byte[] Data;
        public DateTime ArrivalTime;
  }
  /*****************************************************************************/
  /*****************************************************************************/
  internal enum NetworkEquates
  {
    /// <summary>
    /// Byte offsets into a raw IPv4 header (source at 12, destination at 16, protocol at 9) and
    /// into a TCP header (ports at 0 and 2); the protocol numbers are 6 for TCP and 17 for UDP.
    /// </summary>
    MinimumIPHeaderLength = 60,
    MaxReceivePacketSize = 4096,
    /// <summary>
    /// The header length is the low nibble of octet 0 in 32-bit words, so the TCP header starts at
    /// (octet 0 &amp; 0x0f) * 4; 0x45 gives 20.
    /// </summary>
    IPHeaderLengthOffset = 0,
    IPHeaderLengthlength = 1,
    TotalLengthOffset = 2,
    TotalLengthSize = 2,
    SourceIPOffset = 12,
    SourceIPLength = 4,
    DestIPOffset = 16,
    DestIPLength = 4,
    ProtocolOffset = 9,
    ProtocolLength = 1,
    SourcePortTCPOffset = 0,
    SourcePortTCPLength = 2,
    DestPortTCPOffset = 2,
    DestPortTCPLength = 2,
    /// <summary>
    /// TCP header length is the high nibble of octet 12 in 32-bit words, and flag bits fill the
    /// rest of octets 12 and 13; 0x50 at 12 gives a 20-byte header.
    /// </summary>
    FlagsTCPOffset = 12,
    FlagsTCPLength = 2,
    EthernetHeaderSize = 8,
    ProtocolTCP = 0x06,
    ProtocolUDP = 0x11
  }
  /*****************************************************************************/
  public enum ParseStatus_e  {  OK, NoMessageYet, BadNR  }
  /*****************************************************************************/
  public enum T1Response_e  { StartDT_Con, StopDT_Con, TestFR_Con, Nothing }
  public enum WorkerProgressCodes { GotAMessage, Timer, BadNR, Exiting };
  /*****************************************************************************/
  public enum PointListDatagridComponents_e  { DataLinkAddressColumnIndex = 0, CommonAddressColumnIndex, ObjectAddressColumnIndex, ASDUTypeColumnIndex, CauseColumnIndex, ValueColumnIndex, FlagsColumnIndex, TimeColumnIndex, NumberOfColumns, ASDUTypeMinimumWidth = 150, TimeColumnMinimumWidth = 200, CauseMinimumWidth = 150, FlagsMinimumWidth = 150, ColumnMinimumWidth = 75, SelectRowTimer = 5, MaxPoints=1000};
  /*****************************************************************************/
  public enum TransmitType_e { FixedLength, Class1, Class2, Types };

  /*****************************************************************************/
  public enum IEC101Message_e
  {
    /// <summary>
    /// Fixed frame: 0x10, control, link address, checksum, 0x16, hence control at 1 and address at
    /// 2 with a one-octet address. Example 10 49 01 4A 16, where 0x4A is 0x49 + 0x01 modulo 256.
    /// </summary>
    FixedLengthMessageStartCharacter = 0x10,
    /// <summary>
    /// Variable frame opens 68 L L 68, four header octets, so length sits at 1 and control at 4; L
    /// counts control through the last data octet, so the frame is L + 6 octets.
    /// </summary>
    VariableLengthMessageStartCharacter = 0x68,
    AckStartCharacter = 0xe5,
    AckNotUsedStartCharacter = 0xa4,
    OffsetToFixedMessageLinkAddress = 2,
    OffsetToFixedLengthControlOctet = 1,
    OffsetToVariableLengthControlOctet = 4,
    VariableHeaderLength = 4,
    OffsetToVariableLength = 1,
    MessageTrailerCharacter = 0x16,
    ResponseTimeout = 2,

    ConfirmationTimeout = 5,
    DefaultBaudRate = 9600
  };
  /*****************************************************************************/
  /*****************************************************************************/
  public enum IEC104Message_e
  {
    /// <summary>
    /// A 104 frame is 0x68, the length of the rest, then four control octets from offset 2. Example
    /// 68 04 07 00 00 00: length 4, first control octet 0x07 = Control_StartDT_Ack |
    /// MessageType_Control.
    /// </summary>
    Offset_Header = 0,
    Header_Value = 0x68,
    Offset_Length = 1,
    /// <summary>
    /// Sequence numbers are 15-bit, shifted left one bit, low octet first: a send count of 5 is
    /// stored 0x0A 0x00, and the receive count is (octet 4 + 256 × octet 5) / 2.
    /// </summary>
    Offset_SendSequence = 2,
    Offset_ReceiveSequence = 4,

    MessageType_Supervisory = 0x1,
    MessageType_Control = 0x3,
    MessageType_Mask = 0x3,
    Control_TestFR_Con = 0x80,
    Control_TestFR_Ack = 0x40,
    Control_StopDT_Con = 0x20,
    Control_StopDT_Ack = 0x10,
    Control_StartDT_Con = 8,
    Control_StartDT_Ack = 4,

    /// <summary>
    /// 104 carries no link address; common address 2 and cause 2 octets, plus type and qualifier,
    /// make the six-octet identifier of IECData_e.IECMessageHeaderLength.
    /// </summary>
    LinkAddressSize = 0,
    CommonAddressSize = 2,
    CauseOfTransmissionSize = 2,
    ObjectAddressSize = 3,
    DefaultIPPort = 2404,
    DefaultSelectTimeout = 2,
    DefaultResponseTimeout = 1,
    DefaultT1 = 15,
    DefaultT2 = 10,
    DefaultT3 = 20,
    DefaultK = 12,
    DefaultW = 8,
  }
  /*****************************************************************************/
  /*****************************************************************************/
  public enum IEC101DataLink_e
  {
    /// <summary>
    /// PRM decides what 0x20 and 0x10 mean: FCB and FCV in a primary frame, ACD in a secondary,
    /// hence FCB and ACD share 0x20. Example 0x73 = PRM | FCB | FCV | 3.
    /// </summary>
    DIR = 0x80,
    PRM = 0x40,
    FCB = 0x20,
    FCV = 0x10,
    ACD = 0x20,

    /// <summary>
    /// The low-nibble code also depends on PRM: 0 is reset of link from a primary but ACK from a
    /// secondary, 9 request link status or NACK; 8 has two names.
    /// </summary>
    FuncCodeMask = 0xf,
    DL_PRM_Func_Reset_Link_States = 0x0,
    DL_PRM_Func_Reset_User = 0x1,
    DL_PRM_Func_Test = 0x2,

    DL_PRM_Func_Confirmed_User_Data = 0x3,
    DL_PRM_Func_Unconfirmed_User_Data = 0x4,
    DL_Secondary_Data_Response = 0x8,
    DL_PRM_Func_Request_Link_States = 0x9,

    /// <summary>
    /// Class polls from a primary: 0x5A is PRM | FCV | class 1, and 0x7A the same with FCB set.
    /// </summary>
    DL_PRM_Func_Class1 = 0xa,
    DL_PRM_Func_Class2 = 0xb,
    DL_Secondary_Func_ACK = 0,
    DL_Secondary_Func_Data = 8,
    DL_Secondary_Func_NACK = 9,
    DL_Secondary_Func_Link_Status = 11

  };
  /*****************************************************************************/
  /*****************************************************************************/
  public enum FROMPrimitiveTypes_e
  {
    /// <summary>
    /// Implicit values restart at ObjectAddress = 2, so ObjectAddress equals ControlByte and
    /// ObjectOffset equals ReceiveSequenceNumber (3); a switch cannot list both names of a pair as
    /// cases.
    /// </summary>
    Length = 0, LinkAddress, ControlByte, ReceiveSequenceNumber, ObjectAddress = 2, ObjectOffset, BitOffset, PointStatus,
    FileNameAvailable, FileName, LastFileNameAvailable, LastFileName, FileLength, NumberSegments, SubscriptAvailable, SubscriptFileName, Status, ACCPTExtensionAvailable,
    ACCPT, FirstFile, LastFile,Subdirectory,FileTransferActive,
  }
  public enum SPI_e { Off = 0, On = 1, Mask = 0x01 }
  /// <summary>
  /// Both 0 and 3 are indeterminate, so a check for a settled state tests two codes; 0x02 &amp;
  /// Mask is On.
  /// </summary>
  public enum DPI_e { Indeterminate = 0, Off = 1, On = 2, Indeterminate2 = 3, Mask = 0x03 }
  public enum SPE_e { GS = 0x01, SL1 = 0x02, SL2 = 0x04, SL3 = 0x08, SIE = 0x10, SRD = 0x20 }
  /// <summary>
  /// State in the low two bits and 0x80 apart; Command_e pulse bits OR in, so On | LongPulse is
  /// 0x0A. RCO_e shares this layout.
  /// </summary>
  public enum DCO_e { Off = 0x01, On = 0x2, Execute = 0x0, Cancel = 0x80 }
  public enum RCO_e { Lower = 0x01, Higher = 0x2, Execute = 0x0, Cancel = 0x80 }
  public enum QOI_e { Inactive = 0, GeneralInterrogation = 20, Group1, Group2, Group3, Group4, Group5,Group6, Group7, Group8, Group9, Group10, Group11, Group12, Group13, Group14, Goup15, Group16}
  /// <summary>
  /// Request in the low six bits, freeze action in the top two: 0x45 &amp; CauseMask is 5, the
  /// general request, and 0x45 &amp; FreezeMask is Freeze. ReadOnly and Inactive are both 0.
  /// </summary>
  public enum QCC_e { Inactive = 0, CauseMask = 0x3f, GeneralInterrogation = 5, Group1 = 1, Group2, Group3, Group4, FreezeMask = 0xc0, ReadOnly = 0, Freeze = 0x40, FreezeAndReset = 0x80, Reset = 0xc0 }
   public enum QRP_e { GeneralReset = 0x01, ResetPendingInformation }
  public enum OCI_e { GC = 0x01, CL1 = 0x2, CL2 = 0x04, CL3 = 0x08 }
  /// <summary>
  /// State in the low two bits (mask 3), flags above: 0x82 is On with the 0x80 bit; no member names
  /// 0x04.
  /// </summary>
  public enum SEP_e { ES=3,Off=1,On=2,EI=8,BL=0x10,SB=0x20,NT=0x40,IV=0x80}
  public enum LSQ_e { FileTransferWithoutDeactivation = 1, FileTransferWithDeactivation, SectionTransferWithoutDeactivation, SectionTransferWithDeactivation }
  public enum SCQ_e
  {
    /// <summary>
    /// Request in the low nibble, error in the high, split by the masks: 0x32 is RequestFile with
    /// UnexpectedService; 3 has no member.
    /// </summary>
    SelectFile = 1, RequestFile = 2, DeleteFile = 4, SelectSection = 5, RequestSection = 6, DeactivateSection = 7, LowOctetMask = 0x0f,
    MemoryNotAvailable = 0x10, ChecksumFailed = 0x20, UnexpectedService = 0x30, UnexpectedFileName = 0x40, UnexpectedSectionName = 0x50, HighOctetMask = 0xf0
  }
  public enum SOF_e { StatusMask = 0x1f, LastFile = 0x20, NameDefinesSubdirectory = 0x40, FileTransferActive = 0x80 }
  public enum SRQ_e { SectionNotReady = 0x80 }
  public enum QPM_e { KPA_Mask = 0x3f, ThresholdValue = 1, SmoothingFactor = 2, LowLimit = 3, HighLimit = 4, LPC = 0x40, POP = 0x80}
  public enum SearchDirection { Up, Down }
  public enum C_e { CallRequest=0x00,FileDirectory=1,OpenFile=2,ReadFile=3,DeleteFile=4}
  public enum DL_e {Reset=0x00,Test=0x02, UnconfirmedData=0x04,ConfirmedData=0x13}
  public enum DataHeader_e { DataLength=2, DataLinkAddress=4,ReceiveSequenceNumber=2,ObjectAddress=2,FileTransferPretext=2,FileNameOffset=7,PLLLength=0x25,PLLFileLengthOffset=0x24,PLLNumberSegmentOffset=0x28,SaveFileNameOffset=0x12}
  public enum File_e { NameLength = 12, NameOctetLength = 6 }

  /*****************************************************************************/
  /*****************************************************************************/
  public struct LastSeqment_t
  {
    public int Length;
    public byte[] Seqment;
    public byte FileCheckSum;
    public byte SegmentCheckSum;
  }
  /*****************************************************************************/
  /*****************************************************************************/
  public struct NameAndSize_t
  {
    public UInt16 Name;
    public UInt32 Length;
  }
  /*****************************************************************************/
  /*****************************************************************************/
  public enum SevenOctetTime_e  { Millisecond = 0, Minute = 2, Hour = 3, Day = 4, Month = 5, Year = 6 }
  /*****************************************************************************/
  /*****************************************************************************/
  public struct IECTime_t
  {
    /// <summary>
    /// Seven-octet times follow SevenOctetTime_e: milliseconds fill octets 0 and 1 low first, so
    /// 0x10 0x27 is 10000 ms, and IECLongTime_t masks the later octets.
    /// </summary>
    public DateTime Time;
    public TimeSpan TimeSpan;
    public bool Defined;
    public bool Valid;
    public bool SevenOctet;
    public bool Summer;
  }
  /*****************************************************************************/
  /*****************************************************************************/
  public enum IECData_e
  {
    MaxControlledStations = 1,
    MaxRecMessages = 500,
    MaxXmtClass1Messages = 50,
    MaxXmtClass2Messages = 10,
    MaxXmtFixedLengthMessages = 5,
    ExternallyAvailableXmitMessages = 50,
    IECMaxMessageLength = 256,
    IECMessageHeaderLength = 6,
    DefaultBackgroundScanValue = 60,
    DefaultLocalFreezeValue = 60,
    DefaultPeriodicScanValue = 10,
    DefaultAnalogDeadbandValue = 10,
    DefaultFailureLimit = 3
  }

  /*****************************************************************************/
  public enum IECMessageType_e
  {
    /// <summary>
    /// Values reuse wire codes, the 104 format bits 0, 1 and 3 and the 101 start octets 0x10, 0x68
    /// and 0xE5; 0x68 also starts every 104 frame, so it cannot tell the protocols apart.
    /// </summary>
    Undefined=-1,
    IEC104_Information = 0,
    IEC104_Control = 0x3,
    IEC104_Supervisory = 0x1,
    IEC101_FixedLength = 0x10,
    IEC101_VariableLength = 0x68,
    IEC101_Ack = 0xe5,
    IEC101_AckNotToBeUsed = 0xa9,
    IEC_Undefined = 0xfe,
    IEC_Error = 0xff,
    FirstSevenOctetTimeASDU = 30,
    HighestMonitoredASDU = 40
  }

  /*****************************************************************************/
  public struct IECMessageScaler_t
  {
    public int DataLength;
    public int HeaderLength;
    public int PostCommonOffset;
    public int PostFirstObjectAddressOffset;
    public int IEC101Length;
    public int ErrorIndexHeader;
    public int ErrorIndexData;
    public int SizeOfFirstASDU;
    public int SizeOfSubsequentASDUs;
    public int OffsetToChecksum;
    public int BasicASDUSize;
    public byte ControlField;
    public byte RunningChecksum;
    public ASDUTypes_e ASDUType;
    public int LinkAdrs, CommonAdrs, FirstObjectAdrs, CountInMessage, ASDUCount;
    public CauseOfTransmission_e CauseOfTransmission;
    public int OriginatorAddress;
    public int nr, ns;
    public IECMessageType_e IECMessageType;
    public bool Controlling;
    public bool SQ;
    public bool InternallyGeneratedMessage;
    public DateTime ArrivalTime;
    public IEC101DataLink_e IEC101DataLinkFunctionCode;
    public bool IEC101DataLinkDIR;
    public bool IEC101DataLinkPRM;
    public bool IEC101DataLinkFCV;
    public bool IEC101DataLinkFCB;
    public bool IEC101DataLinkACD;
  };
  /*****************************************************************************/
  /*****************************************************************************/
  public struct IECMessage_t
  {
    public byte[] IECHeader;
    public byte[] Data;
    public ASDUInformation_t[] ASDUInformation;
    public IECMessageScaler_t S;
  };
namespace IEC60870
{
  /*****************************************************************************/
  /*****************************************************************************/
  public struct ASDUEvent_t
  {
      public ASDUTypes_e ASDUType;
      public bool IsLabel;
      public CheckBox CB;
      public Label Lab;
      public string LabText;
      public int EntriesThisGroup;
  }
}
  /*****************************************************************************/
  /*****************************************************************************/
  public enum InformationBody_e
  {
    /// <summary>
    /// Offsets counted from the type octet; originator at 3 and common address at 4 assume a
    /// two-octet cause, and a one-octet cause moves the common address to 3.
    /// </summary>
    Offset_Type=0,
    Offset_count=1,
    Offset_Cause=2,
    Offset_OriginatorAddress=3,
    Offset_CommonAddress=4,
    /// <summary>
    /// SQ is the top bit of the octet at Offset_count and the object count its low seven bits: 0x85
    /// means 5 objects in sequence.
    /// </summary>
    SQ=0x80,
    BinaryMask=0x03,
    /// <summary>
    /// Step position is seven-bit signed with the sign at 0x40: 0x7F masks to 127, the sign is set,
    /// so the value is 127 - 128 = -1.
    /// </summary>
    StepPositionMask=0x7f,
    StepPositionSign=0x40,
    StepPositionSignShift=6,
    MaxASDUs = 245};
