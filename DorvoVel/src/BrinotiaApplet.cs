/*
 * Reads holder data from the card applet by remote method invocation over the shared Card session.
 * Each read opens a session and, when AuthStatus is false, selects and authenticates the applet.
 * It then builds a nine-byte invoke command whose bytes 7 and 8 carry a method ID, appends a
 * signed-byte checksum, checks the checksum of the reply and closes the session. Text fields are
 * decoded as UTF-8 from the reply's TLV value; the photo is fetched in 96-byte chunks after its
 * size is asked for. All state is static, so every instance shares one applet connection and one
 * authentication flag.
 */
using System;
using System.Drawing;
using System.Text;

namespace DorvoVel
{
    /// <summary>
    /// Every field is static, so separate instances share the same JCRMI header bytes and the same
    /// AuthStatus; creating another instance does not give a separate card connection.
    /// </summary>
    class BrinotiaApplet
    {
        /* INIT: Constantes completas del CAPDU */
        static byte INS_SELECT = 0xA4;
        /// <summary>
        /// isSelect ANDs the CLA with this mask, so CLA values whose only set bits are the two
        /// lowest still count as a select.
        /// </summary>
        static byte APDU_CMD_MASK = 0xFC;
        static byte CLA_ISO7816 = 0x00;
        static byte CLA_AUTH = 0x80;
        static byte INS_AUTH = 0x39;
        /// <summary>
        /// ORed into the CLA of every non-select command in sendBrinotiaAPDU; applied to CLA_AUTH it
        /// gives 0x8C. Repeating the OR changes nothing, so getFoto can reuse one buffer across
        /// chunks.
        /// </summary>
        static byte APDU_SM_MASK_TYPE4 = 0x0C;
        /* FINISH: Constantes completas del CAPDU */

        // short máximo a leer del fichero
        static short MAX_BUFFER_BYTES = 96;

        /* SHORTS de expeciones constantes */
        static short CORRUPTED_DATA = 0x6000;
        static short REQUEST_DENIED = 0x6001;
        static short NO_SPACE_AVAILABLE = 0x6002;
        static short INVALID_ARGUMENT = 0x6003;
        /* FINISH: SHORTS de expeciones constantes */

        // constantes funciones auxiliares
        static byte CERTIFICATE_STATE_REQUEST = 0x01;
        static byte CERTIFICATE_STATE_DOWNLOAD = 0x02;
        static byte CERTIFICATE_STATE_INSTALL = 0x03;

        /// <summary>
        /// Built from the select reply in connectBrinotiaApplet and null until the first successful
        /// select; the class, instruction, version and object reference bytes of every invoke
        /// command are read from it.
        /// </summary>
        public static JCRMI brinotiaJCRMI;

        public static byte version_H, version_L, invoke_ins;
        public static byte remote_ref_id_H, remote_ref_id_L;

        /// <summary>
        /// Set true by a successful select; every read sets it false again before returning, so the
        /// next read selects and authenticates again on its own session.
        /// </summary>
        public static bool AuthStatus = false;

        static byte[] SELECT_BRINOTIA_APPLET = { 0x00, 0xa4, 0X04, 0X00, 0X0B, 0X01, 0X02, 0X03, 0X04, 0X05, 0X06, 0X07, 0X08, 0x15, 0x00, 0x00, 0x00 };
        static byte[] AUTH_CARD_HOLD = { 0x8c, 0x39, 0x00, 0x00, 0x04, 0x12, 0X34, 0x00, 0x46 };

        // identificadores de métodos de JCRMI 
        // (base 10 a base 16, tal como espera la carta)
        static byte[] BRINOTIA_GET_FECHA_NACIMIENTO_METHOD_ID = { 0XB3, 0X4E };
        static byte[] BRINOTIA_GET_PAIS_METHOD_ID = { 0X8A, 0XB1 };
        static byte[] BRINOTIA_GET_PROVINCIA_METHOD_ID = { 0X05, 0X37 };
        static byte[] BRINOTIA_GET_LOCALIDAD_METHOD_ID = { 0X59, 0XC1 };
        static byte[] BRINOTIA_GET_EMAIL_METHOD_ID = { 0X95, 0X7A };
        static byte[] BRINOTIA_GET_NAME_METHOD_ID = { 0X7A, 0XB7 };
        static byte[] BRINOTIA_GET_DNI_METHOD_ID = { 0X5B, 0X50 };
        static byte[] BRINOTIA_GET_ID_METHOD_ID = { 0X07, 0XA6 };
        /// <summary>
        /// getFoto calls the size method first to learn the photo length, then the photo method
        /// once per chunk.
        /// </summary>
        static byte[] BRINOTIA_GET_PHOTO_SIZE_METHOD_ID = { 0XA5, 0X8C };
        static byte[] BRINOTIA_GET_PHOTO_STORAGE_METHOD_ID = { 0X8E, 0XE7 };
        static byte[] BRINOTIA_GET_PHOTO_METHOD_ID = { 0XA4, 0X30 };
        static byte[] BRINOTIA_GET_CERTIFICATE_EMAIL_PROTECTION_STATE_METHOD_ID = { 0XB4, 0XBF };
        static byte[] BRINOTIA_GET_CERTIFICATE_CLIENT_AUTHENTICATION_STATE_METHOD_ID = { 0XBE, 0X74 };
        static byte[] BRINOTIA_GET_CERTIFICATE_EMAIL_PROTECTION_ID_METHOD_ID = { 0X1F, 0X46 };
        public static byte[] BRINOTIA_GET_CERTIFICATE_CLIENT_AUTHENTICATION_ID_METHOD_ID = { 0XDB, 0X8D };


