/*
 * Carries IEC traffic over TCP in three roles. As controlled station it binds a non-blocking
 * listener on the first local IPv4 address at UserEntries.IPPort, and the caller polls
 * AcceptConnection before ReadFromControlling and SendToControlling. As controlling station,
 * ConnectTo opens a TcpClient whose stream ReadFromControlled and SendToControlled use. As
 * eavesdropper, SetUpListenAsEavesdropping opens a raw receive-all socket and adds a firewall
 * rule, and ReadEavesdropInformation queues matching TCP payloads in a ring and returns one per
 * call. The file also holds the static UserEntries settings, Utilities helpers for parsing,
 * trimming, dialogs and drawing, and XMLSupport, which writes and tokenises simple XML.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Drawing;
using System.Text;

public class CDOANTCP
    {
        /// <summary>
        /// Outgoing connection for the controlling-station role; set by ConnectTo, and its stream
        /// is kept in stm for SendToControlled and ReadFromControlled.
        /// </summary>
        private TcpClient TCPClient;
        private NetworkStream stm;
        /// <summary>
        /// Non-blocking listener bound in SetUpListenAsControlledStation; AcceptConnection polls it
        /// for the one controlling station.
        /// </summary>
        private Socket ListenSocket;
        /// <summary>
        /// Raw socket that, once receive-all is on, gets every IP packet seen on the chosen local
        /// address; ReadEavesdropInformation drains it.
        /// </summary>
        private Socket PromiscuousListenSocket;
        private IPEndPoint PromiscuousIPEP;
        private IPAddress ControlledIP;
        /// <summary>
        /// The accepted controlling-station connection; set by each successful AcceptConnection and
        /// closed by ReadFromControlling when the peer goes away.
        /// </summary>
        private Socket IncomingConnectionSocket;
        private string ProgramNameAndLocation;
        /// <summary>
        /// Station addresses packed into ints with the first octet in the top byte, the same layout
        /// GetPacketValue produces from packet headers, so they compare directly. A value of 0 in
        /// either one lets every packet through the address filter.
        /// </summary>
        private int ControlledIPForEavesdrop, ControllingIPForEavesdrop;
        /// <summary>
        /// Ring indices for SavedEavesdropMessage: Head is the next slot to fill, Tail the next to
        /// hand out, and PendingEntries counts the filled slots between them. Head equals Tail both
        /// when the ring is empty and when it is full, so PendingEntries is what tells the two
        /// apart.
        /// </summary>
        private int EavesdropHead, EavesdropTail, EavesdropPendingEntries;
        /// <summary>
        /// Passed as the input buffer with the ReceiveAll control in SetUpListenAsEavesdropping.
        /// </summary>
        private byte[] byTrue = new byte[4] { 1, 0, 0, 0 };
        private byte[] byOut = new byte[4];
        /// <summary>
        /// Controlled-station state: Listening after a successful bind, Connected after an accept,
        /// and back to Listening when the controlling station drops; ReadFromControlling only reads
        /// while Connected.
        /// </summary>
        private ListeningState_e Listening = ListeningState_e.Uninitialized;
        /// <summary>
        /// Receives one raw IP packet per call, IP header included; payload is copied out only when
        /// the IP total length fits inside what was actually received.
        /// </summary>
        private byte[] ListenBuffer = new byte[512];
        /// <summary>
        /// Fixed ring of saved payloads; each slot's buffer is allocated once in the constructor
        /// and reused, so the queue allocates nothing per packet.
        /// </summary>
        private SavedEavesdropMessage_t[] SavedEavesdropMessage = new SavedEavesdropMessage_t[(int)TCPParameters_e.MaxEavesdropEntries];

        //****************************************************************************************************
        //**** Constructor
        public CDOANTCP()
            {
            EavesdropHead = EavesdropTail = EavesdropPendingEntries = 0;
            // Each slot gets its own 512-byte buffer, the same size as ListenBuffer, so any
            // payload cut from one received packet fits a slot.
            for (int i = 0; i < (int)TCPParameters_e.MaxEavesdropEntries; i++)
                {
                SavedEavesdropMessage[i].Data = new byte[512];
                }
            }
        //****************************************************************************************************
        private void FWRule(string path, NetFwTypeLib.NET_FW_RULE_DIRECTION_ d, NetFwTypeLib.NET_FW_ACTION_ fwaction, string action)
            {
            try
                {
                // Builds a Windows Firewall rule through the HNetCfg COM objects for one program
                // path and direction, covering all interface types. Any error, including a lack of
                // rights, is shown in a message box and not rethrown.
                NetFwTypeLib.INetFwRule firewallRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                firewallRule.Action = fwaction;
                firewallRule.Enabled = true;
                firewallRule.InterfaceTypes = "All";
                firewallRule.ApplicationName = path;
                // The name is a fixed prefix plus only the file name, so adding and removing for
                // the same executable refer to the same rule name.
                firewallRule.Name = "CSwitch: " + Path.GetFileName(path);
                NetFwTypeLib.INetFwPolicy2 firewallPolicy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                firewallRule.Direction = d;
                // Only the text "1" adds the rule; any other action text removes the rule that has
                // this name.
                if (action == "1")
                    {
                    firewallPolicy.Rules.Add(firewallRule);
                    }
                else
                    {
                    firewallPolicy.Rules.Remove(firewallRule.Name);
                    }
                }
            catch (Exception ex)
                {
                MessageBox.Show(ex.Message, "ERROR");
                }
            }
        //****************************************************************************************************
        //**** Convert strings of bytes into ints (currently needs exactly 4 bytes)
        private int IPAddressFromString(string AddressText)
            {
            int Address = 0;
            int Adrs = 0;

            for (int b = 0; b < AddressText.Length; b++)
                {
                if ((AddressText[b] >= '0') && (AddressText[b] <= '9'))
                    {
                    Adrs = (Adrs * 10) + AddressText[b] - '0';
                    }
                else if (AddressText[b] == '.')
                    {
                    Address <<= 8;
                    Address += Adrs;
                    Adrs = 0;
                    }
                }
            // The last octet has no trailing dot, so it is folded in here. With a first octet of
            // 128 or more the int is negative, but GetPacketValue builds header addresses with the
            // same bits, so equality tests still match.
            Address <<= 8;
            Address += Adrs;
            return Address;
            }
        //****************************************************************************************************
        //**** TCP commands are simple if we are the controlled station, but there are several special cases
        public bool SetUpListenAsControlledStation()
            {
            int i;
            bool Result=false;

            // Uses the first IPv4 address the host name resolves to; later addresses are not
            // tried, even if this bind fails. Returns false when there is no IPv4 address or the
            // bind throws.
            IPAddress[] AddrList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
          // find controlled station's address to listen on
            for (i = 0; i < AddrList.Length; i++)
                {
                if (AddrList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                    ListenSocket = new Socket(AddrList[i].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    // Non-blocking so AcceptConnection can poll: Accept throws when no connection
                    // is waiting, and AcceptConnection turns that into false.
                    ListenSocket.Blocking = false;
                    IPEndPoint IPEP = new IPEndPoint(AddrList[i], UserEntries.IPPort);
                    try
                        {
                        ListenSocket.Bind(IPEP);
                        }
                    catch
                        {
                        // port in use: the caller reports it, and Close releases the socket
                        return false;
                        }
                    // 1 means we can only accept 1 incoming connection
                    ListenSocket.Listen(1);
                    Result = true;
                    // Marks the role so ReadFromControlling knows a listener exists; it reads only
                    // after AcceptConnection moves the state to Connected.
                    Listening = ListeningState_e.Listening;
                    break;
                    }
                } // for
            return Result;
            }
        //****************************************************************************************************
        private int GetPacketValue(ref byte[] msg, int index, int length)
            {
            // Reads length bytes from msg at index as a big-endian (network order) value: the
            // first byte is shifted highest. Example: bytes 0x01 0xBB with length 2 give 0x01 << 8
            // | 0xBB = 443.
            int Out = 0;
            int ix;
            int shift = length * 8;
            for (ix = 0; ix < length; ix++)
                {
                shift -= 8;
                Out |= msg[ix + index] << shift;
                }
            return Out;
            }
        //****************************************************************************************************
        public int ReadEavesdropInformation(ref byte[] Message, ref bool FromControllingStation, ref bool FromControlledStation, ref DateTime ArrivalTime)
            {
            int SourceIP, DestinationIP, HeaderLength, TotalLength, MessageLength, TcpHeaderLength;
            int SourcePort, DestinationPort, Received;
            byte Protocol;

            // Drains the raw socket until the ring is full or a receive throws. A non-blocking
            // socket with nothing waiting throws, and so does a call made before
            // SetUpListenAsEavesdropping while the socket is still null; both simply end the loop.
            // One call may queue many packets but returns only one, and the rest come out oldest
            // first on later calls.
            while (EavesdropPendingEntries < (int)TCPParameters_e.MaxEavesdropEntries) // try to find a TCP/IP message to process
                {
                try
                    {
                    Received = PromiscuousListenSocket.Receive(ListenBuffer, 0, ListenBuffer.Length, SocketFlags.None);
                    }
                catch
                    {
                    break; // can't read another header just now
                    }

                // Keeps a packet if either end matches either station, or if either configured
                // address is 0, in which case every packet passes.
                SourceIP = GetPacketValue(ref ListenBuffer, (int)NetworkEquates.SourceIPOffset, (int)NetworkEquates.SourceIPLength);
                DestinationIP = GetPacketValue(ref ListenBuffer, (int)NetworkEquates.DestIPOffset, (int)NetworkEquates.DestIPLength);
                if ((SourceIP == ControllingIPForEavesdrop) || (SourceIP == ControlledIPForEavesdrop) ||
                    (DestinationIP == ControllingIPForEavesdrop) || (DestinationIP == ControlledIPForEavesdrop) ||
                    (ControllingIPForEavesdrop == 0) || (ControlledIPForEavesdrop==0))
                    { // found IP of source or destination relevant, then
                    Protocol = (byte)GetPacketValue(ref ListenBuffer, (int)NetworkEquates.ProtocolOffset, (int)NetworkEquates.ProtocolLength);
                    // The IP header length is the low four bits of its field, counted in 32-bit
                    // words; e.g. 5 gives 20 bytes. The TCP offsets that follow are taken past
                    // this header.
                    HeaderLength = 4 * (GetPacketValue(ref ListenBuffer, (int)NetworkEquates.IPHeaderLengthOffset, (int)NetworkEquates.IPHeaderLengthlength) & 0x0f);
                    if (Protocol == (int)NetworkEquates.ProtocolTCP) // TCP/IP, then
                        {
                        DestinationPort = GetPacketValue(ref ListenBuffer, (int)NetworkEquates.DestPortTCPOffset + HeaderLength, (int)NetworkEquates.DestPortTCPLength);
                        SourcePort = GetPacketValue(ref ListenBuffer, (int)NetworkEquates.SourcePortTCPOffset + HeaderLength, (int)NetworkEquates.SourcePortTCPLength);
                        // TCP header length is the top four bits of the 16-bit word 12 bytes into
                        // the TCP header, times four; e.g. a first byte of 0x50 gives 5 words,
                        // which is 20 bytes.
                        TcpHeaderLength = 4 * ((GetPacketValue(ref ListenBuffer, 12 + HeaderLength, 2) >> 12) & 0x0f);
                        TotalLength = GetPacketValue(ref ListenBuffer, (int)NetworkEquates.TotalLengthOffset, (int)NetworkEquates.TotalLengthSize);
                        // Payload length is the IP total length minus both headers. Example: total
                        // 60, IP header 20, TCP header 20 gives 20 payload bytes, which start at
                        // offset 40 (TotalLength - MessageLength).
                        MessageLength = TotalLength - HeaderLength - TcpHeaderLength;
                        // Only segments to or from the configured IEC port are kept, in either
                        // direction.
                        if ((DestinationPort == UserEntries.IPPort) || (SourcePort == UserEntries.IPPort)) // travelling on port used for IEC communications, then
                            {
                            // Skips segments with no payload, packets whose stated total length is
                            // more than was received, and payloads larger than a slot.
                            if ((MessageLength > 0) && (TotalLength <= Received) &&
                                (MessageLength <= SavedEavesdropMessage[EavesdropHead].Data.Length))
                                {
                                // copy the message data into saved message list, and continue loop
                                System.Buffer.BlockCopy(ListenBuffer, TotalLength - MessageLength, SavedEavesdropMessage[EavesdropHead].Data, 0, MessageLength);
                                SavedEavesdropMessage[EavesdropHead].Length = MessageLength;
                                SavedEavesdropMessage[EavesdropHead].SourceIP = SourceIP;
                                SavedEavesdropMessage[EavesdropHead].SourcePort = SourcePort;
                                // Head is post-incremented here and wrapped just below; the loop
                                // condition stops filling once PendingEntries reaches capacity, so
                                // the slot at Tail is never overwritten before it is read.
                                SavedEavesdropMessage[EavesdropHead++].ArrivalTime = DateTime.Now;
                                if (EavesdropHead >= (int)TCPParameters_e.MaxEavesdropEntries)
                                    {
                                    EavesdropHead = 0;
                                    }
                                EavesdropPendingEntries++;
                                }
                            }
                        }
                    }
                }

            if (EavesdropPendingEntries > 0)
                {
                //**** Take a message off the list
                MessageLength = SavedEavesdropMessage[EavesdropTail].Length;
                // Message must be large enough for the stored length, up to the 512-byte slot
                // size.
                System.Buffer.BlockCopy(SavedEavesdropMessage[EavesdropTail].Data, 0, Message, 0, MessageLength);
                // With distinct station addresses the source address decides the direction; a
                // packet let through only because one address is 0 may match neither and leave
                // both flags false. When both values are the same, the source port decides: a
                // packet sent from the IEC port counts as from the controlled station and anything
                // else as from the controlling station.
                if (ControllingIPForEavesdrop != ControlledIPForEavesdrop)
                    { // IP-based
                    FromControlledStation = SavedEavesdropMessage[EavesdropTail].SourceIP == ControlledIPForEavesdrop;
                    FromControllingStation = SavedEavesdropMessage[EavesdropTail].SourceIP == ControllingIPForEavesdrop;
                    }
                else
                    {// port-based
                    FromControlledStation = SavedEavesdropMessage[EavesdropTail].SourcePort == UserEntries.IPPort;
                    FromControllingStation = !FromControlledStation;
                    }
                ArrivalTime = SavedEavesdropMessage[EavesdropTail].ArrivalTime;
                // Tail wraps like Head, so the ring is read in arrival order.
                if (++EavesdropTail >= (int)TCPParameters_e.MaxEavesdropEntries)
                    {
                    EavesdropTail = 0;
                    }
                EavesdropPendingEntries--;
                return MessageLength;
                }

            // Nothing queued and nothing new received; 0 means no message this time, not an error.
            return 0;
            }
        //****************************************************************************************************
        public bool AcceptConnection(ref string ConnectedFrom)
            {
            try
                {// query controlled station listening socket, and create a controlling station connection listening socket
                IncomingConnectionSocket = ListenSocket.Accept();
                ConnectedFrom = IncomingConnectionSocket.RemoteEndPoint.ToString();
                ConnectedFrom = ConnectedFrom.Substring(0, ConnectedFrom.LastIndexOf(':'));
                Listening = ListeningState_e.Connected;
                return true;
                }
            catch
            {
            }

            return false;
            }
        //****************************************************************************************************
        public bool SetUpListenAsEavesdropping(string ControllingIPString, string ControlledIPString)
            {
            int i;
            string HostName = Dns.GetHostName();
            // The executable's own path is used to name and scope the firewall rule added below.
            ProgramNameAndLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            IPAddress[] AddrList = Dns.GetHostEntry(HostName).AddressList;

            // find local address to listen on
            for (i = 0; i < AddrList.Length; i++)
                {
                // Takes the first IPv4 address the host name resolves to, as the
                // controlled-station listener does.
                if (AddrList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                    try
                        {
                        // Raw sockets need administrator rights, so a creation failure is reported
                        // as that and the setup stops.
                        PromiscuousListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                        }
                    catch
                        {
                        MessageBox.Show("You must run as administrator to listen on network communication (listening on a network, which uses promiscuous mode, requires administrator privileges)");
                        return false;
                        }
                    // Port 0 on a raw socket; binding to a concrete local address picks the
                    // interface whose traffic is captured.
                    PromiscuousIPEP = new IPEndPoint(IPAddress.Parse(AddrList[i].ToString()), 0);
                    PromiscuousListenSocket.Bind(PromiscuousIPEP);
                    // enable promiscuous receive
                    PromiscuousListenSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AcceptConnection, true);
                    // Receive-all makes the socket deliver every IP packet on the interface, not
                    // just those addressed to this program.
                    PromiscuousListenSocket.IOControl(IOControlCode.ReceiveAll, byTrue, null);
                    // Non-blocking so a Receive with nothing waiting throws at once, which
                    // ReadEavesdropInformation treats as the end of its drain loop.
                    PromiscuousListenSocket.Blocking = false;
                    // Empty or missing address text gives 0 here, which switches off address
                    // filtering and makes direction depend on the IEC port.
                    ControllingIPForEavesdrop = IPAddressFromString(ControllingIPString);
                    ControlledIPForEavesdrop = IPAddressFromString(ControlledIPString);
                    break;
                    }
                }

            try
                { // we cannot allow the firewall to drop the TCP messages we are listening to
                // Adds an inbound allow rule for this executable; the rule is added even when the
                // loop found no IPv4 address, and that case is only reported afterwards.
                FWRule(ProgramNameAndLocation, NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN, NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW, "1");
                }
                catch
                {
                MessageBox.Show("Must run in administrator modem to modify firewall settings");
                return false;
                }
                
            // i equals AddrList.Length only when the loop ended without its break, meaning no IPv4
            // address was found.
            if (i == AddrList.Length)
                {
                MessageBox.Show("Cannot find a network port to listen on");
                return false;
                }
            return true;
            }
        //****************************************************************************************************
        public void Close()
            {
            // Each handle is closed only if it was created. The first three closes are wrapped so
            // a failure in one does not stop the rest; the raw socket is closed last.
            if (ListenSocket != null)
                {
                try
                    {
                    ListenSocket.Close();
                    }
                catch
                {
                }
                }
            // called at program closing
            if (IncomingConnectionSocket != null)
                {
                try
                    {
                    IncomingConnectionSocket.Close();
                    }
                catch
                {
                }
                }
            if (TCPClient != null)
                {
                try
                    {
                    TCPClient.Close();
                    }
                catch
                {
                }
                }
            if (PromiscuousListenSocket != null)
                {
                PromiscuousListenSocket.Close();
                }
            }
        //****************************************************************************************************
        public int ReadFromControlled(ref byte[] Block, int StartingIndex, int MaxOctetsToRead, ref bool Disconnected)
            {
            // ConnectTo must have succeeded first, since TCPClient is used without a check. Poll
            // is taken before the data check because its result is used later: a socket that polls
            // readable yet has no data in the stream has been closed by the peer.
            bool Polled = TCPClient.Client.Poll(1, System.Net.Sockets.SelectMode.SelectRead);

            // Connected reflects the last socket operation, so a drop may only show here after the
            // poll or a failed read.
            if (!TCPClient.Connected)
                {
                Disconnected = true;
                return 0;
                }

            if (stm.DataAvailable)//for read 
                {
                // Reads at most MaxOctetsToRead of what is buffered, starting at StartingIndex;
                // e.g. 900 bytes available and a maximum of 512 reads 512, leaving 388 for the
                // next call. A read exception is reported as a disconnect with a 0 count.
                int Available = TCPClient.Available;
                if (Available > MaxOctetsToRead)
                    {
                    Available = MaxOctetsToRead;
                    }
                try
                    {
                    Available = stm.Read(Block, StartingIndex, Available);
                    }
                catch(Exception)
                    {
                    Disconnected = true;
                    return 0;
                    }
                return Available;
                }

            // No data was waiting, so a readable poll can only mean the connection closed;
            // otherwise Disconnected is set back to false and 0 is returned.
            Disconnected = Polled;
            if (Disconnected)
                {
                Whoops();
                }
            return 0;
            }
        private void Whoops()
            {
            }
        //****************************************************************************************************
        private bool ControllingStationDisconnected()
            {
            bool Status = false;
            try
                {
                // Poll waits up to 1000 microseconds; readable with nothing available is how a
                // closed peer appears. An exception from Poll counts as still connected.
                Status = IncomingConnectionSocket.Poll(1000, SelectMode.SelectRead);
                }
            catch
                {
                return false;
                }
            bool Shutdown = (IncomingConnectionSocket.Available == 0);
            return Status && Shutdown;
            }
        //****************************************************************************************************
        public int ReadFromControlling(ref byte[] Block, int StartingIndex, int MaxOctetsToRead, ref bool Disconnected)
            {
            // Only reads in the Connected state. On a disconnect the accepted socket is closed and
            // the state goes back to Listening, so AcceptConnection can take a new controlling
            // station while the listener stays open.
            if (Listening == ListeningState_e.Connected)
                {
                if (ControllingStationDisconnected())
                    {
                    IncomingConnectionSocket.Close();
                    Listening = ListeningState_e.Listening;
                    Disconnected = true;
                    return 0;
                    }
                else
                    {
                    if (IncomingConnectionSocket.Available != 0)
                        {
                        // Available is non-zero, so Receive returns at once, possibly with fewer
                        // than MaxOctetsToRead bytes. Block needs room for StartingIndex plus
                        // MaxOctetsToRead.
                        return IncomingConnectionSocket.Receive(Block, StartingIndex, MaxOctetsToRead, SocketFlags.None);
                        }
                    }
                }
            return 0;
            }
        //****************************************************************************************************
        public void SendToControlling(ref IECMessage_t IECMessage)
            {
            // Needs a successful AcceptConnection. Header and data are sent as two separate sends,
            // header first, and a part with length 0 is skipped.
            if (IECMessage.S.HeaderLength > 0)
                {
                IncomingConnectionSocket.Send(IECMessage.IECHeader, IECMessage.S.HeaderLength, SocketFlags.None);
                }
            if (IECMessage.S.DataLength > 0)
                {
                IncomingConnectionSocket.Send(IECMessage.Data, IECMessage.S.DataLength, SocketFlags.None);
                }
            }
        //****************************************************************************************************
        public void SendToControlled(ref IECMessage_t IECMessage)
            {
            // Same header-then-data order, written to the stream opened by ConnectTo.
            if (IECMessage.S.HeaderLength > 0)
                {
                stm.Write(IECMessage.IECHeader, 0, IECMessage.S.HeaderLength);
                }
            if (IECMessage.S.DataLength > 0)
                {
                stm.Write(IECMessage.Data, 0, IECMessage.S.DataLength);
                }
            }
        //****************************************************************************************************
        public bool ConnectTo(string Address, string PortName)
            {
            try
                {
                // Address must be literal IP text; a parse failure returns false before any socket
                // is made.
                ControlledIP = IPAddress.Parse(Address);
                }
            catch
                {
                return false;
                }
            // Port text goes through IntConvertWithDefault, so "0x" hex is accepted and unparsable
            // text becomes port 0.
            int PortID = Utilities.IntConvertWithDefault(PortName, 0);
            try
                {
                TCPClient = new TcpClient();
                // Connect blocks until it succeeds or throws, and any failure returns false; stm
                // is only set after a successful connect.
                TCPClient.Connect(ControlledIP, PortID);
                }
            catch
                {
                return false;
                }
            stm = TCPClient.GetStream();
            return true;
            }
        //****************************************************************************************************
        public string GetLocalIpAddress()
            {

            // Returns the first IPv4 address of the host, the same choice both listening setups
            // make, or an empty string when there is none.
            IPAddress[] AddrList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            for (int i = 0; i < AddrList.Length; i++)
                {
                if (AddrList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                    return AddrList[i].ToString();
                    }
                }

            return ""; // no local ethernet connection found
            }
        //****************************************************************************************************
        public string IPAddressToText(int Adrs)
            {
            string Output = "";
            for (int i=0; i<4; i++)
                {
                if (i != 0)
                    {
                    Output += ".";
                    }
                Output += (Adrs >> 24 & 0xff).ToString();
                Adrs <<= 8;
                }
            return Output;
            }

        } // end of CDOANTCP class
// ****************************************************************************************************
public static class UserEntries
    {
    public static bool IEC60870_5_104 { get; set; } = false;
    public static int Baseline_T1 { get; set; }
    public static int Baseline_T2 { get; set; }
    public static int Baseline_T3 { get; set; }
    public static int BaseLine_K { get; set; }
    public static int BaseLine_W { get; set; }
    /// <summary>
    /// Default field sizes in octets: 2 for cause of transmission, common address and object
    /// address, and 1 for the data link address.
    /// </summary>
    public static int CauseOfTransmissionSize { get; set; } = 2;
    public static int CommonAddressSize { get; set; } = 2;
    public static int ObjectAddressSize { get; set; } = 2;
    public static int DataLinkAddressSize { get; set; } = 1; 
    public static int LinkAdrs { get; set; }
    public static bool UseDataLinkConfirm { get; set; } = false;
    public static bool InStartupState { get; set; } = false;
    public static bool InStartupStateChanged { get; set; } = true;
    public static int AnalogDeadbandValue { get; set; } // in 0.01 percent
    public static int PeriodicPeriod { get; set; } // seconds
    public static int BackgroundPeriod { get; set; } // seconds
    public static int LocalFreezePeriod { get; set; } // seconds
    public static int ResponseTimeout { get; set; } // seconds
    /// <summary>
    /// The single TCP port the controlled station listens on. When eavesdropping, it picks out IEC
    /// traffic and, with equal station addresses, marks packets sent from it as coming from the
    /// controlled station.
    /// </summary>
    public static int IPPort{ get; set; }
    public static CounterMode_e CounterMode { get; set; }
    public static bool UseSevenOctetTime { get; set; } = true;
    public static int Class12PollPeriod { get; set; }
    public static DateTime LastSpontaneousTime { get; set; }
    public static int ControlledStationFailureLimit { get; set; }
    public static void SetInStartupState(bool NewState)
        {
        // The changed flag is raised only on a real change, so repeated calls with the same state
        // do not raise it. It starts true so the first check sees a change, and this method never
        // clears it.
        if (NewState != InStartupState)
            {
            InStartupState = NewState;
            InStartupStateChanged = true; // use to detect a change so we can send spontaneous messages
            }
        }
    }
//*****************************************************************************************************************
public static class Utilities
    {
    /// <summary>
    /// Font given to every LocalMessageBox form; null until it is assigned.
    /// </summary>
    public static Font PreferredFont;
    public static bool NullOrEmpty(string str)
        {
        // Treats a string as empty when no character is above ' ' (spaces, tabs, newlines, control
        // characters); an empty string returns true. str must not be null.
        foreach(char ch in str)
            {
            if(ch>' ')
                {
                return false;
                }
            }
        return true;

        }
    //****************************************************************************************************
    //**** Used to bit mask option combobox items
    public static bool BitIsSet(int val, int mask)
        {
        // True when any bit of mask is set in val; e.g. val 6 with mask 4 gives true, and with
        // mask 1 gives false.
        return ((val & mask) != 0);
        }
    //****************************************************************************************************
    //**** Parses text as hexadecimal and returns an integer.  If text doesn't parse correctly then
    //****    instead of returning an error, the method returns the DefaultValue that is passed in.
    public static int IntConvertHexWithDefault(string Text, int DefaultValue)
        {
        // Adds a "0x" prefix unless the text already starts with "0x", so "FF" and "0xFF" both
        // give 255. The check is case-sensitive: "0X1F" gains a second prefix and falls back to
        // DefaultValue, and "" becomes "0x", which also gives the default.
        if ((Text.Length < 2) || !Text.Substring(0,2).Contains("0x"))
            {
            Text = "0x" + Text;
            }
        return Utilities.IntConvertWithDefault(Text, DefaultValue);
        }
    //****************************************************************************************************
    //**** Like 'IntConvertHexWithDefault' but text is decimal unless it starts with '0x'
    public static int IntConvertWithDefault(string Text, int DefaultValue)
        {
        int Result = DefaultValue;
        // Hex is used only when the text is longer than two characters and starts with lowercase
        // "0x"; "0x" alone or "0X10" goes to the decimal parse and gives the default. Examples:
        // "0x1F" gives 31, "42" gives 42, "4 2" gives DefaultValue.
        if (Text.Length > 2)
            {
            if (Text.Substring(0, 2).Contains("0x"))
                {
                try
                    {
                    // A hex number style parses eight digits with the top bit set as a negative
                    // int, e.g. "0xFFFFFFFF" gives -1.
                    if (!Int32.TryParse(Text.Substring(2, Text.Length - 2), System.Globalization.NumberStyles.HexNumber, null, out Result))
                        {
                        Result = DefaultValue;
                        }
                    }
                catch
                    {
                    Result = DefaultValue;
                    }
                return Result;
                }
            }
        try
            {
            if (!Int32.TryParse(Text, out Result))
                {
                Result = DefaultValue;
                }
            }
        catch
            {
            Result = DefaultValue;
            }
        return Result;
        }
    //****************************************************************************************************
    //**** Parses text and returns a float.  If text doesn't parse correctly (for instance isn't numeric) then
    //****    instead of returning an error, the method returns the DefaultValue that is passed in.
    public static float FloatConvertWithDefault(string Text, int DefaultValue)
        {
        // Same fallback pattern for float, parsed with the current culture's number format; the
        // int default is widened to float.
        float Temp = DefaultValue;
        try
            {
            if (!float.TryParse(Text, out Temp))
                {
                Temp = DefaultValue;
                }
            }
        catch 
            {
            Temp = DefaultValue;
            }
        return Temp;
        }
    //****************************************************************************************************
    //**** Draws box around Control.  the receiving GroupBox object owns an event handler, GroupBox_Paint, that gets control whenever
    //**** the control is painted.
    public static void GroupBox_Paint(object sender, PaintEventArgs e)
        {
      // Type the sender object to a GroupBox object and give object name directly.
        GroupBox gb = sender as GroupBox;
        // Meant for a GroupBox's Paint event; the frame is redrawn on every paint.
        DrawBoxAround(ref gb,e.Graphics);
        }
    private static void DrawBoxAround(ref GroupBox gb,Graphics g)
        {
        SolidBrush BrushToUse = new SolidBrush(Color.Black);
        Pen PenToUse = new Pen(BrushToUse);
        // Caption size decides the geometry: the top edge sits half the caption height down.
        // Example: a 200x100 client area with a 14-pixel caption gives a box top at y 7 and a
        // height of 100 - 7 - 1 = 92. Width and height are reduced by 1 so the right and bottom
        // lines stay inside the client area.
        SizeF BoxSize = g.MeasureString(gb.Text, gb.Font);
        Rectangle OuterBox = new Rectangle(gb.ClientRectangle.X, gb.ClientRectangle.Y + (int)(BoxSize.Height / 2),
                            gb.ClientRectangle.Width - 1, gb.ClientRectangle.Height - (int)(BoxSize.Height / 2) - 1);
        g.DrawLine(PenToUse, OuterBox.Location, new Point(OuterBox.X, OuterBox.Y + OuterBox.Height));
        g.DrawLine(PenToUse, new Point(OuterBox.X + OuterBox.Width, OuterBox.Y), new Point(OuterBox.X + OuterBox.Width, OuterBox.Y + OuterBox.Height));
        g.DrawLine(PenToUse, new Point(OuterBox.X, OuterBox.Y + OuterBox.Height), new Point(OuterBox.X + OuterBox.Width, OuterBox.Y + OuterBox.Height));
        // The top edge is drawn in two pieces, leaving a gap from Padding.Left to Padding.Left
        // plus the caption width so the line does not cross the caption text.
        g.DrawLine(PenToUse, new Point(OuterBox.X, OuterBox.Y), new Point(OuterBox.X + gb.Padding.Left, OuterBox.Y));
        g.DrawLine(PenToUse, new Point((OuterBox.X + gb.Padding.Left) + (int)BoxSize.Width, OuterBox.Y), new Point(OuterBox.X + OuterBox.Width, OuterBox.Y));
        PenToUse.Dispose();
        BrushToUse.Dispose();
        }
    //****************************************************************************************************
    //**** Standard MessageBox that allow for OK or Cancel buttons with user-defined button text, with a fixed size.
    //**** Pass null as the Cancel text to leave out the Cancel button; null as the OK text shows 'OK'.
    public static void LocalMessageBox(string notice, string title)
        {
        // Both button texts are null, so the button reads OK and no Cancel button is added.
        LocalMessageBox(notice, title, null, null);
        }
    private enum LocalMessageBox_e
        {
        /// <summary>
        /// Fixed pixel layout: a 600x200 form with buttons at y 130, OK at x 100 and Cancel at x
        /// 380.
        /// </summary>
        width = 600, height = 200, OnlyOKx = 290, Buttony = 130, OKx = 100, Cancelx = 380
        }
    /// <summary>
    /// Returns OK or Cancel depending on which button was pressed. The window opens at the mouse
    /// position with the fixed layout taken from LocalMessageBox_e.
    /// </summary>
    public static DialogResult LocalMessageBox(string notice, string title, String TextForOK, String TextForCancel)
        {
        // A new form is built on every call and disposed after ShowDialog returns, so nothing
        // carries over between calls.
        Form MessageForm = new Form();
        RichTextBox MessageText = new RichTextBox();

        Button CancelButton = new Button();
        Button OKButton = new Button();

        MessageForm.Text = title;
        MessageText.Clear();
        // The leading newline leaves a blank line above the notice.
        MessageText.AppendText("\n" + notice);

        OKButton.DialogResult = DialogResult.OK;
        if (TextForOK != null)
            {
            OKButton.Text = TextForOK;
            }
        else
            {
            OKButton.Text = "OK";
            }

        OKButton.Location = new Point((int)LocalMessageBox_e.OKx, (int)LocalMessageBox_e.Buttony);
        OKButton.DialogResult = DialogResult.OK;

        // The Cancel button is added only when cancel text is given; without it OK is the only
        // button on a form that has no control box.
        if (TextForCancel != null)
            {
            CancelButton.Text = TextForCancel;
            CancelButton.Location = new Point((int)LocalMessageBox_e.Cancelx, (int)LocalMessageBox_e.Buttony);
            CancelButton.DialogResult = DialogResult.Cancel;
            MessageForm.Controls.Add(CancelButton);
            }

        // The text box ends 40 pixels above the buttons: with buttons at y 130 it is 90 pixels
        // tall, from y 10, and 560 pixels wide.
        MessageText.SetBounds(10, 10, (int)LocalMessageBox_e.width - 40, OKButton.Location.Y - 40);
        MessageText.ReadOnly = true;
        MessageText.SelectionIndent = 10;
        MessageText.SelectionRightIndent = 10;

        MessageForm.Size = new Size((int)LocalMessageBox_e.width, (int)LocalMessageBox_e.height);
        MessageForm.Location = Control.MousePosition;
        MessageForm.Font = PreferredFont;

        MessageForm.Controls.AddRange(new Control[] { MessageText, OKButton });
        MessageForm.FormBorderStyle = FormBorderStyle.FixedDialog;
        MessageForm.MinimizeBox = false;
        MessageForm.MaximizeBox = false;
        MessageForm.ControlBox = false;
        // ShowDialog blocks until a button with a DialogResult closes the form, and that result is
        // returned.
        DialogResult Result = MessageForm.ShowDialog();
        MessageForm.Dispose();
        return Result;
        }
    //****************************************************************************************************
    public static IPAddress UInt32ToIPAddress(uint value)
        {
        // Splits the value into four bytes, most significant first, which is the network order the
        // IPAddress byte-array constructor expects; e.g. 0xC0A8010A becomes 192.168.1.10.
        return new IPAddress(new byte[] {
        (byte)((value >> 24) & 0xFF),
        (byte)((value >> 16) & 0xFF),
        (byte)((value >> 8)  & 0xFF),
        (byte)( value        & 0xFF)
                });
        }
    //****************************************************************************************************
    //**** Uses LocalMessageBox with no user-defined button text to create an 'OK'-only MessageBox
    public static void LocalMessageBox(string notice)
        {
        // The notice text is also used as the window title.
        Utilities.LocalMessageBox(notice,notice);
        }
    //****************************************************************************************************
    //**** Removes leading zeros from a string
    public static string TrimLeadingZero(string str)
        {
        // Blanks and control characters are removed first. When the second character is 'x' or 'X'
        // the text is returned unchanged, so hex like "0x00FF" keeps its zeros.
        str=TrimLeadingandTrailingBlanks(str);
        if (str.Length > 1)
            {
            if (str[1] == 'x' || str[1] == 'X')
                {// what was entered was in hex, so leading zeros are needed
                return str;
                }
            }
        int Last = str.Length - 1;
        int i;
        // The loop stops before the last character, so at least one character survives: "000"
        // becomes "0", "0070" becomes "70", and "" stays "".
        for (i = 0; i < Last; i++)
            {
            if (str[i] != '0')
                {
                break;
                }
            }
        if (i == 0)
            {
            return str;
            }
        else
            {
            return str.Substring(i);
            }
        }
    //****************************************************************************************************
    //**** Removes leading and trailing white space in a string
    public static string TrimLeadingandTrailingBlanks(string str)
        {
        // Drops every character below 0x20 wherever it appears and skips spaces before the first
        // visible character. Later spaces are only counted and are written out when another
        // visible character follows, so trailing spaces vanish. Example: "  a\t b  " becomes "a
        // b".
        StringBuilder sb = new StringBuilder();
        int spaces = 0;
        bool started = false;
        foreach (char ch in str)
            {
            if (ch >= 0x20)
                {
                switch (ch)
                    {
                    case ' ':
                        if (!started)
                            {
                            continue;
                            }
                        spaces++;
                        continue;
                    default:
                        while (spaces > 0)
                            {
                            sb.Append(' ');
                            spaces--;
                            }
                        sb.Append(ch);
                        started = true;
                        break;
                    }
                }
            }
        return sb.ToString();
        }
    //****************************************************************************************************
    public static bool CannotDoThisWhileRunning()
        {
        // Returns true after showing a notice whenever IEC.OperationalMode is anything but
        // Inactive, and returns false with no message otherwise.
        if(IEC.OperationalMode != OperationalMode_e.Inactive)
            {
            LocalMessageBox("Cannot make changes while communication is active");
            return true;
            }
        return false;
        }
    }
//*****************************************************************************************************************
//**** Generic methods to handle and dispatch XML
public static class XMLSupport
    {
    /// <summary>
    /// Characters written so far on the current start-tag line; StartAttribute resets it and
    /// AddAttribute adds to it. It is static, so one element's attributes must be finished before
    /// the next element's begin.
    /// </summary>
    static int WidthSoFar;
    public static void StartFile(StreamWriter sw, string Name)
        {
        // The declaration only names UTF-8; the bytes are encoded by whatever encoding the
        // StreamWriter was created with. CloseFile with the same Name closes the root element
        // opened here.
        sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sw.WriteLine("<" + ConvertStringToXMLString(Name) + ">");
        }
    //****************************************************************************************************
    public static void CloseFile(StreamWriter sw, string Name)
        {
        sw.WriteLine("</" + ConvertStringToXMLString(Name) + ">");
        }
    //****************************************************************************************************
    static bool AllBlanks(string str)
        {
        // Same test as Utilities.NullOrEmpty: true when no character is above ' ', including for
        // an empty string.
        foreach (char ch in str)
            {
            if (ch > ' ')
                {
                return false;
                }
            }
        return true;
        }
    //****************************************************************************************************
    public static void WriteElement(StreamWriter sw, string Name,int Value)
        {
        // The number is written as text, so 0 still produces an element because "0" is not blank.
        XMLSupport.WriteElement(sw, Name, Value.ToString());
        }
    public static void WriteElement(StreamWriter sw, string Name, string Value)
        {
        // Both name and value are escaped; a blank value writes nothing, so a reader finds the
        // element missing rather than empty.
        if (!AllBlanks(Value)) // No sense writing blank strings (can lead to problems reading)
            {
            string EncodedName = XMLSupport.ConvertStringToXMLString(Name);
            sw.WriteLine("<" + EncodedName + ">" + XMLSupport.ConvertStringToXMLString(Value) + "</" + EncodedName + ">");
            }
        }

    //****************************************************************************************************
    public static void WriteBooleanElement(StreamWriter sw, string Name, bool State)
        {
        // A true flag is written as an empty element such as <Name/>; false writes nothing, so a
        // missing element stands for false.
        if (State)
            {
            sw.WriteLine("<" + XMLSupport.ConvertStringToXMLString(Name) + "/>");
            }
        }
    //****************************************************************************************************
    public static void StartAttribute(StreamWriter sw, string Name)
        {
        // Opens a start tag without closing it; AddAttribute calls follow, and EndAttribute writes
        // the '>'.
        sw.Write("<" + ConvertStringToXMLString(Name));
        WidthSoFar = 0;
        }
    public static void AddAttribute(StreamWriter sw, string Name, string Value)
        {
        if (!AllBlanks(Value)) // No sense writing blank strings (can lead to problems reading)
            {
            string Display = " " + XMLSupport.ConvertStringToXMLString(Name) + "=\"" + XMLSupport.ConvertStringToXMLString(Value) + "\"";
            WidthSoFar +=Display.Length;
            // Wraps once the running width passes 80: the attribute moves to a new line indented
            // three spaces, and the count restarts at its own length. Example: 70 characters
            // written plus a 15-character attribute makes 85, so it wraps and the count becomes
            // 15.
            if(WidthSoFar>80)
                {
                WidthSoFar = Display.Length;
                sw.Write("\n   ");
                }
            sw.Write(Display);
            }
        }
    public static void AddAttribute(StreamWriter sw, string Name, int Value)
        {
        XMLSupport.AddAttribute(sw,Name, Value.ToString());
        }
    public static void EndAttribute(StreamWriter sw)
        {
        // Closes only the start tag; any matching end tag is written by a later call such as
        // CloseFile with the same name.
        sw.WriteLine(">");
        }
    //****************************************************************************************************
    public static string RemoveBlanks(string str)
        {
        // Removes only ' ' characters, while tabs and other whitespace stay; a string without
        // spaces is returned as the same object.
        if (str.Contains(" "))
            {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in str)
                {
                switch (ch)
                    {
                    case ' ':
                        break;
                    default:
                        sb.Append(ch);
                        break;
                    }
                }
            return sb.ToString();
            }
        return str;
        }
    //****************************************************************************************************
    static string ConvertStringToXMLString(string str)
        {
        // Escapes the five XML special characters with their standard entities; GetString decodes
        // the same five when reading.
        StringBuilder sb = new StringBuilder();
        foreach (char ch in str)
            {
            switch (ch)
                {
                case ('<'):
                    sb.Append("&lt;");
                    break;
                case ('>'):
                    sb.Append("&gt;");
                    break;
                case ('&'):
                    sb.Append("&amp;");
                    break;
                case ('\"'):
                    sb.Append("&quot;");
                    break;
                case ('\''):
                    sb.Append("&apos;");
                    break;
                default:
                    sb.Append(ch);
                    break;
                }
            }
        return sb.ToString();
        }
    //****************************************************************************************************
    static string RemoveQuote(string str)
        {
        // Strips one leading and one trailing double quote, each on its own test; e.g. "\"abc\""
        // and "\"abc" both give abc.
        int Start = 0;
        int Length = str.Length;
        if (Length <= 0)
            {
            return "";
            }
        if (str[0] == '\"')
            {
            Start = 1;
            }
        if (str[Length - 1] == '\"')
            {
            Length--;
            }
        return str.Substring(Start, Length - Start);
        }
    //****************************************************************************************************
    //**** Parse XML string
    public static bool GetString(StreamReader sr, ref string str)
        {// returns false only if have reached end of file
        // Returns one token per call in str. Characters up to ' ' are skipped first, and false is
        // returned only when the stream ends during that skip. A token ends at '>', at a quote, at
        // a space or '=' outside quotes, before a following '<' outside a comment, or at a
        // newline. The ending character stays on the token except for a newline or '<', so
        // "<Port>5</Port>" gives "<Port>", "5" and "</Port>", and <Item Name="a"> gives "<Item ",
        // "Name=", "a" and ">".
        StringBuilder sb = new StringBuilder();
        int nextchar;
        bool inComment=false;
        bool inQuotedString = false;
        bool Terminate = false;
        do
            {
            sb.Clear();
            Terminate = inComment = false;
            do
                {
                if (sr.EndOfStream)
                    {
                    return false;
                    }
                nextchar = sr.Read();
                } while (nextchar <= ' ');
            // A '>' at the start of a token comes back alone, as after a quoted attribute value.
            if (nextchar == '>')
                {
                str = ">";
                break;
                }
            // Only the first character decides quoting, so spaces and '=' inside a quoted value do
            // not end the token; the closing quote does.
            inQuotedString = (nextchar == '\"');
            while (!sr.EndOfStream && !Terminate)
                {
                if (sr.Peek() == '<')
                    {
                    if (!inComment)
                        { // opening a new token, witout closing the previous one
                        Terminate = true;
                        break;
                        }
                    }
                sb.Append((char)nextchar);
                nextchar = sr.Read();
                if (nextchar == '\n')
                    {
                    break;
                    }
                switch ((char)nextchar)
                    {
                    case ('\"'):
                        Terminate = !inComment;
                        break;
                    case (' '):
                    case ('='):
                        Terminate = !inQuotedString && !inComment;
                        break;
                    case ('!'):
                    case ('?'):
                        if (!inQuotedString)
                            {
                            // A token that begins "<!" or "<?" is a comment or declaration, such
                            // as the header written by StartFile; it is read up to its '>' and the
                            // outer loop discards it and reads the next token.
                            inComment |= sb.ToString() == "<";
                            }
                        break;
                    case ('>'):
                        Terminate = true;
                        break;
                    case ('&'):
                        StringBuilder sbReplace = new StringBuilder();
                        while (!sr.EndOfStream)
                            {
                            nextchar = sr.Read();
                            // The entity name is capped at a few characters; an unknown name is
                            // dropped and nextchar keeps the last character read. A decoded '>' or
                            // '"' is stored after the switch has already run, so it does not end
                            // the token.
                            if (nextchar == ';' || sbReplace.Length > 5)
                                {
                                break;
                                }
                            sbReplace.Append((char)nextchar);
                            }
                        // The decoded character takes the place of the ';' as the next one to add
                        switch (sbReplace.ToString())
                            {
                            case "lt":
                                nextchar = '<';
                                break;
                            case "gt":
                                nextchar = '>';
                                break;
                            case "amp":
                                nextchar = '&';
                                break;
                            case "apos":
                                nextchar = '\'';
                                break;
                            case "quot":
                                nextchar = '\"';
                                break;
                            default:
                                break;
                            }
                        break;
                    }
                }
            // check for end of line
            if (nextchar != '\n')
                {
                sb.Append((char)nextchar);
                }
            str = sb.ToString();
            }
        while (inComment);
        // A token that began with a quote has its surrounding quotes removed, so callers get the
        // bare value.
        if (inQuotedString)
            {
            str = RemoveQuote(str);
            }
        return true;
        }
    }
