/*
 * Exposes the card through two applet objects. BrinotiaApplet serves the personal data and photo,
 * while LASERApplet serves the certificate list, PIN check and retry counters. sign decodes base64
 * input and chooses a certificate, falling back to the first one LASERApplet has loaded. It then
 * builds a CMS SignedData structure with BouncyCastle, whose signature the card computes with the
 * PIN, and returns its DER encoding as base64, so getNombresCertificados has to run first for the
 * fallback to find anything.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;

namespace DorvoVel
{
    public class BRIVIVIA
    {
        private BrinotiaApplet brinotiaApplet = null;
        private LASERApplet laserApplet = null;
        /// <summary>
        /// Holds the CMS structure produced by the most recent sign call.
        /// </summary>
        private CmsSignedData signedData;

        /// <summary>
        /// PIN_ and cert_ keep the inputs of the last sign call; decodedData holds its content.
        /// </summary>
        private string PIN_;
        private X509Certificate2 cert_;
        private byte[] signedHash;
        private byte[] decodedData;
        private byte[] hash2sign;
        private byte[] hash2signbuffer = new byte[1024];
        /// <summary>
        /// Reset to 0 together with hash2sign at the start of every sign call.
        /// </summary>
        private int hash2sign_index = 0;
        private int selCert;


        /// <summary>
        /// Creating LASERApplet already opens a card session to read the retry counters.
        /// </summary>
        public BRIVIVIA()
        {
            brinotiaApplet = new BrinotiaApplet();
            laserApplet = new LASERApplet();
        }

        public String getNombre()
        {
            return brinotiaApplet.getNombre();
        }
        public System.Drawing.Bitmap getFoto()
        {
            return brinotiaApplet.getFoto();
        }
        public String getDNI()
        {
            return brinotiaApplet.getDNI();
        }
        public String getPais()
        {
            return brinotiaApplet.getPais();
        }
        public String getProvincia()
        {
            return brinotiaApplet.getProvincia();
        }
        public String getLocalidad()
        {
            return brinotiaApplet.getLocalidad();
        }
        public String getEmail()
        {
            return brinotiaApplet.getEmail();
        }
        public String getFechaNacimiento()
        {
            return brinotiaApplet.getFechaNacimiento();
        }
        public String getID()
        {
            return brinotiaApplet.getID();
        }
        public String[] getNombresCertificados()
        {
            return laserApplet.getNombresCertificados();
        }

        /// <summary>
        /// Returns the DER bytes of LASERApplet's slot 0 certificate as single-line base64, or an
        /// empty string if the conversion throws.
        /// </summary>
        public String getSignCertificate()
        {

            X509Certificate2 cert = laserApplet.getSignCertificate();
         

            byte[] encodedCert = cert.GetRawCertData();
            string signCertificateBase64 = null;
            try
            {
                signCertificateBase64 = Convert.ToBase64String(encodedCert, 0,
                    encodedCert.Length, Base64FormattingOptions.None);
            }
            catch (Exception e)
            {
                signCertificateBase64 = "";
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);
            }
            Console.Out.WriteLine("signCertificateBase64 = " + signCertificateBase64);
            return signCertificateBase64;

        }
        public Boolean logIn(String PIN)
        {
            return laserApplet.logIn(PIN);

        }


        public int getPinRetryCounter() {
            return laserApplet.getPinRetryCounter();
        }
        public int getPinMaxRetryCounter()
        {
            return laserApplet.getPinMaxRetryCounter();
        }

        public int getBiometricRetryCounter()
        {
            return laserApplet.getBiometricRetryCounter();
        }
        public int getBiometricMaxRetryCounter()
        {
            return laserApplet.getBiometricMaxRetryCounter();
        }

        /// <summary>
        /// Decodes dataToSign from base64 and wraps it as the content of a CMS SignedData generated
        /// with the chosen certificate in its certificate store and one signer, the card. Returns
        /// the DER encoding as single-line base64, or null for invalid base64 or a refused PIN.
        /// </summary>
        public String sign(String dataToSign, String PIN, X509Certificate2 cert)
        {

            this.hash2sign_index = 0;
            this.hash2sign = null;

            try
            {
                // On invalid base64 the FormatException is logged and sign returns null.
                decodedData = Convert.FromBase64String(dataToSign);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);
                return null;
            }
            this.PIN_ = PIN;

            // The certificate used is the argument if given, otherwise LASERApplet's slot 0,
            // otherwise null.
            if (cert != null)
                cert_ = cert;
            else if (laserApplet.certificados[0] != null)
            {
                this.cert_ = cert = laserApplet.certificados[0];
            }
            else
            {
                cert = null;
                this.cert_ = null;
            }

            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            Console.Out.WriteLine("cert = " + cert.SubjectName.Name);
            Console.Out.WriteLine("cert = " + cert);
            ArrayList certList = new ArrayList();
            // DotNetUtilities converts the .NET certificate into a BouncyCastle one so it can go
            // into a one-item collection store for the generator.
            certList.Add(DotNetUtilities.FromX509Certificate(cert));

            IX509Store certs = X509StoreFactory.Create("CERTIFICATE/Collection",
                new X509CollectionStoreParameters(certList));
            generator.AddCertificates(certs);
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(
                new CardSigner(this), DotNetUtilities.FromX509Certificate(cert)));

            CmsProcessableByteArray content = new CmsProcessableByteArray(decodedData);


            // Generate takes the decoded bytes wrapped in CmsProcessableByteArray and encapsulates
            // them; its one signer is CardSigner, so the card signs with the PIN. When the card
            // refuses (a wrong PIN), the error is logged and sign returns null.
            try
            {
                this.signedData = generator.Generate(content, true);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception: " + e.Message);
                return null;
            }

           
            Console.Out.WriteLine("signedData.getEncoded() = " + Util.byteArrayToHexString(signedData.GetEncoded()));

            byte[] encodedSignedData = this.signedData.GetEncoded();
            // Base64FormattingOptions.None keeps the output on one line without breaks.
            string signedDataBase64 = Convert.ToBase64String(encodedSignedData, 0,
                encodedSignedData.Length, Base64FormattingOptions.None);
            Console.Out.WriteLine("signedDataBase64 = " + signedDataBase64);
            return signedDataBase64;

        }


        public bool verify(String dataToVerify, X509Certificate2 cert)
        {
            return laserApplet.verify(dataToVerify, cert);

        }

        /// <summary>
        /// The signer of sign's CMS: the generator writes the signed attributes into
        /// hash2signbuffer, and GetResult has LASERApplet sign their SHA-1 hash on the card with
        /// the PIN of the sign call (SHA-1 with RSA).
        /// </summary>
        private class CardSigner : ISignatureFactory, IStreamCalculator, IBlockResult
        {
            private BRIVIVIA brivivia;
            private MemoryStream stream;

            public CardSigner(BRIVIVIA brivivia)
            {
                this.brivivia = brivivia;
                stream = new MemoryStream(brivivia.hash2signbuffer);
                stream.SetLength(0);
            }

            public object AlgorithmDetails
            {
                get { return new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha1WithRsaEncryption, DerNull.Instance); }
            }

            public IStreamCalculator CreateCalculator()
            {
                return this;
            }

            public Stream Stream
            {
                get { return stream; }
            }

            public object GetResult()
            {
                // The generator has closed the stream; ToArray still gives what it wrote.
                brivivia.hash2sign_index = stream.ToArray().Length;
                brivivia.hash2sign = SHA1.Create().ComputeHash(brivivia.hash2signbuffer, 0, brivivia.hash2sign_index);
                brivivia.signedHash = brivivia.laserApplet.sign(brivivia.hash2sign, brivivia.PIN_, brivivia.cert_);
                if (brivivia.signedHash == null)
                    throw new CmsException("La tarjeta no firmó los datos");
                return this;
            }

            public byte[] Collect()
            {
                return brivivia.signedHash;
            }

            public int Collect(byte[] destination, int offset)
            {
                Array.Copy(brivivia.signedHash, 0, destination, offset, brivivia.signedHash.Length);
                return brivivia.signedHash.Length;
            }
        }
    }

}
