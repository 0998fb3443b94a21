/*
 * Replaces the PC/SC library's ISO 7816 part (namespace PCSC.Iso7816) with only the members DorvoVel
 * calls: a card on a reader, a short command APDU of the four cases and its response.
 */
using System;

namespace PCSC.Iso7816
{
    public enum IsoCase { Case1, Case2Short, Case3Short, Case4Short }

    public class IsoCard
    {
        private SCardReader reader;

        public IsoCard(SCardReader reader)
        {
            this.reader = reader;
        }

        public void Connect(string readerName, SCardShareMode mode, SCardProtocol protocol)
        {
            reader.Connect(readerName, mode, protocol);
        }

        public Response Transmit(CommandApdu command)
        {
            return new Response(reader.Transmit(command.ToArray()));
        }
    }

    public class CommandApdu
    {
        public byte CLA, INS, P1, P2;
        public byte[] Data;
        private IsoCase isoCase;
        private int le;

        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            this.isoCase = isoCase;
        }

        /// <summary>
        /// 0 and 256 both mean 256 bytes. Setting it on a case 1 or case 3 command makes it case 2
        /// or case 4, so the bytes sent carry it.
        /// </summary>
        public int Le
        {
            get { return le; }
            set
            {
                le = value;
                if (isoCase == IsoCase.Case1) isoCase = IsoCase.Case2Short;
                if (isoCase == IsoCase.Case3Short) isoCase = IsoCase.Case4Short;
            }
        }

        public byte[] ToArray()
        {
            bool hasData = isoCase == IsoCase.Case3Short || isoCase == IsoCase.Case4Short;
            bool hasLe = isoCase == IsoCase.Case2Short || isoCase == IsoCase.Case4Short;
            int dataLength = hasData ? Data.Length : 0;
            byte[] apdu = new byte[4 + (hasData ? 1 + dataLength : 0) + (hasLe ? 1 : 0)];
            apdu[0] = CLA; apdu[1] = INS; apdu[2] = P1; apdu[3] = P2;
            if (hasData)
            {
                apdu[4] = (byte)dataLength;
                Array.Copy(Data, 0, apdu, 5, dataLength);
            }
            if (hasLe)
                apdu[apdu.Length - 1] = (byte)le;
            return apdu;
        }
    }

    public class Response
    {
        private byte[] raw;

        public Response(byte[] raw)
        {
            this.raw = raw;
        }

        public byte SW1 { get { return raw[raw.Length - 2]; } }

        public byte SW2 { get { return raw[raw.Length - 1]; } }

        public byte[] GetData()
        {
            byte[] data = new byte[raw.Length - 2];
            Array.Copy(raw, data, data.Length);
            return data;
        }

        public override string ToString()
        {
            return BitConverter.ToString(raw);
        }
    }
}
