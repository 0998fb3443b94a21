/*
 * Tests the BRIVIVIA card reader through the shared CardStack in the "card" collection. Each test
 * first calls Insert, optionally with key=value lines that change the card such as
 * "pinIntentos=1\n", or calls Eject, and then builds a new BRIVIVIA that reads from that card. The
 * tests cover holder fields, the photo, certificate names, PIN and biometric counters, and CMS
 * signing and verifying, checked with BouncyCastle. They also cover the failure paths, where a
 * read gives "" or null and a login gives false.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509.Store;
using Xunit;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace DorvoVel.Tests
{
    [Collection("card")]
    public class BriviviaTests
    {
        readonly CardStack stack;

        public BriviviaTests(CardStack stack)
        {
            this.stack = stack;
        }

        /// <summary>
        /// verify takes an X509Certificate2, so the BouncyCastle certificate is converted through
        /// its DER encoding.
        /// </summary>
        X509Certificate2 Cert(int i)
        {
            return new X509Certificate2(stack.Certs[i].GetEncoded());
        }

        [Fact]
        public void HolderDataIsRead()
        {
            stack.Insert();
            BRIVIVIA card = new BRIVIVIA();
            Assert.Equal("Juan Pérez", card.getNombre());
            Assert.Equal("12345678Z", card.getDNI());
            Assert.Equal("Brivivia", card.getPais());
            Assert.Equal("Norte", card.getProvincia());
            Assert.Equal("Villa", card.getLocalidad());
            Assert.Equal("juan@example.org", card.getEmail());
            Assert.Equal("01/02/1980", card.getFechaNacimiento());
            Assert.Equal("BRV0001", card.getID());
        }

        [Fact]
        public void PhotoIsReadInChunks()
        {
            stack.Insert();
            // Makes sure the photo is larger than 96 bytes, which is what this test relies on to
            // need several reads.
            Assert.True(stack.Photo.Length > 96);
            System.Drawing.Bitmap foto = new BRIVIVIA().getFoto();
            Assert.NotNull(foto);
            Assert.Equal(40, foto.Width);
            Assert.Equal(50, foto.Height);
        }

        [Fact]
        public void CertificatesAreListedAndSignCertificateIsTheFirst()
        {
            stack.Insert();
            BRIVIVIA card = new BRIVIVIA();
            Assert.Equal(new[] { "CN=Juan Perez (FIRMA), O=BRIVIVIA", "CN=Juan Perez (AUTENTICACION), O=BRIVIVIA" }, card.getNombresCertificados());
            Assert.Equal(Convert.ToBase64String(stack.Certs[0].GetEncoded()), card.getSignCertificate());
        }

        [Fact]
        public void PinLoginAndCounters()
        {
            stack.Insert();
            BRIVIVIA card = new BRIVIVIA();
            // On the default card, 7 of 9 PIN tries and 4 of 8 biometric tries are left.
            Assert.Equal(7, card.getPinRetryCounter());
            Assert.Equal(9, card.getPinMaxRetryCounter());
            Assert.Equal(4, card.getBiometricRetryCounter());
            Assert.Equal(8, card.getBiometricMaxRetryCounter());

            Assert.False(card.logIn("9999"));
            // A fresh object sees 6, so the failed try is counted on the card and not in the
            // object.
            Assert.Equal(6, new BRIVIVIA().getPinRetryCounter());

            Assert.True(card.logIn("1234"));
            // A correct PIN resets the counter to its maximum of 9.
            Assert.Equal(9, card.getPinRetryCounter());
        }

        [Fact]
        public void BlockedPinRefusesEvenTheRightOne()
        {
            // With one try left, a wrong PIN drops the counter to 0. After that even 1234 fails,
            // and the counter stays at 0.
            stack.Insert("pinIntentos=1\n");
            BRIVIVIA card = new BRIVIVIA();
            Assert.False(card.logIn("0000"));
            Assert.Equal(0, card.getPinRetryCounter());
            Assert.False(card.logIn("1234"));
            Assert.Equal(0, card.getPinRetryCounter());
        }

        [Fact]
        public void SignWrapsDataAndCertificateAndVerifyChecksSigners()
        {
            stack.Insert();
            BRIVIVIA card = new BRIVIVIA();
            // Lists the certificates before signing; the test keeps this order.
            card.getNombresCertificados();
            // The data goes in as base64 of the UTF-8 bytes of "hola". The result is base64 of a
            // CMS SignedData.
            string signed = card.sign(Convert.ToBase64String(Encoding.UTF8.GetBytes("hola")), "1234", null);

            CmsSignedData cms = new CmsSignedData(Convert.FromBase64String(signed));
            Assert.Equal("hola", Encoding.UTF8.GetString((byte[])cms.SignedContent.GetContent()));
            // The CMS embeds exactly one certificate, and it equals Certs[0].
            Assert.Equal(stack.Certs[0], cms.GetCertificates("Collection").GetMatches(null).Cast<object>().Single());
            // the card signs with the key of the first certificate
            Assert.True(card.verify(signed, Cert(0)));
            Assert.False(card.verify(signed, Cert(1)));
            // a wrong PIN or data that is not base64 gives no CMS
            Assert.Null(card.sign(Convert.ToBase64String(Encoding.UTF8.GetBytes("hola")), "9999", null));
            Assert.Null(card.sign("no es base64!", "1234", null));

            // Builds a SHA-256 CMS without the card, with SignKey and Certs[0], and with the
            // content kept inside (true). This checks that verify accepts signatures made
            // elsewhere and matches them on the signer certificate.
            CmsSignedDataGenerator gen = new CmsSignedDataGenerator();
            gen.AddSigner(stack.SignKey, stack.Certs[0], CmsSignedGenerator.DigestSha256);
            string withSigner = Convert.ToBase64String(gen.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes("hola")), true).GetEncoded());
            Assert.True(card.verify(withSigner, Cert(0)));
            Assert.False(card.verify(withSigner, Cert(1)));
            Assert.False(card.verify("no es un CMS", Cert(0)));
        }

        [Fact]
        public void BadReplyChecksumGivesEmptyField()
        {
            // Corrupted reply checksums make reads fail, so the name is "" and the photo is null.
            stack.Insert("checksumErroneo=si\n");
            BRIVIVIA card = new BRIVIVIA();
            Assert.Equal("", card.getNombre());
            Assert.Null(card.getFoto());
        }

        [Fact]
        public void CardWithoutLaserAppletGivesNoNames()
        {
            // Without the laser applet only the certificate names are lost. Holder data is still
            // read.
            stack.Insert("laser=no\n");
            BRIVIVIA card = new BRIVIVIA();
            Assert.Null(card.getNombresCertificados());
            Assert.Equal("Juan Pérez", card.getNombre());
        }

        [Fact]
        public void NoCardInTheReader()
        {
            // With no card, every read fails quietly: an empty name, null names, and a refused
            // login.
            stack.Eject();
            BRIVIVIA card = new BRIVIVIA();
            Assert.Equal("", card.getNombre());
            Assert.Null(card.getNombresCertificados());
            Assert.False(card.logIn("1234"));
        }
    }
}
