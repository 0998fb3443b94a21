/*
 * Builds a per-process temporary folder with two certificates, the first one's private key, a
 * generated JPEG photo and a file of holder fields, then runs stubs/card.sh to start, eject and
 * stop the card over it. The constructor fills the folder, Insert rewrites the fields and starts
 * the card, and Dispose stops the script and deletes the folder. xUnit shares one instance across
 * the "card" collection, and the assembly attribute keeps tests from running in parallel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvoVel.Tests
{
    /// <summary>
    /// Makes the card's data folder (the two test certificates, a photo, the holder's fields)
    /// and drives stubs/card.sh: pcscd and the virtual card.
    /// </summary>
    public class CardStack : IDisposable
    {
        /// <summary>
        /// Found once by climbing from the test binaries to the folder holding Security.slnx; the
        /// default run folder and the script path both hang off it.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The process id keeps separate test processes from sharing one card folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "brivivia-card-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// Index 0 is firma and index 1 autenticacion, matching the cert0/cert1 files copied below.
        /// </summary>
        public readonly X509Certificate[] Certs = new X509Certificate[2];
        public readonly AsymmetricKeyParameter SignKey;
        public byte[] Photo;

        /// <summary>
        /// Every field line ends in a newline, so lines passed to Insert start on a fresh line.
        /// </summary>
        public const string Datos = "nombre=Juan Pérez\ndni=12345678Z\npais=Brivivia\nprovincia=Norte\nlocalidad=Villa\n" +
            "email=juan@example.org\nfechaNacimiento=01/02/1980\nid=BRV0001\npin=1234\npinIntentos=7\npinMaximo=9\n" +
            "huellaIntentos=4\nhuellaMaximo=8\n";

        public CardStack()
        {
            Directory.CreateDirectory(Folder);
            // The certificates and the signing key that stubs/setup.sh made with openssl.
            string pki = Path.Combine(Environment.GetEnvironmentVariable("BRIVIVIA_RUN") ?? Path.Combine(Root, "run"), "pki");
            string[] names = { "firma", "autenticacion" };
            for (int i = 0; i < 2; i++)
            {
                Certs[i] = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(pki, names[i] + ".der")));
                File.Copy(Path.Combine(pki, names[i] + ".der"), Path.Combine(Folder, "cert" + i + ".der"), true);
            }
            File.Copy(Path.Combine(pki, "firma.key"), Path.Combine(Folder, "cert0.key"), true);
            // The PEM must read back as a single key object for this cast to hold.
            using (StreamReader pem = File.OpenText(Path.Combine(pki, "firma.key")))
                SignKey = (AsymmetricKeyParameter)new PemReader(pem).ReadObject();
            // Photo keeps the exact bytes written to foto.jpg.
            using (Bitmap bmp = new Bitmap(40, 50))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.SteelBlue);
                bmp.Save(ms, ImageFormat.Jpeg);
                Photo = ms.ToArray();
            }
            File.WriteAllBytes(Path.Combine(Folder, "foto.jpg"), Photo);
        }

        /// <summary>Puts a card in the reader with the default fields plus the given lines.</summary>
        public void Insert(string extra = "")
        {
            File.WriteAllText(Path.Combine(Folder, "datos.txt"), Datos + extra);
            Script("start " + Folder);
        }

        public void Eject()
        {
            Script("eject");
        }

        public void Dispose()
        {
            Script("stop");
            Directory.Delete(Folder, true);
        }

        static void Script(string args)
        {
            // A nonzero exit from the script fails the calling test through Assert.
            Process p = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "stubs", "card.sh") + " " + args) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Security.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    [CollectionDefinition("card")]
    public class CardCollection : ICollectionFixture<CardStack> { }
}
