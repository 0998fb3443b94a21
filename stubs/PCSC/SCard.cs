/*
 * Replaces the PC/SC library (namespace PCSC) with only the members DorvoVel calls. The work is done
 * by Debian's pcsclite through P/Invoke of libpcsclite.so.1, where DWORD, LONG and the handles are
 * as wide as a pointer on 64-bit Linux, so they are declared IntPtr; a return code is their low
 * 32 bits.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    /// <summary>
    /// Each enum keeps only the member this program passes, and it has the value pcsclite expects:
    /// SCARD_SCOPE_SYSTEM, SCARD_SHARE_SHARED and SCARD_PROTOCOL_T1 are each 2. The library's enums
    /// also carry the other scopes, share modes and protocols.
    /// </summary>
    public enum SCardScope { System = 2 }

    public enum SCardShareMode { Shared = 2 }

    public enum SCardProtocol { T1 = 2 }

    public class SCardContext
    {
        internal IntPtr handle = IntPtr.Zero;

        public void Establish(SCardScope scope)
        {
            IntPtr h;
            Native.Check(Native.SCardEstablishContext((IntPtr)scope, IntPtr.Zero, IntPtr.Zero, out h), "SCardEstablishContext");
            handle = h;
        }

        /// <summary>
        /// Lists the reader names; no reader gives an empty array.
        /// </summary>
        public string[] GetReaders()
        {
            IntPtr len = IntPtr.Zero;
            long rc = Native.Code(Native.SCardListReaders(handle, null, null, ref len));
            if (rc == Native.SCARD_E_NO_READERS_AVAILABLE)
                return new string[0];
            Native.Check((IntPtr)rc, "SCardListReaders");

            byte[] names = new byte[(long)len];
            Native.Check(Native.SCardListReaders(handle, null, names, ref len), "SCardListReaders");
            return Encoding.UTF8.GetString(names, 0, (int)(long)len).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public bool IsValid()
        {
            return handle != IntPtr.Zero && Native.Code(Native.SCardIsValidContext(handle)) == 0;
        }

        public void Release()
        {
            Native.SCardReleaseContext(handle);
            handle = IntPtr.Zero;
        }
    }

    public class SCardReader
    {
        internal SCardContext context;
        internal IntPtr card = IntPtr.Zero;
        internal IntPtr activeProtocol;

        public SCardReader(SCardContext context)
        {
            this.context = context;
        }

        internal void Connect(string readerName, SCardShareMode mode, SCardProtocol protocol)
        {
            Native.Check(Native.SCardConnect(context.handle, readerName, (IntPtr)mode, (IntPtr)protocol, out card, out activeProtocol), "SCardConnect");
        }

        internal byte[] Transmit(byte[] command)
        {
            Native.IoRequest pci = new Native.IoRequest { protocol = activeProtocol, length = (IntPtr)(2 * IntPtr.Size) };
            // The reply buffer is fixed at 258 bytes, which is room for 256 data bytes plus SW1
            // and SW2. The library's Transmit instead fills a receive buffer that the caller
            // supplies.
            byte[] buffer = new byte[258];
            IntPtr len = (IntPtr)buffer.Length;
            Native.Check(Native.SCardTransmit(card, ref pci, command, (IntPtr)command.Length, IntPtr.Zero, buffer, ref len), "SCardTransmit");
            byte[] answer = new byte[(long)len];
            Array.Copy(buffer, answer, answer.Length);
            return answer;
        }
    }

    static class Native
    {
        const string Lib = "libpcsclite.so.1";
        internal const long SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

        [StructLayout(LayoutKind.Sequential)]
        internal struct IoRequest
        {
            public IntPtr protocol;
            public IntPtr length;
        }

        [DllImport(Lib)]
        internal static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport(Lib)]
        internal static extern IntPtr SCardReleaseContext(IntPtr context);

        [DllImport(Lib)]
        internal static extern IntPtr SCardIsValidContext(IntPtr context);

        [DllImport(Lib)]
        internal static extern IntPtr SCardListReaders(IntPtr context, byte[] groups, byte[] readers, ref IntPtr readersLength);

        [DllImport(Lib)]
        internal static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr protocols, out IntPtr card, out IntPtr activeProtocol);

        [DllImport(Lib)]
        internal static extern IntPtr SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] send, IntPtr sendLength, IntPtr recvPci, byte[] recv, ref IntPtr recvLength);

        internal static long Code(IntPtr rc)
        {
            return (long)rc & 0xFFFFFFFFL;
        }

        internal static void Check(IntPtr rc, string call)
        {
            long code = Code(rc);
            if (code != 0)
                throw new Exception(string.Format("{0}: error PC/SC 0x{1:X8}", call, code));
        }
    }
}