        public BrinotiaApplet() { }

        public string getNombre()
        {
            string nombre = null;

            try
            {
                // Card errors are caught inside the helper, which then returns an empty string;
                // this catch only logs whatever still escapes it.
                nombre = getBrinotiaDataStringFromMethodId(BRINOTIA_GET_NAME_METHOD_ID);
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine("Exception: " + e.Message);
                System.Console.Out.WriteLine("StackTrace: " + e.StackTrace);
            }

            return nombre;
        }

        /// <summary>
        /// Unlike the text getters, keeps one session open for the size request and all chunk
        /// requests and closes it once at the end.
        /// </summary>
        public Bitmap getFoto()
        {
            Bitmap foto = null;
            byte[] sendData = null;
            byte[] tempReceiveData, receiveData;
            

            byte[] photo;
            short totalLen; 
            long idx;
            try
            {
                Card.openSession();

                // Connecting here fills brinotiaJCRMI so the header below can be built, and sets
                // AuthStatus, so getBrinotiaCAPDU does not select again.
                if (brinotiaJCRMI == null)
                {
                    connectBrinotiaApplet();
                }

                // Invoke layout: CLA, INS, the two version bytes and Lc 8, then the object
                // reference in bytes 5-6, the method ID in 7-8, the chunk offset in 9-10 and the
                // chunk length in 11-12, both big-endian and filled in on each loop pass.
                sendData = new byte[13];
                sendData[0] = CLA_AUTH;
                sendData[1] = BrinotiaApplet.brinotiaJCRMI.invoke_ins;
                sendData[2] = BrinotiaApplet.brinotiaJCRMI.version_H;
                sendData[3] = BrinotiaApplet.brinotiaJCRMI.version_L;
                sendData[4] = 8;
                sendData[5] = BrinotiaApplet.brinotiaJCRMI.remote_ref_id_H;
                sendData[6] = BrinotiaApplet.brinotiaJCRMI.remote_ref_id_L;
                sendData[7] = BRINOTIA_GET_PHOTO_METHOD_ID[0];
                sendData[8] = BRINOTIA_GET_PHOTO_METHOD_ID[1];

                byte[] sizeCAPDU = getBrinotiaCAPDU(BRINOTIA_GET_PHOTO_SIZE_METHOD_ID);
                tempReceiveData = sendBrinotiaAPDU(sizeCAPDU);
                // The last two bytes are SW1 and SW2 as sendBrinotiaAPDU appends them; they are
                // dropped before the length is read.
                receiveData = new byte[tempReceiveData.Length - 2];
                Array.Copy(tempReceiveData, 0, receiveData, 0, tempReceiveData.Length - 2);

                // The length is big-endian in bytes 1 and 2, so byte 0 is skipped; bytes 0x01 0x2C
                // give 300.
                totalLen = (short)((receiveData[1] << 8) | (receiveData[2] & 0xFF));

                photo = new byte[totalLen];

                // Walks the photo in 96-byte steps; for totalLen 250 the offsets are 0, 96 and
                // 192, the first two passes ask for 96 bytes and the last for the remaining 58.
                for (idx = 0; idx < totalLen; idx += MAX_BUFFER_BYTES)
                {
                    // si quedan al menos los bytes máximos que hay que meter en el buffer
                    if ((totalLen - idx) >= MAX_BUFFER_BYTES)
                    {
                        // The offset is sent high byte first, so 192 becomes 0x00 0xC0.
                        sendData[9] = (byte)((idx >> 8) & 0xFF);
                        sendData[10] = (byte)(idx & 0xFF);
                        sendData[11] = (byte)((MAX_BUFFER_BYTES >> 8) & 0xFF);
                        sendData[12] = (byte)(MAX_BUFFER_BYTES & 0xFF);

                        tempReceiveData = sendBrinotiaAPDU(sendData);
                        receiveData = Util.getSimpleTLVData(tempReceiveData);

                        Array.Copy(receiveData, 0, photo, idx, MAX_BUFFER_BYTES);
                    }
                    else
                    {
                        sendData[9] = (byte)((idx >> 8) & 0xFF);
                        sendData[10] = (byte)(idx & 0xFF);
                        sendData[11] = (byte)(((totalLen - idx) >> 8) & 0xFF);
                        sendData[12] = (byte)((totalLen - idx) & 0xFF);

                        tempReceiveData = sendBrinotiaAPDU(sendData);
                        receiveData = Util.getSimpleTLVData(tempReceiveData);

                        Array.Copy(receiveData, 0, photo, idx, totalLen - idx);
                    }
                }
                
                foto = Util.getBitmapImageFromData(photo);
                
                Card.closeSession();
                
                AuthStatus = false;

            }
            catch (Exception e)
            {
                // A failure before the image is decoded returns null, never a partly filled photo;
                // a chunk whose checksum does not match ends the whole read this way.
                Card.closeSession();
                AuthStatus = false;
                System.Console.Out.WriteLine("Exception:" + e.Message);
            }
            return foto;

        }

