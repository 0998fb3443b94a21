/*
 * Static helpers that convert hex text to bytes and back, and split raw command bytes into the
 * four short command cases of the smart-card library. They also read a big-endian integer, wrap or
 * unwrap a payload with tag 0x81 and a one-byte length, and turn image bytes into a Bitmap and a
 * Bitmap into JPEG bytes.
 */
using System;
using PCSC;
using System.IO;
using PCSC.Iso7816;

namespace DorvoVel
{
    class Util
    {
        // hex string to byte array
        public static byte[] hexStringToByteArray(String s)
        {
            int len = s.Length / 2;
            byte[] buf = new byte[len];

            for (int count = 0; count < len; count++) {
                buf[count] = Convert.ToByte(s.Substring(count*2, 2) ,16);
            }

            return buf;
        }

        // byte array to hex string
        public static String byteArrayToHexString(byte[] b)
        {
            return BitConverter.ToString(b);
        }

        /// <summary>
        /// Chooses the case from the array length and the Lc byte at index 4. Four bytes is case 1,
        /// and five bytes is case 2 with the last byte as Le. A longer array is case 3 when Lc
        /// covers everything after the header, and case 4 when one more byte, Le, follows the data.
        /// For 00 A4 04 00 07 plus 7 data bytes (12 in total), Lc 7 equals 12 - 5, so this is case
        /// 3; a trailing 00 makes 13 bytes and case 4. Any other shape returns null.
        /// </summary>
        public static CommandApdu getCommandAPDUfromCAPDUbytes(byte[] cAPDUbytes, SCardProtocol protocol)
        {
            CommandApdu capdu = null;

            if (cAPDUbytes.Length == 4) // Case 1
            {
                capdu = new CommandApdu(IsoCase.Case1, protocol);
                capdu.CLA = cAPDUbytes[0];
                capdu.INS = cAPDUbytes[1];
                capdu.P1 = cAPDUbytes[2];
                capdu.P2 = cAPDUbytes[3];
            }
            else
            {
                int Le;

                if (cAPDUbytes.Length == 5) // Case 2
                {
                    Le = cAPDUbytes[cAPDUbytes.Length - 1] & 0xFF;
                    capdu = new CommandApdu(IsoCase.Case2Short, protocol);
                    capdu.CLA = cAPDUbytes[0];
                    capdu.INS = cAPDUbytes[1];
                    capdu.P1 = cAPDUbytes[2];
                    capdu.P2 = cAPDUbytes[3];
                    capdu.Le = Le;
                }
                else if (cAPDUbytes.Length > 5)
                {
                    int LC = cAPDUbytes[4] & 0xFF; // Lc from the Command APDU

                    byte[] commandData = new byte[LC];
                    for (int i = 0; i < LC && i + 5 < cAPDUbytes.Length; i++) // extract the Command Data from the Command APDU
                        commandData[i] = cAPDUbytes[i + 5];

                    if (LC == cAPDUbytes.Length - 5) // Case 3
                    {
                        capdu = new CommandApdu(IsoCase.Case3Short, protocol);
                        capdu.CLA = cAPDUbytes[0];
                        capdu.INS = cAPDUbytes[1];
                        capdu.P1 = cAPDUbytes[2];
                        capdu.P2 = cAPDUbytes[3];
                        capdu.Data = commandData;
                    }
                    else if (LC == cAPDUbytes.Length - 5 - 1) // Case 4
                    {
                        Le = cAPDUbytes[cAPDUbytes.Length - 1] & 0xFF;
                        capdu = new CommandApdu(IsoCase.Case4Short, protocol);
                        capdu.CLA = cAPDUbytes[0];
                        capdu.INS = cAPDUbytes[1];
                        capdu.P1 = cAPDUbytes[2];
                        capdu.P2 = cAPDUbytes[3];
                        capdu.Data = commandData;
                        capdu.Le = Le;
                    }
                }
            }

            return capdu;
        }

        /// <summary>
        /// Reads the bytes as a big-endian number: {0x01, 0x2C} gives 300, and an empty array gives
        /// 0.
        /// </summary>
        public static Int32 byteArrayToInt(byte[] b)
        {
            Int32 n = b.Length;
            Int32 ret = 0;
            for (Int32 i = 0; i < n; i++)
                ret |= (b[i] & 0xFF) << 8 * (n - (i + 1));

            return ret;
        }

        #region simple TLV

        private static byte NORMAL_TAG = 0x81; // 129

        // returns Payload
        public static byte[] getSimpleTLVData(byte[] TLV)
        {
            if (TLV[0] == NORMAL_TAG)
            {
                // TLV length
                if (TLV[1].Equals((byte)0xFF) && TLV[2].Equals((byte)0xFF))
                {
                    return null;
                }
                else
                {
                    // extract data
                    byte[] dataField = new byte[TLV[1]];
                    Array.Copy(TLV, 2, dataField, 0, TLV[1]);
                    return dataField;
                }
            }

            return null;
        }

        // return value is TLV
        public static byte[] setSimpleTLVData(byte[] data)
        {
            if (data != null)
            {
                byte[] TLV = new byte[data.Length + 2];
                Array.Copy(data, 0, TLV, 2, data.Length);
                TLV[0] = NORMAL_TAG;
                TLV[1] = (byte)data.Length;
                return TLV;
            }

            return null;
        }
        #endregion

        #region Util Methods

        /// <summary>
        /// The stream is not disposed, because a Bitmap made by Image.FromStream needs its stream
        /// for as long as the image lives.
        /// </summary>
        public static System.Drawing.Bitmap getBitmapImageFromData(byte[] imgData)
        {
            if(imgData != null) {
                System.IO.MemoryStream MS = new System.IO.MemoryStream(imgData);
                System.Drawing.Bitmap img = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(MS);

                return img;
            }
            
            return null;
        }

        /// <summary>
        /// Always re-encodes the image as JPEG, which is lossy, so the result differs from the
        /// bytes that were loaded.
        /// </summary>
        public static byte[] getDataFromBitmapImage(System.Drawing.Bitmap img)
        {
            if (img != null) {
                using (MemoryStream memoryStream = new System.IO.MemoryStream()) {
                    img.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return memoryStream.ToArray();
                }
            }

            return null;  
        }



        #endregion
    }
}
