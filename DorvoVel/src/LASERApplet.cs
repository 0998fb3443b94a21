/*
 * Talks to the card's LASER applet over PC/SC sessions opened and closed through Card. Each public
 * operation opens a session, selects the applet and the master file, and walks down folders by
 * patching a two-byte identifier into copies of SELECT_FILE. It then sends its command APDUs and
 * closes the session. The retry counters are read from the attribute TLV that comes back when the
 * PIN or biometric key file is selected; the constructor and every counter getter refresh them
 * this way. getNombresCertificados fills the shared certificados array, which getSignCertificate
 * and BRIVIVIA read later, so it has to run first. logIn and sign both send the PIN as a VERIFY
 * command, and sign then passes the caller's bytes to the card in a PSO command.
 */
using System;
using System.Text;
using PCSC;
using PCSC.Iso7816;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;

namespace DorvoVel
{
    class LASERApplet
    {
        /// <summary>
        /// Capacity of certificados; the constructor sizes the array with it.
        /// </summary>
        private static int MAX_CERTS = 20;
        /// <summary>
        /// Static, so the result of the last logIn is shared by every instance; logIn is the only
        /// method that writes it.
        /// </summary>
        private static bool logged = false;

        /// <summary>
        /// Both pairs start at 10 and keep that value until a SELECT response carrying an attribute
        /// TLV with tag 0x85 overwrites them.
        /// </summary>
        int pinRetryCounter = 10;
        int pinMaxRetryCounter = 10;

        int biometricRetryCounter = 10;
        int biometricMaxRetryCounter = 10;

        /// <summary>
        /// Filled from slot 0 upward by getNombresCertificados; slots past the found count stay
        /// null, and slot 0 is what getSignCertificate and BRIVIVIA.sign fall back to.
        /// </summary>
        public X509Certificate2[] certificados;

        // Files

        private static byte[] ASEPKCS_FOLDER = new byte[2]   { 0x30, 0x00 };
        /// <summary>
        /// Folder identifiers are written into the last two bytes of a SELECT_FILE copy;
        /// ASEPKCS_FOLDER is selected first, then PUBLIC_FOLDER or PRIVATE_FOLDER inside it.
        /// </summary>
        private static byte[] PUBLIC_FOLDER = new byte[2]    { 0x30, 0x01 };
        private static byte[] PRIVATE_FOLDER = new byte[2]   { 0x30, 0x02 };
        private static byte[] MD_FOLDER = new byte[2]        { 0x30, 0x03 };

        /// <summary>
        /// Key objects that are selected like files, so their SELECT response carries the attribute
        /// TLV holding the retry counters.
        /// </summary>
        private static byte[] PIN_FILE = new byte[2]         { 0x00, 0x20 };
        private static byte[] BIOMETRIC_FILE = new byte[2]   { 0x00, 0x23 };

        //APDU Commands
        private static byte[] SELECT_ISD = new byte[] {
			0x00, 0xa4, 0x04, 0x00, // CLA, INS, P1, P2
			0x07, 0xa0, 0x00, 0x00, // LC
			0x01, 0x51, 0x00, 0x00, // DATA
			0x00 // LE
		};

        /// <summary>
        /// selectLaserApplet sends this and checks the status word; logIn and updateRetryCounters
        /// send it directly and ignore the status.
        /// </summary>
        private static byte[] SELECT_LASER_APPLET = new byte[] {
			0x00, 0xa4, 0x04, 0x00,
			0x0c, 0xa0, 0x00, 0x00,	// aid='A000000164' + 'LASER' + '0001'
			0x01, 0x64, 0x4c, 0x41,
			0x53, 0x45, 0x52, 0x00,
			0x01
		};

        private static byte[] DIRECTORY = new byte[5] { 0x80, 0x30, 0x00, 0x00, 0x00 };
        private static byte[] DIRECTORY_KO = new byte[5] { 0x80, 0x30, 0x08, 0x00, 0x00 };
        /// <summary>
        /// Only this variant of the directory command is sent; its response lists the current
        /// folder's entries as TLVs without an outer wrapper.
        /// </summary>
        private static byte[] DIRECTORY_EF = new byte[5] { 0x80, 0x30, 0x01, 0x00, 0x00 };
        private static byte[] DIRECTORY_SUB = new byte[5] { 0x80, 0x30, 0x38, 0x00, 0x00 };

