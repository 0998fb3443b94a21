/*
 * Shows an X509Certificate2 in the standard Windows certificate dialog by calling
 * CryptUIDlgViewCertificate from CryptUI.dll through platform invoke. viewCertificate fills a
 * CRYPTUI_VIEWCERTIFICATE_STRUCT with the structure size, the certificate's native context handle,
 * a title and flags. It then passes the struct by reference to the native call, together with a
 * flag that receives whether properties were changed.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace AdministradorDeBRIVIVIA
{
    /// <summary>
    /// Clase para visualizar un certificado usando el visor de Windows.
    /// </summary>
    class WinCertificateViewer
    {
        /// <summary>
        /// Prototipo del método CryptUIDlgViewCertificate de CryptUI.Dll
        /// </summary>
        [DllImport("CryptUI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CryptUIDlgViewCertificate(ref CRYPTUI_VIEWCERTIFICATE_STRUCT pCertViewInfo, ref bool pfPropertiesChanged);

        /// <summary>
        /// Enumeradores para el método CryptUIDlgViewCertificate
        /// </summary>
        private const int CRYPTUI_HIDE_HIERARCHYPAGE = 0x00001;
        private const int CRYPTUI_HIDE_DETAILPAGE = 0x00002;
        private const int CRYPTUI_DISABLE_EDITPROPERTIES = 0x00004;
        private const int CRYPTUI_ENABLE_EDITPROPERTIES = 0x00008;
        private const int CRYPTUI_DISABLE_ADDTOSTORE = 0x00010;
        private const int CRYPTUI_ENABLE_ADDTOSTORE = 0x00020;
        private const int CRYPTUI_ACCEPT_DECLINE_STYLE = 0x00040;
        private const int CRYPTUI_IGNORE_UNTRUSTED_ROOT = 0x00080;
        private const int CRYPTUI_DONT_OPEN_STORES = 0x00100;
        private const int CRYPTUI_ONLY_OPEN_ROOT_STORE = 0x00200;
        private const int CRYPTUI_WARN_UNTRUSTED_ROOT = 0x00400;
        private const int CRYPTUI_ENABLE_REVOCATION_CHECKING = 0x00800;
        private const int CRYPTUI_WARN_REMOTE_TRUST = 0x01000;
        private const int CRYPTUI_DISABLE_EXPORT = 0x02000;
        private const int CRYPTUI_ENABLE_REVOCATION_CHECK_END_CERT = 0x04000;
        private const int CRYPTUI_ENABLE_REVOCATION_CHECK_CHAIN = 0x08000;
        private const int CRYPTUI_ENABLE_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00800;
        private const int CRYPTUI_DISABLE_HTMLLINK = 0x010000;
        private const int CRYPTUI_DISABLE_ISSUERSTATEMENT = 0x020000;

        /// <summary>
        /// Tipo que admite los datos para ver los detalles del certificado.
        /// </summary>
        struct CRYPTUI_VIEWCERTIFICATE_STRUCT
        {
            /// <summary>
            /// Field order and types must match the native layout, because the struct is marshalled
            /// field by field in declaration order.
            /// </summary>
            public Int32 dwSize;
            public IntPtr hwndParent;
            public Int32 dwFlags;
            /// <summary>
            /// The title is marshalled as a wide string, which matches the Unicode form of the
            /// function that CharSet.Auto selects on Windows.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public String szTitle;
            public IntPtr pCertContext;
            public IntPtr rgszPurposes;
            public Int32 cPurposes;
            public IntPtr pCryptProviderData;
            public Boolean fpCryptProviderDataTrustedUsage;
            public Int32 idxSigner;
            public Int32 idxCert;
            public Boolean fCounterSigner;
            public Int32 idxCounterSigner;
            public Int32 cStores;
            public IntPtr rghStores;
            public Int32 cPropSheetPages;
            public IntPtr rgPropSheetPages;
            public Int32 nStartPage;
        }


        /// <summary>
        /// Método estático público para ver el certificado.
        /// </summary>
        /// <param name="cer2">Objeto tipo X509Certificate2</param>
        public static void viewCertificate(X509Certificate2 cer2)
        {
            // Inicializar la estructura
            CRYPTUI_VIEWCERTIFICATE_STRUCT viewInfo = new CRYPTUI_VIEWCERTIFICATE_STRUCT();
            // The native side reads dwSize to tell which struct layout it was given, so the value
            // comes from the marshalled size rather than a constant.
            viewInfo.dwSize = Marshal.SizeOf(viewInfo);
            // Handle is the native certificate context, so cer2 must stay alive and undisposed
            // until the call returns; a null cer2 throws here.
            viewInfo.pCertContext = cer2.Handle;
            viewInfo.szTitle = "Información del Certificado";
            // Only the add-to-store option is set, so the dialog lets the user view the
            // certificate but not install it into a store.
            viewInfo.dwFlags = CRYPTUI_DISABLE_ADDTOSTORE;
            // Zero opens the dialog on its first tab.
            viewInfo.nStartPage = 0;
            // This receives whether the user changed certificate properties; the value is not read
            // afterwards.
            bool propertiesChanged = false;

            // Llamada del Win32
            if (!CryptUIDlgViewCertificate(ref viewInfo, ref propertiesChanged))
            {
                Marshal.GetLastWin32Error();
            }

        }

    }

}
