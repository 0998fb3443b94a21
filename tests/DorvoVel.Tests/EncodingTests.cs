/*
 * Checks the DorvoVel encoding helpers without a card: rebuilding ISO 7816 command APDUs from raw
 * bytes, simple TLV wrapping, BER TLV lengths and nested children, and reading a JCRMI select
 * reply, each against hand-written hex.
 */
using System;
using DorvoVel;
using PCSC;
using PCSC.Iso7816;
using Xunit;

namespace DorvoVel.Tests
{
    public class EncodingTests
    {
        static byte[] H(string hex)
        {
            return Util.hexStringToByteArray(hex.Replace(" ", ""));
        }

        /// <summary>
        /// The four inputs are header only, header plus Le, header plus Lc and data, and the same
        /// with a trailing Le 00.
        /// </summary>
        [Theory]
        [InlineData("00C00000")]
        [InlineData("80300100FF")]
        [InlineData("80A4000C023001")]
        [InlineData("80A4000C02002000")]
        public void CommandCasesKeepTheirBytes(string hex)
        {
            Assert.Equal(H(hex), Util.getCommandAPDUfromCAPDUbytes(H(hex), SCardProtocol.T1).ToArray());
        }

        [Fact]
        public void CommandWithLcThatFitsNoCaseIsNull()
        {
            // Lc 01 leaves three bytes after the data byte, too many for a single Le, so no case
            // fits.
            Assert.Null(Util.getCommandAPDUfromCAPDUbytes(H("80A4000C01 3001 0000"), SCardProtocol.T1));
            // Lc 7 with only two data bytes after the header
            Assert.Null(Util.getCommandAPDUfromCAPDUbytes(H("00A4040007 0102"), SCardProtocol.T1));
        }

        [Fact]
        public void LeSetAfterBuildIsSent()
        {
            CommandApdu getResponse = Util.getCommandAPDUfromCAPDUbytes(H("00C00000"), SCardProtocol.T1);
            getResponse.Le = 0x1C;
            Assert.Equal(H("00C000001C"), getResponse.ToArray());

            CommandApdu select = Util.getCommandAPDUfromCAPDUbytes(H("80A4000C023001"), SCardProtocol.T1);
            select.Le = 0x10;
            Assert.Equal(H("80A4000C02300110"), select.ToArray());
        }

        [Fact]
        public void SimpleTlvWrapsAndUnwraps()
        {
            byte[] tlv = Util.setSimpleTLVData(H("4142"));
            Assert.Equal(H("81024142"), tlv);
            Assert.Equal(H("4142"), Util.getSimpleTLVData(tlv));
            // A length of FF with one byte left, and tag 80 instead of 81, both give null.
            Assert.Null(Util.getSimpleTLVData(H("81FFFF")));
            Assert.Null(Util.getSimpleTLVData(H("800141")));
            // Read big-endian: 0x01 * 256 + 0x2C = 300.
            Assert.Equal(300, Util.byteArrayToInt(H("012C")));
        }

        /// <summary>
        /// Under 128 the length is one byte, 128 to 255 is 81 plus one byte, and 300 is 82 plus two
        /// bytes.
        /// </summary>
        [Theory]
        [InlineData(0, 2)]
        [InlineData(100, 2)]
        [InlineData(128, 3)]
        [InlineData(200, 3)]
        [InlineData(300, 4)]
        public void TlvLengthFormsDecodeAndReencode(int length, int header)
        {
            byte[] value = new byte[length];
            for (int i = 0; i < length; i++) value[i] = (byte)i;
            byte[] encoded = new TLV(0x04, (short)length, value).getWholeTLV();
            Assert.Equal(header + length, encoded.Length);

            TLV parsed = new TLV(encoded);
            Assert.Equal(length, parsed.getLength());
            Assert.Equal(value, parsed.getValue());
            Assert.Equal(encoded, parsed.getWholeTLV());
        }

        [Fact]
        public void ConstructedTlvSplitsChildren()
        {
            TLV fci = new TLV(H("62 0A 80 02 01 2C 85 04 00 00 00 3A"));
            Assert.True(fci.hasInnerTLVs());
            Assert.Equal(2, fci.getNumberOfInnerTLVs());
            Assert.Equal(0x80, fci.getInnerTLVs()[0].getTag());
            Assert.Equal(H("012C"), fci.getInnerTLVs()[0].getValue());
            Assert.Equal(0x3A, fci.getInnerTLVs()[1].getValueAt(3));
            Assert.False(new TLV(H("5E 01 00")).hasInnerTLVs());
            // Three bytes at offset 8 run past the 10-byte value, so null.
            Assert.Null(fci.getPartOfValue(8, 3));
            // empty children print, and a child of length 128 (81 80) is counted with its sibling
            new TLV(H("62 04 80 00 85 00")).analyzeTLV();
            // 62 81 86 gives 134 value bytes; child 04 81 80 takes 3 header bytes plus 128, ending
            // at 133, so sibling 80 01 05 starts at 134.
            byte[] big = new byte[137];
            H("62 81 86 04 81 80").CopyTo(big, 0);
            H("80 01 05").CopyTo(big, 134);
            TLV parent = new TLV(big);
            Assert.Equal(2, parent.getNumberOfInnerTLVs());
            Assert.Equal(128, parent.getInnerTLVs()[0].getLength());
            Assert.Equal(H("05"), parent.getInnerTLVs()[1].getValue());
        }

        [Fact]
        public void JcrmiReadsSelectReply()
        {
            // Version 02 02, invoke 38, then 81 with reference bytes 12 34, a hash modifier length
            // 00 giving null, and length-prefixed names 03 and 02.
            JCRMI j = new JCRMI(H("6F 13 6E 11 5E 0F 02 02 38 81 12 34 00 03 61 62 63 02 43 6C 90 00 00"));
            Assert.Equal(0x0202, j.version);
            Assert.Equal(0x38, j.invoke_ins);
            Assert.Equal(0x12, j.remote_ref_id_H);
            Assert.Equal(0x34, j.remote_ref_id_L);
            Assert.Null(j.hash_modifier);
            Assert.Equal("abc", j.package_name);
            Assert.Equal("Cl", j.class_name);

            // With 00 where 81 stood, no reference bytes follow and remote_ref_id stays 0.
            JCRMI noRef = new JCRMI(H("6F 08 6E 06 5E 04 02 02 38 00"));
            Assert.Equal(0x38, noRef.invoke_ins);
            Assert.Equal(0, noRef.remote_ref_id);
        }
    }
}