        private static byte[] PSO_SIGN = new byte[] {
            0x00, 0x2A, 0x9E, 0x8A, 0x26,
            0x80, 0x81, 0x23, 0x30, 0x21,
            0x30, 0x09, 0x06, 0x05, 0x2b,
            0x0E, 0x03, 0x02, 0x1a, 0x05,
            0x00, 0x04, 0x14
        };

        /// <summary>
        /// sign copies this template, sets byte 4 (Lc) to the data length plus 3 and byte 7 to the
        /// data length, then appends the data. For 20 bytes that gives Lc 23, byte 7 = 20 and a
        /// 28-byte APDU.
        /// </summary>
        private static byte[] PSO_SIGN_SHA1 = new byte[] {
            0x00, 0x2A, 0x9E,	// CLA, INS, P1
            0x0A, 0x00,				// P2				
            0x80, 0x81, 0x00	// Data Field
        };

        private static byte[] PSO_VERIFY = new byte[] {
            0x00, 0x2A, 0x00, 0x0A, 0x00, 0x62,
            0x81, 0x00, 0x9E, 0x81, 0x00
        };


        /// <summary>
        /// The last two bytes are a placeholder for the file identifier and are overwritten in
        /// every copy. logIn and updateRetryCounters copy it into an array one byte longer, so
        /// their command ends with an extra zero byte.
        /// </summary>
        private static byte[] SELECT_FILE = new byte[] {
            0x80, 0xA4,
            0x00, 0x0C, 0x02, 0x00, 0x00
        };

        private static byte[] SELECT_PARENT = new byte[] {
            0x80, 0xA4,
            0x03, 0x00, 0x00
        };

