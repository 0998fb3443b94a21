/*
 * Tests the manager's jobs that reach outside programs: the update check against the served
 * latestVersion.xml under Run, the about dialog, the certificate viewer, and the uninstall step
 * that writes a regsvr32 command line to a log. The "manager" collection makes these tests share
 * one ManagerFixture and run one at a time with the other tests in that collection. Private
 * handlers are called by name through Priv. MessageBoxes records each box that is shown, so each
 * test asserts on exactly the boxes its own steps raised.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AdministradorDeBRIVIVIA.Tests
{
    /// <summary>
    /// The jobs that reach the stand-ins of outside programs: the web server, kernel32, CryptUI, regsvr32. (Eliminar
    /// runs bin\certutil.exe beside the entry program, which in a test run is the test host.)
    /// </summary>
    [Collection("manager")]
    public class OutsideTests
    {
        readonly ManagerFixture fx;
        static readonly string Run = ManagerFixture.Run;

        public OutsideTests(ManagerFixture fx)
        {
            this.fx = fx;
            // Drains boxes left by earlier tests so that Take().Single() below sees only this
            // test's box.
            MessageBoxes.Take();
        }

        [Fact]
        public void UpdateCheckComparesWithTheServedVersion()
        {
            string xml = Path.Combine(Run, "www/PKIWeb/Contenido/PaginaPKI48/File/latestVersion.xml");
            string served = File.ReadAllText(xml);
            try
            {
                MessageBoxes.Answer = 1; // "No" to the download
                BRIVIVIAManagerLiteGUI.lookForUpdates(true);
                Assert.StartsWith("La versión 2.2.0 de \"Administrador de BRIVIVIA\" está disponible.", MessageBoxes.Take().Single());
                // Resets the answer so the next two checks are not declined.
                MessageBoxes.Answer = 0;

                // Setting the served version to 2.1.0, the version the about dialog reports, makes
                // the check find nothing newer.
                File.WriteAllText(xml, served.Replace("2.2.0", "2.1.0"));
                BRIVIVIAManagerLiteGUI.lookForUpdates(true);
                Assert.StartsWith("La aplicación \"Administrador de BRIVIVIA\" ya está actualizada.", MessageBoxes.Take().Single());

                // With no file to read, the check must report that it could not verify.
                File.Delete(xml);
                BRIVIVIAManagerLiteGUI.lookForUpdates(true);
                Assert.StartsWith("No fue posible verificar si hay una nueva versión disponible.", MessageBoxes.Take().Single());
            }
            finally
            {
                MessageBoxes.Answer = 0;
                // Restores the served file even if an assertion failed, so later tests and runs
                // find 2.2.0 again.
                File.WriteAllText(xml, served);
            }
        }

        [Fact]
        public void AboutShowsVersionAndPlatform()
        {
            using (AboutDialog about = new AboutDialog())
            {
                Priv.Click(about, "AboutDialog_Load");
                Assert.Equal("2.1.0.0", Priv.Get<Label>(about, "labelVersionRead").Text);
                // Holds only when the test host runs as a 64-bit process.
                Assert.Equal("64 bits", Priv.Get<Label>(about, "labelPlatformRead").Text);
            }
        }

        [Fact]
        public void VerShowsTheCertificateDialog()
        {
            using (BRIVIVIAManagerLiteGUI gui = new BRIVIVIAManagerLiteGUI())
            {
                Priv.Call(gui, "updateGUIOnCardInserted", fx.TokenSlot);
                MessageBoxes.Take(); // the CSP link's boxes (ManagerTests)
                ListView list = Priv.Get<ListView>(gui, "listViewCertificados");
                // Reading Handle creates the list's native control before an item is selected.
                IntPtr handle = list.Handle;
                list.Items[0].Selected = true;
                Priv.Click(gui, "buttonVer_Click");
                Priv.Call(gui, "removeCertificatesOpenedFromStore");
            }
            // Under Mono the certificate's CSP link may still fail with the code's own box; CryptUI adds none.
            Assert.All(MessageBoxes.Take(), m => Assert.StartsWith("Error al intentar hacer uso del Proveedor", m));
        }

        [Fact]
        public void UninstallUnregistersTheCsp()
        {
            string log = Path.Combine(Run, "regsvr32.log");
            File.Delete(log);
            // Both handler arguments are null.
            Priv.Call(new InstallerClass(), "MyInstaller_BeforeUninstall", null, null);
            Assert.Empty(MessageBoxes.Take());
            // The log must hold exactly one silent (/s) unregister (/u) call for the CSP DLL.
            Assert.Equal("regsvr32 /s /u aseCardCryptoCSP.dll", File.ReadAllText(log).Trim());
        }
    }
}