        public string getDNI()
        {
            string dni = null;

            try
            {
                dni = getBrinotiaDataStringFromMethodId(BRINOTIA_GET_DNI_METHOD_ID);
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine("Exception: " + e.Message);
            }
            return dni;
        }

        public string getPais()
        {
            string pais = null;
            try
            {
                pais = getBrinotiaDataStringFromMethodId(BRINOTIA_GET_PAIS_METHOD_ID);
            }
            catch (Exception e)
            { System.Console.Out.WriteLine("Exception: " + e.Message); }
            return pais;
        }

        public string getProvincia()
        {
            string prov = null;
            try
            {
                prov = getBrinotiaDataStringFromMethodId(BRINOTIA_GET_PROVINCIA_METHOD_ID);
            }
            catch (Exception e)
            { System.Console.Out.WriteLine("Exception: " + e.Message); }
            return prov;
        }

        public string getLocalidad()
        {
            string local = null;
            try
            {
                local = getBrinotiaDataStringFromMethodId(BRINOTIA_GET_LOCALIDAD_METHOD_ID);
            }
            catch (Exception e)
            { System.Console.Out.WriteLine("Exception: " + e.Message); }
            return local;
        }

        public string getEmail()
        {
            string email = null;
            try
            {
                email = getBrinotiaDataStringFromMethodId(BRINOTIA_GET_EMAIL_METHOD_ID);
            }
            catch (Exception e)
            { System.Console.Out.WriteLine("Exception: " + e.Message); }
            return email;
        }

        public string getFechaNacimiento()
        {
            string fecha = null;
            try
            {
                fecha = getBrinotiaDataStringFromMethodId(BRINOTIA_GET_FECHA_NACIMIENTO_METHOD_ID);
            }
            catch (Exception e)
            { System.Console.Out.WriteLine("Exception: " + e.Message); }
            return fecha;
        }

        public string getID()
        {
            string id = null;
            try
            {
                id = getBrinotiaDataStringFromMethodId(BRINOTIA_GET_ID_METHOD_ID);
            }
            catch (Exception e)
            { System.Console.Out.WriteLine("Exception: " + e.Message); }
            return id;
        }

        
        /// <summary>
        /// Runs one full session for a single text field: open, build the command (selecting and
        /// authenticating if needed), send, close, then decode the TLV value as UTF-8.
        /// </summary>
        private string getBrinotiaDataStringFromMethodId(byte[] methodId)
        {
            // Starts empty, so every failure caught below yields an empty string rather than null.
            string data = "";
            byte[] sendData = null;
            byte[] tempReceiveData = null;
            byte[] receiveData = null;

            try
            {
                // The session must be open before getBrinotiaCAPDU, because it may send the select
                // and authentication commands.
                Card.openSession();
                sendData = getBrinotiaCAPDU(methodId);
                tempReceiveData = sendBrinotiaAPDU(sendData);
                // receiveData is the reply without its status words; the status itself is still
                // tested on tempReceiveData below.
                receiveData = new byte[tempReceiveData.Length - 2];
                Array.Copy(tempReceiveData, 0, receiveData, 0, tempReceiveData.Length - 2);
                Card.closeSession();
                AuthStatus = false;
                // Only status 90 00 is accepted; any other status is thrown, caught below and ends
                // as an empty result.
                if (tempReceiveData[tempReceiveData.Length - 2].Equals((byte)0x90) &&
                    tempReceiveData[tempReceiveData.Length - 1].Equals((byte)0x00))
                {
                    data = Encoding.UTF8.GetString(Util.getSimpleTLVData(receiveData));
                }
                else
                {
                    System.Console.Out.WriteLine(
                        "Error con el applet de Brinotia al intentar obtener el campo: \"Nombre\"");
                    throw new Exception(
                        "Error con el applet de Brinotia al intentar obtener el campo: \"Nombre\"");
                }
            }
            catch (Exception e)
            {
                Card.closeSession();
                AuthStatus = false;
                System.Console.Out.WriteLine("Exception:" + e.Message);
            }
            return data;
        }