        private static byte[] SELECT_MF = new byte[5] { 0x80, 0xA4, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Byte 4 is replaced by the PIN length, and the PIN bytes are appended after it.
        /// </summary>
        private static byte[] VERIFY = new byte[5] { 0x00, 0x20, 0x00, 0x00, 0x00 };
        /// <summary>
        /// getCertificate rewrites bytes 2 and 3 with the read offset after each chunk, so
        /// consecutive reads walk through the file.
        /// </summary>
        private static byte[] READ_FILE = new byte[5] { 0x00, 0xb0, 0x00, 0x00, 0x00 };
        private static byte[] GET_RESPONSE = new byte[5] { 0x00, 0xc0, 0x00, 0x00, 0x00 };
        private static byte[] ASK_INFO = new byte[] {
            0x80, 0xCA, 0x9F,
            0x7F, 0x00
        };
        private static byte[] GET_INFO = new byte[] {
            0x80, 0xCA, 0x9F,
            0x7F, 0x2D
        };
        private static byte[] SHA1_OID = new byte[] {
		0x30, 0x21, 0x30, 0x09,
		0x06, 0x05, 0x2b, 0x0e,
		0x03, 0x02, 0x1a, 0x05,
		0x00, 0x04, 0x14
	};


        // Some GP stuff
        static int SCP_ANY = 0;
        static int SCP_01_05 = 1;
        static int SCP_01_15 = 2;
        static int SCP_02_04 = 3;
        static int SCP_02_05 = 4;
        static int SCP_02_0A = 5;
        static int SCP_02_0B = 6;
        static int SCP_02_14 = 7;
        static int SCP_02_15 = 8;
        static int SCP_02_1A = 9;
        static int SCP_02_1B = 10;

        static int APDU_CLR = 0x00;
        static int APDU_MAC = 0x01;
        static int APDU_ENC = 0x02;
        static int APDU_RMAC = 0x10;
        static int DIVER_NONE = 0x00;
        static int DIVER_VISA2 = 0x01;
        static int DIVER_EMV = 0x02;

        static byte CLA_GP = 0x80;
        static byte CLA_MAC = 0x84;

        static byte INIT_UPDATE = 0x50;
        static byte EXT_AUTH = 0x82;
        static byte GET_DATA = 0xCA;
        static byte INSTALL = 0xE6;
        static byte LOAD = 0xE8;
        static byte DELETE = 0xE4;
        static byte GET_STATUS = 0xF2;

        /// <summary>
        /// Tag of the key-object attribute entry in a SELECT response. The entry's byte at
        /// KO_ATTRIBUTE_AUTHKEYATTRS packs the remaining tries in its high nibble and the maximum
        /// in its low nibble, so 0x3A means 3 left out of 10.
        /// </summary>
        static byte KO_ATTRIBUTES_TAG = 0x85;

        static int KO_ATTRIBUTE_CLASS = 0;
        static int KO_ATTRIBUTE_USAGE = 1;
        static int KO_ATTRIBUTE_ALGORITHM = 2;
        static int KO_ATTRIBUTE_PADDING = 3;
        /// <summary>
        /// Index 4 within the tag 0x85 value; the only attribute index the code reads.
        /// </summary>
        static int KO_ATTRIBUTE_AUTHKEYATTRS = 4;
        static int KO_ATTRIBUTE_PINATTRS = 5;


        public LASERApplet()
        {
            // These defaults survive if the card cannot be read, because updateRetryCounters logs
            // its exceptions and returns.
            pinRetryCounter = pinMaxRetryCounter = 10;
            biometricRetryCounter = biometricMaxRetryCounter = 10;
            certificados = new X509Certificate2[MAX_CERTS];
            // Opens and closes its own card session, so building an instance already talks to the
            // reader.
            updateRetryCounters();
        }

        /// <summary>
        /// Reads every certificate file listed in the public folder into certificados and returns
        /// their subject names in listing order. Returns null if the applet select returns a
        /// non-success status, the listing fails or an exception is thrown. A thrown exception also
        /// covers the applet being missing.
        /// </summary>
        public String[] getNombresCertificados()
        {

            Response res = null;
            String[] nombres = null;
            int numCerts = 0;

            try
            {

                Card.openSession();
                if (selectLaserApplet())
                {
                    // The status words of these selects are not checked; a wrong path only shows
                    // up when DIRECTORY_EF fails.
                    res = Card.sendAPDU(SELECT_MF);

                    byte[] select = new byte[SELECT_FILE.Length];
                    Array.Copy(SELECT_FILE, 0, select, 0, SELECT_FILE.Length);
                    select[select.Length - 2] = ASEPKCS_FOLDER[0];
                    select[select.Length - 1] = ASEPKCS_FOLDER[1];
                    res = Card.sendAPDU(select);

                    select[select.Length - 2] = PUBLIC_FOLDER[0];
                    select[select.Length - 1] = PUBLIC_FOLDER[1];
                    res = Card.sendAPDU(select);

                    res = Card.sendAPDU(DIRECTORY_EF);
                    // 0x90 0x00 is the ISO 7816 success status; any other status leaves nombres
                    // null.
                    if (res.SW1.Equals((byte)0x90) && res.SW2.Equals((byte)0x00))
                    {
                        byte[] id = new byte[2];

                        // The listing is a bare run of TLVs. Prepending tag 0xfa and a one-byte
                        // length wraps it in one constructed TLV that the TLV class can split. A
                        // 30-byte listing becomes a 32-byte array starting 0xfa, 0x1e.
                        byte[] data = new byte[res.GetData().Length + 2];
                        Array.Copy(res.GetData(), 0, data, 2, data.Length - 2);
                        data[0] = 0xfa;
                        data[1] = (byte)(data.Length - 2);

                        TLV tlv = new TLV(data);
                        if (tlv.hasInnerTLVs())
                        {
                            TLV[] tlvs = tlv.getInnerTLVs();
                            for (int i = 0; i < tlv.getNumberOfInnerTLVs(); i++)
                            {
                                // The first two value bytes of each entry are taken as the file
                                // identifier passed to getCertificate.
                                id[0] = tlvs[i].getValueAt(0);
                                id[1] = tlvs[i].getValueAt(1);
                                // Only entries tagged 0xd2 whose identifier starts with 0x84 are
                                // read as certificates.
                                if ((id[0] == 0x84)
                                    && tlvs[i].getTag() == 0xd2)
                                {
                                    // getCertificate runs inside this session and returns null
                                    // when the bytes don't parse; that null is stored and counted
                                    // like a certificate.
                                    certificados[numCerts++] = getCertificate(id);
                                }
                            }
                        }
                        // Names come from the certificates just read; numCerts restarts at 0 on
                        // each call, so earlier slots are overwritten.
                        nombres = new string[numCerts];
                        for (int i = 0; i < numCerts; i++)
                        {
                            nombres[i] = certificados[i].SubjectName.Name;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Card.closeSession();
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);
            }

            Card.closeSession();

            return nombres;

        }


        /// <summary>
        /// Returns slot 0 without touching the card; null until getNombresCertificados has stored a
        /// certificate there.
        /// </summary>
        public X509Certificate2 getSignCertificate()
        {
            if (certificados[0] != null)
                return certificados[0];
            else
                return null;
        }

        /// <summary>
        /// Verifies the PIN against the PIN key file. Returns true only when the card answers 0x90
        /// 0x00, and false on any other status or exception. Along the way it also refreshes the
        /// PIN retry counters.
        /// </summary>
        public Boolean logIn(String PIN)
        {

            Response res = null;
            byte[] arrPin = null;
            try
            {
                // Encoding.UTF8.GetBytes throws on a null PIN, which surfaces to the caller as an
                // exception with the message "Error: Pin invalido.".
                arrPin = Encoding.UTF8.GetBytes(PIN);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("Exception: " + ex.Message);
                Console.Out.WriteLine("StackTrace: " + ex.StackTrace);
                throw new Exception("Error: Pin invalido.");
            }

            try
            {
                Card.openSession();
                // Select the Laser Applet
                res = Card.sendAPDU(SELECT_LASER_APPLET);

                // Select Master File
                res = Card.sendAPDU(SELECT_MF);

                // The extra zero byte at index 7 follows the identifier in bytes 5 and 6; the
                // response data of this select is parsed as the FCI below.
                byte[] select = new byte[SELECT_FILE.Length + 1];
                Array.Copy(SELECT_FILE, 0, select, 0, SELECT_FILE.Length);
                select[5] = PIN_FILE[0];
                select[6] = PIN_FILE[1];
                select[7] = 0;
                res = Card.sendAPDU(select);

                // Get FCI from TLV
                TLV resTlv = new TLV(res.GetData());
                if (resTlv.hasInnerTLVs())
                {
                    TLV[] tlvs = resTlv.getInnerTLVs();

                    for (int i = 0; i < resTlv.getNumberOfInnerTLVs(); i++)
                    {
                        if (tlvs[i].getTag() == KO_ATTRIBUTES_TAG)
                        {
                            // Get Retry Counters and check
                            byte[] value = tlvs[i].getValue();
                            // Same nibble split as getRetriesCountersFromFCI: 0x3A gives 3 tries left
                            // and a maximum of 10.
                            pinRetryCounter = value[KO_ATTRIBUTE_AUTHKEYATTRS] >> 4;
                            pinMaxRetryCounter = value[KO_ATTRIBUTE_AUTHKEYATTRS] & 0x0f;
                        }
                    }
                }

                byte[] dataPIN = new byte[VERIFY.Length + arrPin.Length];

                Array.Copy(VERIFY, 0, dataPIN, 0, VERIFY.Length);
                // The PIN length is sent as a one-byte Lc; the PIN "1234" gives Lc 4 and a 9-byte
                // APDU.
                dataPIN[4] = (byte)arrPin.Length;
                Array.Copy(arrPin, 0, dataPIN, 5, arrPin.Length);


                res = Card.sendAPDU(dataPIN);

                if (res.SW1.Equals((byte)0x90) && res.SW2.Equals((byte)0x00))
                {
                    logged = true;
                    // A successful verify resets the remaining tries to the maximum read from the
                    // FCI just above.
                    pinRetryCounter = pinMaxRetryCounter;

                }
                else if (res.SW1.Equals((byte)0x63))
                {
                    logged = false;
                    // With SW1 0x63 the low nibble of SW2 is taken as the tries left, so 0x63 0xC2
                    // gives 2.
                    pinRetryCounter = res.SW2 & 0x0F;

                }
                else
                {
                    // Any other status leaves both counters as they were.
                    logged = false;
                }
                Card.closeSession();
            }
            catch (Exception e)
            {
                Card.closeSession();
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);
                Card.closeSession();
                // On an exception the result is false and the shared logged flag keeps its earlier
                // value.
                return false;
            }
            return logged;
        }


        public int getPinRetryCounter()
        {
            // Each getter reselects the applet and both key files in a fresh session before
            // answering, so every call costs a full card round trip.
            updateRetryCounters();
            return pinRetryCounter;
        }
        public int getPinMaxRetryCounter()
        {
            updateRetryCounters();
            return pinMaxRetryCounter;
        }

        public int getBiometricRetryCounter()
        {
            updateRetryCounters();
            return biometricRetryCounter;
        }
        public int getBiometricMaxRetryCounter()
        {
            updateRetryCounters();
            return biometricMaxRetryCounter;
        }

        /// <summary>
        /// Verifies the PIN, then selects file 0x0041 in the private folder and sends dataToSign in
        /// a PSO command. Returns the card's response data, without the status word, or null on a
        /// wrong PIN, a failed command or an exception.
        /// </summary>
        public Byte[] sign(Byte[] dataToSign, String PIN, X509Certificate cert)
        {

            byte[] signedData = null;
            byte[] arrPin = null;
            Response res = null;
            try
            {
                arrPin = Encoding.UTF8.GetBytes(PIN);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("Exception: " + ex.Message);
                Console.Out.WriteLine("StackTrace: " + ex.StackTrace);
                throw new Exception("Error: Pin invalido.");

            }
            

            try
            {

                Card.openSession();
                if (selectLaserApplet())
                {
                    res = Card.sendAPDU(SELECT_MF);

                    byte[] select = new byte[SELECT_FILE.Length];
                    Array.Copy(SELECT_FILE, 0, select, 0, SELECT_FILE.Length);


                    // Unlike in logIn, this copy is not lengthened, so the command ends with the
                    // PIN file identifier.
                    select[5] = PIN_FILE[0];
                    select[6] = PIN_FILE[1];
                    res = Card.sendAPDU(select);


                    byte[] dataPIN = new byte[VERIFY.Length + arrPin.Length];

                    Array.Copy(VERIFY, 0, dataPIN, 0, VERIFY.Length);
                    dataPIN[4] = (byte)arrPin.Length;
                    Array.Copy(arrPin, 0, dataPIN, 5, arrPin.Length);

                    res = Card.sendAPDU(dataPIN);

                    // Only a 0x90 0x00 verify leads to signing; this method does not update the
                    // retry counters on failure.
                    if (res.SW1.Equals((byte)0x90) && res.SW2.Equals((byte)0x00))
                    {
                        // The path is selected again from the master file: the ASEPKCS folder, the
                        // private folder, then file 0x0041. None of these statuses are checked.
                        res = Card.sendAPDU(SELECT_MF);

                        byte[] select_file = new byte[SELECT_FILE.Length];
                        Array.Copy(SELECT_FILE, 0, select_file, 0, SELECT_FILE.Length);
                        select_file[select_file.Length - 2] = ASEPKCS_FOLDER[0];
                        select_file[select_file.Length - 1] = ASEPKCS_FOLDER[1];
                        res = Card.sendAPDU(select_file);

                        select_file[select_file.Length - 2] = PRIVATE_FOLDER[0];
                        select_file[select_file.Length - 1] = PRIVATE_FOLDER[1];
                        res = Card.sendAPDU(select_file);


                        select_file[select_file.Length - 2] = 0x00;
                        select_file[select_file.Length - 1] = 0x41;
                        res = Card.sendAPDU(select_file);


                        byte[] sign_apdu = new byte[PSO_SIGN_SHA1.Length + dataToSign.Length];
                        Array.Copy(PSO_SIGN_SHA1, 0, sign_apdu, 0, PSO_SIGN_SHA1.Length);
                        sign_apdu[7] = (byte)dataToSign.Length;
                        // Lc is a single byte covering the 0x80 0x81 length header plus the data,
                        // so the data length plus 3 has to stay within 255.
                        sign_apdu[4] = (byte)(dataToSign.Length + 3);

                        System.Array.Copy(dataToSign, 0,
                            sign_apdu, PSO_SIGN_SHA1.Length, dataToSign.Length);

                        res = Card.sendAPDU(sign_apdu);

                        if (res.SW1.Equals((byte)0x90) && res.SW2.Equals((byte)0x00))
                            signedData = res.GetData();
                    }

                    Card.closeSession();
                }
            }
            catch (Exception e)
            {
                Card.closeSession();
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);

            }
            Card.closeSession();
            return signedData;
        }

        /// <summary>
        /// dataToVerify is the base64 of a CMS SignedData, the form BRIVIVIA.sign returns. True only
        /// when it has signers and each signature verifies with the certificate's public key; false
        /// for a CMS without signers and for anything that is not such a CMS.
        /// </summary>
        public bool verify(String dataToVerify, X509Certificate cert)
        {
            try
            {
                CmsSignedData signedData = new CmsSignedData(Convert.FromBase64String(dataToVerify));
                ICollection signers = signedData.GetSignerInfos().GetSigners();
                Org.BouncyCastle.X509.X509Certificate bcCert = DotNetUtilities.FromX509Certificate(cert);

                if (signers.Count == 0)
                    return false;
                foreach (SignerInformation signer in signers)
                {
                    if (!signer.Verify(bcCert))
                        return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Reads one certificate file by its two-byte identifier within the currently selected
        /// folder. The file size comes from tag 0x80 of the SELECT response; the file is read whole
        /// by offset and then the DER certificate is cut out of it. Returns null and closes the
        /// session when any step throws.
        /// </summary>
        private X509Certificate2 getCertificate(byte[] fileID)
        {

            Response res = null;

            X509Certificate2 cert = null;


            try
            {
                byte[] select = new byte[SELECT_FILE.Length];
                System.Array.Copy(SELECT_FILE, 0, select, 0, SELECT_FILE.Length);

                select[select.Length - 2] = fileID[0];
                select[select.Length - 1] = fileID[1];

                res = Card.sendAPDU(select);

                int certSize = 0;
                TLV resTlv = new TLV(res.GetData());

                if (resTlv.hasInnerTLVs())
                {
                    for (int i = 0; i < resTlv.getNumberOfInnerTLVs(); i++)
                    {
                        if (resTlv.getInnerTLVs()[i].getTag() == 0x80)
                        {
                            byte[] value = resTlv.getInnerTLVs()[i].getValue();
                            // The value bytes of the tag 0x80 entry become the file size through
                            // Util.byteArrayToInt; without such an entry certSize stays 0.
                            certSize = Util.byteArrayToInt(value);
                        }
                    }
                }

                byte[] certBytes = new byte[certSize];
                byte[] read = new byte[READ_FILE.Length];
                Array.Copy(READ_FILE, 0, read, 0, READ_FILE.Length);

                int count = 0, readBytes = 0;
                do
                {

                    // Each chunk is appended at count, and the new offset is written big-endian
                    // into P1 and P2 for the next read. After 256 bytes, P1 is 0x01 and P2 is
                    // 0x00. A reply without data, such as an error status, ends the reads.
                    res = Card.sendAPDU(read);

                    readBytes = res.GetData().Length;
                    Array.Copy(res.GetData(), 0, certBytes, count, readBytes);
                    count = count + readBytes;
                    read[2] = (byte)(((short)count >> 8) & 0xff);
                    read[3] = (byte)((short)count & 0xff);

                } while (count < certSize && readBytes > 0);

                // Scans from index 1 for the byte sequence 00 11 00, stopping once fewer than 10
                // bytes remain after the index. The two bytes after the sequence are the
                // certificate length, and the certificate starts at index + 5. With the sequence
                // at index 6, the length sits at 9 and 10 and the DER data starts at 11.
                int index = 0;
                byte b1 = 0, b2 = 0, b3 = 0;
                do
                {

                    b1 = b2 = b3 = 0;


                    index++;
                    b1 = certBytes[index];
                    b2 = certBytes[index + 1];
                    b3 = certBytes[index + 2];

                } while ((b1 != 0x00 || b2 != 0x11 || b3 != 0x00) && (index + 10 < certSize));
                

                byte[] certLenBytes = new byte[2];
                certLenBytes[0] = certBytes[index + 3];
                certLenBytes[1] = certBytes[index + 4];

                int certLen = Util.byteArrayToInt(certLenBytes);
                byte[] derBytes = new byte[certLen];
                System.Array.Copy(certBytes, index + 5, derBytes, 0, certLen);

                try
                {
                    // X509Certificate2 throws on bytes it cannot parse; the catch logs the error
                    // and cert stays null.
                    cert = new X509Certificate2(derBytes);
                }
                catch (Exception e)
                {
                    Card.closeSession();
                    Console.Out.WriteLine("Exception: " + e.Message);
                    Console.Out.WriteLine("StackTrace: " + e.StackTrace);
                }


            }
            catch (Exception e)
            {
                Card.closeSession();
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);
            }

            return cert;
        }


        /// <summary>
        /// Returns true on 0x90 0x00 and false on other statuses. It throws when the card answers
        /// 0x6A 0x82, which callers' catch blocks turn into a null or false result.
        /// </summary>
        private Boolean selectLaserApplet()
        {
            Response res = null;

            Console.Out.WriteLine("\"BRIVIVIASession: selectLaserApplet\"");
            Console.Out.WriteLine("SELECT_LASER_APPLET Command APDU: " + Util.byteArrayToHexString(SELECT_LASER_APPLET));
            // Select Laser Applet
            res = Card.sendAPDU(SELECT_LASER_APPLET);
            Console.Out.WriteLine("SELECT_LASER_APPLET Response APDU: " + res.ToString());

            if (res.SW1.Equals((byte)0x90) && res.SW2.Equals((byte)0x00))
            {
                return true;
            }
            else
            {
                if (res.SW1.Equals((byte)0x6a) && res.SW2.Equals((byte)0x82))
                {
                    throw new Exception("Application not found");
                }
                return false;
            }
        }

        /// <summary>
        /// Refreshes both the PIN and the biometric counter pairs in one session. On any exception
        /// it logs and leaves the last known values in place.
        /// </summary>
        private void updateRetryCounters()
        {

            Response res = null;

            try
            {
                Card.openSession();

                // Select the Laser Applet
                res = Card.sendAPDU(SELECT_LASER_APPLET);

                // Select Master File
                res = Card.sendAPDU(SELECT_MF);


                // In order to obtain the information related to the required Data Key
                // Object we are going to select it just like we do with a Central File
                byte[] select = new byte[SELECT_FILE.Length + 1];
                Array.Copy(SELECT_FILE, 0, select, 0, SELECT_FILE.Length);
                select[5] = PIN_FILE[0];
                select[6] = PIN_FILE[1];
                select[7] = 0;
                res = Card.sendAPDU(select);


                // From this SELECT response we have to retrieve the FCI
                getRetriesCountersFromFCI(res.GetData(),
                    ref this.pinRetryCounter, ref this.pinMaxRetryCounter);


                // Reuses the same eight-byte command and swaps only the identifier bytes, so the
                // trailing zero is kept.
                select[5] = BIOMETRIC_FILE[0];
                select[6] = BIOMETRIC_FILE[1];
                res = Card.sendAPDU(select);

                // From this SELECT response we have to retrieve the FCI
                getRetriesCountersFromFCI(res.GetData(),
                    ref this.biometricRetryCounter, ref this.biometricMaxRetryCounter);

                Card.closeSession();

            }
            catch (Exception e)
            {
                Card.closeSession();
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);
            }

        }
        /// <summary>
        /// Writes through the ref parameters only when an entry with tag 0x85 is found; otherwise
        /// the caller's fields keep their values. If several such entries exist, the last one wins.
        /// </summary>
        private void getRetriesCountersFromFCI(byte[] fciBytes, ref int retryCounter, ref int maxRetryCounter)
        {
            TLV fciTlv = new TLV(fciBytes);

            if (fciTlv.hasInnerTLVs())
            {
                TLV[] tlvs = fciTlv.getInnerTLVs();

                for (int i = 0; i < fciTlv.getNumberOfInnerTLVs(); i++)
                {
                    if (tlvs[i].getTag() == KO_ATTRIBUTES_TAG)
                    {
                        // Get Retry Counters and check
                        byte[] value = tlvs[i].getValue();
                        // C# byte is unsigned, so the shift yields 0..15; 0x5A gives 5 tries left
                        // and a maximum of 10.
                        retryCounter = value[KO_ATTRIBUTE_AUTHKEYATTRS] >> 4;
                        maxRetryCounter = value[KO_ATTRIBUTE_AUTHKEYATTRS] & 0x0f;

                    }
                }
            }
        }
    }
}
