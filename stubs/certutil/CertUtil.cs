/*
 * Stands in for Windows' certutil.exe, which the manager runs as "bin\certutil.exe -f -urlfetch -verify
 * file.cer" to learn whether a certificate is revoked. Only that form of call is taken. It fetches the
 * CRL named by the certificate's CRL distribution point over HTTP (the http_proxy setting applies),
 * looks the serial up and prints "Leaf certificate is REVOKED" or "Leaf certificate revocation check
 * passed", or an error line when no CRL can be had.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace CertUtil
{
    class CertUtil
    {
        static int Main(string[] args)
        {
            if (args.Length != 4 || args[0] != "-f" || args[1] != "-urlfetch" || args[2] != "-verify")
            {
                Console.WriteLine("Usage: certutil -f -urlfetch -verify CertFile");
                return 1;
            }
            try
            {
                X509Certificate cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(args[3]));
                Asn1OctetString ext = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
                if (ext == null)
                    throw new Exception("el certificado no tiene punto de distribución de CRL");
                string url = CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext)).GetDistributionPoints()
                    .Select(p => p.DistributionPointName)
                    .Where(n => n != null && n.PointType == DistributionPointName.FullName)
                    .SelectMany(n => GeneralNames.GetInstance(n.Name).GetNames())
                    .Where(g => g.TagNo == GeneralName.UniformResourceIdentifier)
                    .Select(g => g.Name.ToString()).First();

                X509Crl crl;
                using (WebClient client = new WebClient())
                    crl = new X509CrlParser().ReadCrl(client.DownloadData(url));
                if (!crl.IssuerDN.Equivalent(cert.IssuerDN))
                    throw new Exception("la CRL de " + url + " no es del emisor del certificado");

                Console.WriteLine(crl.IsRevoked(cert) ? "Leaf certificate is REVOKED" : "Leaf certificate revocation check passed");
                Console.WriteLine("CertUtil: -verify command completed successfully.");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: Revocation check failed: " + e.Message);
                Console.WriteLine("CertUtil: -verify command FAILED");
                return 1;
            }
        }
    }
}
