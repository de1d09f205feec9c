/*
 * Frames, parses and queues IEC 60870-5-101 serial and IEC 60870-5-104 TCP/IP telecontrol
 * messages, picking the protocol from UserEntries.IEC60870_5_104 on every call. IsValidMessage
 * finds a frame in raw bytes, checks it, parses the link header and ASDU objects into
 * IncomingIECMessage, and copies the result into a receive ring that GetNextIECRecMessage drains.
 * Outgoing messages are built with StartInformationResponse, AddProcessPoint or AddEvent and
 * SendInformationMessage, which keep a running checksum. They then wait in three transmit rings
 * read by GetNextIECXmtMessage, which also copies each one into the receive ring. Init_IEC must
 * run first, and ReadyToStartCommunication must run before queueing because it sets queue sizes
 * and frame geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows.Forms;


public static class IEC
{
    #region Declarations

    /// <summary>
    /// Shared scratch message in which the Send* helpers compose outgoing frames.
    /// QueueIECMessageToSend copies it into a transmit slot, so it can be reused as soon as that
    /// call returns. RoomFor also reads its DataLength to see how much of the current message is
    /// already used.
    /// </summary>
    private static IECMessage_t IECMessageToSend;
    /// <summary>
    /// Scratch message that IsValidMessage fills from the byte stream and parses in place. The next
    /// frame overwrites it, so consumers read the copy that QueueReceivedMessage places in
    /// RecMessages, never this one.
    /// </summary>
    private static IECMessage_t IncomingIECMessage;
    /// <summary>
    /// Copy of the last IEC 101 frame taken from a transmit queue, with the ACD bit already added
    /// by AddIEC101ACD. It is not written on the IEC 104 path.
    /// </summary>
    private static IECMessage_t LastMessageSent;

    /// <summary>
    /// Holds the payload of the last file segment ASDU accepted by ParseASDUs, plus a byte checksum
    /// summed since the last Section Ready and another summed since the last File Ready. Its buffer
    /// is allocated in Init_IEC.
    /// </summary>
    private static LastSeqment_t LastSegment ;

    /// <summary>
    /// Init_IEC sets this to the current year rounded down to a multiple of 100, so GetEventTime
    /// can add the 7-bit year octet of a 7-octet time tag directly to it.
    /// </summary>
    private static int BaseCentury = 0;                 // Two most significant digits of the century

    /// <summary>
    /// Ring capacities indexed by (int)TransmitType_e. They stay zero until
    /// ReadyToStartCommunication sets them, so before that call TransmitSpaceLeft reports no space
    /// for any queue.
    /// </summary>
    private static int[] XmtQueueSize        = new int[(int)TransmitType_e.Types];  // There are three queues; these are # of slots in each
    /// <summary>
    /// Head is the slot the next queued message is written into, and tail is the next one to send.
    /// Head equal to tail means empty unless XmtQueueFull is set. The flag is needed because a
    /// completely full ring also has head equal to tail.
    /// </summary>
    private static int[] XmtQueueHead = new int[(int)TransmitType_e.Types];
    private static int[] XmtQueueTail = new int[(int)TransmitType_e.Types];
    /// <summary>
    /// Count of messages waiting in each queue, raised by QueueIECMessageToSend and lowered on
    /// dequeue. AddIEC101ACD reads the Class1 count to decide whether to announce that more data is
    /// pending.
    /// </summary>
    private static int[] XmtQueueUsed = new int[(int)TransmitType_e.Types];
    private static bool[] XmtQueueFull = new bool[(int)TransmitType_e.Types];

    /// <summary>
    /// Receive ring indices over RecMessages. They follow the same convention as the transmit
    /// rings: write at head, read at tail, and a separate full flag to tell a full ring from an
    /// empty one.
    /// </summary>
    private static int ReceiveQueueHead = 0;
    private static int ReceiveQueueTail = 0;
    private static bool ReceiveQueueFull = false;

    /// <summary>
    /// Fixed-size slot arrays for each ring. IECMessage_t slots are filled through ref by Init_IEC,
    /// so their buffers exist before any copy into them.
    /// </summary>
    private static IECMessage_t[] XmtClass1Messages = new IECMessage_t[(int)IECData_e.MaxXmtClass1Messages];
    private static IECMessage_t[] XmtClass2Messages = new IECMessage_t[(int)IECData_e.MaxXmtClass2Messages];
    private static IECMessage_t[] XmtFixedLengthMessages = new IECMessage_t[(int)IECData_e.MaxXmtFixedLengthMessages];
    private static IECMessage_t[] RecMessages = new IECMessage_t[(int)IECData_e.MaxRecMessages];
    /// <summary>
    /// Jagged lookup indexed by (int)TransmitType_e. The order FixedLength, Class1, Class2 here
    /// must therefore match the enum's numbering. The inner arrays are the same objects as the
    /// three fields above, so slots filled by Init_IEC are the ones used here.
    /// </summary>
    private static IECMessage_t[][] XmtMessages = new IECMessage_t[][] { XmtFixedLengthMessages ,XmtClass1Messages ,XmtClass2Messages };

    /// <summary>
    /// Zero until ReadyToStartCommunication sets 251 for 104 or 127 for 101. RoomFor subtracts the
    /// message overhead from it to size the next ASDU.
    /// </summary>
    private static int MaximumMessageLength = 0;        // Maximum length MessageBytes allowed to grow. This is adjusted to accommodate
                                                        // both TCP/IP and serial messages

    private static int FixedMessageSize = 0;            // Size of IEC101 fixed length message
    /// <summary>
    /// With a DataLinkAddressSize of 1, ReadyToStartCommunication makes this 3 and FixedMessageSize
    /// 5, giving the frame start, control, address, checksum, trailer. Index 3 is then the checksum
    /// octet.
    /// </summary>
    private static int FixedChecksumFinalIndex = 0;     // Index into message bytes of the data link check sum

    /// <summary>
    /// Counts start, length, repeated length, second start, control and link address, so it is 5
    /// plus the link address size, for example 6 with a one-octet address. IsValidMessage copies
    /// exactly this many octets into IECHeader.
    /// </summary>
    private static int VariableOctetsUntilASDU = 0;     // Bytes in a variable IEC101 message before the ASDU octet

    /// <summary>
    /// Placeholder status and change words appended by AddProcessPoint when a new packed
    /// single-point group begins. The actual state and change bits are ORed in afterwards, one
    /// point at a time.
    /// </summary>
    private static byte[] FourZeros = new byte[4];

    #endregion Declarations

    #region Initialization

    // Allocate the message buffers and queues and derive the base century from the current date
    //
    public static void Init_IEC()
    {
        // Read once so the century below comes from a single clock sample.
        DateTime Now = DateTime.Now;

        // 256 octets covers any payload length that the one-octet segment length field in
        // ParseASDUs can announce, so the copy loop there cannot run past the buffer.
        LastSegment.Seqment = new byte[256];
        LastSegment.Length = 0;
        // Integer division drops the last two digits of the year, so every year within one century
        // yields the same base value.
        BaseCentury = (Now.Year / 100) * 100;

        // IECMessage_t is a value type: the array slots already exist without new, and
        // InitIECMessage gives each slot its own buffers through ref. CopyIECMessage can then copy
        // into any slot without allocating.
        for (int i = 0; i < RecMessages.Length; i++)
            InitIECMessage(ref RecMessages[i]);

        for (int i = 0; i < XmtClass1Messages.Length; i++)
            InitIECMessage(ref XmtClass1Messages[i]);

        for (int i = 0; i < XmtClass2Messages.Length; i++)
            InitIECMessage(ref XmtClass2Messages[i]);

        for (int i = 0; i < XmtFixedLengthMessages.Length; i++)
            InitIECMessage(ref XmtFixedLengthMessages[i]);

        // The three scratch messages get buffers of the same size as the queue slots.
        // CopyIECMessage between them and the slots therefore never overruns a destination.
        IncomingIECMessage = new IECMessage_t();
        IECMessageToSend = new IECMessage_t();
        LastMessageSent = new IECMessage_t();

        InitIECMessage(ref IncomingIECMessage);
        InitIECMessage(ref IECMessageToSend);
        InitIECMessage(ref LastMessageSent);
    }

    #endregion Initialization

    #region IEC60870-5-101/104 Parameters

    public static bool IEC104_DT_Started { get; set; }  // Set true when control issues STARTDT; this allows information, set integration, etc to be transmitted

    public static int IEC104_nr { get; set; }
    public static int IEC104_ns { get; set; }
    public static int IEC104_LastConfirmed_ns { get; set; }
    public static int IEC104_t1 { get; set; }
    public static int IEC104_t2 { get; set; }
    public static int IEC104_t3 { get; set; }
    public static int IEC104_Xmt { get; set; }
    public static int IEC104_Rcv { get; set; }

    public static OperationalMode_e OperationalMode { get; set; } = OperationalMode_e.Inactive;

    public static T1Response_e T1Response { get; set; } = T1Response_e.Nothing;                        // Processing T1 indicates a control requested a connection test


    #endregion IEC60870-5-101/104 Parameters

    #region File Services

    // Return the file checksum for the last file info sequence received.
    //
    public static byte GetCalculatedFileChecksum(LSQ_e LSQ)
    {
        // The two file-transfer LSQ values select the checksum summed over every segment since the
        // last File Ready ASDU. Any other value selects the one summed only since the last Section
        // Ready ASDU.
        if (LSQ == LSQ_e.FileTransferWithoutDeactivation || LSQ == LSQ_e.FileTransferWithDeactivation)
            return (LastSegment.FileCheckSum);

        return (LastSegment.SegmentCheckSum);
    }

    // This function copies the segment of the last file info V(S) that was received into Data. If Data is null, then only return the
    // size of the last file sample that WAS (before this call) in LastFileSampleReceived. If Data is not null, then disassemble the
    // file sample that was received and return the size.
    //
    public static int GetLastFileSegment()
    {
        // Length is the payload size of the last segment that ParseASDUs accepted. It is 0 after a
        // malformed segment, a query-log error or a directory error, since those paths reset it.
        return (LastSegment.Length);
    }

    public static int GetLastFileSegment(ref byte[] Data)
    {
        // Data must already hold at least LastSegment.Length octets, because Buffer.BlockCopy
        // throws rather than enlarging it. The source buffer is reused by the next segment, so
        // call this before more frames are parsed.
        System.Buffer.BlockCopy(LastSegment.Seqment, 0, Data, 0, LastSegment.Length);
        return (LastSegment.Length);
    }
     #endregion File Services

    #region Message Queueing
    // Return true if the specified queue has space left
    //
    public static bool TransmitSpaceLeft( TransmitType_e XmtMessageType )
    {
        // Compares waiting messages with capacity for the given queue. Before
        // ReadyToStartCommunication both numbers are zero, so the result is false.
        return (XmtQueueUsed[(int)XmtMessageType] < XmtQueueSize[(int)XmtMessageType]);
    }
    #endregion Message Queueing

    #region IEC-104 Message Building and Processing

    private static void InitializeNewASDU(ref ASDUInformation_t ASDU)
    {
        // Clears every quality, protection and parameter flag and marks the event time as
        // undefined, so a reused ASDUInformation slot does not keep flags from an earlier message.
        // Value, Qualifier, address and file fields are left as they were.
        ASDU.Flags.BL = ASDU.Flags.SB = ASDU.Flags.NT = ASDU.Flags.IV = ASDU.Flags.EI =
        ASDU.Flags.CY = ASDU.Flags.T = ASDU.Flags.Threshold = ASDU.Flags.LowLimit =
        ASDU.Flags.HighLimit = ASDU.Flags.LPC = ASDU.Flags.POP = ASDU.Flags.MCD =
        ASDU.Flags.GS = ASDU.Flags.SL1 = ASDU.Flags.SL2 = ASDU.Flags.SL3 =
        ASDU.Flags.SIE = ASDU.Flags.SRD = ASDU.Flags.CL1 = ASDU.Flags.CL2 = ASDU.Flags.CL3 =
        ASDU.Flags.GC = ASDU.Flags.CYForced = ASDU.Flags.CA = ASDU.Flags.OV = ASDU.EventTime.Defined = false;
    }

     /// <summary>
     /// Groups the time-tagged variants of a type under one short label, where ASDUDescription
     /// names each variant separately. Unlisted types give "Unknown".
     /// </summary>
     public static string SimpleASDUDescription(ASDUTypes_e ASDUType)
    {
        switch (ASDUType)
        {
            case ASDUTypes_e.C_IC_NA_1:
                return ("General Interrogation");
            case ASDUTypes_e.C_RP_NA_1:
                return ("Reset Process");
            case ASDUTypes_e.C_CD_NA_1:
                return ("Delay Acquisition");
            case ASDUTypes_e.C_CI_NA_1:
                return ("Counter Interrogation");
            case ASDUTypes_e.M_DP_NA_1:
            case ASDUTypes_e.M_DP_TA_1:
            case ASDUTypes_e.M_DP_TB_1:
                return ("Double Point");
            case ASDUTypes_e.M_SP_NA_1:
            case ASDUTypes_e.M_SP_TA_1:
            case ASDUTypes_e.M_PS_NA_1:
            case ASDUTypes_e.M_SP_TB_1:
                return ("Single Point");
            case ASDUTypes_e.M_ME_NA_1:
            case ASDUTypes_e.M_ME_TA_1:
            case ASDUTypes_e.M_ME_TD_1:
                return ("Measured Normalized");
            case ASDUTypes_e.M_ME_ND_1:
                return ("Measured Normalized (no qual)");
            case ASDUTypes_e.M_ME_NB_1:
            case ASDUTypes_e.M_ME_TB_1:
            case ASDUTypes_e.M_ME_TE_1:
                return ("Measured Scaled");
            case ASDUTypes_e.M_ME_NC_1:
            case ASDUTypes_e.M_ME_TC_1:
            case ASDUTypes_e.M_ME_TF_1:
                return ("Measured Float");
            case ASDUTypes_e.M_IT_NA_1:
            case ASDUTypes_e.M_IT_TA_1:
            case ASDUTypes_e.M_IT_TB_1:
                return ("Integrated Totals");
            case ASDUTypes_e.M_EP_TA_1:
            case ASDUTypes_e.M_EP_TD_1:
                return ("Protection equipment event");
            case ASDUTypes_e.M_EP_TB_1:
            case ASDUTypes_e.M_EP_TE_1:
                return ("Protection equipment start event");
            case ASDUTypes_e.M_EP_TC_1:
            case ASDUTypes_e.M_EP_TF_1:
                return ("Output circuit information");
            case ASDUTypes_e.M_ST_NA_1:
            case ASDUTypes_e.M_ST_TA_1:
            case ASDUTypes_e.M_ST_TB_1:
                return ("Step Position");
            case ASDUTypes_e.M_BO_NA_1:
            case ASDUTypes_e.M_BO_TA_1:
            case ASDUTypes_e.M_BO_TB_1:
                return ("Bitstring");
            case ASDUTypes_e.C_SC_NA_1:
                return ("Single Cmd");
            case ASDUTypes_e.C_DC_NA_1:
                return ("Double Cmd");
            case ASDUTypes_e.C_RC_NA_1:
                return ("Regulating Step Cmd");
            case ASDUTypes_e.C_SE_NA_1:
                return ("Setpoint Normalized");
            case ASDUTypes_e.C_SE_NB_1:
                return ("Setpoint Scaled");
            case ASDUTypes_e.C_SE_NC_1:
                return ("Setpoint Float");
            case ASDUTypes_e.C_BO_NA_1:
                return ("Bitstring Cmd");
            case ASDUTypes_e.M_EI_NA_1:
                return ("End Of Initialization");
            case ASDUTypes_e.C_TS_NA_1:
            case ASDUTypes_e.C_TS_TA_1:
                return ("Test");
            case ASDUTypes_e.P_ME_NA_1:
                return ("Parameter Normalized");
            case ASDUTypes_e.P_ME_NB_1:
                return ("Parameter Scaled");
            case ASDUTypes_e.P_ME_NC_1:
                return ("Parameter Float");
            case ASDUTypes_e.C_RD_NA_1:
                return ("Read");
            case ASDUTypes_e.C_CS_NA_1:
                return ("Clock Sync");
            case ASDUTypes_e.P_AC_NA_1:
                return ("Parameter Activation");
            case ASDUTypes_e.F_FR_NA_1:
                return ("File Ready");
            case ASDUTypes_e.F_SR_NA_1:
                return ("Section Ready");
            case ASDUTypes_e.F_SC_NA_1:
                return ("Call/Select");
            case ASDUTypes_e.F_LS_NA_1:
                return ("Last Section");
            case ASDUTypes_e.F_AF_NA_1:
                return ("Ack File/Section");
            case ASDUTypes_e.F_SG_NA_1:
                return ("Segment");
            case ASDUTypes_e.F_DR_TA_1:
                return ("Directory");
            case ASDUTypes_e.F_SC_NB_1:
                return ("QueryLog");
             default:
                return ("Unknown");
        }
    }

    // Called when STARTDT CON (104) or FixedLengthEndCharacter is received; indicates that we have started data transfer
    //
    public static void ReadyToStartCommunication( bool GotSTARTDT)
    {
        // For 104 the DT flag comes from the caller and the 251-octet message limit applies. The
        // IEC 101 branch instead derives the fixed-frame and variable-header geometry from the
        // link address size.
        if( UserEntries.IEC60870_5_104)
        {
            IEC104_DT_Started = GotSTARTDT;
            MaximumMessageLength = 251;
        }
        else     // IEC101
        {
            // Example with a two-octet link address: the checksum index is 4, the fixed frame size
            // is 6, and 7 octets come before the ASDU. The 7-octet IECHeader buffer just fits that
            // variable header.
            FixedChecksumFinalIndex = 2 + UserEntries.DataLinkAddressSize;
            FixedMessageSize = FixedChecksumFinalIndex + 2;
            VariableOctetsUntilASDU = 5 + UserEntries.DataLinkAddressSize;
            MaximumMessageLength = 127;
        }

        // Every queue is emptied and its size zeroed, which discards anything still waiting to go
        // out. RespondToControllingStation therefore calls this before it queues the STARTDT
        // confirmation.
        for( int i=0; i<(int)TransmitType_e.Types; i++)
        {
            XmtQueueUsed[i] = XmtQueueHead[i] = XmtQueueTail[i] = XmtQueueSize[i] = 0;
            XmtQueueFull[i] = false;
        }

        // Only the three known queues get a capacity, and each equals the length of its slot array
        // in XmtMessages. Head and tail indices can therefore never run past a slot array.
        XmtQueueSize[(int)TransmitType_e.Class1] = (int)IECData_e.MaxXmtClass1Messages;
        XmtQueueSize[(int)TransmitType_e.Class2] = (int)IECData_e.MaxXmtClass2Messages;
        XmtQueueSize[ (int) TransmitType_e.FixedLength] = (int)IECData_e.MaxXmtFixedLengthMessages;

        // The receive ring is emptied as well, so messages not yet fetched with
        // GetNextIECRecMessage are lost.
        ReceiveQueueHead = ReceiveQueueTail = 0;
        ReceiveQueueFull = false;
    }

    // Given an index into the byte buffer, turn the data into a signed or unsigned 1,2,3, or 4-byte integer where the
    // least significant byte is at the lowest index
    //
    private static int IECByteToInt(ref byte[] Buffer, ref int offset, int Length, bool SignExtend)
    {
        // Reads Length octets little-endian and advances offset past them before any sign
        // handling.
        int Value = IECByteToInt(ref Buffer, ref offset, Length);

        if( SignExtend)
        {
            // mask has bit (Length*8-1) and every higher bit set, for example 0xFFFF8000 for
            // Length 2. Octets FE FF read as 0xFFFE, the sign bit tests set, and ORing the mask
            // gives -2. For Length 4 the OR changes nothing.
            int mask = -1 << ((Length*8)-1);

            if( (mask & Value) != 0)
                Value |= mask;
        }

        return (Value);
    }

    /// <summary>
    /// Wrapper that reads through a copy of the offset and then moves the caller's index by Length.
    /// </summary>
    private static int IECByteToInt(ref byte[] Buffer, ref int offset, int Length)
    {
        int ReturnValue = IECByteToInt(ref Buffer, offset, Length);
        offset += Length;

        return (ReturnValue);
    }

    /// <summary>
    /// Assembles the octets lowest address first as least significant: 34 12 gives 0x1234. With
    /// Length 4 a top octet of 0x80 or more already makes the int negative. offset is a copy here,
    /// so the caller's index does not move.
    /// </summary>
    private static int IECByteToInt(ref byte[] Buffer, int offset, int Length)
    {
        int ReturnValue = 0;
        int Shift = 0;

        while( Length-- > 0)
        {
                                    // Least significant octet is always first
            ReturnValue |= (Buffer[offset++] << Shift) ;
            Shift += 8;
        }

        return( ReturnValue);
    }

    // Copy an IEC message
    //
    public static void CopyIECMessage(ref IECMessage_t MsgFrom, ref IECMessage_t MsgTo)
    {
        // The whole S block is copied first, including ASDUCount. The loop below then uses that
        // copied count as the number of ASDU entries to transfer.
        MsgTo.S = MsgFrom.S;

        // If either header buffer is unallocated, only the summary fields are copied and the octet
        // buffers are left alone.
        if( MsgFrom.IECHeader == null || MsgTo.IECHeader == null)
            return;

        for( int i=0; i<MsgTo.S.ASDUCount; i++)
            MsgTo.ASDUInformation[i] = MsgFrom.ASDUInformation[i];

        // Only HeaderLength and DataLength octets move, so the destination arrays must be at least
        // that long. InitIECMessage ensures this for every slot and scratch message it allocated.
        System.Buffer.BlockCopy(MsgFrom.IECHeader, 0, MsgTo.IECHeader, 0, MsgFrom.S.HeaderLength);
        System.Buffer.BlockCopy(MsgFrom.Data, 0, MsgTo.Data, 0, MsgFrom.S.DataLength);
    }

    // Duh so far.
    //
    private static void DebugError(int i)
    {
    }

    // Queue a received message. If the queue if full, the message is not stored
    //
    private static void QueueReceivedMessage(ref IECMessage_t IECMessage, DateTime ArrivalTime)
    {
        // When the ring is full the new message is dropped and the older unread messages are kept.
        // DebugError does nothing, so the drop is silent.
        if (!ReceiveQueueFull)
        {
            // ArrivalTime is written into the caller's message as well, because it is passed by
            // ref.
            IECMessage.S.ArrivalTime = ArrivalTime;
            CopyIECMessage(ref IECMessage, ref RecMessages[ReceiveQueueHead++]);

            // Wraps the write index to slot 0 after the last slot.
            if (ReceiveQueueHead >= RecMessages.Length)
                ReceiveQueueHead = 0;

            // Head catching up with tail right after a write means every slot is occupied. The
            // flag records this, since equal indices alone would read as empty.
            ReceiveQueueFull = (ReceiveQueueHead == ReceiveQueueTail);
        }
        else
            DebugError(1);
    }

    // Initialize an IEC Message to max size
    //
    public static void InitIECMessage( ref IECMessage_t IECMessage)
    {
        // Allocates fresh buffers on every call, so any earlier contents and references are
        // dropped. A variable IEC 101 header with a two-octet link address uses all 7 header
        // octets.
        IECMessage.Data = new byte[(int)IECData_e.IECMaxMessageLength];
        IECMessage.IECHeader = new byte[7];
        IECMessage.ASDUInformation = new ASDUInformation_t[(int)InformationBody_e.MaxASDUs];

        // Only the two lengths are reset; the other summary fields keep whatever values the struct
        // already held.
        IECMessage.S.DataLength = IECMessage.S.HeaderLength = 0;
    }

    // Given the binary state information and any associated flags, fill in the ASDUInformation structure with the mosre concise version
    //
    public static void ExtractBinaryFlagAndStateInformation(ref ASDUInformation_t ASDUInformation, int Value)
    {
        // Quality bits sit above the state bits: IV 0x80, NT 0x40, SB 0x20, BL 0x10. The state is
        // whatever BinaryMask keeps, so octet 0x81 gives IV set plus the masked state.
        ASDUInformation.Value = Value & (int)InformationBody_e.BinaryMask;
        ASDUInformation.Flags.IV = Utilities.BitIsSet(Value, 128);
        ASDUInformation.Flags.NT = Utilities.BitIsSet(Value, 64);
        ASDUInformation.Flags.SB = Utilities.BitIsSet(Value, 32);
        ASDUInformation.Flags.BL = Utilities.BitIsSet(Value, 16);
    }

    // Return a text description of what this single point is indicating
    //
    public static string SinglePointValueText(SPI_e Value)
    {
        // The value is masked with SPI_e.On, so only the bits of On decide the text. A masked
        // result that is neither Off nor On is shown as the full unmasked number.
        SPI_e LowOrderBits = Value & SPI_e.On;

        if( LowOrderBits == SPI_e.Off) 
            return("Off");

        if( LowOrderBits == SPI_e.On)
            return ("On");

        return(((int)Value).ToString());
    }

    /// <summary>
    /// Same pattern for double points, masked with DPI_e.Mask. The two states that are neither Off
    /// nor On fall through to the numeric text.
    /// </summary>
    public static string DoublePointValueText(DPI_e Value)
    {
        DPI_e LowOrderBits = Value & DPI_e.Mask;

        if (LowOrderBits == DPI_e.Off)
            return ("Off");

        if (LowOrderBits == DPI_e.On)
            return ("On");

        return (((int)Value).ToString());
    }

    // Same as procedure above, but index into the data is incremented past what is taken
    //
    public static void ExtractBinaryFlagAndStateInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // Reads one octet and advances DataIndex past it, then decodes it with the integer
        // overload above.
        int Value = Data[DataIndex++];

        ExtractBinaryFlagAndStateInformation(ref ASDUInformation, Value);
    }

    // String to return has command pulse type
    //
    private static String CommandPulseType(Command_e QUCode)
    {
        // Any QU code other than the three pulse kinds yields the default text. This includes
        // codes the caller builds by masking bits 2 to 6 of a qualifier.
        switch (QUCode)
        {
            case Command_e.ShortPulse:
                return ("Short Pulse");
            case Command_e.LongPulse:
                return ("Long Pulse");
            case Command_e.Persistent:
                return ("Persistent");
            default:
                return ("No Pulse Information");
        }
    }


    // Return the text description of the ASDUInformation according to the specified ASDU type
    //
    public static string FlagsToText(ref ASDUInformation_t ASDUInformation, ASDUTypes_e ASDUType)
    {
        // Chooses the qualifier or flag layout by ASDU type. A non-empty result gets exactly one
        // trailing space, so callers can append further text directly.
        string Text = "";

        switch (  ASDUType)
        {
            case ASDUTypes_e.C_IC_NA_1:
                // Shows the raw qualifier, a colon, then its QOI_e name. Enum.ToString prints a
                // value with no matching member as a number, so such a value appears twice as
                // digits.
                Text = ASDUInformation.Qualifier.ToString() + ":" + ((QOI_e)ASDUInformation.Qualifier).ToString();
                break;
            
            case ASDUTypes_e.C_RP_NA_1:
                Text = ASDUInformation.Qualifier.ToString() + ":" + ((QRP_e)ASDUInformation.Qualifier).ToString();
                break;

            case ASDUTypes_e.C_CI_NA_1:
                // The counter interrogation qualifier carries two fields: the request group under
                // CauseMask and the freeze or reset action under FreezeMask. Each is decoded
                // separately, and an action with no case adds nothing.
                Text = ASDUInformation.Qualifier.ToString() + ":" + ((QCC_e)(ASDUInformation.Qualifier & (int)QCC_e.CauseMask)).ToString();
                switch ((QCC_e)(ASDUInformation.Qualifier & (int)QCC_e.FreezeMask))
                {
                    case QCC_e.Freeze:
                        Text += ", freeze";
                        break;

                    case QCC_e.Reset:
                        Text += ", reset";
                        break;

                    case QCC_e.FreezeAndReset:
                        Text += ", freeze and reset";
                        break;

                    case QCC_e.ReadOnly:
                        Text += ", read only";
                        break;
                }
                break;

            case ASDUTypes_e.M_EI_NA_1:
                // The low 7 bits are the cause of initialization, and bit 0x80 flags changed local
                // parameters. An unlisted cause leaves Text empty before that suffix is added.
                switch( (COI_e)(ASDUInformation.Qualifier & 0x7F))
                {
                    case COI_e.LocalManualReset:
                        Text = "Local Reset";
                        break;

                    case COI_e.LocalPowerSwitchOn:
                        Text = "Power turned on";
                        break;

                    case COI_e.RemoteReset:
                        Text = "Remote Reset";
                        break;
                }
                if( (ASDUInformation.Qualifier & 0x80) == 0x80)
                    Text += ", Local Parameters Changed";
                break;

            case ASDUTypes_e.C_SC_NA_1:
                // Bit 0x80 selects Select or Execute, bits 0 and 1 are the state, and 124 (0x7C)
                // keeps bits 2 to 6 for the pulse qualifier. Qualifier 0x81 reads "Select, On"
                // followed by the pulse text.
                Text = Utilities.BitIsSet(ASDUInformation.Qualifier, 128) ? "Select" : "Execute";
                Text += ((ASDUInformation.Qualifier & 3) == 0) ? ", Off" : ", On";
                Text += ", " + CommandPulseType((Command_e)(ASDUInformation.Qualifier & 124));
                break;

            case ASDUTypes_e.C_RC_NA_1:
                Text = Utilities.BitIsSet(ASDUInformation.Qualifier, 128) ? "Select" : "Execute";
                // A regulating step uses bits 0 and 1 for direction. Only the two defined step
                // codes get a name, and the other two combinations are reported as invalid.
                switch ((Command_e)(ASDUInformation.Qualifier & 3))
                {
                    case Command_e.NextStepLower :
                        Text += ", Lower";
                        break;

                    case Command_e.NextStepHigher:
                        Text += ", Higher";
                        break;

                    default:
                        Text += ", Invalid QU code";
                        break;
                }
                break;

            case ASDUTypes_e.C_DC_NA_1:
                Text = Utilities.BitIsSet(ASDUInformation.Qualifier, 128) ? "Select" : "Execute";
                // Values of bits 0 and 1 other than DPI_e.Off and DPI_e.On add no state text, but
                // the pulse text is still appended.
                switch (ASDUInformation.Qualifier & 3)
                {
                    case (int)DPI_e.Off :
                        Text += ", Off";
                        break;

                    case (int)DPI_e.On:
                        Text += ", On";
                        break;
                }
                Text += ", " + CommandPulseType((Command_e)(ASDUInformation.Qualifier & 124));
                break;

            case ASDUTypes_e.C_SE_NA_1:
            case ASDUTypes_e.C_SE_NB_1:
            case ASDUTypes_e.C_SE_NC_1:
                // Setpoint commands only report select versus execute; their value is not part of
                // this text.
                Text = Utilities.BitIsSet(ASDUInformation.Qualifier, 128) ? "Select" : "Execute";
                break;

            case ASDUTypes_e.P_ME_NA_1:
            case ASDUTypes_e.P_ME_NB_1:
            case ASDUTypes_e.P_ME_NC_1:
                // Only one limit kind is named, with Threshold checked first.
                // ExtractParameterFlags sets at most one of the three, so this order only matters
                // for hand-set flags.
                if (ASDUInformation.Flags.Threshold)
                    Text += "Threshold";
                else if (ASDUInformation.Flags.LowLimit)
                    Text += "Low Limit";
                else if (ASDUInformation.Flags.HighLimit)
                    Text += "High Limit";

                if (ASDUInformation.Flags.LPC)
                    Text += ", LPC";

                if (ASDUInformation.Flags.POP)
                    Text += ", POP";
                break;

            case ASDUTypes_e.F_FR_NA_1:
                // Bit 0x80 of the file-ready qualifier marks a negative confirmation.
                Text = Utilities.BitIsSet(ASDUInformation.Qualifier, 128) ? "Negative " : "";
                Text += "Confirm";
                break;

            case ASDUTypes_e.F_DR_TA_1:
                // A directory entry reports whether it is the last one, whether its name is a
                // subdirectory, and whether a transfer is active, each from a single SOF_e bit.
                if( Utilities.BitIsSet(ASDUInformation.Qualifier, (int)SOF_e.LastFile ))
                    Text += "LastFile  ";
                else
                    Text += "MoreFiles ";

                Text += "[Is a " + (Utilities.BitIsSet(ASDUInformation.Qualifier, (int)SOF_e.NameDefinesSubdirectory) ? "SubDirectory] " : "File] ");

                if (Utilities.BitIsSet(ASDUInformation.Qualifier, (int)SOF_e.FileTransferActive))
                    Text += "TransferActive";
                break;

            case ASDUTypes_e.F_SR_NA_1:
                // The SectionNotReady bit turns the text into "Not Ready To Load".
                Text = Utilities.BitIsSet(ASDUInformation.Qualifier, (int)SRQ_e.SectionNotReady) ? "Not " : "";
                Text += "Ready To Load";
                break;

            case ASDUTypes_e.F_LS_NA_1:
                // The last-section qualifier is shown as its LSQ_e name, or as digits when it has
                // no member.
                Text = ((LSQ_e)ASDUInformation.Qualifier).ToString();
                break;

            case ASDUTypes_e.F_AF_NA_1:
                // AFQ holds two nibbles: the low four bits are the acknowledgement kind and the
                // high four bits the fault cause. Each is named through AFQ_e on its own.
                Text = ((AFQ_e)(ASDUInformation.Qualifier & 0x0F)).ToString() + ", " + ((AFQ_e)(ASDUInformation.Qualifier & 0xF0)).ToString();
                break;

            case ASDUTypes_e.F_SC_NA_1:
                Text = ((SCQ_e)ASDUInformation.Qualifier).ToString();
                break;

            case ASDUTypes_e.C_BO_NA_1:
            case ASDUTypes_e.C_TS_NA_1:
            case ASDUTypes_e.C_CD_NA_1:
            case ASDUTypes_e.C_TS_TA_1:
            case ASDUTypes_e.F_SG_NA_1:
            case ASDUTypes_e.F_SC_NB_1:
                // These types have no flags to describe, so Text stays empty and "" is returned
                // without a trailing space.
                break;

            default:
                // Monitor types list each set quality or protection flag with a leading space.
                // Integrated totals also append their 5-bit sequence number.
                if (ASDUInformation.Flags.BL)
                    Text += " BL";

                if (ASDUInformation.Flags.NT)
                    Text += " NT";

                if (ASDUInformation.Flags.SB)
                    Text += " SB";

                if (ASDUInformation.Flags.IV)
                    Text += " IV";

                if (ASDUInformation.Flags.OV)
                    Text += " OV";

                if (ASDUInformation.Flags.EI)
                    Text += " EI";

                if (ASDUInformation.Flags.CY)
                    Text += " CY";

                if ( ASDUInformation.Flags.CA)
                    Text += " CA";

                if (ASDUInformation.Flags.T)
                    Text += " T";

                if (ASDUInformation.Flags.GS)
                    Text += " GS";

                if (ASDUInformation.Flags.SL1)
                    Text += " SL1";

                if (ASDUInformation.Flags.SL2)
                    Text += " SL2";

                if (ASDUInformation.Flags.SL3)
                    Text += " SL3";

                if (ASDUInformation.Flags.SIE)
                    Text += " SIE";

                if (ASDUInformation.Flags.SRD)
                    Text += " SRD";

                if (ASDUInformation.Flags.CL1)
                    Text += " CL1";

                if (ASDUInformation.Flags.CL2)
                    Text += " CL2";

                if (ASDUInformation.Flags.CL3)
                    Text += " CL3";

                if (ASDUInformation.Flags.GC)
                    Text += " GC";

                if (ASDUType == ASDUTypes_e.M_IT_NA_1 || ASDUType == ASDUTypes_e.M_IT_TA_1 || ASDUType == ASDUTypes_e.M_IT_TB_1)
                    Text += " Seq:" + ASDUInformation.Flags.TotalsSeqNo.ToString();
                break;
        }

        // The trailing space is added only to non-empty text.
        if (Text.Length > 0)
            return (Text + " ");
        else
            return ("");
    }
    // Return the index to the next usable byte in Data. The event time is extracted based on size
    // and placed in the ASDUInformation structure
    //
    public static int GetEventTime(ref IECMessage_t IECMessage, int ASDUEntry, int DataIndex, int size)
    {
        // Fills EventTime of one ASDUInformation entry from size octets at DataIndex and returns
        // the index after them. Size 2 is an elapsed time, and 3 and 7 are time tags. Any other
        // size consumes only the two millisecond octets.
        int Value;
        int Century, Day, Hour, Minute, Month;

        // Defined is set before the switch, so even an unrecognised size marks the entry as
        // carrying a time.
        IECMessage.ASDUInformation[ASDUEntry].EventTime.Defined = true;

        // The first two octets are milliseconds within the minute, least significant first. Octets
        // 10 27 give 10000, so Seconds is 10 and Millisecs 0.
        Value = IECMessage.Data[DataIndex++];
        Value += (IECMessage.Data[DataIndex++]) << 8;
        int Seconds = Value / 1000;
        int Millisecs = Value - (Seconds * 1000);

        switch (size)
        {
            case 2:
                // The two-octet form stores the raw count as a duration. Protection events call
                // this before the time tag, so TimeSpan and Time both end up set on the same
                // entry.
                IECMessage.ASDUInformation[ASDUEntry].EventTime.TimeSpan = TimeSpan.FromMilliseconds(Value);
                break;

            case 3:
                Value = IECMessage.Data[DataIndex++];
                // The low 6 bits are minutes and bit 0x80 marks the time as invalid. The 3-octet
                // tag has no date or hour, so a fixed date at hour 1 carries only minute, second
                // and millisecond.
                Minute = Value & 0x3F;
                IECMessage.ASDUInformation[ASDUEntry].EventTime.Valid = !Utilities.BitIsSet(Value, 128);
                // Raw counts of 60000 or more give Seconds of 60 or above, and minute values 60 to
                // 63 fit in 6 bits. DateTime throws for these, and the fallback time below is
                // stored instead.
                try
                {
                    IECMessage.ASDUInformation[ASDUEntry].EventTime.Time = new DateTime(2000, 1, 1, 1, Minute, Seconds, Millisecs);
                }
                catch
                {
                    IECMessage.ASDUInformation[ASDUEntry].EventTime.Time = new DateTime(2000, 1, 1, 1, 1, 1, 0);
                }
                IECMessage.ASDUInformation[ASDUEntry].EventTime.SevenOctet = false;
                break;

            case 7:
                Value = IECMessage.Data[DataIndex++];
                Minute = Value & 0x3F;
                IECMessage.ASDUInformation[ASDUEntry].EventTime.Valid = !Utilities.BitIsSet(Value, 128);
                Value = IECMessage.Data[DataIndex++];
                // The hour keeps 5 bits, and bit 0x80 of that octet flags summer time. The day
                // keeps 5 bits, dropping the upper three bits of its octet, and the month keeps 4
                // bits.
                Hour = Value & 0x1f;
                IECMessage.ASDUInformation[ASDUEntry].EventTime.Summer = Utilities.BitIsSet(Value, 128);
                Value = IECMessage.Data[DataIndex++];
                Day = Value & 0x1F;
                Value = IECMessage.Data[DataIndex++];
                Month = Value & 0x0F;
                Value = IECMessage.Data[DataIndex++];
                // The 7-bit year offset is added to BaseCentury, so a year octet of 5 gives
                // BaseCentury + 5.
                Century = (Value & 0x7F) + BaseCentury;
                // An impossible date, such as day 0, month 0 or hour 24, makes the constructor
                // throw and the fallback is stored. Valid and Summer still reflect the octets
                // read.
                try
                {
                    IECMessage.ASDUInformation[ASDUEntry].EventTime.Time = new DateTime(Century, Month, Day, Hour, Minute, Seconds, Millisecs);
                }
                catch
                {
                    IECMessage.ASDUInformation[ASDUEntry].EventTime.Time = new DateTime(2000, 1, 1, 0, 0, 0, 0);
                }
                IECMessage.ASDUInformation[ASDUEntry].EventTime.SevenOctet = true;
                break;
        }

        return(DataIndex);
    }

    // Given an IEC 101 or 104 message with a counter in it starting at Data[DataIndex]
    // pull out the counter (including the DF bits) and then extract the flags and qualifier
    // categories into the member variables of the ASDUInformation structure.
    //
    private static void ExtractTotalFlagAndValueInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // The counter is 4 octets little-endian; its top bit becomes the int sign. The next octet
        // holds IV at 0x80, CA at 0x40, CY at 0x20, and a 5-bit sequence number in the low bits.
        ASDUInformation.Value = IECByteToInt(ref Data, ref DataIndex, 4);
        int Qual = Data[DataIndex++];

        ASDUInformation.Flags.IV = Utilities.BitIsSet(Qual, 0x80);
        ASDUInformation.Flags.CA = Utilities.BitIsSet(Qual, 0x40);
        ASDUInformation.Flags.CY = Utilities.BitIsSet(Qual, 0x20);
        ASDUInformation.Flags.TotalsSeqNo = Qual & 0x1F;
    }

    private static void ExtractBitstringFlagAndValueInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // A 32-bit string is followed by a quality octet in the measured-value layout, including
        // overflow at 0x01.
        ASDUInformation.Value = IECByteToInt(ref Data, ref DataIndex, 4);
        int Qual = Data[DataIndex++];

        ASDUInformation.Flags.IV = Utilities.BitIsSet(Qual, 0x80);
        ASDUInformation.Flags.NT = Utilities.BitIsSet(Qual, 0x40);
        ASDUInformation.Flags.SB = Utilities.BitIsSet(Qual, 0x20);
        ASDUInformation.Flags.BL = Utilities.BitIsSet(Qual, 0x10);
        ASDUInformation.Flags.OV = Utilities.BitIsSet(Qual, 0x01);
    }

    // Given an IEC 101 or 104 message with a protection equipment message starting at Data[DataIndex]
    // pull out the counter extract the flags, qualifier and event categories into the member variables of the ASDUInformation structure.
    //
    private static void ExtractProtectionEventFlagAndValueInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // One octet holds both the event state, kept in Value by SEP_e.ES, and the quality bits,
        // which become flags.
        int Val = Data[DataIndex++];

        ASDUInformation.Value = Val & (int)SEP_e.ES;
        ASDUInformation.Flags.EI =  Utilities.BitIsSet(Val, (int)SEP_e.EI);
        ASDUInformation.Flags.IV = Utilities.BitIsSet(Val, (int)SEP_e.IV);
        ASDUInformation.Flags.NT = Utilities.BitIsSet(Val, (int)SEP_e.NT);
        ASDUInformation.Flags.SB = Utilities.BitIsSet(Val, (int)SEP_e.SB);
        ASDUInformation.Flags.BL = Utilities.BitIsSet(Val, (int)SEP_e.BL);
    }

    // Given an IEC 101 or 104 message with a protection output circuit message starting at Data[DataIndex]
    // pull out the event flags, and then extract the common flags & qualifier into the member variables of the ASDUInformation structure.
    //
    private static void ExtractOutputCircuitEventFlagAndValueInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // The first octet carries the general and per-phase command bits. The call below reads the
        // following quality octet in the protection-event layout. Value is then cleared because
        // that octet's state bits have no meaning here.
        int Val = Data[DataIndex++];

        ASDUInformation.Flags.GC = Utilities.BitIsSet(Val, (int)OCI_e.GC);
        ASDUInformation.Flags.CL1 = Utilities.BitIsSet(Val, (int)OCI_e.CL1);
        ASDUInformation.Flags.CL2 = Utilities.BitIsSet(Val, (int)OCI_e.CL2);
        ASDUInformation.Flags.CL3 = Utilities.BitIsSet(Val, (int)OCI_e.CL3);

        ExtractProtectionEventFlagAndValueInformation(ref ASDUInformation, ref Data, ref DataIndex);
        ASDUInformation.Value = 0;
    }

    // Given an IEC 101 or 104 message with a protection start equipment message starting at Data[DataIndex]
    // pull out the event flags, and the other information and then extract the common flags & qualifier into the member variables of the ASDUInformation structure.
    //
    private static void ExtractProtectionStartEventFlagAndValueInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // Same two-octet pattern for start events: phase and start bits from the first octet,
        // quality from the second, and Value cleared afterwards.
        int Val = Data[DataIndex++];

        ASDUInformation.Flags.GS = Utilities.BitIsSet(Val, (int)SPE_e.GS);
        ASDUInformation.Flags.SL1 = Utilities.BitIsSet(Val, (int)SPE_e.SL1);
        ASDUInformation.Flags.SL2 = Utilities.BitIsSet(Val, (int)SPE_e.SL2);
        ASDUInformation.Flags.SL3 = Utilities.BitIsSet(Val, (int)SPE_e.SL3);
        ASDUInformation.Flags.SIE = Utilities.BitIsSet(Val, (int)SPE_e.SIE);
        ASDUInformation.Flags.SRD = Utilities.BitIsSet(Val, (int)SPE_e.SRD);

        ExtractProtectionEventFlagAndValueInformation(ref ASDUInformation, ref Data, ref DataIndex);
        ASDUInformation.Value = 0;
    }

    // Given an IEC 101 or 104 message with a Step information starting at Data[DataIndex]
    // pull out the counter extract the flags and qualifier categories into the member variables of the ASDUInformation structure.
    //
    private static void ExtractStepFlagAndValueInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // Bit 0x80 marks the step position as transient. After masking, a set sign bit is spread
        // upward by ORing -64, which sets bit 6 and every higher bit, so a masked field of 126
        // becomes -2. A quality octet follows.
        int Val = Data[DataIndex++];

        ASDUInformation.Flags.T = Utilities.BitIsSet(Val, 0x80);
        Val &= (int)InformationBody_e.StepPositionMask;
        if( Utilities.BitIsSet(Val, (int)InformationBody_e.StepPositionSign))
            Val |= -64;
        ASDUInformation.Value = Val;

        Val = Data[DataIndex++];
        ASDUInformation.Flags.IV = Utilities.BitIsSet(Val, 0x80);
        ASDUInformation.Flags.NT = Utilities.BitIsSet(Val, 0x40);
        ASDUInformation.Flags.SB = Utilities.BitIsSet(Val, 0x20);
        ASDUInformation.Flags.BL = Utilities.BitIsSet(Val, 0x10);
        ASDUInformation.Flags.OV = Utilities.BitIsSet(Val, 0x01);
    }

    // Given an IEC 101 or 104 message with a Measured information in it starting at Data[DataIndex]
    // pull out the counter extract the flags and qualifier categories into the member variables of the ASDUInformation structure.
    //
    private static void ExtractMeasuredFlagAndStateInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex, bool IncludeFlags)
    {
        // The value is 2 octets, signed. The quality octet is optional because M_ME_ND_1 has none,
        // and DataIndex moves past it only when it is read.
        ASDUInformation.Value = IECByteToInt(ref Data, ref DataIndex, 2, true);

        if( IncludeFlags)
        {
            ASDUInformation.Flags.IV = Utilities.BitIsSet(Data[DataIndex], 0x80);
            ASDUInformation.Flags.NT = Utilities.BitIsSet(Data[DataIndex], 0x40);
            ASDUInformation.Flags.SB = Utilities.BitIsSet(Data[DataIndex], 0x20);
            ASDUInformation.Flags.BL = Utilities.BitIsSet(Data[DataIndex], 0x10);
            ASDUInformation.Flags.OV = Utilities.BitIsSet(Data[DataIndex], 0x01);
            DataIndex++;
        }
    }

    // Extract a measured value and qualifier
    //
    private static void ExtractMeasuredParameterFlagAndStateInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex )
    {
        // The parameter variant always reads the following QPM octet instead of a quality octet.
        ExtractMeasuredParameterFlagAndStateInformation(ref ASDUInformation, ref Data, ref DataIndex, true);
    }

    private static void ExtractMeasuredParameterFlagAndStateInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex, bool IncludeFlags)
    {
        // Same signed 2-octet value as measured data, with QPM flags in place of quality bits.
        ASDUInformation.Value = IECByteToInt(ref Data, ref DataIndex, 2, true);

        if (IncludeFlags)
        {
            ExtractParameterFlags(ref ASDUInformation, (QPM_e)Data[DataIndex++]);
        }
    }

    private static void ExtractMeasuredFlagAndStateInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        ExtractMeasuredFlagAndStateInformation(ref ASDUInformation, ref Data, ref DataIndex, true);
    }

    // WHen float was imbedded in a structure with fields in the same order as the floating number,
    // just casting to the float type would properly convert the integer into a float;
    // Doing it this way gets rid of the compiler warning about using float structures, which this is,
    // even though there aren't any
    //
    unsafe public static float IntToRealFloat(int val)
    {
        // Reinterprets the 32 bits as an IEEE 754 float rather than converting the number:
        // 0x3F800000 gives 1.0f. The project must allow unsafe code for this to compile.
        return (*(float*)&val);
    }

    private static void ExtractParameterFlags(ref ASDUInformation_t ASDUInformation, QPM_e qpm)
    {
        // The KPA field is compared as a whole, so exactly one limit flag is set for the three
        // known kinds and none otherwise. POP and LPC are independent single bits.
        QPM_e KPA = qpm & QPM_e.KPA_Mask;

        ASDUInformation.Flags.Threshold = (KPA == QPM_e.ThresholdValue);
        ASDUInformation.Flags.LowLimit = (KPA == QPM_e.LowLimit);
        ASDUInformation.Flags.HighLimit = (KPA == QPM_e.HighLimit);
        ASDUInformation.Flags.POP = ((qpm & QPM_e.POP) == QPM_e.POP);
        ASDUInformation.Flags.LPC = ((qpm & QPM_e.LPC) == QPM_e.LPC);
    }

    private static void ExtractMeasuredFloatFlagAndStateInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // The raw bits stay in Value and the float form goes into FloatValue. The quality octet
        // follows the four value octets.
        ASDUInformation.Value = IECByteToInt(ref Data, ref DataIndex, 4);
        ASDUInformation.FloatValue = IntToRealFloat(ASDUInformation.Value);

        ASDUInformation.Flags.IV = Utilities.BitIsSet(Data[DataIndex], 0x80);
        ASDUInformation.Flags.NT = Utilities.BitIsSet(Data[DataIndex], 0x40);
        ASDUInformation.Flags.SB = Utilities.BitIsSet(Data[DataIndex], 0x20);
        ASDUInformation.Flags.BL = Utilities.BitIsSet(Data[DataIndex], 0x10);
        ASDUInformation.Flags.OV = Utilities.BitIsSet(Data[DataIndex], 0x01);
        DataIndex++;
    }

    private static void ExtractMeasuredFloatParameterFlagAndStateInformation(ref ASDUInformation_t ASDUInformation, ref byte[] Data, ref int DataIndex)
    {
        // The float parameter form is followed by QPM rather than quality.
        ASDUInformation.Value = IECByteToInt(ref Data, ref DataIndex, 4);
        ASDUInformation.FloatValue = IntToRealFloat(ASDUInformation.Value);

        ExtractParameterFlags(ref ASDUInformation, (QPM_e)Data[DataIndex++]);
    }

    // Parse the ASDUs in the message using the Actual/Real count. Adjust Real count for sequential insertions of the same points
    // Only accept the ASDU count for M_PS_NA_1 messages
    //
    private static void ParseASDUs(ref IECMessage_t IECMessage)
    {
        // Expects ParseInformationMessage to have filled type, count, SQ, the first object address
        // and the offset just after it. With SQ, addresses rise by one per object. Without SQ,
        // each later object starts with its own address.
        int ObjectAddress = IECMessage.S.FirstObjectAdrs;

        IECMessage.ASDUInformation[0].ObjectAddress = ObjectAddress;

        // With SQ the address appears only once, so later objects take BasicASDUSize octets each;
        // without SQ each object also carries the address.
        IECMessage.S.BasicASDUSize = SpaceRequiredForOneASDUData(IECMessage.S.ASDUType);
        IECMessage.S.SizeOfFirstASDU = UserEntries.ObjectAddressSize + IECMessage.S.BasicASDUSize;
        IECMessage.S.SizeOfSubsequentASDUs = IECMessage.S.SQ ? IECMessage.S.BasicASDUSize : IECMessage.S.SizeOfFirstASDU;

        int DataIndex = IECMessage.S.PostFirstObjectAddressOffset;

        // Single points are different than the rest. Multiple points with the overhead of a single point
        //
        if (IECMessage.S.ASDUType == ASDUTypes_e.M_PS_NA_1)
        {
            // Each packed object is two 16-bit words and a quality octet, expanded into 16 entries
            // with consecutive addresses. Bit n of the first word is the state of entry n, and bit
            // n of the second word is its change flag.
            int Status = 0;
            int Changed = 0;
            int QualityOctet = 0;
            int PointIndex = 0;

            for( int i=0; i<IECMessage.S.CountInMessage; i++)
            {
                // Stops when five octets no longer fit before DataLength, or when 16 more entries
                // would overflow ASDUInformation.
                if (DataIndex + 5 > IECMessage.S.DataLength || PointIndex + 16 > IECMessage.ASDUInformation.Length)
                    break;

                Status = IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                Changed = IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                QualityOctet = IECMessage.Data[DataIndex++];

                for (int j = 0; j < 16; j++)
                {
                    InitializeNewASDU(ref IECMessage.ASDUInformation[PointIndex]);
                    IECMessage.ASDUInformation[PointIndex].ObjectAddress = ObjectAddress++;
                    IECMessage.ASDUInformation[PointIndex].Flags.MCD = ((Changed & 0x01) == 0x01);

                    // Each point's state bit is copied into bit 0 of the shared quality octet
                    // before decoding. Status 0x0005 therefore turns points 0 and 2 of the group
                    // on.
                    if ((Status & 0x01) == 0x01)
                        QualityOctet |= 0x01;
                    else
                        QualityOctet &= 0xFE;

                    ExtractBinaryFlagAndStateInformation( ref IECMessage.ASDUInformation[PointIndex], QualityOctet);
                    // Shifting both words exposes the next point's bits in bit 0.
                    Status >>= 1;
                    Changed >>= 1;
                    PointIndex++;
                }
            }

            // ASDUCount is 16 times the number of objects decoded. It can be less than 16 times
            // CountInMessage when the bounds check stopped early.
            IECMessage.S.ASDUCount = PointIndex;
            return;
        }
        else
            IECMessage.S.ASDUCount = IECMessage.S.CountInMessage;

        // Process messages that have varying types of formats

        for( int i=0; i<IECMessage.S.CountInMessage; i++)
        {
            // Flags are cleared before the bounds check, so a slot reached by the break does not
            // keep flags from an earlier message.
            InitializeNewASDU(ref IECMessage.ASDUInformation[i]);

            // A type with no entry in SpaceRequiredForOneASDUData makes SizeOfSubsequentASDUs 0
            // under SQ, which ends the loop before any read. Reading also stops once DataIndex
            // runs past DataLength.
            if( IECMessage.S.SizeOfSubsequentASDUs <= 0 || DataIndex > IECMessage.S.DataLength)
                break;

            IECMessage.ASDUInformation[i].ObjectAddress = ObjectAddress;

            switch (IECMessage.S.ASDUType)
            {
                case ASDUTypes_e.M_SP_NA_1:
                case ASDUTypes_e.M_DP_NA_1:
                    ExtractBinaryFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    break;

                case ASDUTypes_e.M_SP_TA_1:
                case ASDUTypes_e.M_DP_TA_1:
                    ExtractBinaryFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    // Time tags follow the value: 3 octets for the TA types and 7 for the TB
                    // types.
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;

                case ASDUTypes_e.M_SP_TB_1:
                case ASDUTypes_e.M_DP_TB_1:
                    ExtractBinaryFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;

                case ASDUTypes_e.M_ME_NA_1:
                case ASDUTypes_e.M_ME_NB_1:
                    ExtractMeasuredFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    break;
                    

                case ASDUTypes_e.P_ME_NA_1:
                case ASDUTypes_e.P_ME_NB_1:
                    ExtractMeasuredParameterFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    break;

                case ASDUTypes_e.M_ME_ND_1:
                    ExtractMeasuredFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex, false);
                    break;

                case ASDUTypes_e.M_ME_TA_1:
                case ASDUTypes_e.M_ME_TB_1:
                    ExtractMeasuredFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;

                case ASDUTypes_e.M_ME_TD_1:
                case ASDUTypes_e.M_ME_TE_1:
                    ExtractMeasuredFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;

                case ASDUTypes_e.P_ME_NC_1:
                    ExtractMeasuredFloatParameterFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    break;

                case ASDUTypes_e.M_ME_NC_1:
                    ExtractMeasuredFloatFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    break;

                case ASDUTypes_e.M_ME_TC_1:
                    ExtractMeasuredFloatFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;

                case ASDUTypes_e.M_ME_TF_1:
                    ExtractMeasuredFloatFlagAndStateInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;

                case ASDUTypes_e.M_EP_TA_1:
                    ExtractProtectionEventFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    // Protection events carry a two-octet elapsed time before the time tag. Both
                    // are stored on the same entry: the first as TimeSpan, the second as Time.
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 2);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;

                case ASDUTypes_e.M_EP_TD_1:
                    ExtractProtectionEventFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 2);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;

                case ASDUTypes_e.M_EP_TB_1:
                    ExtractProtectionStartEventFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 2);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;
                
                case ASDUTypes_e.M_EP_TE_1:
                    ExtractProtectionStartEventFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 2);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;

                case ASDUTypes_e.M_EP_TC_1:
                    ExtractOutputCircuitEventFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 2);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;
                
                case ASDUTypes_e.M_EP_TF_1:
                    ExtractOutputCircuitEventFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 2);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;


                case ASDUTypes_e.M_ST_NA_1:
                    ExtractStepFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    break;

                case ASDUTypes_e.M_ST_TA_1:
                    ExtractStepFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;

                case ASDUTypes_e.M_ST_TB_1:
                    ExtractStepFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;

                case ASDUTypes_e.M_BO_NA_1:
                    ExtractBitstringFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    break;

                case ASDUTypes_e.M_BO_TA_1:
                    ExtractBitstringFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;


                case ASDUTypes_e.M_BO_TB_1:
                    ExtractBitstringFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;
                
                case ASDUTypes_e.M_IT_NA_1:
                    ExtractTotalFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    break;

                case ASDUTypes_e.M_IT_TA_1:
                    ExtractTotalFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 3);
                    break;

                case ASDUTypes_e.M_IT_TB_1:
                    ExtractTotalFlagAndValueInformation(ref IECMessage.ASDUInformation[i], ref IECMessage.Data, ref DataIndex);
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;


                case ASDUTypes_e.C_IC_NA_1:
                case ASDUTypes_e.C_CI_NA_1:
                    // Interrogation qualifiers are also copied into Value.
                    IECMessage.ASDUInformation[i].Value = IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                    break;

                case ASDUTypes_e.C_SC_NA_1:
                case ASDUTypes_e.C_DC_NA_1:
                case ASDUTypes_e.C_RC_NA_1:
                case ASDUTypes_e.C_RP_NA_1:
                    // These commands keep only their qualifier octet; FlagsToText decodes it
                    // later.
                    IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                    break;

                case ASDUTypes_e.C_CD_NA_1:
                    // Delay acquisition carries only an elapsed time in milliseconds.
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 2);
                    break;

                case ASDUTypes_e.C_SE_NA_1:
                case ASDUTypes_e.C_SE_NB_1:
                    IECMessage.ASDUInformation[i].Value = IECByteToInt(ref IECMessage.Data, ref DataIndex, 2, true);
                    IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                    break;

                case ASDUTypes_e.C_SE_NC_1:
                    // The four raw octets are reinterpreted as a float. Sign extension has no
                    // effect at four octets.
                    IECMessage.ASDUInformation[i].FloatValue = IntToRealFloat(IECByteToInt(ref IECMessage.Data, ref DataIndex, 4, true));
                    IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                    break;

                case ASDUTypes_e.C_BO_NA_1:
                    IECMessage.ASDUInformation[i].Value = IECByteToInt(ref IECMessage.Data, ref DataIndex, 4, true);
                    IECMessage.ASDUInformation[i].Qualifier = 0;
                    break;

                case ASDUTypes_e.C_TS_NA_1:
                    IECMessage.ASDUInformation[i].Value = IECByteToInt(ref IECMessage.Data, ref DataIndex, 2, true);
                    IECMessage.ASDUInformation[i].Qualifier = 0;
                    break;

                case ASDUTypes_e.C_TS_TA_1:
                    IECMessage.ASDUInformation[i].Value = IECByteToInt(ref IECMessage.Data, ref DataIndex, 2, true);
                     IECMessage.ASDUInformation[i].Qualifier = 0;
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    break;

                case ASDUTypes_e.C_CS_NA_1:
                    DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);

                    // A clock synchronisation from the non-controlling side is kept as the last
                    // spontaneous time.
                    if (!IECMessage.S.Controlling)
                        UserEntries.LastSpontaneousTime = IECMessage.ASDUInformation[i].EventTime.Time;
                    break;

                case ASDUTypes_e.F_FR_NA_1:
                    // A File Ready restarts the file checksum at 0, so GetCalculatedFileChecksum
                    // sums every segment after it.
                    LastSegment.FileCheckSum = 0;
                    // Accepted only when exactly one object's worth of octets remains before
                    // DataLength. Otherwise the name and length are zeroed and the header error
                    // index is set.
                    if (IECMessage.S.DataLength == (DataIndex + IECMessage.S.BasicASDUSize))
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = (ushort)IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                        IECMessage.ASDUInformation[i].FileInfo.File.Length = (uint)IECByteToInt(ref IECMessage.Data, ref DataIndex, 3);
                        IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                        IECMessage.ASDUInformation[i].Value = IECMessage.ASDUInformation[i].Qualifier;
                    }
                    else
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = 0;
                        IECMessage.ASDUInformation[i].FileInfo.File.Length = 0;
                        IECMessage.S.ErrorIndexHeader = 3; // 3 should correspond to the first ASDU address identifier
                    }
                    break;

                case ASDUTypes_e.F_AF_NA_1:
                    // Acknowledge file/section: file name, section name and qualifier, with the
                    // same exact-length rule.
                    if (IECMessage.S.DataLength == (DataIndex + IECMessage.S.BasicASDUSize))
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = (ushort)IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                        IECMessage.ASDUInformation[i].FileInfo.Section.Name = IECMessage.Data[DataIndex++];
                        IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                    }
                    else
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = IECMessage.ASDUInformation[i].FileInfo.Section.Name = 0;
                        IECMessage.S.ErrorIndexHeader = 3; // 3 should correspond to the first ASDU address identifier
                    }
                    break;

                case ASDUTypes_e.F_LS_NA_1:
                    // Last section adds a checksum octet after the qualifier.
                    if (IECMessage.S.DataLength == (DataIndex + IECMessage.S.BasicASDUSize))
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = (ushort)IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                        IECMessage.ASDUInformation[i].FileInfo.Section.Name = IECMessage.Data[DataIndex++];
                        IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                        IECMessage.ASDUInformation[i].FileInfo.Checksum = IECMessage.Data[DataIndex++];
                    }
                    else
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = IECMessage.ASDUInformation[i].FileInfo.Section.Name = 0;
                        IECMessage.ASDUInformation[i].Qualifier = IECMessage.ASDUInformation[i].FileInfo.Checksum = 0;
                        IECMessage.S.ErrorIndexHeader = 3; // 3 should correspond to the first ASDU address identifier
                    }
                    break;

                case ASDUTypes_e.F_SR_NA_1:
                    // A Section Ready restarts the segment checksum at 0.
                    LastSegment.SegmentCheckSum = 0;
                    if (IECMessage.S.DataLength == (DataIndex + IECMessage.S.BasicASDUSize))
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = (ushort)IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                        IECMessage.ASDUInformation[i].FileInfo.Section.Name = IECMessage.Data[DataIndex++];
                        IECMessage.ASDUInformation[i].FileInfo.Section.Length = (uint)IECByteToInt(ref IECMessage.Data, ref DataIndex, 3);
                        IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                        IECMessage.ASDUInformation[i].Value = IECMessage.ASDUInformation[i].Qualifier;
                    }
                    else
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = IECMessage.ASDUInformation[i].FileInfo.Section.Name = 0;
                        IECMessage.ASDUInformation[i].FileInfo.Section.Length = 0;
                        IECMessage.S.ErrorIndexHeader = 3; // 3 should correspond to the first ASDU address identifier
                    }
                    break;

                case ASDUTypes_e.F_SG_NA_1:
                    
                    // The file name, section name and length octet must be present before the
                    // payload length is known. The payload must then end exactly at DataLength, or
                    // the segment is rejected with Length 0.
                    if (IECMessage.S.DataLength >= (DataIndex + 4))
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = (ushort)IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                        IECMessage.ASDUInformation[i].FileInfo.Section.Name = IECMessage.Data[DataIndex++];
                        LastSegment.Length = IECMessage.Data[DataIndex++];
                        if (IECMessage.S.DataLength == (DataIndex + LastSegment.Length))
                        {
                            // Both checksums are byte fields, so the sums wrap modulo 256. The
                            // length octet is at most 255, so the 256-octet buffer always holds
                            // the payload.
                            for (int j = 0; j < LastSegment.Length; j++)
                            {
                                LastSegment.Seqment[j] = IECMessage.Data[DataIndex++];
                                LastSegment.SegmentCheckSum += LastSegment.Seqment[j];
                                LastSegment.FileCheckSum += LastSegment.Seqment[j];
                            }
                        }
                        else
                        {
                            LastSegment.Length = 0;
                            IECMessage.S.ErrorIndexHeader = 3;
                        }
                    }
                    else
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = IECMessage.ASDUInformation[i].FileInfo.Section.Name = 0;
                        LastSegment.Length = 0;
                        IECMessage.S.ErrorIndexHeader = 3; // 3 should correspond to the first ASDU address identifier
                    }
                    break;

                case ASDUTypes_e.F_SC_NB_1:
                    if (IECMessage.S.DataLength == (DataIndex + IECMessage.S.BasicASDUSize))
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = (ushort)IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                        DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                        // The query log carries two 7-octet times. The start time is saved here
                        // before the end time overwrites EventTime.
                        IECMessage.ASDUInformation[i].QueryLogRangeStartTime = IECMessage.ASDUInformation[i].EventTime;
                        DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    }
                    else
                    {
                        LastSegment.Length = 0;
                        IECMessage.S.ErrorIndexHeader = 3;
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = 0;
                     }
                    break;

                case ASDUTypes_e.F_DR_TA_1:
                    // Directory entries use >= rather than ==, so octets after one entry do not
                    // cause a rejection.
                    if (IECMessage.S.DataLength >= (DataIndex + IECMessage.S.BasicASDUSize))
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = (ushort) IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                        IECMessage.ASDUInformation[i].FileInfo.File.Length = (uint)IECByteToInt(ref IECMessage.Data, ref DataIndex, 3);
                        IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                        DataIndex = GetEventTime(ref IECMessage, i, DataIndex, 7);
                    }
                    else
                    {
                        LastSegment.Length = 0;
                        IECMessage.S.ErrorIndexHeader = 3;
                    }
                    break;

                case ASDUTypes_e.F_SC_NA_1:
                    // Call/select: file name, section name and qualifier, with the qualifier also
                    // copied into Value.
                    if (IECMessage.S.DataLength == (DataIndex + IECMessage.S.BasicASDUSize))
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = (ushort)IECByteToInt(ref IECMessage.Data, ref DataIndex, 2);
                        IECMessage.ASDUInformation[i].FileInfo.Section.Name = IECMessage.Data[DataIndex++];
                        IECMessage.ASDUInformation[i].Qualifier = IECMessage.Data[DataIndex++];
                        IECMessage.ASDUInformation[i].Value = IECMessage.ASDUInformation[i].Qualifier;
                    }
                    else
                    {
                        IECMessage.ASDUInformation[i].FileInfo.File.Name = IECMessage.ASDUInformation[i].FileInfo.Section.Name = 0;
                        IECMessage.S.ErrorIndexHeader = 3; // 3 should correspond to the first ASDU address identifier
                    }
                    break;
            }

            // With SQ the address is simply incremented. Without SQ the next object's address is
            // read from the data after each object, the last one included.
            if( IECMessage.S.SQ)
                ObjectAddress++;
            else
                ObjectAddress = IECByteToInt(ref IECMessage.Data, ref DataIndex, UserEntries.ObjectAddressSize);
        }
    }

    // Returns true if protection equipment events
    //
    public static bool IsProtectionEquipmentASDU(ASDUTypes_e ASDUType)
    {
        // True for the six protection equipment types, both 3-octet and 7-octet time variants.
        return(ASDUType == ASDUTypes_e.M_EP_TA_1 || ASDUType == ASDUTypes_e.M_EP_TB_1 || ASDUType == ASDUTypes_e.M_EP_TC_1
            || ASDUType == ASDUTypes_e.M_EP_TD_1 || ASDUType == ASDUTypes_e.M_EP_TE_1 || ASDUType == ASDUTypes_e.M_EP_TF_1);
    }
    // Returns true if Clock Synchronization or has associated event time associated
    //
    public static bool ASDUContainsTime(ASDUTypes_e ASDUType)
    {
         // Lists every type that carries a time field. C_CD_NA_1 is included although its time is
         // an elapsed duration.
         switch (ASDUType)
        {
            case ASDUTypes_e.M_SP_TA_1:
            case ASDUTypes_e.M_DP_TA_1:
            case ASDUTypes_e.M_ST_TA_1:
            case ASDUTypes_e.M_BO_TA_1:
            case ASDUTypes_e.M_ME_TA_1:
            case ASDUTypes_e.M_ME_TB_1:
            case ASDUTypes_e.M_ME_TC_1:
            case ASDUTypes_e.M_IT_TA_1:
            case ASDUTypes_e.M_EP_TA_1:
            case ASDUTypes_e.M_EP_TB_1:
            case ASDUTypes_e.M_EP_TC_1:
            case ASDUTypes_e.M_SP_TB_1:
            case ASDUTypes_e.M_DP_TB_1:
            case ASDUTypes_e.M_ST_TB_1:
            case ASDUTypes_e.M_BO_TB_1:
            case ASDUTypes_e.M_ME_TD_1:
            case ASDUTypes_e.M_ME_TE_1:
            case ASDUTypes_e.M_ME_TF_1:
            case ASDUTypes_e.M_IT_TB_1:
            case ASDUTypes_e.M_EP_TD_1:
            case ASDUTypes_e.M_EP_TE_1:
            case ASDUTypes_e.M_EP_TF_1:
            case ASDUTypes_e.C_CS_NA_1:
            case ASDUTypes_e.C_TS_TA_1:
            case ASDUTypes_e.C_CD_NA_1:
                return (true);
        }

        return (false);
    }

    // Checks to see if the ASDUType is a file type
    //
    public static bool IsAFileASDU(ASDUTypes_e ASDUType)
    {
        // True for the eight file-transfer types that ParseASDUs decodes.
        return (ASDUType == ASDUTypes_e.F_FR_NA_1 || ASDUType == ASDUTypes_e.F_SR_NA_1  || ASDUType == ASDUTypes_e.F_SC_NA_1  || ASDUType == ASDUTypes_e.F_LS_NA_1
            || ASDUType == ASDUTypes_e.F_AF_NA_1  || ASDUType == ASDUTypes_e.F_SG_NA_1  || ASDUType == ASDUTypes_e.F_DR_TA_1 || ASDUType == ASDUTypes_e.F_SC_NB_1);
    }

    public static bool IsProcessInformationInControlDirection(ASDUTypes_e ASDUType)
    {
        // True only for command types that carry a value to be applied.
        switch (ASDUType)
        {
            case ASDUTypes_e.C_SC_NA_1:
            case ASDUTypes_e.C_DC_NA_1:
            case ASDUTypes_e.C_RC_NA_1:
            case ASDUTypes_e.C_SE_NA_1:
            case ASDUTypes_e.C_SE_NB_1:
            case ASDUTypes_e.C_SE_NC_1:
            case ASDUTypes_e.C_BO_NA_1:
                return (true);
        }
         return (false);
    }
    public static bool IsProcessInformationInMonitorDirection(ASDUTypes_e ASDUType)
    {
        // Relies on enum numbering: every monitor-direction information type is numbered at or
        // below HighestInformationASDUInMonitorDirection.
        return (ASDUType <= ASDUTypes_e.HighestInformationASDUInMonitorDirection);
    }

    // Return true if the Information Object address should be zero
    //
    public static bool WantInformationObjectAddressofZero(ASDUTypes_e ASDUType)
    {
        // Lists the commands whose object address is expected to be zero.
        return (ASDUType == ASDUTypes_e.C_CS_NA_1 || ASDUType == ASDUTypes_e.C_TS_NA_1 || ASDUType == ASDUTypes_e.C_RP_NA_1 || ASDUType == ASDUTypes_e.C_CD_NA_1 || ASDUType == ASDUTypes_e.C_TS_TA_1);
    }

    // Fill in IECMessage event with all data and description from the fixed-length or variable-length message
    //
    private static void ParseInformationMessage(ref IECMessage_t IECMessage)
    {
        // Data begins with the ASDU: type, variable structure qualifier, cause, an optional
        // originator address, common address, then the objects.
        IECMessage.S.ASDUType = (ASDUTypes_e)IECMessage.Data[(int)InformationBody_e.Offset_Type];
        IECMessage.S.CountInMessage = IECMessage.Data[(int)InformationBody_e.Offset_count];

        // SQ shares the count octet, and only the low 7 bits are the count. A count octet with SQ
        // set and 3 objects gives CountInMessage 3 and SQ true.
        if (Utilities.BitIsSet(IECMessage.S.CountInMessage, (int)InformationBody_e.SQ))
        {
            IECMessage.S.CountInMessage &= 0x7F;
            IECMessage.S.SQ = true;
        }
        else
            IECMessage.S.SQ = false;

        int Index = (int)InformationBody_e.Offset_Cause;
        IECMessage.S.CauseOfTransmission = (CauseOfTransmission_e)IECMessage.Data[Index++];

        // The originator address exists only when the cause field is two or more octets.
        if (UserEntries.CauseOfTransmissionSize >= 2)
            IECMessage.S.OriginatorAddress = IECMessage.Data[Index++];
        else
            IECMessage.S.OriginatorAddress = 0;

        IECMessage.S.CommonAdrs = IECByteToInt(ref IECMessage.Data, ref Index, UserEntries.CommonAddressSize);
        // Both offsets are recorded so that later code can locate fields without re-reading the
        // header.
        IECMessage.S.PostCommonOffset = Index;

        IECMessage.S.FirstObjectAdrs = IECByteToInt(ref IECMessage.Data, ref Index, UserEntries.ObjectAddressSize);
        IECMessage.S.PostFirstObjectAddressOffset = Index;

        ParseASDUs(ref IECMessage);
    }

    // Parse the entire message, update the description of the type of message and its contents for Get Event requests.
    // Calculate the the length of the entire IEC message based on its state
    //

    private static ParseStatus_e ParseMessage(ref IECMessage_t IECMessage)
    {
        // Decodes the link header already in IECHeader, sets IECMessageType and the sequence
        // fields, and parses the ASDU of information frames. It returns BadNR only for a received
        // 104 I-frame that is out of sequence.
        ParseStatus_e Ret = ParseStatus_e.OK;

        if (UserEntries.IEC60870_5_104)
        {
            IECMessage.S.nr = IncomingIECMessage.S.ns = 0;

            // The low bits of the first control octet give the 104 frame format. A clear bit 0
            // means an information frame, so both 0x00 and 0x02 land here.
            int FrameFormat = IECMessage.IECHeader[2] & (int)IEC104Message_e.MessageType_Mask;

            switch (FrameFormat)
            {
                case 0x00:
                case 0x02:
                    IECMessage.S.IECMessageType = IECMessageType_e.IEC104_Information;
                    IECMessage.S.LinkAdrs = 0;
                    ParseInformationMessage(ref IECMessage);

                    // Sequence numbers occupy the upper 15 bits of two little-endian octets, hence
                    // the shift right by one: octets 0A 00 give 5.
                    IECMessage.S.ns = IECByteToInt(ref IECMessage.IECHeader, (int)IEC104Message_e.Offset_SendSequence, 2) >> 1;
                    IECMessage.S.nr = IECByteToInt(ref IECMessage.IECHeader, (int)IEC104Message_e.Offset_ReceiveSequence, 2) >> 1;

                    // Messages built locally are parsed for display too; this flag keeps them from
                    // moving the receive counter.
                    if (!IECMessage.S.InternallyGeneratedMessage)
                    {
                        // IEC104_nr is the next expected send number. A matching ns makes the new
                        // value equal OldValue: expected 5 and ns 5 give 6 and 6. An ns of 7 gives
                        // 8 against 6, so the result is BadNR, though IEC104_nr still moves to
                        // ns+1.
                        int OldValue = (IEC104_nr + 1) & 0x7FFF;
                        IEC104_nr = (IECMessage.S.ns + 1) & 0x7FFF;
                        if (IEC104_nr != OldValue)
                            Ret = ParseStatus_e.BadNR;
                    }
                    break;

                case (int)IEC104Message_e.MessageType_Supervisory:
                    IECMessage.S.IECMessageType = IECMessageType_e.IEC104_Supervisory;
                    // S-frames carry only the receive sequence number.
                    IECMessage.S.nr = IECByteToInt(ref IECMessage.IECHeader, (int)IEC104Message_e.Offset_ReceiveSequence, 2) >> 1;
                    break;

                case (int)IEC104Message_e.MessageType_Control:
                    IECMessage.S.IECMessageType = IECMessageType_e.IEC104_Control;
                    // For U-frames, the control octet holds the STARTDT, STOPDT and TESTFR bits
                    // that RespondToControllingStation tests.
                    IECMessage.S.ControlField = IECMessage.IECHeader[2];
                    break;
            }
        }
        else
        {
            // IEC 101 frames are told apart by their first header octet. Only variable-length
            // frames carry an ASDU to parse.
            switch ((IEC101Message_e)IECMessage.IECHeader[0])
            {
                case IEC101Message_e.AckNotUsedStartCharacter:
                    IECMessage.S.IECMessageType = IECMessageType_e.IEC101_AckNotToBeUsed;
                    break;

                case IEC101Message_e.AckStartCharacter:
                    IECMessage.S.IECMessageType = IECMessageType_e.IEC101_Ack;
                    break;

                case IEC101Message_e.VariableLengthMessageStartCharacter:
                    IECMessage.S.IECMessageType = IECMessageType_e.IEC101_VariableLength;
                    IECMessage.S.IEC101Length = IECMessage.IECHeader[1];
                    ParseInformationMessage(ref IECMessage);
                    break;

                case IEC101Message_e.FixedLengthMessageStartCharacter:
                    IECMessage.S.IECMessageType = IECMessageType_e.IEC101_FixedLength;
                    break;
            }
        }
        return (Ret);
    }

    // Toss BytesToToss from the beginning of the Buffer and copy anything beyond them down
    //
    private static void TossBytes(ref byte[] Buffer, ref int Length, int BytesToToss)
    {
        // Shifts the octets after the first BytesToToss down to index 0: Length 10 and a toss of 3
        // move octets 3..9 to 0..6 and leave 7. Tossing everything just sets Length to 0. Octets
        // beyond Length are not cleared.
        if (BytesToToss > 0)
        {
            if (BytesToToss >= Length)
            {
                Length = 0;
                return;
            }

            for (int i = BytesToToss; i < Length; i++)
                Buffer[i - BytesToToss] = Buffer[i];

            Length -= BytesToToss;
        }
    }

    // Expand the control octet and pick out the data link functions
    //
    public static void Expand101ControlOctet(ref IECMessage_t IECMessage)
    {
        // Splits the control field into function code, DIR and PRM. The same bits mean FCB and FCV
        // in a primary frame and ACD in a secondary one. PRM therefore decides which pair is read,
        // and the other is cleared.
        IECMessage.S.IEC101DataLinkFunctionCode = (IEC101DataLink_e)IECMessage.S.ControlField & IEC101DataLink_e.FuncCodeMask;
        IECMessage.S.IEC101DataLinkDIR = Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC101DataLink_e.DIR);
        IECMessage.S.IEC101DataLinkPRM = Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC101DataLink_e.PRM);

        if (IECMessage.S.IEC101DataLinkPRM)
        {
            IECMessage.S.IEC101DataLinkFCV = Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC101DataLink_e.FCV);
            IECMessage.S.IEC101DataLinkFCB = Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC101DataLink_e.FCB);
            IECMessage.S.IEC101DataLinkACD = false;
        }
        else
        {
            IECMessage.S.IEC101DataLinkFCV = IECMessage.S.IEC101DataLinkFCB = false;
            IECMessage.S.IEC101DataLinkACD = Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC101DataLink_e.ACD);
        }
    }

    // Checks to see if we have an IEC message in the Bfr. Extract the message, check the integrity, and toss the
    // message out of Bfr. Return true if there is something left in Bfr over and above the message received
    //
    public static ParseStatus_e IsValidMessage( ref byte[] Bfr, ref int Length, bool Controling )
    {
        // Stamps the frame with the current time.
        return (IsValidMessage(ref Bfr, ref Length, Controling, DateTime.Now));
    }

    /// <summary>
    /// Consumes at most one frame from the front of Bfr and shortens Length. A partial frame is
    /// left in place and NoMessageYet is returned, so the caller can append bytes and call again.
    /// </summary>
    public static ParseStatus_e IsValidMessage(ref byte[] Bfr, ref int Length, bool Controling, DateTime ArrivalTime)
    {
        int i, MsgLength;

        if (UserEntries.IEC60870_5_104)
        {
            // Octets before the first 104 start octet are discarded. If none is found, the whole
            // buffer is discarded.
            for (i = 0; i < Length; i++)
                if (Bfr[i] == (byte)IEC104Message_e.Header_Value)
                    break;                                            // Synchronization Point

            TossBytes(ref Bfr, ref Length, i);                           // Throw away invalid bytes that occur before SoM

            if (Length > 1)
            {
                // The second octet counts everything after the first two, so the total frame
                // length is that value plus 2.
                MsgLength = Bfr[1] + 2;
                if (Length >= MsgLength)
                {
                    IncomingIECMessage.S.ErrorIndexData = IncomingIECMessage.S.ErrorIndexHeader = -1;
                    IncomingIECMessage.S.HeaderLength = (int)IECData_e.IECMessageHeaderLength;
                    // Data receives everything after the fixed header length.
                    IncomingIECMessage.S.DataLength = MsgLength - IncomingIECMessage.S.HeaderLength;

                    IncomingIECMessage.S.Controlling = Controling;
                    System.Buffer.BlockCopy(Bfr, 0, IncomingIECMessage.IECHeader, 0, IncomingIECMessage.S.HeaderLength);
                    System.Buffer.BlockCopy(Bfr, IncomingIECMessage.S.HeaderLength, IncomingIECMessage.Data, 0, IncomingIECMessage.S.DataLength);

                    // The frame is removed from Bfr before parsing; parsing works on the copies
                    // just made.
                    TossBytes(ref Bfr, ref Length, MsgLength);

                    // The message is queued even when ParseMessage reports BadNR; the status is
                    // only returned to the caller.
                    ParseStatus_e stat = ParseMessage(ref IncomingIECMessage);
                    QueueReceivedMessage(ref IncomingIECMessage, ArrivalTime);
                    return (stat);
                }
            }
        }
        else
        {
            bool ChecksumMismatch = false;

            // The result fields are reset before scanning, so the default case below cannot act on
            // the previous frame's type.
            IncomingIECMessage.S.ErrorIndexData = IncomingIECMessage.S.ErrorIndexHeader = -1;
            IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC_Undefined;
            IncomingIECMessage.S.Controlling = Controling;
            IncomingIECMessage.S.DataLength = 0;

            // Stops at the first octet that matches any start character. If none matches, i
            // reaches Length, everything is tossed, and the default case returns NoMessageYet.
            for (i = 0; i < Length; i++)                                // Determine if we have the beginning of a valid IEC message
            {
                if (Bfr[i] == (byte)IEC101Message_e.FixedLengthMessageStartCharacter)
                {
                    IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC101_FixedLength;
                    break;
                }

                if (Bfr[i] == (byte)IEC101Message_e.VariableLengthMessageStartCharacter)
                {
                    IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC101_VariableLength;
                    break;
                }

                if (Bfr[i] == (byte)IEC101Message_e.AckStartCharacter)
                {
                    IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC101_Ack;
                    break;
                }

                if (Bfr[i] == (byte)IEC101Message_e.AckNotUsedStartCharacter)
                {
                    IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC101_AckNotToBeUsed;
                    break;
                }
            }

            TossBytes(ref Bfr, ref Length, i);

            switch (IncomingIECMessage.S.IECMessageType)
            {
                case IECMessageType_e.IEC101_Ack:
                case IECMessageType_e.IEC101_AckNotToBeUsed:
                    // Single-character acknowledgements are one octet with no control field. The
                    // zero ControlField expands to PRM clear and function code 0.
                    MsgLength = IncomingIECMessage.S.HeaderLength = 1;
                    IncomingIECMessage.IECHeader[0] = Bfr[0];
                    IncomingIECMessage.S.ControlField = 0;
                    Expand101ControlOctet(ref IncomingIECMessage);
                    break;

                case IECMessageType_e.IEC101_FixedLength:

                    // Waits until the whole fixed frame is buffered.
                    if (Length < FixedMessageSize)
                        return (ParseStatus_e.NoMessageYet);

                    IncomingIECMessage.IECHeader[0] = Bfr[0];
                    IncomingIECMessage.S.RunningChecksum = 0;
                    IncomingIECMessage.S.ControlField = Bfr[(int)IEC101Message_e.OffsetToFixedLengthControlOctet];

                    // Copies control and address into IECHeader while summing them into a byte.
                    // With a one-octet address, the checksum at index 3 must equal control plus
                    // address modulo 256.
                    for (MsgLength = 1; MsgLength < FixedChecksumFinalIndex; MsgLength++)
                    {
                        IncomingIECMessage.IECHeader[MsgLength] = Bfr[MsgLength];
                        IncomingIECMessage.S.RunningChecksum += Bfr[MsgLength];
                    }

                    // A mismatch marks the frame as an error and records where, but decoding
                    // continues so the frame can still be shown.
                    if (Bfr[MsgLength] != IncomingIECMessage.S.RunningChecksum)
                    {
                        IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC_Error;
                        IncomingIECMessage.S.ErrorIndexHeader = MsgLength;
                    }

                    // The checksum and trailer octets are copied as well, so MsgLength ends equal
                    // to FixedMessageSize.
                    IncomingIECMessage.IECHeader[MsgLength] = Bfr[MsgLength];

                    MsgLength++;
                    IncomingIECMessage.IECHeader[MsgLength] = Bfr[MsgLength];
                    MsgLength++;

                    IncomingIECMessage.S.HeaderLength = MsgLength;
                    IncomingIECMessage.S.LinkAdrs = IECByteToInt(ref IncomingIECMessage.IECHeader, (int)IEC101Message_e.OffsetToFixedMessageLinkAddress, UserEntries.DataLinkAddressSize);

                    // The trailer error position is recorded only if no checksum error was
                    // recorded first.
                    if (IncomingIECMessage.IECHeader[MsgLength - 1] != (int)IEC101Message_e.MessageTrailerCharacter)
                    {
                        IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC_Error;

                        if (IncomingIECMessage.S.ErrorIndexHeader < 0)
                            IncomingIECMessage.S.ErrorIndexHeader = MsgLength - 1;
                    }
                    break;

                case IECMessageType_e.IEC101_VariableLength:
                    // The start octet, L, repeated L and second start must be buffered before the
                    // length can be trusted.
                    if (Length < 4)
                        return (ParseStatus_e.NoMessageYet);

                    IncomingIECMessage.S.IEC101Length = Bfr[1];
                    // L counts control, address and ASDU octets; the whole frame adds start, L, L,
                    // start, checksum and trailer. That total, L+6, is tested as 4 + (L+2): an L
                    // of 12 needs 18 octets.
                    MsgLength = IncomingIECMessage.S.IEC101Length + 2;
                    if (Length < (4 + MsgLength))
                        return (ParseStatus_e.NoMessageYet);

                    IncomingIECMessage.S.RunningChecksum = 0;
                    // The checksum sums the L octets from index 4 onward. After the loop i equals
                    // L, so i += 4 points at the checksum octet.
                    for (i = 0; i < IncomingIECMessage.S.IEC101Length; i++)
                        IncomingIECMessage.S.RunningChecksum += Bfr[i + 4];

                    i += 4;
                    ChecksumMismatch = (Bfr[i] != IncomingIECMessage.S.RunningChecksum);

                    IncomingIECMessage.S.HeaderLength = 0;
                    // Copies start, L, L, start, control and link address into IECHeader.
                    while (IncomingIECMessage.S.HeaderLength < VariableOctetsUntilASDU)
                    {
                        IncomingIECMessage.IECHeader[IncomingIECMessage.S.HeaderLength] = Bfr[IncomingIECMessage.S.HeaderLength];
                        IncomingIECMessage.S.HeaderLength++;
                    }
                    i = IncomingIECMessage.IECHeader[1];

                    // The second start character and the repeated length must agree with the
                    // first. Each mismatch records its own index, and the later check overrides
                    // the earlier one.
                    if (Bfr[3] != (int)IEC101Message_e.VariableLengthMessageStartCharacter)
                    {
                        IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC_Error;
                        IncomingIECMessage.S.ErrorIndexHeader = 3;
                    }

                    if (Bfr[2] != i)
                    {
                        IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC_Error;
                        IncomingIECMessage.S.ErrorIndexHeader = 2;
                    }

                    IncomingIECMessage.S.ControlField = Bfr[(int)IEC101Message_e.OffsetToVariableLengthControlOctet];
                    // The link address is read from header offset 5, after the control octet.
                    IncomingIECMessage.S.LinkAdrs = IECByteToInt(ref IncomingIECMessage.IECHeader, 5, UserEntries.DataLinkAddressSize);

                    // Once the header is dropped, Bfr starts at the ASDU.
                    TossBytes(ref Bfr, ref Length, VariableOctetsUntilASDU);

                    // The remaining length is L+6 minus the header. For an L of 12 and a 6-octet
                    // header that is 12: ten ASDU octets, the checksum and the trailer. DataLength
                    // thus includes the checksum and trailer.
                    IncomingIECMessage.S.DataLength = MsgLength + 4 - VariableOctetsUntilASDU;     // FYI IncomingIECMessage.S.ASDUType is in first DataByte
                    MsgLength = IncomingIECMessage.S.DataLength;                                    // The header is tossed already; the rest of the frame is left
                    System.Buffer.BlockCopy(Bfr, 0, IncomingIECMessage.Data, 0, IncomingIECMessage.S.DataLength);

                    // A checksum error is reported at the checksum octet, and the trailer is
                    // checked only when the checksum matched.
                    if (ChecksumMismatch)
                    {
                        IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC_Error;
                        IncomingIECMessage.S.ErrorIndexData = IncomingIECMessage.S.DataLength - 2;
                    }
                    else if (IncomingIECMessage.Data[IncomingIECMessage.S.DataLength - 1] != (int)IEC101Message_e.MessageTrailerCharacter)
                    {
                        IncomingIECMessage.S.IECMessageType = IECMessageType_e.IEC_Error;
                        IncomingIECMessage.S.ErrorIndexData = IncomingIECMessage.S.DataLength - 1;
                    }

                    // The ASDU is parsed even for a frame marked IEC_Error, so its contents can
                    // still be shown.
                    ParseInformationMessage(ref IncomingIECMessage);
                    break;

                default:
                    return (ParseStatus_e.NoMessageYet);
            }

            // Removes the acknowledgement or fixed frame here. For a variable frame it removes
            // what remains after the header.
            TossBytes(ref Bfr, ref Length, MsgLength);

            Expand101ControlOctet(ref IncomingIECMessage);

            QueueReceivedMessage(ref IncomingIECMessage, ArrivalTime);
            // Returns OK whenever a whole frame was consumed, even one whose IECMessageType was
            // set to IEC_Error, so callers must check the type.
            return (ParseStatus_e.OK);
        }
        return (ParseStatus_e.NoMessageYet);
    }


    // Return the first received IEC message that has not been sent to the application
    //      
    public static bool GetNextIECRecMessage(ref IECMessage_t IECRecMessage)
    {
        // The ring is empty only when the indices meet and the full flag is clear.
        if (ReceiveQueueHead == ReceiveQueueTail && !ReceiveQueueFull)                      // No messages to return
            return (false);

        // Returns the oldest message first and advances the read index.
        CopyIECMessage(ref RecMessages[ReceiveQueueTail++], ref IECRecMessage);

        if (ReceiveQueueTail >= RecMessages.Length)
            ReceiveQueueTail = 0;

        // Removing a message always leaves at least one free slot.
        ReceiveQueueFull = false;
        return (true);
    }

    // Return the first IEC message that has not been sent
    //
    public static bool GetNextIECXmtMessage(ref IECMessage_t IECXmtMessage)
    {
        bool RetVal = false;

        // The order is FixedLength, then Class2, then Class1, so Class1 data waits until the other
        // two queues are empty.
        if (GetNextIECXmtMessage(ref IECXmtMessage, TransmitType_e.FixedLength))
            RetVal = true;
        else if (GetNextIECXmtMessage(ref IECXmtMessage, TransmitType_e.Class2))
            RetVal = true;
        else
            RetVal = GetNextIECXmtMessage(ref IECXmtMessage, TransmitType_e.Class1);

        // Any transmission restarts t3, the idle countdown after which IECOneSecondTimer sends a
        // test frame.
        if( RetVal)
            IEC104_t3 = UserEntries.Baseline_T3;

        return(RetVal);
    }


    // Add an ACD bit to the control mask if its not already set
    //
    public static void AddIEC101ACD( ref IECMessage_t IECXmtMessage )
    {
        // ACD is added only while Class1 still holds messages after this one was dequeued. This
        // tells the master that more data is waiting.
        if (XmtQueueUsed[(int)TransmitType_e.Class1] > 0)
        {
            switch (IECXmtMessage.S.IECMessageType)
            {
                case IECMessageType_e.IEC101_FixedLength:
                    if (!Utilities.BitIsSet(IECXmtMessage.IECHeader[(int)IEC101Message_e.OffsetToFixedLengthControlOctet], (int)IEC101DataLink_e.ACD))
                    {
                        // The bit is known to be clear, so adding it is the same as ORing. The
                        // same amount goes into the running checksum and the stored checksum
                        // octet, which keeps the frame consistent. Fixed frames keep that octet in
                        // IECHeader, variable frames in Data.
                        IECXmtMessage.IECHeader[(int)IEC101Message_e.OffsetToFixedLengthControlOctet] += (byte)IEC101DataLink_e.ACD;
                        IECXmtMessage.S.RunningChecksum += (byte)IEC101DataLink_e.ACD;
                        IECXmtMessage.IECHeader[IECXmtMessage.S.OffsetToChecksum] = IECXmtMessage.S.RunningChecksum;
                        IECXmtMessage.S.ControlField |= (byte)IEC101DataLink_e.ACD;
                    }
                    break;

                case IECMessageType_e.IEC101_VariableLength:
                    if (!Utilities.BitIsSet(IECXmtMessage.IECHeader[(int)IEC101Message_e.OffsetToVariableLengthControlOctet], (int)IEC101DataLink_e.ACD))
                    {
                        IECXmtMessage.IECHeader[(int)IEC101Message_e.OffsetToVariableLengthControlOctet] += (byte)IEC101DataLink_e.ACD;
                        IECXmtMessage.S.RunningChecksum += (byte)IEC101DataLink_e.ACD;
                        IECXmtMessage.Data[IECXmtMessage.S.OffsetToChecksum] = IECXmtMessage.S.RunningChecksum;
                        IECXmtMessage.S.ControlField |= (byte)IEC101DataLink_e.ACD;
                    }
                    break;
            }
        }
    }
    // Return the indexed IEC message that has not been sent to the network based on type
    //
    public static bool GetNextIECXmtMessage( ref IECMessage_t IECXmtMessage, TransmitType_e TransmitType )
    {
        // Uses the same empty test as the receive ring.
        if (XmtQueueHead[(int)TransmitType] == XmtQueueTail[(int)TransmitType] && !XmtQueueFull[(int)TransmitType])                      // No messages to return
            return (false);

        // Copies the oldest slot out and advances tail, wrapping it at the queue size.
        CopyIECMessage(ref XmtMessages[(int)TransmitType][XmtQueueTail[(int)TransmitType]++], ref IECXmtMessage);

        if (XmtQueueTail[(int)TransmitType] >= XmtQueueSize[(int)TransmitType])
            XmtQueueTail[(int)TransmitType] = 0;

        XmtQueueUsed[(int)TransmitType]--;
        XmtQueueFull[(int)TransmitType] = false;

        // On IEC 101 the ACD bit is applied, and the result is kept in LastMessageSent.
        if (!UserEntries.IEC60870_5_104)
        {
            AddIEC101ACD(ref IECXmtMessage);
            CopyIECMessage(ref IECXmtMessage, ref LastMessageSent);
        }

    	// Outgoing traffic enters the receive ring too, so GetNextIECRecMessage shows both
    	// directions. The copy is dropped if that ring is full.
    	QueueReceivedMessage(ref IECXmtMessage, System.DateTime.Now);               // Put a copy in the receive queue so we don't have to compose every message twice

        return (true);
    }

    // return true if there is something to send of the specified TransmitType
    //
    public static bool SomethingToSend( TransmitType_e TransmitType)
    {
        // A set full flag counts as pending, because a full ring has equal indices.
        return(XmtQueueHead[(int)TransmitType] != XmtQueueTail[(int)TransmitType] || XmtQueueFull[(int)TransmitType]);
    }

    // Place a message in the specified transmit queue
    //
    public static void QueueIECMessageToSend(ref IECMessage_t Msg, TransmitType_e TransmitType)
    {
        // A full queue drops the message silently; callers can check TransmitSpaceLeft first.
        if (!XmtQueueFull[(int)TransmitType])
        {
            // Fills the type, sequence and ASDU fields of the outgoing message for display. For a
            // 104 I-frame, InternallyGeneratedMessage keeps this from moving IEC104_nr. The
            // returned status is ignored.
            ParseMessage(ref Msg);                                                //so observes can see whats going out
            Msg.S.ErrorIndexData = Msg.S.ErrorIndexHeader = -1;

            // The message is copied into the slot, so the caller's buffer can be reused right
            // away.
            CopyIECMessage(ref Msg, ref XmtMessages[(int)TransmitType][XmtQueueHead[(int)TransmitType]++]);
            XmtQueueUsed[(int)TransmitType]++;

            if (XmtQueueHead[(int)TransmitType] >= XmtQueueSize[(int)TransmitType])
                XmtQueueHead[(int)TransmitType] = 0;

            // The queue is full when head wraps onto tail.
            XmtQueueFull[(int)TransmitType] = (XmtQueueHead[(int)TransmitType] == XmtQueueTail[(int)TransmitType]);
        }
    }

    // Format an IEC604-5-104 control message
    //
    public static void BuildIEC104ControlMessage(ref IECMessage_t IECMessage, IEC104Message_e ControlType, bool Controlling)
    {
        // Builds a U-frame: start octet, length 4, a first control octet holding the requested
        // function bits and the frame-type bits, and three zero octets. No ASDU follows.
        IECMessage.IECHeader[0] = (byte)IEC104Message_e.Header_Value;
        IECMessage.IECHeader[1] = 4;
        IECMessage.IECHeader[2] = (byte)(ControlType | IEC104Message_e.MessageType_Control);
        IECMessage.IECHeader[3] = IECMessage.IECHeader[4] = IECMessage.IECHeader[5] = 0;

        IECMessage.S.HeaderLength = (int)IECData_e.IECMessageHeaderLength;
        IECMessage.S.Controlling = Controlling;

        IECMessage.S.ControlField = IECMessage.IECHeader[2];
        IECMessage.S.DataLength = 0;

        IECMessage.S.IECMessageType = IECMessageType_e.IEC104_Control;
        IECMessage.S.nr = IECMessageToSend.S.ns = 0;
    }

    // Format an IEC604-5-104 supervisory message
    //
    public static void BuildIEC104SupervisoryMessage(ref IECMessage_t IECMessage)
    {
        // Builds an S-frame with control octets 0x01 and 0x00, then writes IEC104_nr shifted left
        // by one into the receive-sequence octets. An nr of 5 gives octets 0A 00.
        IECMessage.IECHeader[0] = (byte)IEC104Message_e.Header_Value;
        IECMessage.IECHeader[1] = 4;
        IECMessage.IECHeader[2] = 0x01;
        IECMessage.IECHeader[3] = 0x00;
        // The acknowledged number is stored in both S.nr and IEC104_LastConfirmed_ns.
        IECMessage.S.nr = IEC104_LastConfirmed_ns = IEC104_nr;
        InsertOctets(ref IECMessage.IECHeader, (int)IEC104Message_e.Offset_ReceiveSequence, IEC104_nr << 1, 2);
        IECMessage.S.HeaderLength = (int)IECData_e.IECMessageHeaderLength;

        IECMessage.S.Controlling = true;
        IECMessage.S.ControlField = 0;
        IECMessage.S.DataLength = 0;
        IECMessage.S.IECMessageType = IECMessageType_e.IEC104_Supervisory;
   }
     // Fill in and transmit a control message
    //
    private static void SendIEC104ControlMessage(IEC104Message_e ControlType)
    {
        // Builds in IECMessageToSend and queues on Class1. The Controlling flag follows the
        // operational mode.
        bool Controlling = (OperationalMode == OperationalMode_e.Controlling);

        BuildIEC104ControlMessage(ref IECMessageToSend, ControlType, Controlling);
        QueueIECMessageToSend(ref IECMessageToSend, TransmitType_e.Class1);
     }

    // Given a control message, formatta a response and send it if the baseline T1 timer is set, and respond with a TestFR_Con if that is set
    //
    public static void RespondToControllingStation( ref IECMessage_t IECMessage )
    {
        // Acts only on messages whose Controlling flag is set. In U-frames the bits are tested in
        // the order STARTDT, STOPDT, TESTFR act, TESTFR con, so the first set bit wins.
        if (IECMessage.S.Controlling)
        {
            switch (IECMessage.S.IECMessageType)
            {
                case IECMessageType_e.IEC104_Control:
                    if (Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC104Message_e.Control_StartDT_Ack))
                    {
                        IEC104_DT_Started = true;
                        // A new data transfer restarts all sequence numbers and stops t1 and t2.
                        IEC104_LastConfirmed_ns = IEC104_ns = IEC104_nr = IEC104_LastConfirmed_ns = IEC104_t2 = IEC104_t1 = 0;
                        // Must run before the confirmation is queued. It empties every transmit
                        // queue and sets their sizes, so running it afterwards would discard the
                        // confirmation.
                        ReadyToStartCommunication(true);
                        SendIEC104ControlMessage(IEC104Message_e.Control_StartDT_Con);
                    }
                    else if (Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC104Message_e.Control_StopDT_Ack))
                    {
                        IEC104_DT_Started = false;
                        SendIEC104ControlMessage(IEC104Message_e.Control_StopDT_Con);
                        // Stopping data transfer also stops the idle countdown.
                        IEC104_t3 = 0;
                    }
                    else if( Utilities.BitIsSet( IECMessage.S.ControlField, (int)IEC104Message_e.Control_TestFR_Ack))
                        SendIEC104ControlMessage(IEC104Message_e.Control_TestFR_Con);
                    else if (Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC104Message_e.Control_TestFR_Con) && T1Response == T1Response_e.TestFR_Con)
                    {
                        // A TESTFR confirmation counts only while a test started by t3 is pending.
                        // t1 keeps running while sent I-frames remain unacknowledged.
                        T1Response = T1Response_e.Nothing;
                        if (IEC104_LastConfirmed_ns != IEC104_ns)
                            IEC104_t1 = UserEntries.Baseline_T1;
                        else
                            IEC104_t1 = 0;
                    }
                    break;
                
                case IECMessageType_e.IEC104_Information:
                case IECMessageType_e.IEC104_Supervisory:
                    // The received nr acknowledges every frame of ours below it. t1 restarts while
                    // any frames remain outstanding and stops when none do. With ns 10 and nr 7,
                    // three frames are outstanding and Xmt becomes 3.
                    IEC104_LastConfirmed_ns = IECMessage.S.nr;
                    if (IEC104_LastConfirmed_ns != IEC104_ns)
                        IEC104_t1 = UserEntries.Baseline_T1;
                    else
                        IEC104_t1 = 0;
                    IEC104_Xmt = IEC104_ns - IEC104_LastConfirmed_ns;
                    break;

            }
        }
    }

    // Insert a series of octets into the specified indexed byte
    //
    public static void InsertOctets(ref byte[] Message, int Offset, int Value, int Length)
    {
        // Writes Length octets little-endian: 0x1234 with Length 2 gives 34 12. Bits beyond
        // Length*8 are dropped.
        while (Length-- > 0)
        {
            Message[Offset++] = (byte)(Value & 0xFF);                       // Least significant octet is always first
            Value >>= 8;                               // Get ready to process the next highest byte
        }
    }

    // All IEC-101 messages are variable length information messages
    private static void InsertNrNsInInformationMessage(ref IECMessage_t IECMessage)
    {
        // Writes nr and ns shifted left by one, then consumes ns, wrapping 32767 to 0. Each call
        // uses up one send number, so it must be called exactly once per I-frame sent.
        InsertOctets(ref IECMessage.IECHeader, (int)IEC104Message_e.Offset_ReceiveSequence, IEC104_nr << 1, 2);
        InsertOctets(ref IECMessage.IECHeader, (int)IEC104Message_e.Offset_SendSequence, IEC104_ns << 1, 2);
        IEC104_ns = (IEC104_ns + 1) & 0x7fff;
    }
   // Initialize the IEC message for the next round of process information entries
    //
    public static void InitProcessInformation(ref IECMessage_t IECMessage)
    {
        // On 104 the length octet holds 4 until SendInformationMessage sets the real length. A
        // send number is consumed here, so a message started this way should also be sent.
        if (UserEntries.IEC60870_5_104)
        {
            IECMessage.S.IECMessageType = IECMessageType_e.IEC104_Information;
            IECMessage.S.HeaderLength = (int)IECData_e.IECMessageHeaderLength;
            IECMessage.S.DataLength = 0;

            IECMessage.IECHeader[0] = (byte)IEC104Message_e.Header_Value;
            IECMessage.IECHeader[1] = 4;

            InsertNrNsInInformationMessage(ref IECMessage);
        }
        else
        {
            IECMessage.S.IECMessageType = IECMessageType_e.IEC101_VariableLength;
            IECMessage.S.HeaderLength = (int)IEC101Message_e.VariableHeaderLength;
            // The start, L, L, start octets lie outside the IEC 101 checksum. RunningChecksum
            // therefore starts at 0 after they are set, and the L octets are filled later.
            IECMessage.IECHeader[0] = (byte)IEC101Message_e.VariableLengthMessageStartCharacter;      // Error if this byte doesn't remain unchanged
            IECMessage.IECHeader[3] = (byte)IEC101Message_e.VariableLengthMessageStartCharacter;      // Ditto
            IECMessage.IECHeader[1] = IECMessage.IECHeader[2] = 0;  // Length is filled in when message is built   

            IECMessage.S.DataLength = 0;

            IECMessage.S.RunningChecksum = 0;
            IECMessage.S.OffsetToChecksum = 0;
        }
   }
    // Return the number of octets required to compose one information object. This does not include the overhead for the
    // message. Note: Protection equipment event should reflect the fact that its representing 2 elements
    //
    public static int SpaceRequiredForOneASDUData(ASDUTypes_e ASDUType)
    {
        // Octets per object, excluding the object address but including value, quality and time
        // tag. Unknown types give 0: RoomFor then returns 1, and ParseASDUs stops at once under
        // SQ.
        switch (ASDUType)
        {
            case ASDUTypes_e.M_SP_NA_1: case ASDUTypes_e.M_DP_NA_1: case ASDUTypes_e.C_SC_NA_1: case ASDUTypes_e.C_DC_NA_1: case ASDUTypes_e.C_RC_NA_1: case ASDUTypes_e.M_EI_NA_1:
            case ASDUTypes_e.C_IC_NA_1: case ASDUTypes_e.C_CI_NA_1: case ASDUTypes_e.C_RP_NA_1:
                return (1);

            case ASDUTypes_e.M_ST_NA_1: case ASDUTypes_e.M_ME_ND_1: case ASDUTypes_e.C_TS_NA_1: case ASDUTypes_e.C_CD_NA_1:
                return (2);

            case ASDUTypes_e.M_ME_NA_1: case ASDUTypes_e.M_ME_NB_1:   case ASDUTypes_e.C_SE_NA_1:
            case ASDUTypes_e.C_SE_NB_1: case ASDUTypes_e.P_ME_NA_1:   case ASDUTypes_e.P_ME_NB_1:
                return (3);

            case ASDUTypes_e.M_SP_TA_1: case ASDUTypes_e.M_DP_TA_1: case ASDUTypes_e.C_BO_NA_1: case ASDUTypes_e.F_SC_NA_1: case ASDUTypes_e.F_AF_NA_1:
                return (4);

            case ASDUTypes_e.M_ST_TA_1: case ASDUTypes_e.M_BO_NA_1: case ASDUTypes_e.M_ME_NC_1: case ASDUTypes_e.M_IT_NA_1:
            case ASDUTypes_e.M_PS_NA_1: case ASDUTypes_e.P_ME_NC_1: case ASDUTypes_e.F_LS_NA_1: case ASDUTypes_e.C_SE_NC_1:
                return (5);

            case ASDUTypes_e.M_ME_TA_1: case ASDUTypes_e.M_ME_TB_1: case ASDUTypes_e.M_EP_TA_1: case ASDUTypes_e.F_FR_NA_1:
                return (6);

            case ASDUTypes_e.M_EP_TB_1: case ASDUTypes_e.M_EP_TC_1: case ASDUTypes_e.C_CS_NA_1: case ASDUTypes_e.F_SR_NA_1:
                return (7);

            case ASDUTypes_e.M_BO_TA_1: case ASDUTypes_e.M_ME_TC_1: case ASDUTypes_e.M_IT_TA_1:          // 3 octets plus 5 for event time
            case ASDUTypes_e.M_SP_TB_1: case ASDUTypes_e.M_DP_TB_1:
                return (8);

            case ASDUTypes_e.C_TS_TA_1:
                return(9);

            case ASDUTypes_e.M_ME_TD_1: case ASDUTypes_e.M_ME_TE_1: case ASDUTypes_e.M_EP_TD_1:
                return (10);

            case ASDUTypes_e.M_EP_TE_1: case ASDUTypes_e.M_EP_TF_1:
                return (11);

            case ASDUTypes_e.M_ME_TF_1: case ASDUTypes_e.M_BO_TB_1: case ASDUTypes_e.M_IT_TB_1:
                return (12);

            case ASDUTypes_e.F_DR_TA_1:
                return (13);

            case ASDUTypes_e.F_SC_NB_1:
                return (16);

            case ASDUTypes_e.F_SG_NA_1:
                // The segment size varies, so this value only bounds it.
                return (256);    // Largest possible number (in theory)

            default:
                return (0);
        }
    }

    // Return a count of how many instances of the IEC message type will fit in the IECMessage
    //
    public static int RoomFor(ASDUTypes_e ASDUType, bool Sequential)
    {
        // Overhead is the type and qualifier octets (2), the cause and the common address, plus
        // the single object address under SQ. For 104 with cause 2, common address 2, object
        // address 3, M_ME_NC_1 without SQ and an empty message: (251 - 6) / 8 = 30.
        int Overhead = 2 + UserEntries.CauseOfTransmissionSize + UserEntries.CommonAddressSize;

        if (Sequential)
            Overhead += UserEntries.ObjectAddressSize;

        int SpaceRequired = SpaceRequiredForOneASDUData(ASDUType);

        // Types with no known size report room for one.
        if (SpaceRequired <= 0)
            return (1);

        if (!Sequential)
            SpaceRequired += UserEntries.ObjectAddressSize;

        // Uses the length already in IECMessageToSend, not the caller's message.
        int MessageOverhead = Overhead + IECMessageToSend.S.DataLength;
        return ((MaximumMessageLength - MessageOverhead) / SpaceRequired);
    }

    // Add the macro to the IEC message header based on its size
    //
    public static void AddToIECMessageHeader(ref IECMessage_t IECMessage, int Value, int OctetCount)
    {
        // Appends octets little-endian at HeaderLength and adds each one to the running checksum:
        // 0x0102 with a count of 2 appends 02 01.
        for (int i = 0; i < OctetCount; i++)
        {
            byte Val = (byte)(Value & 0xFF);
            IECMessage.IECHeader[IECMessage.S.HeaderLength++] = Val;
            IECMessage.S.RunningChecksum += Val;
            Value >>= 8;
        }
    }

     // Add the macro to the IEC message based on its size
    //
    public static void AddToIECMessageData(ref IECMessage_t IECMessage, int Value, int OctetCount)
    {
        // Same as the header version but appends at DataLength.
        for (int i = 0; i < OctetCount; i++)
        {
            byte Val = (byte)(Value & 0xFF);
            IECMessage.Data[IECMessage.S.DataLength++] = Val;
            IECMessage.S.RunningChecksum += Val;
            Value >>= 8;
        }
    }

        // Add the macro to the IEC message based on its size
    //
    public static void AddToIECMessageData(ref IECMessage_t IECMessage, byte[] Data, int OctetCount)
    {
        // Copies the first OctetCount octets of Data and adds each to the checksum.
        for (int i = 0; i < OctetCount; i++)
        {
            IECMessage.Data[IECMessage.S.DataLength++] = Data[i];
            IECMessage.S.RunningChecksum += Data[i];
        }
    }


    // Note: Following changes: You must subtract the old value and add the new one.
    // Change the specified index of the IEC data buffer
    //
    public static void ChangeIECMessageDataBytes(ref IECMessage_t IECMessage, int Index, int Value, int size)
    {
        // Replaces octets little-endian one at a time. The checksum octet is kept current, so
        // OffsetToChecksum must already point at it.
        while (size-- > 0)
        {
            ChangeIECMessageDataByte(ref IECMessage, Index++, (byte)(Value & 0xFF), true);
            Value >>= 8;
        }
    }

    // Change the specified index of the IEC data buffer
    //
    public static void ChangeIECMessageDataBytes(ref IECMessage_t IECMessage, int Index, byte [] Data, int size)
    {
        // Array form of the same in-place replacement.
        int DataIndex = 0;

        while (size-- > 0)
        {
            ChangeIECMessageDataByte(ref IECMessage, Index++, Data[DataIndex++], true);
        }
    }

    // Change the specified index of the IEC data buffer
    //
    public static void ChangeIECMessageDataByte(ref IECMessage_t IECMessage, int Index, byte Value, bool RecalculateChecksum)
    {
        // The old octet is subtracted before the overwrite and the new one added, so
        // RunningChecksum stays the sum of the octets. With RecalculateChecksum set, the octet at
        // Data[OffsetToChecksum] gets the same change. In byte arithmetic, old 0x10 replaced by
        // 0x20 raises the sum by 0x10.
        IECMessage.S.RunningChecksum -= IECMessage.Data[Index];

        if(RecalculateChecksum)
            IECMessage.Data[IECMessage.S.OffsetToChecksum] -= IECMessage.Data[Index];

        IECMessage.Data[Index] = Value;
        IECMessage.S.RunningChecksum += Value;

        if(RecalculateChecksum)
            IECMessage.Data[IECMessage.S.OffsetToChecksum] += Value;
    }

    // Change the specified index of the IEC message header
    //
    private static void ChangeMessageHeaderByte(ref IECMessage_t IECMessage, int Index, byte Value, bool RecalculateChecksum)
    {
        // Changes a header octet, while the checksum octet is kept in Data, as it is for variable
        // IEC 101 frames.
        IECMessage.S.RunningChecksum -= IECMessage.IECHeader[Index];

        if(RecalculateChecksum)
            IECMessage.Data[IECMessage.S.OffsetToChecksum] -= IECMessage.IECHeader[Index];

        IECMessage.IECHeader[Index] = Value;
        IECMessage.S.RunningChecksum += Value;

        if(RecalculateChecksum)
            IECMessage.Data[IECMessage.S.OffsetToChecksum] += Value;
    }
    // Add a single byte to the message header
    //
    public static void AddToIECMessageHeader(ref IECMessage_t IECMessage, byte Value)
    {
        // Appends one octet and adds it to the checksum.
        IECMessage.IECHeader[IECMessage.S.HeaderLength++] = Value;
        IECMessage.S.RunningChecksum += Value;
    }

    // Add a single byte to the message
    //
    public static void AddToIECMessageData(ref IECMessage_t IECMessage, byte Value)
    {
        // Appends one octet and adds it to the checksum.
        IECMessage.Data[IECMessage.S.DataLength++] = Value;
        IECMessage.S.RunningChecksum += Value;
    }

    // Return the difference between two IEC message ns or nr values that are wrapping numbers from zero
    // The values are assumed to be the same or increasing
    //
    private static int Difference( int low, int high, int wrap)
    {
        // Distance forward from low to high modulo wrap. With low 32760, high 5 and wrap 32768:
        // -32755 + 32768 = 13. This assumes the real gap is less than wrap.
        int Delta = high - low;

        if( Delta < 0)
            Delta += wrap;

        return (Delta);
    }
    // Check to see if we have room in the xmt message to begin an information response. 
    public static bool StartInformationResponse(ref IECMessage_t IECMessage, int LinkAddress, ASDUTypes_e ASDUType, bool SQ, CauseOfTransmission_e Cause, int CommonAddress)
    {
        if( UserEntries.IEC60870_5_104)
        {
            // Refuses to start a new I-frame when k or more are still unacknowledged. It then
            // returns false with the message untouched.
            if (Difference(IEC104_LastConfirmed_ns, IEC104_ns, 32768) < UserEntries.BaseLine_K)
            {
                InitProcessInformation(ref IECMessage);
                IECMessage.S.DataLength = 0;

                // Writes the ASDU header: type, qualifier with the SQ bit and a zero count, cause,
                // then common address. The count is raised later as objects are added.
                AddToIECMessageData(ref IECMessage, (int)ASDUType, 1);
                AddToIECMessageData(ref IECMessage, SQ ? (int)InformationBody_e.SQ : 0, 1);
                AddToIECMessageData(ref IECMessage, (int)Cause, UserEntries.CauseOfTransmissionSize);
                AddToIECMessageData(ref IECMessage, CommonAddress, UserEntries.CommonAddressSize);
                // Marks the message as local, so ParseMessage leaves IEC104_nr alone when it is
                // queued.
                IECMessage.S.InternallyGeneratedMessage = true;
                IEC104_Xmt = IEC104_ns - IEC104_LastConfirmed_ns;     // change display while we are at it
                return (true);
            }
        }
        else
        {
            // IEC 101 is never refused here. The control octet and link address are added through
            // the header helpers, so they count toward the checksum.
            InitProcessInformation(ref IECMessage);
            IECMessage.S.ControlField = 8;      // Unconfirmed user data
            AddToIECMessageHeader(ref IECMessage, IECMessage.S.ControlField, 1);
            AddToIECMessageHeader(ref IECMessage, LinkAddress, UserEntries.DataLinkAddressSize);

            AddToIECMessageData(ref IECMessage, (byte)ASDUType);
            AddToIECMessageData(ref IECMessage, (SQ ? (int)InformationBody_e.SQ : 0), 1);
            AddToIECMessageData(ref IECMessage, (int)Cause, UserEntries.CauseOfTransmissionSize);
            AddToIECMessageData(ref IECMessage, CommonAddress, UserEntries.CommonAddressSize);

            IECMessage.S.InternallyGeneratedMessage = true;
            return (true);
        }
        return (false);
    }

    // Return byte array of 7-octet time stamp
    //
    public static byte[] TimeOctets(DateTime Time, int Length)
    {
        // Always returns 7 octets; for a Length of 3 the last four stay zero, and callers copy
        // only Length octets. Milliseconds include the seconds: 12.345 s gives 12345, written as
        // 39 30. The year is reduced modulo 100.
        byte[] ReturnValue = new byte[7];

        int MillisecondsWithin =  Time.Second * 1000 + Time.Millisecond;
        int YearWithin = Time.Year - ((Time.Year/100) * 100);       // Eliminate the hundred year, if its there
        InsertOctets(ref ReturnValue, 0, MillisecondsWithin, 2);

        ReturnValue[2] = (byte)Time.Minute;
        if (Length > 3)
        {
            ReturnValue[3] = (byte)Time.Hour;
            ReturnValue[4] = (byte)Time.Day;
            ReturnValue[5] = (byte)Time.Month;
            ReturnValue[6] = (byte) YearWithin;
        }

        return (ReturnValue);
    }

    // Add the event time and criteria to the message specified by IECMessage. Length is the number of bytes in the time.
    // The width of an event is ObjectAddressSize + SpaceRequredForOneASDUData(ASDUType) + (3 ? Length == 3 : Length == 7)
    //
    public static bool AddEvent(ref IECMessage_t IECMessage, ASDUTypes_e ASDUType, ref Controlled.ControlledPointList_t Point)
    {
        // Relies on enum numbering: the 7-octet time types are numbered at or above M_SP_TB_1, and
        // the 3-octet ones below it. Returns false, leaving the message unchanged, when the Class1
        // queue has no free slot.
        int TimeLength = (ASDUType >= ASDUTypes_e.M_SP_TB_1) ? 7 : 3;
        if (!TransmitSpaceLeft(TransmitType_e.Class1))
            return (false);

        // The count octet Data[1] and the checksum rise together, by one each.
        IECMessage.Data[1]++;            // Count another information object
        IECMessage.S.RunningChecksum++;

        // Every event carries its own object address, because events are never sent with SQ.
        AddToIECMessageData(ref IECMessage, Point.ObjectAddress, UserEntries.ObjectAddressSize);

        switch (ASDUType)
        {
            case ASDUTypes_e.M_SP_TA_1:
            case ASDUTypes_e.M_DP_TA_1:
            case ASDUTypes_e.M_SP_TB_1:
            case ASDUTypes_e.M_DP_TB_1:
                // The binary state is ORed into the low bits of the quality octet.
                AddToIECMessageData(ref IECMessage, ASDUQuality(ASDUType, Point.Flags, (byte)(Point.Value & (int)InformationBody_e.BinaryMask)));
                break;

            case ASDUTypes_e.M_ME_TA_1:
            case ASDUTypes_e.M_ME_TB_1:
            case ASDUTypes_e.M_ME_TD_1:
            case ASDUTypes_e.M_ME_TE_1:
                AddToIECMessageData(ref IECMessage, Point.Value, 2);
                AddToIECMessageData(ref IECMessage, ASDUQuality(ASDUType, Point.Flags, 0));
                break;

            case ASDUTypes_e.M_ST_TA_1:
            case ASDUTypes_e.M_ST_TB_1:
                // The step position is written as one octet, followed by quality.
                AddToIECMessageData(ref IECMessage, Point.Value, 1);
                AddToIECMessageData(ref IECMessage, ASDUQuality(ASDUType, Point.Flags, 0));
                break;

            case ASDUTypes_e.M_BO_TA_1:
            case ASDUTypes_e.M_IT_TA_1:
            case ASDUTypes_e.M_BO_TB_1:
            case ASDUTypes_e.M_IT_TB_1:
                AddToIECMessageData(ref IECMessage, Point.Value, 4);
                AddToIECMessageData(ref IECMessage, ASDUQuality(ASDUType, Point.Flags, 0));
                break;

            case ASDUTypes_e.M_ME_TC_1:
            case ASDUTypes_e.M_ME_TF_1:
                AddToIECMessageData(ref IECMessage, RealFloatToInt(Point.FloatValue), 4);
                AddToIECMessageData(ref IECMessage, ASDUQuality(ASDUType, Point.Flags, 0));
                break;
        }

        // The time tag follows the value. A type with no case in the switch still gets an address
        // and a time tag but no value.
        AddToIECMessageData(ref IECMessage, TimeOctets(Point.EventTime, TimeLength), TimeLength);

        return (true);
    }

    private static byte ASDUQuality(ASDUTypes_e ASDUType, Flags_t Flags)
    {
        // Quality with no state bits.
        return(ASDUQuality( ASDUType, Flags, 0));
    }
    
    // Convert a structure containing quality flags into the IEC byte
    //
    private static byte ASDUQuality(ASDUTypes_e ASDUType, Flags_t Flags, byte Quality)
    {
        // Binary types set BL 0x10, SB 0x20, NT 0x40 and IV 0x80 on top of the state. Measured,
        // step and bitstring types also set OV 0x01. Totals set CY 0x20, CA 0x40, IV 0x80 and the
        // sequence number, so IV and CY with sequence 3 give 0xA3. Other types return Quality
        // unchanged.
        switch (ASDUType)
        {
            case ASDUTypes_e.M_SP_NA_1:
            case ASDUTypes_e.M_SP_TA_1:
            case ASDUTypes_e.M_DP_NA_1:
            case ASDUTypes_e.M_DP_TA_1:
            case ASDUTypes_e.M_PS_NA_1:
            case ASDUTypes_e.M_SP_TB_1:
            case ASDUTypes_e.M_DP_TB_1:
                if (Flags.BL)
                    Quality |= 0x10;
                if (Flags.SB)
                    Quality |= 0x20;
                if (Flags.NT)
                    Quality |= 0x40;
                if (Flags.IV)
                    Quality |= 0x80;
                break;

            case ASDUTypes_e.M_ST_NA_1:
            case ASDUTypes_e.M_ST_TA_1:
            case ASDUTypes_e.M_BO_NA_1:
            case ASDUTypes_e.M_BO_TA_1:
            case ASDUTypes_e.M_ME_NA_1:
            case ASDUTypes_e.M_ME_TA_1:
            case ASDUTypes_e.M_ME_NB_1:
            case ASDUTypes_e.M_ME_TB_1:
            case ASDUTypes_e.M_ME_NC_1:
            case ASDUTypes_e.M_ME_TC_1:
            case ASDUTypes_e.M_ST_TB_1:
            case ASDUTypes_e.M_BO_TB_1:
            case ASDUTypes_e.M_ME_TD_1:
            case ASDUTypes_e.M_ME_TE_1:
            case ASDUTypes_e.M_ME_TF_1:
                if (Flags.OV)
                    Quality |= 0x01;
                if (Flags.BL)
                    Quality |= 0x10;
                if (Flags.SB)
                    Quality |= 0x20;
                if (Flags.NT)
                    Quality |= 0x40;
                if (Flags.IV)
                    Quality |= 0x80;
                break;

            case ASDUTypes_e.M_IT_NA_1:
            case ASDUTypes_e.M_IT_TA_1:
            case ASDUTypes_e.M_IT_TB_1:
                if (Flags.CY)
                {
                    Quality |= 0x20;            // In case someone sets both...
                    // Flags is a by-value copy, so clearing CY here does not reach the caller.
                    Flags.CY = false;
                }
                if (Flags.CA)
                    Quality |= 0x40;
                if (Flags.IV)
                    Quality |= 0x80;
                // TotalsSeqNo is ORed in as it is, so a value above 31 would also set flag bits.
                Quality |= (byte)Flags.TotalsSeqNo;
                break;
        }
        return (Quality);
    }

    // Convert a real floating number to an int for transmission
    unsafe public static int RealFloatToInt(float f)
    {
        // Inverse of IntToRealFloat: 1.0f gives 0x3F800000.
        return (*(int*)&f);
    }

    // Add a process point to the propert formatted message
    //
    public static void AddProcessPoint(ref IECMessage_t IECMessage, ref Controlled.ControlledPointList_t Point, bool SQ, int Sequence, ASDUTypes_e ASDUType)
    {
        // The count is raised up front; packed points undo it when they join an existing group.
        IECMessage.S.RunningChecksum++;
        IECMessage.Data[1]++;                               // Bump the count of elements in the message

        // The object address is written for every point without SQ, but only for the first point
        // (Sequence 0) of a sequential message.
        if (!SQ || (Sequence == 0))
        {
            AddToIECMessageData(ref IECMessage, Point.ObjectAddress, UserEntries.ObjectAddressSize);
           
        }

        switch (ASDUType)
        {
            case ASDUTypes_e.M_PS_NA_1:
                // A new 5-octet group starts at every 16th point; points 1 to 15 of a group change
                // the last five octets instead.
                if ((Sequence & 0x0F) == 0)
                {
                    AddToIECMessageData(ref IECMessage, FourZeros, 4);
                    AddToIECMessageData(ref IECMessage, ASDUQuality(ASDUType, Point.Flags));
                }
                else
                {
                    IECMessage.Data[1]--;                   // Don't count another element in the message
                    IECMessage.S.RunningChecksum--;
                }

                // Quality is ORed into the group's quality octet. The false argument leaves the
                // checksum octet alone, since SendInformationMessage has not appended it yet.
                byte NewQ = ASDUQuality(ASDUTypes_e.M_PS_NA_1, Point.Flags);

                if (NewQ != 0)       // If it needs to be updated with quality or'ed in
                {
                    NewQ |= IECMessage.Data[(IECMessage.S.DataLength)-1];
                    ChangeIECMessageDataByte(ref IECMessage, IECMessage.S.DataLength - 1, NewQ, false);
                }

                // Note this is what the spec calls states and the change of states, NOT the quality.

                if (Point.Value == 1)               // On state; set bit in 16-bit integer at the top of the data - 5
                {
                    // The state word is at DataLength-5 and -4, the change word at -3 and -2, and
                    // quality at -1. A point with Sequence 18 sets bit 2 in the second group.
                    int States = IECByteToInt(ref IECMessage.Data, IECMessage.S.DataLength - 5, 2);  // Extract the 16 b bit state vector
                    States |= 1 << (Sequence & 0x0F);
                    ChangeIECMessageDataByte(ref IECMessage, IECMessage.S.DataLength - 5, (byte) (States & 0xff), false);       // Least significant octet is always first
                    ChangeIECMessageDataByte(ref IECMessage, IECMessage.S.DataLength - 4, (byte)((States>>8) & 0xff), false); 
                }

                if (Point.ValueChanged)
                {
                    int Changed = IECByteToInt(ref IECMessage.Data, IECMessage.S.DataLength - 3, 2);  // Extract the 16 b bit changed vector
                    Changed |= 1 << (Sequence & 0x0F);
                    ChangeIECMessageDataByte(ref IECMessage, IECMessage.S.DataLength - 3, (byte)(Changed & 0xff), false);       // Least significant octet is always first
                    ChangeIECMessageDataByte(ref IECMessage, IECMessage.S.DataLength - 2, (byte)((Changed>>8) & 0xff), false); 
                    // Clears the caller's change flag through ref, so each change is reported
                    // once.
                    Point.ValueChanged = false;     // Consumed
                }
                break;

            case ASDUTypes_e.M_SP_NA_1:
            case ASDUTypes_e.M_DP_NA_1:
                // The quality layout follows the point's own type, and the state is ORed into the
                // low bits.
                AddToIECMessageData(ref IECMessage, ASDUQuality(Point.ASDUType, Point.Flags, (byte)(Point.Value & (int)InformationBody_e.BinaryMask)));
                break;

            case ASDUTypes_e.M_ST_NA_1:
                AddToIECMessageData(ref IECMessage, (byte)Point.Value);
                AddToIECMessageData(ref IECMessage, ASDUQuality(Point.ASDUType, Point.Flags));
                break;

            case ASDUTypes_e.M_ME_NA_1:
            case ASDUTypes_e.M_ME_NB_1:
                AddToIECMessageData(ref IECMessage, Point.Value, 2);
                AddToIECMessageData(ref IECMessage, ASDUQuality(Point.ASDUType, Point.Flags));
                break;

            case ASDUTypes_e.M_IT_NA_1:
                AddToIECMessageData(ref IECMessage, Point.Value, 4);
                AddToIECMessageData(ref IECMessage, ASDUQuality(Point.ASDUType, Point.Flags));
                break;

            case ASDUTypes_e.M_ME_NC_1:
                AddToIECMessageData(ref IECMessage, RealFloatToInt(Point.FloatValue), 4);
                AddToIECMessageData(ref IECMessage, ASDUQuality(Point.ASDUType, Point.Flags));
                break;

            case ASDUTypes_e.M_ME_ND_1:
                // Normalized values without quality take two octets only.
                AddToIECMessageData(ref IECMessage, Point.Value, 2);      // No quality
                break;

            case ASDUTypes_e.M_BO_NA_1:
                AddToIECMessageData(ref IECMessage, Point.Value, 4);
                AddToIECMessageData(ref IECMessage, ASDUQuality(Point.ASDUType, Point.Flags));
                break;

        }
    }
    // Send the message we were putting together
    //
    public static void SendInformationMessage(ref IECMessage_t IECMessage, TransmitType_e Queue)
    {
        if (UserEntries.IEC60870_5_104)
        {
            // The 104 length octet counts the four control octets plus the ASDU.
            IECMessage.IECHeader[1] = (byte)(IECMessage.S.DataLength + 4);

            // t1 starts only if it is not already running. In Inactive mode it starts only for an
            // activation cause, in Controlled mode always, and other modes leave it alone.
            if (IEC104_t1 <= 0)
            {
                switch (OperationalMode)
                {
                    case OperationalMode_e.Inactive:
                        if (IECMessage.S.CauseOfTransmission == CauseOfTransmission_e.Activation)
                            IEC104_t1 = UserEntries.Baseline_T1;
                        break;

                    case OperationalMode_e.Controlled:
                        IEC104_t1 = UserEntries.Baseline_T1;
                        break;                       
                }
            }
        }
        else
        {
            // Both IEC 101 length octets are set, then the checksum and trailer are appended. With
            // 10 ASDU octets and a one-octet address, L is 12. OffsetToChecksum is recorded so
            // later byte changes keep the checksum current.
            IECMessage.IECHeader[1] = IECMessage.IECHeader[2] = (byte)(IECMessage.S.DataLength + 1 + UserEntries.DataLinkAddressSize);      // 1 is for ASDUType
            IECMessage.S.OffsetToChecksum = IECMessage.S.DataLength;
            IECMessage.Data[IECMessage.S.DataLength++] = IECMessage.S.RunningChecksum;
            IECMessage.Data[IECMessage.S.DataLength++] = (int)IEC101Message_e.MessageTrailerCharacter;
        }

        // The message is copied into the queue, so the caller's buffer can be reused.
        QueueIECMessageToSend(ref IECMessage, Queue);
    }
    // Call this routine at 1-sec epochs to determine if T1, T2, or T3 have expired
    //
    public static bool IECOneSecondTimer()
    {
        // Call once per second, since all counters count seconds. Nothing is counted until
        // STARTDT.
        if (IEC104_DT_Started)
        {
            if (IEC104_t3 > 0)
            {
                // When t3 expires, a TESTFR act is sent, t1 starts if idle, and a TESTFR con is
                // awaited. t3 is not restarted until the next transmission.
                if (--IEC104_t3 <= 0)
                {
                    SendIEC104ControlMessage(IEC104Message_e.Control_TestFR_Ack);
                    if (IEC104_t1 <= 0)
                        IEC104_t1 = UserEntries.Baseline_T1;
                    T1Response = T1Response_e.TestFR_Con;
                }
            }

            if (IEC104_t1 > 0)
            {
                // Returns false exactly on the tick when t1 reaches zero; the caller decides the
                // response. t2 is not counted here.
                if (--IEC104_t1 <= 0)
                {
                    return (false);
                }
            }
        }
        return (true);
    }

    // Send an "I am Active" message
    public static void SendInterrogationResponse(ref IECMessage_t IECMessage, int LinkAdrs, int CommonAdrs, ASDUTypes_e InterrogationType, byte Qualifier, CauseOfTransmission_e Cause)
    {
        // Sends nothing when StartInformationResponse refuses.
        if (StartInformationResponse(ref IECMessage, LinkAdrs, InterrogationType, false, Cause, CommonAdrs))
        {
            // The count octet was 0 after StartInformationResponse with SQ false, so setting it to
            // 1 raises the checksum by exactly 1.
            IECMessage.Data[1] = 1;
            IECMessage.S.RunningChecksum++;
            AddToIECMessageData(ref IECMessage, 0, UserEntries.ObjectAddressSize);           // No IO address in interrogation response
            AddToIECMessageData(ref IECMessage, Qualifier);              // QOI
            SendInformationMessage(ref IECMessage, TransmitType_e.Class1);       // Place the installation information in the information queue if the t1 timer is cycling
        }
    }

    // Echo the incoming message with the requested cause of service bit for Print command response
    //
    public static void EchoRequestWithCause( ref IECMessage_t IECMessage, CauseOfTransmission_e Cause)
    {
        // Copies the request, so its objects and addresses are echoed unchanged and only the cause
        // octet, Data[2], differs.
        CopyIECMessage(ref IECMessage, ref IECMessageToSend);                            // Message sent will contain the requested CauseOfTransmission
        IECMessageToSend.S.Controlling = false;
        IECMessageToSend.S.InternallyGeneratedMessage = true;

        if (UserEntries.IEC60870_5_104)
        {
            // Sends nothing when the 104 window is full.
            if (Difference(IEC104_LastConfirmed_ns, IEC104_ns, 32768) < UserEntries.BaseLine_K)
            {
                // Fresh send and receive numbers replace the ones copied from the request.
                IECMessageToSend.S.DataLength = IECMessage.S.DataLength;
                IECMessageToSend.Data[2]  = (byte)Cause;
                InsertNrNsInInformationMessage(ref IECMessageToSend);
                SendInformationMessage(ref IECMessageToSend, TransmitType_e.Class1);        // Will go out when T1 expires if application doesn't send anything before then
            }
        }
        else // IEC101
        {
            // Received IEC 101 Data ends with the checksum and trailer, so the checksum sits at
            // DataLength-2. Both changes below adjust it in place.
            IECMessageToSend.S.OffsetToChecksum = IECMessageToSend.S.DataLength - 2;
            ChangeIECMessageDataByte( ref IECMessageToSend, 2, (byte)Cause, true);
            // Replaces the control octet at header index 4 and adjusts the checksum to match.
            ChangeMessageHeaderByte( ref IECMessageToSend, 4, 8, true);             // Fake like we were sent on the primary path
            // Queued directly because the frame already ends with its checksum and trailer, which
            // SendInformationMessage would append a second time.
            QueueIECMessageToSend(ref IECMessageToSend, TransmitType_e.Class1);     // Will go out when T1 expires if application doesn't send anything before then
        }
    }

    // Translate between the QCC value in qpa to the IEC CauseOfTransmission
    //
    public static CauseOfTransmission_e CounterCauseForQCC(QCC_e QCC)
    {
        // Only the group bits are considered. Unknown groups map to general counter interrogation.
        switch (QCC & QCC_e.CauseMask)
        {
            case QCC_e.Group1:
                return (CauseOfTransmission_e.CounterGroup1Interrogation);

            case QCC_e.Group2:
                return (CauseOfTransmission_e.CounterGroup2Interrogation);

            case QCC_e.Group3:
                return (CauseOfTransmission_e.CounterGroup3Interrogation);

            case QCC_e.Group4:
                return (CauseOfTransmission_e.CounterGroup4Interrogation);

            case QCC_e.GeneralInterrogation:
            default:
                return (CauseOfTransmission_e.CounterInterrogation);
        }
    }

    // Return a text description of the ASDU type
    //
    public static string ASDUDescription(ASDUTypes_e ASDUType)
    {
        // Names each time-tagged variant separately, and unlisted types give "Unknown".
        switch (ASDUType)
        {
            case ASDUTypes_e.C_IC_NA_1:
                return ("General Interrogation");
            case ASDUTypes_e.C_RP_NA_1:
                return ("Reset Process");
            case ASDUTypes_e.C_CD_NA_1:
                return ("Delay Acquisition");
            case ASDUTypes_e.C_CI_NA_1:
                return ("Counter Interrogation");
            case ASDUTypes_e.M_DP_NA_1:
                return ("Double Point");
            case ASDUTypes_e.M_DP_TA_1:
                return ("Double Point Event (3-Octet Time)");
            case ASDUTypes_e.M_DP_TB_1:
                return ("Double Point Event (7-Octet Time)");
            case ASDUTypes_e.M_PS_NA_1:
                return ("Single Point Packed");
            case ASDUTypes_e.M_SP_NA_1:
                return ("Single Point");
            case ASDUTypes_e.M_SP_TA_1:
                return ("Single Point Event (3-Octet Time)");
            case ASDUTypes_e.M_SP_TB_1:
                return ("Single Point Event (7-Octet Time)");
            case ASDUTypes_e.M_ME_NA_1:
                return ("Measured Normalized");
            case ASDUTypes_e.M_ME_TA_1:
                return ("Measured Normalized Event (3-Octet Time)");
            case ASDUTypes_e.M_ME_TD_1:
                return ("Measured Normalized Event (7-Octet Time)");
            case ASDUTypes_e.M_ME_ND_1:
                return ("Measured Normalized (No Quality)");
            case ASDUTypes_e.M_ME_NB_1:
                return ("Measured Scaled");
            case ASDUTypes_e.M_ME_TB_1:
                return ("Measured Scaled Event (3-Octet Time)");
            case ASDUTypes_e.M_ME_TE_1:
                return ("Measured Scaled Event (7-Octet Time)");
            case ASDUTypes_e.M_ME_NC_1:
                return ("Measured Float");
            case ASDUTypes_e.M_ME_TC_1:
                return ("Measured Float Event (3-Octet Time)");
            case ASDUTypes_e.M_ME_TF_1:
                return ("Measured Float Event (7-Octet Time)");
            case ASDUTypes_e.M_IT_NA_1:
                return ("Integrated Totals");
            case ASDUTypes_e.M_IT_TA_1:
                return ("Integrated Totals (3-Octet Time)");
            case ASDUTypes_e.M_IT_TB_1:
                return ("Integrated Totals (7-Octet Time)");
            case ASDUTypes_e.M_EP_TA_1:
                return ("Protection equipment event (3-Octet time)");
            case ASDUTypes_e.M_EP_TD_1:
                return ("Protection equipment event (7-Octet time)");
            case ASDUTypes_e.M_EP_TB_1:
                return ("Protection equipment start event (3-Octet time)");
            case ASDUTypes_e.M_EP_TE_1:
                return ("Protection equipment start event (7-Octet time)");
            case ASDUTypes_e.M_EP_TC_1:
                return ("Output circuit information (3-Octet time)");
            case ASDUTypes_e.M_EP_TF_1:
                return ("Output circuit information (7-Octet time)");
            case ASDUTypes_e.M_ST_NA_1:
                return ("Step Position");
            case ASDUTypes_e.M_ST_TA_1:
                return ("Step Position Event (3-Octet Time)");
            case ASDUTypes_e.M_ST_TB_1:
                return ("Step Position Event (7-Octet Time)");
            case ASDUTypes_e.M_BO_NA_1:
                return ("Bitstring");
            case ASDUTypes_e.M_BO_TA_1:
                return ("Bitstring Event (3-Octet Time)");
            case ASDUTypes_e.M_BO_TB_1:
                return ("Bitstring Event (7-Octet Time)");
            case ASDUTypes_e.C_SC_NA_1:
                return ("Single Cmd");
            case ASDUTypes_e.C_DC_NA_1:
                return ("Double Cmd");
            case ASDUTypes_e.C_RC_NA_1:
                return ("Regulating Step Cmd");
            case ASDUTypes_e.C_SE_NA_1:
                return ("Setpoint Normalized");
            case ASDUTypes_e.C_SE_NB_1:
                return ("Setpoint Scaled");
            case ASDUTypes_e.C_SE_NC_1:
                return ("Setpoint Float");
            case ASDUTypes_e.C_BO_NA_1:
                return ("Bitstring Cmd");
            case ASDUTypes_e.M_EI_NA_1:
                return ("End Of Initialization");
            case ASDUTypes_e.C_TS_NA_1:
            case ASDUTypes_e.C_TS_TA_1:
                return ("Test Command");
            case ASDUTypes_e.P_ME_NA_1:
                return ("Parameter Normalized");
            case ASDUTypes_e.P_ME_NB_1:
                return ("Parameter Scaled");
            case ASDUTypes_e.P_ME_NC_1:
                return ("Parameter Float");
            case ASDUTypes_e.C_RD_NA_1:
                return ("Read");
            case ASDUTypes_e.C_CS_NA_1:
                return ("Clock Sync");
            case ASDUTypes_e.P_AC_NA_1:
                return ("Parameter Activation");
            case ASDUTypes_e.F_FR_NA_1:
                return ("File Ready");
            case ASDUTypes_e.F_SR_NA_1:
                return ("Section Ready");
            case ASDUTypes_e.F_SC_NA_1:
                return ("Call/Select");
            case ASDUTypes_e.F_LS_NA_1:
                return ("Last Section");
            case ASDUTypes_e.F_AF_NA_1:
                return ("Ack File/Section");
            case ASDUTypes_e.F_SG_NA_1:
                return ("Segment");
            case ASDUTypes_e.F_DR_TA_1:
                return ("Directory");
            case ASDUTypes_e.F_SC_NB_1:
                return ("QueryLog");
            default:
                return ("Unknown");
        }
    }

    // Given a parameter type ASDU, return the measured ASDU that corresponds to it
    //
    public static ASDUTypes_e FindMeasuredASDUTypeForParameter(ASDUTypes_e ASDUType)
    {
        // Maps each parameter type to its measured counterpart. Any other type gives Undefined.
        switch (ASDUType)
        {
            case ASDUTypes_e.P_ME_NA_1:
                return (ASDUTypes_e.M_ME_NA_1);

            case ASDUTypes_e.P_ME_NB_1:
                return (ASDUTypes_e.M_ME_NB_1);

            case ASDUTypes_e.P_ME_NC_1:
                return (ASDUTypes_e.M_ME_NC_1);

            default:
                return (ASDUTypes_e.Undefined);
        }
    }

    // Send an the End of Initialization message
    //
    public static void SendEOI( int LinkAdrs, int CommonAdrs )
    {
        // Built in IECMessageToSend with object address zero, and skipped when the 104 window is
        // full.
        if (StartInformationResponse(ref IECMessageToSend, LinkAdrs, ASDUTypes_e.M_EI_NA_1, false, CauseOfTransmission_e.Initialized, CommonAdrs))
        {
            IECMessageToSend.Data[1] = 1;               // One information object
            IECMessageToSend.S.RunningChecksum++;       // "
            AddToIECMessageData(ref IECMessageToSend, 0, UserEntries.ObjectAddressSize);          // Must be 0 in this context according to IEC101
            AddToIECMessageData(ref IECMessageToSend, 1);              // COI specifying local power on
            SendInformationMessage(ref IECMessageToSend, TransmitType_e.Class1);
        }
    }

    // Send time information as requested by a master station.
    //
    public static void SendTime( int LinkAdrs, int CommonAddress, CauseOfTransmission_e Cause, DateTime SendThisTime)
    {
        // The reply uses IECMessageToSend and a 7-octet time with object address zero. It is
        // skipped when the 104 window is full.
        if (StartInformationResponse(ref IECMessageToSend, LinkAdrs, ASDUTypes_e.C_CS_NA_1, false, Cause, CommonAddress))
        {
            IECMessageToSend.Data[1] = 1;               // One information object
            IECMessageToSend.S.RunningChecksum++;       // "
            AddToIECMessageData(ref IECMessageToSend, 0, UserEntries.ObjectAddressSize);      // IO of zero

            // Milliseconds within the minute, as in TimeOctets.
            int Milliseconds = SendThisTime.Millisecond + SendThisTime.Second * 1000;
            AddToIECMessageData(ref IECMessageToSend, Milliseconds, 2);
            AddToIECMessageData(ref IECMessageToSend, (byte)SendThisTime.Minute);
            AddToIECMessageData(ref IECMessageToSend, (byte)SendThisTime.Hour);
            AddToIECMessageData(ref IECMessageToSend, (byte)SendThisTime.Day);
            AddToIECMessageData(ref IECMessageToSend, (byte)SendThisTime.Month);
            byte Value = (byte)(SendThisTime.Year - ((SendThisTime.Year / 100) * 100));     // This only works for 21st century
            AddToIECMessageData(ref IECMessageToSend, Value);
            SendInformationMessage(ref IECMessageToSend, TransmitType_e.Class1);            // Put NACK or response in the secondary queue
        }
    }

    // String to return has secondary IEC 101 data link function
    //
    private static string [] IEC101PRMDataLinkNames = new string[]
    {
        "Reset Link",
        "Reset User",
        "Test Link",
        "Confirmed User Data",
        "Unconfirmed User Data",
        "Func Code 5",
        "Func Code 6",
        "Func Code 7",
        "Func Code 8",
        "Request Link States",
        "Class 1",
        "Class 2",
        "Func Code 12",
        "Func Code 13",
        "Func Code 14",
        "Func Code 15",
    };

    // String to return has primary IEC 101 data link function
    //
    private static string [] IEC101NotPRMDataLinkNames = new string[]
    {
        "Ack",
        "Func Code 1",
        "Func Code 2",
        "Func Code 3",
        "Func Code 4",
        "Func Code 5",
        "Func Code 6",
        "Func Code 7",
        "Data Response",
        "Nack",
        "Func Code 10",
        "Link Status",
        "Func Code 12",
        "Func Code 13",
        "Not Functioning",
        "Not Supported",
    };

    // Return a text description of the IEC 101 data link function
    public static string IEC101DataLinkNameText( ref IECMessage_t IECMessage)
    {
        string Text;
        // Both name tables have 16 entries indexed by function code, so the masked code must fall
        // in 0 to 15. PRM selects which table is used.
        if( IECMessage.S.IEC101DataLinkPRM)
            Text = IEC101PRMDataLinkNames[(int)IECMessage.S.IEC101DataLinkFunctionCode];
        else
            Text = IEC101NotPRMDataLinkNames[(int)IECMessage.S.IEC101DataLinkFunctionCode];
        return(Text);
    }

    // Return a string that the mask has in it's primary and secondary fields
    //
    public static string IEC101DataLinkText( ref IECMessage_t IECMessage )
    {
        // Produces text such as "Reset Link, DIR:0, PRM:1, FCV:0". FCB is shown only when FCV is
        // set, and ACD only for secondary frames.
        string Text = IEC101DataLinkNameText(ref IECMessage);
        Text += ", DIR:" + (IECMessage.S.IEC101DataLinkDIR ? "1" : "0");
        if (IECMessage.S.IEC101DataLinkPRM)
        {
            Text += ", PRM:1";
            if (IECMessage.S.IEC101DataLinkFCV)
                Text += ", FCV:1, FCB:" + (IECMessage.S.IEC101DataLinkFCB ? "1" : "0");
            else
                Text += ", FCV:0";
        }
        else
        {
            Text += ", PRM:0, ACD:";
            Text += IECMessage.S.IEC101DataLinkACD ? "1" : "0";
        }

        // The length appears only for variable frames, and the link address only when a link
        // address field exists.
        if( IECMessage.S.IECMessageType == IECMessageType_e.IEC101_VariableLength)
            Text += ", Length:" + IECMessage.S.IEC101Length.ToString();
        
        if( UserEntries.DataLinkAddressSize > 0)
            Text += ", Data Link Address:" + IECMessage.S.LinkAdrs.ToString();

        return ( Text);
    }

    // Build a fixed length message depending on the function
    //
    public static void BuildIEC101FixedLengthMessage( ref IECMessage_t IECMessage, int LinkAddress, byte ControlField)
    {
        // The frame is start, control, link address, checksum, trailer. The checksum is control
        // plus address octets modulo 256, since HeaderLength starts at 1 past the start octet and
        // RunningChecksum at 0.
        IECMessage.IECHeader[0] = (int)IEC101Message_e.FixedLengthMessageStartCharacter;
        IECMessage.S.IECMessageType = IECMessageType_e.IEC101_FixedLength;

        IECMessage.S.RunningChecksum = 0;
        IECMessage.S.HeaderLength = 1;
        IECMessage.S.DataLength = 0;

        AddToIECMessageHeader(ref IECMessage, ControlField, 1);
        IECMessage.S.ControlField = ControlField;
        // The direction of the frame follows the PRM bit of the control octet.
        IECMessage.S.Controlling = ((ControlField & (int)IEC101DataLink_e.PRM) != 0);    // If the PRM bit is set
        AddToIECMessageHeader(ref IECMessage, LinkAddress, UserEntries.DataLinkAddressSize);
        IECMessage.S.LinkAdrs = LinkAddress;

        // OffsetToChecksum is recorded so AddIEC101ACD can update the checksum octet.
        IECMessage.S.OffsetToChecksum = IECMessage.S.HeaderLength;
        IECMessage.IECHeader[IECMessage.S.HeaderLength++] = IECMessage.S.RunningChecksum;
        IECMessage.IECHeader[IECMessage.S.HeaderLength++] = (int)IEC101Message_e.MessageTrailerCharacter;

        // The frame is expanded, so its display fields match those of received frames.
        Expand101ControlOctet(ref IECMessage);
    }
    
    // Transmit a fixed length message
    //
    public static void SendIEC101FixedLengthMessage(int LinkAddress, byte ControlField)
    {
        // The FixedLength queue is served ahead of class data.
        BuildIEC101FixedLengthMessage(ref IECMessageToSend, LinkAddress, ControlField);
        QueueIECMessageToSend(ref IECMessageToSend, TransmitType_e.FixedLength);
    }

    // Send an IEC 101 ACK
    //
    public static void SendIEC101Ack(ref IECMessage_t FromIECMessage, bool ShortAck)
    {
        // A short acknowledgement is one octet; the other fields of IECMessageToSend keep their
        // earlier values. Otherwise a fixed frame with control 0 goes to the requester's link
        // address.
        if (ShortAck)
        {
            IECMessageToSend.IECHeader[0] = (int)IEC101Message_e.AckStartCharacter;
            IECMessageToSend.S.HeaderLength = 1;
            IECMessageToSend.S.DataLength = 0;
            QueueIECMessageToSend(ref IECMessageToSend, TransmitType_e.FixedLength);
        }
        else
            SendIEC101FixedLengthMessage(FromIECMessage.S.LinkAdrs, 0);
    }

    // Update measurements and timers for controlled stations
    //
    public static void GotAControlledStationInformationMessage(int SequenceNumber)
    {
        // Counts frames received since the last confirmation, this one included: sequence 9 with
        // last confirmed 7 gives 3. t2 starts only if idle, so it runs from the first
        // unacknowledged frame.
        IEC104_Rcv = SequenceNumber - IEC104_LastConfirmed_ns + 1;
        if (IEC104_t2 == 0)
            IEC104_t2 = UserEntries.Baseline_T2;
    }
    #endregion IEC-104 Message Building and Processing
}
