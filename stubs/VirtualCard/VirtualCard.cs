/*
 * Stands in for the BRIVIVIA card, a device that is not rebuilt: a virtual card that plugs into
 * pcscd through Debian's vsmartcard-vpcd reader (TCP 127.0.0.1:35963) and answers the LASER and
 * Brinotia applets' commands the way DorvoVel reads them. Every answer is computed from the data
 * folder named on the command line:
 *   datos.txt  clave=valor lines: nombre, dni, pais, provincia, localidad, email, fechaNacimiento, id,
 *              pin, pinIntentos, pinMaximo, huellaIntentos, huellaMaximo; laser=no leaves the LASER
 *              applet out, checksumErroneo=si spoils the checksum of every Brinotia reply
 *   foto.jpg   the holder's photo
 *   *.der      the certificates of the public folder, in name order (files 8400, 8401, ...)
 *   cert0.key  the PEM private key of the first certificate: file 0041 of the private folder, which
 *              the PSO command signs with (PKCS#1 v1.5 over a SHA-1 DigestInfo) once the PIN is verified
 * Tries changed by VERIFY are kept in memory while it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;

namespace VirtualCard
{
    class VirtualCard
    {
        static readonly byte[] ATR = { 0x3B, 0x8A, 0x01, 0x42, 0x52, 0x49, 0x56, 0x49, 0x56, 0x49, 0x41, 0x00, 0x01, 0x92 };
        static readonly byte[] LASER_AID = { 0xA0, 0x00, 0x00, 0x01, 0x64, 0x4C, 0x41, 0x53, 0x45, 0x52, 0x00, 0x01 };
        static readonly byte[] BRINOTIA_AID = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x15, 0x00, 0x00 };
        const byte INVOKE_INS = 0x38;
        const byte INS_AUTH = 0x39;

        static readonly Dictionary<int, string> FIELDS = new Dictionary<int, string> {
            { 0x7AB7, "nombre" }, { 0x5B50, "dni" }, { 0x8AB1, "pais" }, { 0x0537, "provincia" },
            { 0x59C1, "localidad" }, { 0x957A, "email" }, { 0xB34E, "fechaNacimiento" }, { 0x07A6, "id" } };

        Dictionary<string, string> datos = new Dictionary<string, string>();
        byte[] foto;
        List<byte[]> certFiles = new List<byte[]>();
        int pinTries, pinMax, bioTries, bioMax;
        AsymmetricKeyParameter clave;
        bool pinVerified = false;
        static readonly byte[] SHA1_DIGEST_INFO = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 };

        string applet = "";
        int folder = 0x3F00;
        int selectedFile = 0;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Uso: VirtualCard.exe <carpeta de datos> [puerto]");
                return 2;
            }
            VirtualCard card = new VirtualCard(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 35963;
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                client.NoDelay = true;
                card.serve(client.Client);
            }
            return 0;
        }

        VirtualCard(string folder)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "datos.txt")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    datos[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            string fotoPath = Path.Combine(folder, "foto.jpg");
            foto = File.Exists(fotoPath) ? File.ReadAllBytes(fotoPath) : new byte[0];
            foreach (string der in Directory.GetFiles(folder, "*.der").OrderBy(f => f, StringComparer.Ordinal))
            {
                // File layout the library scans for: one byte, 00 11 00, the two-byte length, the DER.
                byte[] cert = File.ReadAllBytes(der);
                byte[] file = new byte[cert.Length + 6];
                file[0] = 0x01;
                file[2] = 0x11;
                file[4] = (byte)(cert.Length >> 8);
                file[5] = (byte)cert.Length;
                Array.Copy(cert, 0, file, 6, cert.Length);
                certFiles.Add(file);
            }
            string clavePath = Path.Combine(folder, "cert0.key");
            if (File.Exists(clavePath))
                using (StreamReader pem = File.OpenText(clavePath))
                    clave = (AsymmetricKeyParameter)new PemReader(pem).ReadObject();
            pinMax = number("pinMaximo", 10);
            pinTries = number("pinIntentos", pinMax);
            bioMax = number("huellaMaximo", 10);
            bioTries = number("huellaIntentos", bioMax);
        }

        int number(string key, int byDefault)
        {
            return datos.ContainsKey(key) ? int.Parse(datos[key]) : byDefault;
        }

        bool flag(string key, string value)
        {
            return datos.ContainsKey(key) && datos[key] == value;
        }

        [DllImport("libc")]
        static extern int setsockopt(int fd, int level, int option, ref int value, int length);

        void quickAck(Socket socket)
        {
            // TCP_QUICKACK, or every APDU waits for the delayed ACK.
            int on = 1;
            setsockopt(socket.Handle.ToInt32(), 6, 12, ref on, sizeof(int));
        }

        void serve(Socket socket)
        {
            while (true)
            {
                byte[] message = receive(socket, 2);
                if (message == null)
                    return;
                message = receive(socket, (message[0] << 8) | message[1]);
                if (message == null)
                    return;

                byte[] reply = null;
                if (message.Length == 1)
                {
                    // A one-byte message is a control code, and only code 4, the ATR request, gets
                    // an answer. The other codes clear the applet and the PIN state but keep
                    // folder, selectedFile and the tries. An ISO 7816-4 card instead selects its
                    // MF again after a reset.
                    if (message[0] == 0x04)
                    {
                        reply = ATR;
                    }
                    else
                    {
                        // power off, power on or reset: the applets are deselected
                        applet = "";
                        pinVerified = false;
                        Console.WriteLine("Tarjeta: control " + message[0]);
                    }
                }
                else
                {
                    reply = answer(message);
                }

                if (reply != null)
                {
                    byte[] frame = new byte[reply.Length + 2];
                    frame[0] = (byte)(reply.Length >> 8);
                    frame[1] = (byte)reply.Length;
                    Array.Copy(reply, 0, frame, 2, reply.Length);
                    socket.Send(frame);
                }
            }
        }

        byte[] receive(Socket socket, int length)
        {
            byte[] buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                quickAck(socket);
                int n = socket.Receive(buffer, read, length - read, SocketFlags.None);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        static byte[] status(int sw, byte[] data = null)
        {
            data = data ?? new byte[0];
            byte[] r = new byte[data.Length + 2];
            Array.Copy(data, r, data.Length);
            r[data.Length] = (byte)(sw >> 8);
            r[data.Length + 1] = (byte)sw;
            return r;
        }

        static byte[] commandData(byte[] apdu)
        {
            if (apdu.Length <= 5)
                return new byte[0];
            int lc = Math.Min(apdu[4], apdu.Length - 5);
            byte[] data = new byte[lc];
            Array.Copy(apdu, 5, data, 0, lc);
            return data;
        }

        byte[] answer(byte[] apdu)
        {
            byte ins = apdu[1];
            byte[] data = commandData(apdu);

            if (ins == 0xA4 && apdu[2] == 0x04)
            {
                if (data.SequenceEqual(LASER_AID) && !flag("laser", "no"))
                {
                    applet = "LASER";
                    folder = 0x3F00;
                    pinVerified = false;
                    return status(0x9000);
                }
                if (data.SequenceEqual(BRINOTIA_AID))
                {
                    applet = "Brinotia";
                    return status(0x9000, brinotiaFci());
                }
                return status(0x6A82);
            }
            if (applet == "Brinotia")
            {
                if (ins == INS_AUTH)
                    return status(0x9000);
                if (ins == INVOKE_INS)
                    return invoke(data);
            }
            if (applet == "LASER")
            {
                switch (ins)
                {
                    case 0xA4: return select(apdu, data);
                    case 0x30: return directory();
                    // P1 and P2 always form the offset here. ISO 7816-4 instead reads a P1 with
                    // its top bit set as a short EF identifier, with P2 as the offset.
                    case 0xB0: return readBinary((apdu[2] << 8) | apdu[3], apdu.Length > 4 && apdu[4] != 0 ? apdu[4] : 256);
                    case 0x20: return verify(data);
                    case 0x2A: return sign(data);
                }
            }
            return status(0x6D00);
        }

        #region Brinotia

        byte[] brinotiaFci()
        {
            byte[] pkg = Encoding.UTF8.GetBytes("brinotia");
            byte[] cls = Encoding.UTF8.GetBytes("Brinotia");
            List<byte> rmi = new List<byte> { 0x02, 0x02, INVOKE_INS, 0x81, 0x00, 0x01, 0x00, (byte)pkg.Length };
            rmi.AddRange(pkg);
            rmi.Add((byte)cls.Length);
            rmi.AddRange(cls);
            return tlv(0x6F, tlv(0x6E, tlv(0x5E, rmi.ToArray())));
        }

        static byte[] tlv(byte tag, byte[] value)
        {
            byte[] r = new byte[value.Length + 2];
            r[0] = tag;
            r[1] = (byte)value.Length;
            Array.Copy(value, 0, r, 2, value.Length);
            return r;
        }

        static short checksum(byte[] bytes, int offset, int length)
        {
            short sum = 0;
            for (int i = offset; i < offset + length; i++)
                sum += (sbyte)bytes[i];
            return sum;
        }

        byte[] invoke(byte[] data)
        {
            // data: reference (2), method (2), arguments, checksum (2) over everything before it
            if (data.Length < 6 || checksum(data, 0, data.Length - 2) != (short)((data[data.Length - 2] << 8) | data[data.Length - 1]))
                return status(0x6A80);

            int method = (data[2] << 8) | data[3];
            byte[] value;
            if (FIELDS.ContainsKey(method))
            {
                string field;
                value = tlv(0x81, Encoding.UTF8.GetBytes(datos.TryGetValue(FIELDS[method], out field) ? field : ""));
            }
            else if (method == 0xA58C)
            {
                value = new byte[] { 0x81, (byte)(foto.Length >> 8), (byte)foto.Length };
            }
            else if (method == 0xA430 && data.Length >= 10)
            {
                int offset = (data[4] << 8) | data[5];
                int length = (data[6] << 8) | data[7];
                if (length > 96 || offset + length > foto.Length)
                    return status(0x6A80);
                byte[] slice = new byte[length];
                Array.Copy(foto, offset, slice, 0, length);
                value = tlv(0x81, slice);
            }
            else
            {
                return status(0x6A81);
            }

            short sum = checksum(value, 0, value.Length);
            if (flag("checksumErroneo", "si"))
                sum++;
            byte[] reply = new byte[value.Length + 2];
            Array.Copy(value, reply, value.Length);
            reply[value.Length] = (byte)(sum >> 8);
            reply[value.Length + 1] = (byte)sum;
            return status(0x9000, reply);
        }

        #endregion

        #region LASER

        byte[] select(byte[] apdu, byte[] data)
        {
            if (apdu[2] == 0x00 && data.Length < 2)
            {
                folder = 0x3F00;
                return status(0x9000);
            }
            int id = (data[0] << 8) | data[1];
            if (id == 0x3000 || id == 0x3001 || id == 0x3002)
            {
                folder = id;
                return status(0x9000);
            }
            if (id == 0x0020)
                return status(0x9000, keyFci(pinTries, pinMax));
            if (id == 0x0023)
                return status(0x9000, keyFci(bioTries, bioMax));
            if (id == 0x0041 && folder == 0x3002 && clave != null)
            {
                selectedFile = id;
                return status(0x9000);
            }
            int index = id - 0x8400;
            if (folder == 0x3001 && index >= 0 && index < certFiles.Count)
            {
                int size = certFiles[index].Length;
                selectedFile = id;
                return status(0x9000, tlv(0x62, tlv(0x80, new byte[] { (byte)(size >> 8), (byte)size })));
            }
            return status(0x6A82);
        }

        static byte[] keyFci(int tries, int max)
        {
            return tlv(0x62, tlv(0x85, new byte[] { 0x00, 0x00, 0x00, 0x00, (byte)((tries << 4) | max), 0x00 }));
        }

        byte[] directory()
        {
            if (folder != 0x3001)
                return status(0x6A82);
            List<byte> list = new List<byte>();
            for (int i = 0; i < certFiles.Count; i++)
                list.AddRange(tlv(0xD2, new byte[] { 0x84, (byte)i }));
            return status(0x9000, list.ToArray());
        }

        byte[] readBinary(int offset, int length)
        {
            int index = selectedFile - 0x8400;
            if (index < 0 || index >= certFiles.Count)
                return status(0x6986);
            byte[] file = certFiles[index];
            if (offset >= file.Length)
                return status(0x6B00);
            // When fewer than length bytes remain, the stub returns them with 9000. ISO 7816-4
            // defines warning 6282 for reaching the end of a file before Le bytes were read.
            byte[] chunk = new byte[Math.Min(length, file.Length - offset)];
            Array.Copy(file, offset, chunk, 0, chunk.Length);
            return status(0x9000, chunk);
        }

        /// <summary>
        /// An empty data field is compared like any PIN, so it costs a try unless the pin entry is
        /// itself empty. ISO 7816-4 has VERIFY without data only report the state, as 63Cx, without
        /// spending a try.
        /// </summary>
        byte[] verify(byte[] pin)
        {
            if (pinTries == 0)
                return status(0x6983);
            string expected;
            if (datos.TryGetValue("pin", out expected) && Encoding.UTF8.GetString(pin) == expected)
            {
                pinTries = pinMax;
                pinVerified = true;
                return status(0x9000);
            }
            pinTries--;
            Console.WriteLine("Tarjeta: PIN erróneo, quedan " + pinTries);
            return status(0x63C0 | pinTries);
        }

        byte[] sign(byte[] data)
        {
            // data: tag 80, the length (one byte, or 81 and one byte), the SHA-1 hash
            if (!pinVerified || selectedFile != 0x0041)
                return status(0x6982);
            int start = data.Length > 1 && data[1] == 0x81 ? 3 : 2;
            byte[] digestInfo = new byte[SHA1_DIGEST_INFO.Length + data.Length - start];
            Array.Copy(SHA1_DIGEST_INFO, digestInfo, SHA1_DIGEST_INFO.Length);
            Array.Copy(data, start, digestInfo, SHA1_DIGEST_INFO.Length, data.Length - start);
            Pkcs1Encoding rsa = new Pkcs1Encoding(new RsaEngine());
            rsa.Init(true, clave);
            return status(0x9000, rsa.ProcessBlock(digestInfo, 0, digestInfo.Length));
        }

        #endregion
    }
}
