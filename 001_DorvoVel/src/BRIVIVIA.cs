/*
 * Exposes the card through two applet objects. BrinotiaApplet serves the personal data and photo,
 * while LASERApplet serves the certificate list, PIN check and retry counters. sign decodes base64
 * input and chooses a certificate, falling back to the first one LASERApplet has loaded. It then
 * builds a CMS SignedData structure with BouncyCastle and returns its DER encoding as base64, so
 * getNombresCertificados has to run first for the fallback to find anything.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using System.Collections;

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
        /// PIN_ and cert_ keep the inputs of the last sign call; hash holds its decoded content.
        /// </summary>
        private string PIN_;
        private X509Certificate2 cert_;
        private byte[] signedHash;
        private byte[] hash;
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
        /// with the chosen certificate in its certificate store. Returns the DER encoding as
        /// single-line base64.
        /// </summary>
        public String sign(String dataToSign, String PIN, X509Certificate2 cert)
        {

            this.hash2sign_index = 0;
            this.hash2sign = null;

            try
            {
                // On invalid base64 the FormatException is only logged, and hash keeps the value
                // from the previous call, which is null on the first call.
                hash = Convert.FromBase64String(dataToSign);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception: " + e.Message);
                Console.Out.WriteLine("StackTrace: " + e.StackTrace);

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

            CmsProcessableByteArray content = new CmsProcessableByteArray(hash);


            // Generate takes the decoded bytes wrapped in CmsProcessableByteArray and encapsulates
            // them; the generator holds only the certificate store added above.
            this.signedData = generator.Generate(content, true);

           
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
    }

}
