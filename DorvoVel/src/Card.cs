/*
 * Holds one static PC/SC connection to the first reader's card and sends command APDUs over it.
 * openSession must run before sendAPDU: it creates the context, connects with T=1 in shared mode
 * and sets the protocol used to build each command, and closeSession releases the context.
 * sendAPDU retries once when the card answers 61xx or 6Cxx, except for READ BINARY.
 */
using System;
using PCSC;

namespace DorvoVel
{
    class Card
    {
        private static PCSC.Iso7816.IsoCard BRIVIVIA;

        private static SCardContext BRIVIVIAContext;

        private static SCardProtocol protocol;

        public static SCardProtocol Protocol
        {
            get { return protocol; }
        }

        /*
	     * Establece el valor de inicio de sesión del lector de tarjetas y la tarjeta y obtiene y establece
	     * el protocolo activo.
	     */
        public static void openSession()
        {

            // listing all PC/SC readers
            BRIVIVIAContext = new SCardContext();
            // Each call creates and establishes a new context, replacing the previous one in the
            // static field.
            BRIVIVIAContext.Establish(PCSC.SCardScope.System);
            string[] nombresLectores = BRIVIVIAContext.GetReaders();

            // With no reader the method only logs, so the card and protocol from any earlier
            // session stay in place.
            if (nombresLectores == null || nombresLectores.Length == 0)
            {
                Console.WriteLine("Actualmente no hay lectores instalados.");
            }
            else
            {
                // Only the first listed reader is used.
                string readerName = nombresLectores[0];

                SCardReader myReader = new PCSC.SCardReader(BRIVIVIAContext);

                BRIVIVIA = new PCSC.Iso7816.IsoCard(myReader);

                protocol = PCSC.SCardProtocol.T1;

                BRIVIVIA.Connect(readerName, PCSC.SCardShareMode.Shared, protocol);
            }
        }
        public static void closeSession()
        {
            if (BRIVIVIAContext.IsValid())
            {
                BRIVIVIAContext.Release();
            }
        }

        /// <summary>
        /// Though it is an instance constructor, it replaces the static card that every static
        /// method uses.
        /// </summary>
        public Card(PCSC.Iso7816.IsoCard brivivia)
        {
            BRIVIVIA = brivivia;
        }

        // si el CAPDU es una petición de lectura (00 b0) 
        // o no (Esto ultimo no está en uso) 
        private static bool isReadFile(PCSC.Iso7816.CommandApdu cAPDU)
        {
            return cAPDU.CLA.Equals((byte)0x00) && cAPDU.INS.Equals((byte)0xB0);
        }

        /*
         * Genera el Objeto Response y aplica la lógica de envío de APDU'S para
         * los CASOS: AD AE y AF
         */
        public static PCSC.Iso7816.Response sendAPDU(byte[] apduToSend)
        {
            PCSC.Iso7816.Response res = null;

            PCSC.Iso7816.CommandApdu commandAPDU = Util.getCommandAPDUfromCAPDUbytes(apduToSend, protocol);

            res = Card.BRIVIVIA.Transmit(commandAPDU);

            // es un caso AD, AE o AF
            if (!isReadFile(commandAPDU))
            {
                // Per ISO 7816-4, 61xx means xx response bytes are waiting and 6Cxx means the
                // command must be repeated with Le xx; each case is handled once, and the second
                // reply is returned whatever its status.
                if (res.SW1.Equals((byte)0x61) || res.SW1.Equals((byte)0x6C))
                {
                    // con el get response comprueba si hay más bytes esperando
                    // si ha recibido 61
                    if (res.SW1.Equals((byte)0x61))
                    {
                        byte[] apduGetResponse = { 0x00, 0xC0, 0x00, 0x00 };

                        commandAPDU = Util.getCommandAPDUfromCAPDUbytes(apduGetResponse, protocol);

                        // SW2 gives the number of bytes GET RESPONSE should fetch.
                        commandAPDU.Le = res.SW2;

                        res = Card.BRIVIVIA.Transmit(commandAPDU);
                    }
                    // el otro había recibido 6C
                    else if (res.SW1.Equals((byte)0x6C))
                    {
                        // manda su petición, al menos con la longitud al BRIVIVIA
                        // esperando que le mande la respuesta o más bits 
                        commandAPDU.Le = res.SW2;
                        res = Card.BRIVIVIA.Transmit(commandAPDU);
                    }

                }
            }

            return res;
        }

    }
}
