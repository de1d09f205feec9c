// Stand-in for the serial device: Mono's System.IO.Ports.SerialPort throws on ParityReplace, and
// this machine has no serial port. Declared in source, this class wins over the framework's one
// (warning CS0436) and keeps only the members BRAVIRASerial calls. The port name is the path of
// a device such as one end of a pty pair made by socat; its bytes are read and written through
// the C library, without blocking. Baud rate, parity and the other line settings are kept but
// have no effect on a pty.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.IO.Ports
{
    public class SerialPort
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        private int Handle = -1;
        private readonly List<byte> Received = new List<byte>();

        public string PortName { get; set; } = "";
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; }
        public byte ParityReplace { get; set; }
        public StopBits StopBits { get; set; }
        public int DataBits { get; set; } = 8;
        public bool RtsEnable { get; set; }
        public int ReadTimeout { get; set; }
        public Handshake Handshake { get; set; }
        public bool IsOpen { get { return Handle >= 0; } }

        public void Open()
        {
            Handle = open(PortName, O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (Handle < 0)
                throw new IOException("Cannot open " + PortName);
            Received.Clear();
        }

        public void Close()
        {
            if (Handle >= 0)
                close(Handle);
            Handle = -1;
        }

        // Everything the device holds now is taken in, so the count is what Read can give at once
        public int BytesToRead
        {
            get
            {
                byte[] Chunk = new byte[256];
                int Count;

                while (Handle >= 0 && (Count = (int)read(Handle, Chunk, (IntPtr)Chunk.Length)) > 0)
                {
                    for (int i = 0; i < Count; i++)
                        Received.Add(Chunk[i]);
                }
                return Received.Count;
            }
        }

        public int Read(byte[] Buffer, int Offset, int Count)
        {
            Count = Math.Min(Count, Received.Count);
            Received.CopyTo(0, Buffer, Offset, Count);
            Received.RemoveRange(0, Count);
            return Count;
        }

        public void Write(byte[] Buffer, int Offset, int Count)
        {
            byte[] Bytes = new byte[Count];
            Array.Copy(Buffer, Offset, Bytes, 0, Count);

            for (int Done = 0, Tries = 0; Done < Count && Tries < 1000; Tries++)
            {
                byte[] Rest = new byte[Count - Done];
                Array.Copy(Bytes, Done, Rest, 0, Rest.Length);
                int Written = (int)write(Handle, Rest, (IntPtr)Rest.Length);
                if (Written > 0)
                    Done += Written;
                else
                    System.Threading.Thread.Sleep(1);
            }
        }
    }
}