        /// <summary>
        /// Returns a fresh nine-byte invoke command for the given method ID, with Lc 4 covering the
        /// two object reference bytes and the two method ID bytes.
        /// </summary>
        private byte[] getBrinotiaCAPDU(byte[] methodId)
        {
            // connectBrinotiaApplet logs and rethrows its failures, which the caller's catch
            // handles.
            if (!AuthStatus) connectBrinotiaApplet();

            // A new array is built on every call, so sendBrinotiaAPDU can OR its CLA without
            // touching later commands; bytes 7 and 8 are overwritten below with the requested ID
            // whatever the literal holds.
            byte[] sendData = { CLA_AUTH, BrinotiaApplet.brinotiaJCRMI.invoke_ins,
                                  BrinotiaApplet.brinotiaJCRMI.version_H,
                                  BrinotiaApplet.brinotiaJCRMI.version_L,
                                  4, BrinotiaApplet.brinotiaJCRMI.remote_ref_id_H,
                                  BrinotiaApplet.brinotiaJCRMI.remote_ref_id_L,
                                  BRINOTIA_GET_FECHA_NACIMIENTO_METHOD_ID[0],
                                  BRINOTIA_GET_FECHA_NACIMIENTO_METHOD_ID[1] };

            sendData[7] = methodId[0];
            sendData[8] = methodId[1];

            return sendData;
        }

        /// <summary>
        /// Selects the applet, builds brinotiaJCRMI from the select reply and authenticates; it must
        /// run inside an open session.
        /// </summary>
        private void connectBrinotiaApplet()
        {
            byte[] receiveData = null;
            PCSC.Iso7816.Response response = null;
            
            try
            {
                // The select goes straight through Card.sendAPDU, so it carries no checksum and
                // its reply is not checked for one.
                response = Card.sendAPDU(SELECT_BRINOTIA_APPLET);
                receiveData = response.GetData();
                if (response.SW1.Equals((byte)0x90) && response.SW2.Equals((byte)0x00))
                {
                    // AuthStatus becomes true as soon as this object exists, before the
                    // authentication command below has been answered.
                    BrinotiaApplet.brinotiaJCRMI = new JCRMI(receiveData);

                    AuthStatus = (BrinotiaApplet.brinotiaJCRMI != null);

                    // The authentication command is also sent raw, without the checksum wrapping
                    // of sendBrinotiaAPDU.
                    response = Card.sendAPDU(AUTH_CARD_HOLD);
                    receiveData = response.GetData();
                    if (!response.SW1.Equals((byte)0x90) || !response.SW2.Equals((byte)0x00))
                    {
                        System.Console.Out.WriteLine("Error al autenticarse con el applet de Brinotia");
                        throw new Exception("Error al autenticarse con el applet de Brinotia");
                    }
                }
                else
                {
                    Card.closeSession();
                    AuthStatus = false;
                    System.Console.Out.WriteLine("Error al seleccionar el applet de Brinotia");
                    throw new Exception("Error al seleccionar el applet de Brinotia");
                }
            }
            catch (Exception e)
            {
                // Errors are logged and rethrown, so callers stop before sending invoke commands
                // on the closed session.
                Card.closeSession();
                AuthStatus = false;
                System.Console.Out.WriteLine("Exception:" + e.Message);
                throw;
            }
        }

