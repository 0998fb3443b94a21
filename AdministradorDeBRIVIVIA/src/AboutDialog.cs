/*
 * Fills and runs the About window. On load it writes the executing assembly's version and a
 * platform text into the two value labels, which the designer leaves holding a single space. The
 * Aceptar button closes the form. Clicking either picture box or the link label passes a fixed web
 * address to the shell, which opens it in the default browser.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

namespace AdministradorDeBRIVIVIA
{
    /// <summary>
    /// Ventana Acerca de: del Administrador de BRIVIVIA.
    /// </summary>
    public partial class AboutDialog : Form
    {

        /// <summary>
        /// Constructor del diálogo.
        /// </summary>
        public AboutDialog()
        {
            // This must run before anything touches the labels, because it creates them and wires
            // up the Load and click handlers.
            InitializeComponent();
        }

        /// <summary>
        /// Rutina que se ejecuta al cargar el diálogo, para obtener la
        /// versión del producto y la plataforma.
        /// </summary>
        private void AboutDialog_Load(object sender, EventArgs e)
        {
            string version;
            // The version is read from the assembly that contains this code and formatted as its
            // dot-separated parts, for example 1.2.0.0.
            version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string platform;
            BRIVIVIAManagerLiteGUI.Platform instPlatform;
            instPlatform = BRIVIVIAManagerLiteGUI.GetPlatform();
            
            if (instPlatform == BRIVIVIAManagerLiteGUI.Platform.X86)
            {
                platform = "32 bits";
            } 
            else if (instPlatform == BRIVIVIAManagerLiteGUI.Platform.X64)
            {
                platform = "64 bits";
            } else
            {
                // Any other value returned by GetPlatform leaves the platform label empty instead
                // of failing.
                platform = "";
            }

            labelVersionRead.Text = version;
            labelPlatformRead.Text = platform;
            
        }

        /// <summary>
        /// Rutina que se ejecuta al hacer clic en el botón de Aceptar.
        /// </summary>
        private void buttonAceptar_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Rutina que se ejecuta al hacer clic en el logo de BRIVIVIA.
        /// </summary>
        private void pictureBoxBRIVIVIALogo_Click(object sender, EventArgs e)
        {
            // Passing a web address to Process.Start lets the shell open it in the default
            // browser.
            System.Diagnostics.Process.Start("http://www.card-portal.example/");
        }

        /// <summary>
        /// Rutina que se ejecuta al hacer clic en el logo de la provincia.
        /// </summary>
        private void pictureBoxPelraVioLogo_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.province.example/");
        }

        /// <summary>
        /// Rutina que se ejecuta al hacer clic en el enlace a Brinotia S.A.
        /// </summary>
        private void linkLabelBrinotiaLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.vendor.example/");
        }


    }
}
