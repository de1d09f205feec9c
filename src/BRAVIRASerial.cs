/*
 * Moves IEC message bytes over two serial ports, one facing the controlling station and one facing
 * the controlled station. OpenPort configures and opens the port chosen by a flag, SendMessage
 * writes a message's header and then its data, and GetMessage copies out only bytes that are
 * already buffered. Every public call takes a boolean that picks the port, so callers must use the
 * same direction for opening, sending and reading. Close shuts whichever of the two ports is open.
 */
using System;
using System.IO.Ports;

public class BRAVIRASerial
    {
        /// <summary>
        /// Both ports are created up front, so the IsOpen checks in Close and GetMessage work
        /// before any OpenPort call; a port that was never opened reads as closed.
        /// </summary>
        private SerialPort ControllingSerialPort = new SerialPort();
        private SerialPort ControlledSerialPort = new SerialPort();

        //****************************************************************************************************
        //**** Constructor
        public BRAVIRASerial()
            {
            }
        //****************************************************************************************************
        public void Close()
            {
            // called at program closing
            if (ControlledSerialPort.IsOpen)
                {
                // Each port is checked on its own because either side may never have been opened.
                ControlledSerialPort.Close();
                }
            if (ControllingSerialPort.IsOpen)
                {
                ControllingSerialPort.Close();
                }
            }
        //****************************************************************************************************
        private bool ConfigureAndOpenComPort(ref SerialPort SerialPort, ref string PortName, int BaudRate)
            {
            // Same length test that OpenPort applies: "COM3" (4 characters) passes, while null, ""
            // or "CO" return false before any setting is changed.
            if ((PortName == null) || (PortName.Length < 4))
                {
                return false;
                }
            //**** Configure the serial port
            SerialPort.BaudRate = BaudRate;
            // Framing is fixed at 8 data bits, even parity, one stop bit and no handshaking; only
            // the baud rate and port name come from the caller.
            SerialPort.Parity = System.IO.Ports.Parity.Even;
            // A received byte that fails the parity check is replaced by this value instead of
            // being dropped.
            SerialPort.ParityReplace = 0x7f;
            SerialPort.StopBits = System.IO.Ports.StopBits.One;
            SerialPort.DataBits = 8;
            SerialPort.RtsEnable = false;
            SerialPort.PortName = PortName;
            // Bounds any blocking read to 10 ms; GetMessage never asks for more than BytesToRead
            // reports, so it does not normally wait.
            SerialPort.ReadTimeout = 10; // ms
            SerialPort.Handshake = Handshake.None;
            //**** Open it
            try
                {
                // Open throws for a missing, busy or invalid port name; that is turned into a
                // false return instead of an exception.
                SerialPort.Open();
                }
            catch (Exception)
                {
                return false;
                }
            return SerialPort.IsOpen;
            }
        //****************************************************************************************************
        public bool OpenPort(string COMPortName, int BaudRate, bool ToControlling)
            {
            if ((COMPortName != null) && (COMPortName.Length >= 4))
                {
                // The chosen field is passed by ref, so the helper configures and opens that port
                // object itself.
                if (ToControlling)
                    {
                    return ConfigureAndOpenComPort(ref ControllingSerialPort, ref COMPortName, BaudRate);
                    }
                else
                    {
                    return ConfigureAndOpenComPort(ref ControlledSerialPort, ref COMPortName, BaudRate);
                    }
                }
            return false;
            }
        //****************************************************************************************************
        public void SendMessage(ref IECMessage_t IECMessage, bool ToControllingStation)
            {
            if (ToControllingStation)
                {
                // Header and data go out as two separate writes, header first; a part with length
                // 0 is skipped, so a header-only frame sends just the header.
                if (IECMessage.S.HeaderLength > 0)
                    {
                    ControllingSerialPort.Write(IECMessage.IECHeader, 0, IECMessage.S.HeaderLength);
                    }
                if (IECMessage.S.DataLength > 0)
                    {
                    ControllingSerialPort.Write(IECMessage.Data, 0, IECMessage.S.DataLength);
                    }
                }
            else
                {
                if (IECMessage.S.HeaderLength > 0)
                    {
                    ControlledSerialPort.Write(IECMessage.IECHeader, 0, IECMessage.S.HeaderLength);
                    }
                if (IECMessage.S.DataLength > 0)
                    {
                    ControlledSerialPort.Write(IECMessage.Data, 0, IECMessage.S.DataLength);
                    }
                }
            }
        //****************************************************************************************************
        public int GetMessage(ref byte[] Block, int Offset, int Length, bool FromControlling)
            {
            int Available;
            // Reads at most Length bytes into Block starting at Offset and returns the count Read
            // reports, or 0 when the port is closed or nothing is waiting, so it can be polled.
            // Example: 300 bytes buffered with Length 256 reads up to 256, and the other 44 stay
            // for the next call.
            if (!FromControlling)
                {
                if (ControlledSerialPort.IsOpen)
                    {
                    Available = ControlledSerialPort.BytesToRead;
                    if (Available > 0)
                        {
                        if (Available > Length)
                            {
                            Available = Length;
                            }
                        return ControlledSerialPort.Read(Block, Offset, Available);
                        }
                    }
                }
            else
                {
                if (ControllingSerialPort.IsOpen)
                    {
                    Available = ControllingSerialPort.BytesToRead;
                    if (Available > 0)
                        {
                        if (Available > Length)
                            {
                            Available = Length;
                            }
                        return ControllingSerialPort.Read(Block, Offset, Available);
                        }
                    }
                // controlling station not yet connected
                }
            return 0;
            }
    }