        /* devuelve los datos leídos + SW1 + SW2 */
        private byte[] sendBrinotiaAPDU(byte[] sendData)
        {
            // Select commands get no checksum on either the request or the reply; every other
            // command gets its CLA marked and two checksum bytes.
            bool isSelectCommand = isSelect(sendData);
            byte[] realSendData;

            if (isSelectCommand)
            {
                realSendData = new byte[sendData.Length];
            }
            else
            {
                // pone los bits SM del CLA a tipo 4
                sendData[0] |= APDU_SM_MASK_TYPE4;

                // Precondition: the command ends right after its Lc data bytes with no Le, since
                // the checksum goes at lc+5 and lc+6, the last two bytes of this array.
                realSendData = new byte[sendData.Length + 2];

                Array.Copy(sendData, 0, realSendData, 0, sendData.Length);

                // obtiene datos
                int lc = realSendData[4];

                // CHECKSUM
                // suma de los bytes de los datos
                short sum = 0;
                // Adds the data bytes as signed values into a 16-bit sum, stored high byte first;
                // data 0x10 0x20 0xF0 0x05 sum to 16 + 32 - 16 + 5 = 37, sent as 0x00 0x25.
                for (int j = 5; j < lc + 5; j++)
                {
                    sbyte aux = (sbyte)sendData[j];
                    sum += aux;
                }

                realSendData[lc + 5] = (byte)(sum >> 8);
                realSendData[lc + 6] = (byte)sum;

                // Lc grows by two so the card counts the checksum as command data.
                realSendData[4] += 2;
            }

            PCSC.Iso7816.Response response = Card.sendAPDU(realSendData);
            // Rebuilds the reply as data followed by SW1 and SW2, so both branches below work on
            // one buffer.
            byte[] tempReceiveData = new byte[response.GetData().Length + 2];

            Array.Copy(response.GetData(), tempReceiveData, tempReceiveData.Length - 2);

            tempReceiveData[tempReceiveData.Length - 2] = response.SW1;
            tempReceiveData[tempReceiveData.Length - 1] = response.SW2;

            byte[] receiveData;
            
            // Reply layout is value, two checksum bytes, SW1, SW2; dataLen excludes the status
            // words and the sum stops two bytes earlier, before the checksum.
            if (!isSelectCommand)
            {
                // formato: data, checksum, SW1-SW2

                int dataLen = tempReceiveData.Length - 2;

                short sumCalculado = 0;

                // desde 0, resta 2 de SW1-SW2, lo que resta lo podemos descontar a la 
                // variable por anticipado, sumar esas 2 unidades al final si fuera necesario
                // http://es.wikipedia.org/wiki/Signo_(inform%C3%A1tica)
                for (int i = 0; i < dataLen - 2; i++)
                {
                    sbyte aux = (sbyte)tempReceiveData[i];
                    sumCalculado += aux;
                }

                // For reply 0x10 0x20 0x00 0x30 with status 90 00, the value bytes sum to 48 and
                // the stored checksum 0x0030 is 48, so the result is 0x10 0x20 0x90 0x00.
                short checksumByte = (short)((tempReceiveData[tempReceiveData.Length - 4] << 8) |
                                            (tempReceiveData[tempReceiveData.Length - 3] & 0xFF));

                // A mismatch throws and the reading methods catch it; a reply with no data at all
                // makes the indexing above throw instead.
                if (sumCalculado != checksumByte)
                    throw new Exception("checksums diferentes");
                
                // The result drops the checksum but keeps the status words at the end, so callers
                // strip or test the last two bytes just as with a select reply.
                receiveData = new byte[dataLen];

                // copia hasta antes del checksum
                Array.Copy(tempReceiveData, 0, receiveData, 0, dataLen - 2);

                // copia SW1-SW2 a continuación de los datos
                Array.Copy(tempReceiveData, dataLen, receiveData, dataLen - 2, 2);
            }
            else
            {
                receiveData = new byte[tempReceiveData.Length];
                
                Array.Copy(tempReceiveData, 0, receiveData, 0, receiveData.Length);
            }

            Console.Out.WriteLine("BrinotiaApplet.java, sendBrinotiaAPDU, receiveData: " + Util.byteArrayToHexString(receiveData));
            return receiveData;
        }

        /*
         * Obtiene un booleano indicando si el buffer que se le pasa por referencia, de tipo APDU,
         * es una sentencia de selección de applet/entorno
         */
        private bool isSelect(byte[] buffer)
        {
            // Fewer than two bytes cannot hold CLA and INS, so such a buffer is never treated as a
            // select.
            if (buffer.Length < 2)
                return false;

            // With the mask, CLA 0x00 to 0x03 all match, so a select sent with any of those skips
            // the checksum.
            if ((buffer[0] & APDU_CMD_MASK) == CLA_ISO7816 && buffer[1] == INS_SELECT)
            {
                return true;
            }
            return false;
        }
    }
}
