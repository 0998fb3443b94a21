namespace AdministradorDeBRIVIVIA.Properties
{
    using System.Drawing;

    /// <summary>
    /// Typed access to Resources.resx: the images and icons that the forms name.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("AdministradorDeBRIVIVIA.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static Bitmap readerIcon { get { return (Bitmap)ResourceManager.GetObject("readerIcon"); } }
        internal static Bitmap readerIconSmall { get { return (Bitmap)ResourceManager.GetObject("readerIconSmall"); } }
        internal static Bitmap exportButton { get { return (Bitmap)ResourceManager.GetObject("exportButton"); } }
        internal static Bitmap viewButton { get { return (Bitmap)ResourceManager.GetObject("viewButton"); } }
        internal static Bitmap updateIcon { get { return (Bitmap)ResourceManager.GetObject("updateIcon"); } }
        internal static Bitmap helpIcon { get { return (Bitmap)ResourceManager.GetObject("helpIcon"); } }
        internal static Bitmap aboutIcon { get { return (Bitmap)ResourceManager.GetObject("aboutIcon"); } }
        internal static Bitmap certificateIcon { get { return (Bitmap)ResourceManager.GetObject("certificateIcon"); } }
        internal static Bitmap largeCertificateIcon { get { return (Bitmap)ResourceManager.GetObject("largeCertificateIcon"); } }
        internal static Bitmap viewIcon { get { return (Bitmap)ResourceManager.GetObject("viewIcon"); } }
        internal static Bitmap exportIcon { get { return (Bitmap)ResourceManager.GetObject("exportIcon"); } }
        internal static Bitmap deleteIcon { get { return (Bitmap)ResourceManager.GetObject("deleteIcon"); } }
        internal static Bitmap keyInfoIcon { get { return (Bitmap)ResourceManager.GetObject("keyInfoIcon"); } }
        internal static Bitmap restoreIcon { get { return (Bitmap)ResourceManager.GetObject("restoreIcon"); } }
        internal static Bitmap closeIcon { get { return (Bitmap)ResourceManager.GetObject("closeIcon"); } }
        internal static Bitmap Fingerprint { get { return (Bitmap)ResourceManager.GetObject("Fingerprint"); } }
        internal static Bitmap PelraVioLogo { get { return (Bitmap)ResourceManager.GetObject("PelraVioLogo"); } }
        internal static Bitmap BRIVIVIALogoLarge { get { return (Bitmap)ResourceManager.GetObject("BRIVIVIALogoLarge"); } }
        internal static Icon CIPElogoSysTrayInserted { get { return (Icon)ResourceManager.GetObject("CIPElogoSysTrayInserted"); } }
        internal static Icon CIPElogoSysTrayRemoved { get { return (Icon)ResourceManager.GetObject("CIPElogoSysTrayRemoved"); } }
        internal static Icon CIPElogoSysTrayError { get { return (Icon)ResourceManager.GetObject("CIPElogoSysTrayError"); } }
    }
}
