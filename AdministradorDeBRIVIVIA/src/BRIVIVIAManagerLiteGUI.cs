/*
 * Runs a Windows Forms tray application that watches smart-card readers and BRIVIVIA cards through
 * a PKCS#11 module, shows the card's token data and certificates, and manages the user PIN. Reader
 * and card monitors raise events that the safeUpdate methods marshal onto the UI thread, where
 * they fill or clear the shared slot, token, session, certificate lists and login state.
 * Certificates read from the token are deduplicated by object Id, converted to X509Certificate2
 * objects linked to a CSP key container, and copied into the current user's personal store. They
 * are removed from the store again when the card leaves or the program exits. Deleting a
 * certificate first requires certutil to report it as revoked, and the PIN display logs in through
 * a step the code reports as a fingerprint login, then checks a stored PIN data object. The window
 * hides to the tray instead of closing, and only a close that the user did not start stops the
 * monitors and finalizes the module.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using pkcsharp11;
using pkcsharp11.Objects;
using pkcsharp11.Wrapper;

using DorvoVel;

namespace AdministradorDeBRIVIVIA
{
    /// <summary>
    /// The single main form holds all card state in its own fields, so every handler below reads
    /// and writes the same slot, token, session and lists. Monitor events reach these fields only
    /// after the safeUpdate methods have moved the call onto the UI thread.
    /// </summary>
    public class BRIVIVIAManagerLiteGUI : Form
    {
        /// <summary>
        /// The shown code never assigns this container, so it stays null and Dispose skips it. The
        /// tray icon, menus and tooltip built in the constructor are not registered in it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabControlPestañas;
        private System.Windows.Forms.TabPage tabPageClavesYCertificados;
        private System.Windows.Forms.TabPage tabPageAdministracionDePIN;
        private System.Windows.Forms.Button buttonCambiarPINdeUsuario;
        private System.Windows.Forms.TextBox textBoxPoliticaCambioDePIN;
        private System.Windows.Forms.Button buttonActualizar;
        private System.Windows.Forms.Button buttonVer;
        private System.Windows.Forms.Button buttonExportar;
        private System.Windows.Forms.TabPage tabPageDatosBRIVIVIA;
        private System.Windows.Forms.Label labelFreeMemoryRead;
        private System.Windows.Forms.Label labelFreeMemory;
        private System.Windows.Forms.CheckBox checkBoxTokenInitialized;
        private System.Windows.Forms.CheckBox checkBoxUserPINInitialized;
        private System.Windows.Forms.Label labelFirmwareVersionRead;
        private System.Windows.Forms.Label labelFirmwareVersion;
        private System.Windows.Forms.Label labelHardwareVersionRead;
        private System.Windows.Forms.Label labelHardwareVersion;
        private System.Windows.Forms.Label labelSerialNumberRead;
        private System.Windows.Forms.Label labelModelRead;
        private System.Windows.Forms.Label labelManufacturerIDRead;
        private System.Windows.Forms.Label labelLabelRead;
        private System.Windows.Forms.Label labelSerialNumber;
        private System.Windows.Forms.Label labelModel;
        private System.Windows.Forms.Label labelManufacturerID;
        private System.Windows.Forms.Label labelLabel;
        private System.Windows.Forms.Button buttonMostrarPINActual;
        private System.Windows.Forms.ListView listViewCertificados;
        private System.Windows.Forms.Label labelNoCardPresent;
        private System.Windows.Forms.MenuStrip menuStripBarraDeHerramientas;
        private System.Windows.Forms.ToolStripMenuItem ayudaToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem acercaDeToolStripMenuItem;
        private System.Windows.Forms.Button Limpiar;
        private System.Windows.Forms.ToolStripMenuItem herramientasToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem actualizarToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem listadoDeLectoresToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem manualDeUsoToolStripMenuItem;

        // DorvoVel
        private BRIVIVIA brivivia;

        // pkcs11
        private pkcsharp11.Module cryptoki;
        /// <summary>
        /// Result type of GetPlatform. lookForUpdates picks a download URL only for X86 and X64 and
        /// treats IA64 and Unknown as an error.
        /// </summary>
        public enum Platform : int
        {
            X86, X64
            , 
            IA64
            , Unknown
        };
        /// <summary>
        /// Upper bound passed to FindObjects. Each search in this class makes a single FindObjects
        /// call, so listing, cleanup, stored-PIN lookup and key deletion see at most 20 objects.
        /// The private-key lookup in propertiesKeyEventHandler asks for only 1.
        /// </summary>
        private const int MAX_FIND_OBJECTS   = 20;
        /// <summary>
        /// Retry count assumed when the token does not flag a low counter, and set again after a
        /// successful login with the stored PIN. The code never reads this value from the card.
        /// </summary>
        private const int MAX_USER_RETRIES   = 10;
        /// <summary>
        /// Milliseconds deleteCertificate waits for certutil to exit before it asks the process to
        /// close or kills it.
        /// </summary>
        private const int MAX_MSECS_TO_WAIT  = 10000;

        /// <summary>
        /// The PIN display flow throws these exact texts, and its catch compares ex.Message against
        /// them to decide whether to append the retry counters. The thrown text and these fields
        /// must therefore stay identical.
        /// </summary>
        public static string MSG_HUELLA_INVALIDA = "La PIN o huella ingresada no es válida.";
        public static string MSG_HUELLA_CANCELADO = "Se canceló el ingreso de huella.";

        /// <summary>
        /// Win32 calls that fill SYSTEM_INFO. GetPlatform uses the native variant on Windows 5.1
        /// and later because it reports the real processor architecture even to a 32-bit process on
        /// 64-bit Windows. Earlier versions fall back to GetSystemInfo.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        [DllImport("kernel32.dll")]
        internal static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        //
        // Arch types
        //
        internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        /// <summary>
        /// Values compared against wProcessorArchitecture in GetPlatform. Any other value maps to
        /// Platform.Unknown.
        /// </summary>
        internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF;

        //
        // SYSTEM_INFO
        //
        internal struct SYSTEM_INFO
        {
            /// <summary>
            /// Field order and sizes must match the Win32 SYSTEM_INFO layout because the struct is
            /// passed by ref to kernel32. C# structs default to sequential layout, and IntPtr and
            /// UIntPtr keep the pointer-sized fields correct in both 32-bit and 64-bit processes.
            /// </summary>
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        // cryptoki status
        private bool cryptokiInitialized;
        /// <summary>
        /// Tracks whether the current session has a CKU_USER login. Login prompts are skipped while
        /// it is true. updateGUINoCardPresent, a successful PIN change and the PIN display flow set
        /// it back to false.
        /// </summary>
        private bool loggedInAsUser;

        /// <summary>
        /// Card and reader monitors built over cryptoki in Load. seleccionarDispositivo stops them
        /// and replaces them with new ones. Their events reach the GUI only through the safeUpdate
        /// methods.
        /// </summary>
        private BRIVIVIAMonitor            briviviaMonitor;
        private ReaderMonitor          readerMonitor;
        /// <summary>
        /// Set when a card is inserted and cleared by the reset. A click on the balloon restores
        /// the window only while it is true.
        /// </summary>
        private bool                   briviviaPresent;
        /// <summary>
        /// State of the card inserted last: its slot, its token and the session opened by
        /// updateGUIOnCardInserted. updateGUINoCardPresent sets token and session to null, so the
        /// certificate, key and PIN handlers need a card present to work.
        /// </summary>
        private Slot                   slot;
        /// <summary>
        /// Text read from name.data in Load and in seleccionarDispositivo. restore checks
        /// readerMonitor.ReaderName rather than this field.
        /// </summary>
        private String                 ReaderName;
        private Token                  token;
        private Session                session;
        private ToolTip                toolTipBRIVIVIAManagerDoc;
        /// <summary>
        /// Estimated remaining user PIN attempts: 0 when the PIN is locked or must be changed, 1 on
        /// the final try, MAX_USER_RETRIES when the counter is not low, and null when unknown or no
        /// card is present. It is passed into LoginPINDialog and overwritten with the dialog's
        /// NumberOfRetries after each prompt.
        /// </summary>
        private int?                   numberOfUserPINRetries;
        private ContextMenuStrip       systemTrayMenuStrip;
        private ContextMenuStrip       publicCertificateMenuStrip;
        /// <summary>
        /// Every token certificate object found so far, deduplicated by Id. The list view is built
        /// from it, and only the reset and the cleanup button empty it.
        /// </summary>
        private List <X509PublicKeyCertificate> certificatesPKCS11;
        /// <summary>
        /// The .NET copies of certificates that the searches found as new.
        /// addCertificatesOpenedToStore puts these into the personal store, and
        /// removeCertificatesOpenedFromStore takes them out and clears the collection.
        /// </summary>
        private X509Certificate2Collection certificates;
        private NotifyIcon             systemTrayNotifyIcon;
        /// <summary>
        /// True from Load until the first VisibleChanged, which hides the form so the program
        /// starts in the tray.
        /// </summary>
        private bool                   initializing;
        /// <summary>
        /// Dialogs are kept in fields so updateGUINoCardPresent can dispose any that still exist
        /// when the card leaves.
        /// </summary>
        private LoginPINDialog         loginPINDialog;
        private ChangeUserPin          changeUserPIN;
        private RSAPrivateKeyInfoGUI   rsaPrivateKeyGUI;
        private SaveFileDialog         saveFileDlg;
        private AboutDialog            aboutDialog;

        /// <summary>
        /// currentsSerials holds the serial numbers of certificates that the last
        /// buscarCertificados call added. previousSerials holds the list saved at the previous card
        /// insertion. eliminarPrevios compares the two to purge store entries left from another
        /// card.
        /// </summary>
        private List<string>              currentsSerials;
        private List<string>              previousSerials;

        /// <summary>
        /// Delegate types used with Control.Invoke to run the update methods on the UI thread with
        /// their single argument.
        /// </summary>
        public  delegate    void updateGUIOnReaderInsertedCallback (List<Slot> slotInserted);
        public  delegate    void updateGUIOnReaderRemovedCallback(List<Slot> CheckedSlotList);
        public  delegate    void updateGUIOnCardInsertedCallback(Slot SlotInserted); 
        public  delegate    void updateGUIOnCardRemovedCallback (Token tokenRemoved); 

        /// <summary>
        /// Disposes the designer container, when there is one, before the base form releases its
        /// own resources.
        /// </summary>
        protected override void Dispose (bool disposing)
        {
            if (disposing && components != null)
                components.Dispose ();
            base.Dispose (disposing);
        }
        
        #region Windows Form Designer generated code
        
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent () {
            // Designer layout: a three-tab control under a menu strip, with labelNoCardPresent
            // laid over it. At run time the constructor and the card handlers switch between them
            // with BringToFront and SendToBack.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BRIVIVIAManagerLiteGUI));
            this.tabControlPestañas = new System.Windows.Forms.TabControl();
            this.tabPageClavesYCertificados = new System.Windows.Forms.TabPage();
            this.listViewCertificados = new System.Windows.Forms.ListView();
            this.buttonExportar = new System.Windows.Forms.Button();
            this.buttonVer = new System.Windows.Forms.Button();
            this.buttonActualizar = new System.Windows.Forms.Button();
            this.tabPageAdministracionDePIN = new System.Windows.Forms.TabPage();
            this.buttonMostrarPINActual = new System.Windows.Forms.Button();
            this.textBoxPoliticaCambioDePIN = new System.Windows.Forms.TextBox();
            this.buttonCambiarPINdeUsuario = new System.Windows.Forms.Button();
            this.tabPageDatosBRIVIVIA = new System.Windows.Forms.TabPage();
            this.Limpiar = new System.Windows.Forms.Button();
            this.labelFreeMemoryRead = new System.Windows.Forms.Label();
            this.labelFreeMemory = new System.Windows.Forms.Label();
            this.checkBoxTokenInitialized = new System.Windows.Forms.CheckBox();
            this.checkBoxUserPINInitialized = new System.Windows.Forms.CheckBox();
            this.labelFirmwareVersionRead = new System.Windows.Forms.Label();
            this.labelFirmwareVersion = new System.Windows.Forms.Label();
            this.labelHardwareVersionRead = new System.Windows.Forms.Label();
            this.labelHardwareVersion = new System.Windows.Forms.Label();
            this.labelSerialNumberRead = new System.Windows.Forms.Label();
            this.labelModelRead = new System.Windows.Forms.Label();
            this.labelManufacturerIDRead = new System.Windows.Forms.Label();
            this.labelLabelRead = new System.Windows.Forms.Label();
            this.labelSerialNumber = new System.Windows.Forms.Label();
            this.labelModel = new System.Windows.Forms.Label();
            this.labelManufacturerID = new System.Windows.Forms.Label();
            this.labelLabel = new System.Windows.Forms.Label();
            this.labelNoCardPresent = new System.Windows.Forms.Label();
            this.menuStripBarraDeHerramientas = new System.Windows.Forms.MenuStrip();
            this.herramientasToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.actualizarToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.listadoDeLectoresToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ayudaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.manualDeUsoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.acercaDeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tabControlPestañas.SuspendLayout();
            this.tabPageClavesYCertificados.SuspendLayout();
            this.tabPageAdministracionDePIN.SuspendLayout();
            this.tabPageDatosBRIVIVIA.SuspendLayout();
            this.menuStripBarraDeHerramientas.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControlPestañas
            // 
            this.tabControlPestañas.Controls.Add(this.tabPageClavesYCertificados);
            this.tabControlPestañas.Controls.Add(this.tabPageAdministracionDePIN);
            this.tabControlPestañas.Controls.Add(this.tabPageDatosBRIVIVIA);
            this.tabControlPestañas.Location = new System.Drawing.Point(12, 27);
            this.tabControlPestañas.Name = "tabControlPestañas";
            this.tabControlPestañas.SelectedIndex = 0;
            this.tabControlPestañas.Size = new System.Drawing.Size(463, 256);
            this.tabControlPestañas.TabIndex = 0;
            this.tabControlPestañas.SelectedIndexChanged += new System.EventHandler(this.tabControlPestañas_SelectedIndexChanged);
            // The startup hide is wired to the tab control's VisibleChanged event, not the form's,
            // and it depends on the initializing flag set in Load.
            this.tabControlPestañas.VisibleChanged += new System.EventHandler(this.BRIVIVIAManagerLiteGUI_VisibleChanged);
            // 
            // tabPageClavesYCertificados
            // 
            this.tabPageClavesYCertificados.Controls.Add(this.listViewCertificados);
            this.tabPageClavesYCertificados.Controls.Add(this.buttonExportar);
            this.tabPageClavesYCertificados.Controls.Add(this.buttonVer);
            this.tabPageClavesYCertificados.Controls.Add(this.buttonActualizar);
            this.tabPageClavesYCertificados.Location = new System.Drawing.Point(4, 22);
            this.tabPageClavesYCertificados.Name = "tabPageClavesYCertificados";
            this.tabPageClavesYCertificados.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageClavesYCertificados.Size = new System.Drawing.Size(455, 230);
            this.tabPageClavesYCertificados.TabIndex = 1;
            this.tabPageClavesYCertificados.Text = "Certificados";
            this.tabPageClavesYCertificados.UseVisualStyleBackColor = true;
            // 
            // listViewCertificados
            // 
            this.listViewCertificados.BackColor = System.Drawing.Color.White;
            this.listViewCertificados.Location = new System.Drawing.Point(6, 7);
            // Single selection keeps SelectedItems[0] as the only item that the view, export,
            // delete and key handlers act on.
            this.listViewCertificados.MultiSelect = false;
            this.listViewCertificados.Name = "listViewCertificados";
            this.listViewCertificados.Size = new System.Drawing.Size(302, 217);
            this.listViewCertificados.TabIndex = 4;
            this.listViewCertificados.UseCompatibleStateImageBehavior = false;
            this.listViewCertificados.SelectedIndexChanged += new System.EventHandler(this.listViewCertificados_SelectedIndexChanged);
            this.listViewCertificados.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listViewCertificados_MouseClick);
            this.listViewCertificados.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listViewCertificados_MouseDoubleClick);
            // 
            // buttonExportar
            // 
            this.buttonExportar.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F,
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonExportar.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonExportar.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.exportButton;
            this.buttonExportar.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonExportar.Location = new System.Drawing.Point(314, 189);
            this.buttonExportar.Name = "buttonExportar";
            this.buttonExportar.Size = new System.Drawing.Size(135, 35);
            this.buttonExportar.TabIndex = 3;
            this.buttonExportar.Text = "Exportar  ";
            this.buttonExportar.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.buttonExportar.UseVisualStyleBackColor = true;
            this.buttonExportar.Click += new System.EventHandler(this.buttonExportar_Click);
            // 
            // buttonVer
            // 
            this.buttonVer.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F,
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonVer.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonVer.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.viewButton;
            this.buttonVer.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonVer.Location = new System.Drawing.Point(314, 99);
            this.buttonVer.Name = "buttonVer";
            this.buttonVer.Size = new System.Drawing.Size(135, 35);
            this.buttonVer.TabIndex = 2;
            this.buttonVer.Text = "Ver";
            this.buttonVer.UseVisualStyleBackColor = true;
            this.buttonVer.Click += new System.EventHandler(this.buttonVer_Click);
            // 
            // buttonActualizar
            // 
            this.buttonActualizar.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F,
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonActualizar.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonActualizar.Image = ((System.Drawing.Image)(resources.GetObject("buttonActualizar.Image")));
            this.buttonActualizar.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonActualizar.Location = new System.Drawing.Point(314, 7);
            this.buttonActualizar.Name = "buttonActualizar";
            this.buttonActualizar.Size = new System.Drawing.Size(135, 35);
            this.buttonActualizar.TabIndex = 1;
            this.buttonActualizar.Text = "Actualizar";
            this.buttonActualizar.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.buttonActualizar.UseVisualStyleBackColor = true;
            this.buttonActualizar.Click += new System.EventHandler(this.buttonActualizar_Click);
            // 
            // tabPageAdministracionDePIN
            // 
            this.tabPageAdministracionDePIN.Controls.Add(this.buttonMostrarPINActual);
            this.tabPageAdministracionDePIN.Controls.Add(this.textBoxPoliticaCambioDePIN);
            this.tabPageAdministracionDePIN.Controls.Add(this.buttonCambiarPINdeUsuario);
            this.tabPageAdministracionDePIN.Location = new System.Drawing.Point(4, 22);
            this.tabPageAdministracionDePIN.Name = "tabPageAdministracionDePIN";
            this.tabPageAdministracionDePIN.Size = new System.Drawing.Size(455, 230);
            this.tabPageAdministracionDePIN.TabIndex = 2;
            this.tabPageAdministracionDePIN.Text = "Administración de PIN";
            this.tabPageAdministracionDePIN.UseVisualStyleBackColor = true;
            // 
            // buttonMostrarPINActual
            // 
            this.buttonMostrarPINActual.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonMostrarPINActual.Location = new System.Drawing.Point(3, 198);
            this.buttonMostrarPINActual.Name = "buttonMostrarPINActual";
            this.buttonMostrarPINActual.Size = new System.Drawing.Size(135, 29);
            this.buttonMostrarPINActual.TabIndex = 2;
            this.buttonMostrarPINActual.Text = "Mostrar PIN Actual";
            this.buttonMostrarPINActual.UseVisualStyleBackColor = true;
            this.buttonMostrarPINActual.Click += new System.EventHandler(this.buttonMostrarPINActual_Click);
            // 
            // textBoxPoliticaCambioDePIN
            // 
            this.textBoxPoliticaCambioDePIN.BackColor = System.Drawing.Color.White;
            this.textBoxPoliticaCambioDePIN.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F,
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxPoliticaCambioDePIN.Location = new System.Drawing.Point(4, 4);
            this.textBoxPoliticaCambioDePIN.Multiline = true;
            this.textBoxPoliticaCambioDePIN.Name = "textBoxPoliticaCambioDePIN";
            // Read-only policy text loaded from the form's resource file.
            this.textBoxPoliticaCambioDePIN.ReadOnly = true;
            this.textBoxPoliticaCambioDePIN.Size = new System.Drawing.Size(448, 188);
            this.textBoxPoliticaCambioDePIN.TabIndex = 1;
            this.textBoxPoliticaCambioDePIN.Text = resources.GetString("textBoxPoliticaCambioDePIN.Text");
            // 
            // buttonCambiarPINdeUsuario
            // 
            this.buttonCambiarPINdeUsuario.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCambiarPINdeUsuario.Location = new System.Drawing.Point(281, 198);
            this.buttonCambiarPINdeUsuario.Name = "buttonCambiarPINdeUsuario";
            this.buttonCambiarPINdeUsuario.Size = new System.Drawing.Size(171, 29);
            this.buttonCambiarPINdeUsuario.TabIndex = 0;
            this.buttonCambiarPINdeUsuario.Text = "Cambiar PIN de Usuario";
            this.buttonCambiarPINdeUsuario.UseVisualStyleBackColor = true;
            this.buttonCambiarPINdeUsuario.Click += new System.EventHandler(this.buttonCambiarPINdeUsuario_Click);
            // 
            // tabPageDatosBRIVIVIA
            // 
            this.tabPageDatosBRIVIVIA.Controls.Add(this.Limpiar);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelFreeMemoryRead);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelFreeMemory);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.checkBoxTokenInitialized);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.checkBoxUserPINInitialized);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelFirmwareVersionRead);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelFirmwareVersion);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelHardwareVersionRead);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelHardwareVersion);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelSerialNumberRead);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelModelRead);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelManufacturerIDRead);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelLabelRead);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelSerialNumber);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelModel);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelManufacturerID);
            this.tabPageDatosBRIVIVIA.Controls.Add(this.labelLabel);
            this.tabPageDatosBRIVIVIA.Location = new System.Drawing.Point(4, 22);
            this.tabPageDatosBRIVIVIA.Name = "tabPageDatosBRIVIVIA";
            this.tabPageDatosBRIVIVIA.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageDatosBRIVIVIA.Size = new System.Drawing.Size(455, 230);
            this.tabPageDatosBRIVIVIA.TabIndex = 0;
            this.tabPageDatosBRIVIVIA.Text = "Datos BRIVIVIA";
            this.tabPageDatosBRIVIVIA.UseVisualStyleBackColor = true;
            // 
            // Limpiar
            // 
            this.Limpiar.Location = new System.Drawing.Point(297, 136);
            this.Limpiar.Name = "Limpiar";
            this.Limpiar.Size = new System.Drawing.Size(74, 20);
            this.Limpiar.TabIndex = 67;
            this.Limpiar.Text = "Limpiar";
            this.Limpiar.UseVisualStyleBackColor = true;
            this.Limpiar.Click += new System.EventHandler(this.Limpiar_Click);
            // 
            // labelFreeMemoryRead
            // 
            this.labelFreeMemoryRead.AutoSize = true;
            this.labelFreeMemoryRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFreeMemoryRead.Location = new System.Drawing.Point(174, 135);
            this.labelFreeMemoryRead.Name = "labelFreeMemoryRead";
            this.labelFreeMemoryRead.Size = new System.Drawing.Size(25, 20);
            this.labelFreeMemoryRead.TabIndex = 66;
            // The value labels start as blank placeholders. updateGUIOnCardInserted fills them and
            // updateGUINoCardPresent empties them.
            this.labelFreeMemoryRead.Text = "    ";
            // 
            // labelFreeMemory
            // 
            this.labelFreeMemory.AutoSize = true;
            this.labelFreeMemory.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFreeMemory.Location = new System.Drawing.Point(6, 135);
            this.labelFreeMemory.Name = "labelFreeMemory";
            this.labelFreeMemory.Size = new System.Drawing.Size(113, 20);
            this.labelFreeMemory.TabIndex = 64;
            this.labelFreeMemory.Text = "Memoria Libre:";
            // 
            // checkBoxTokenInitialized
            // 
            this.checkBoxTokenInitialized.AutoCheck = false;
            this.checkBoxTokenInitialized.AutoSize = true;
            this.checkBoxTokenInitialized.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxTokenInitialized.Location = new System.Drawing.Point(319, 176);
            this.checkBoxTokenInitialized.Name = "checkBoxTokenInitialized";
            this.checkBoxTokenInitialized.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.checkBoxTokenInitialized.Size = new System.Drawing.Size(130, 21);
            this.checkBoxTokenInitialized.TabIndex = 62;
            this.checkBoxTokenInitialized.Text = "BRIVIVIA Inicializada";
            this.checkBoxTokenInitialized.UseVisualStyleBackColor = true;
            // 
            // checkBoxUserPINInitialized
            // 
            this.checkBoxUserPINInitialized.AutoCheck = false;
            this.checkBoxUserPINInitialized.AutoSize = true;
            this.checkBoxUserPINInitialized.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxUserPINInitialized.Location = new System.Drawing.Point(242, 203);
            this.checkBoxUserPINInitialized.Name = "checkBoxUserPINInitialized";
            this.checkBoxUserPINInitialized.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.checkBoxUserPINInitialized.Size = new System.Drawing.Size(207, 21);
            this.checkBoxUserPINInitialized.TabIndex = 61;
            this.checkBoxUserPINInitialized.Text = "PIN de Habitante Inicializado";
            this.checkBoxUserPINInitialized.UseVisualStyleBackColor = true;
            // 
            // labelFirmwareVersionRead
            // 
            this.labelFirmwareVersionRead.AutoSize = true;
            this.labelFirmwareVersionRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFirmwareVersionRead.Location = new System.Drawing.Point(174, 115);
            this.labelFirmwareVersionRead.Name = "labelFirmwareVersionRead";
            this.labelFirmwareVersionRead.Size = new System.Drawing.Size(25, 20);
            this.labelFirmwareVersionRead.TabIndex = 36;
            this.labelFirmwareVersionRead.Text = "    ";
            // 
            // labelFirmwareVersion
            // 
            this.labelFirmwareVersion.AutoSize = true;
            this.labelFirmwareVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFirmwareVersion.Location = new System.Drawing.Point(6, 115);
            this.labelFirmwareVersion.Name = "labelFirmwareVersion";
            this.labelFirmwareVersion.Size = new System.Drawing.Size(158, 20);
            this.labelFirmwareVersion.TabIndex = 35;
            this.labelFirmwareVersion.Text = "Versión de Firmware:";
            // 
            // labelHardwareVersionRead
            // 
            this.labelHardwareVersionRead.AutoSize = true;
            this.labelHardwareVersionRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelHardwareVersionRead.Location = new System.Drawing.Point(174, 95);
            this.labelHardwareVersionRead.Name = "labelHardwareVersionRead";
            this.labelHardwareVersionRead.Size = new System.Drawing.Size(25, 20);
            this.labelHardwareVersionRead.TabIndex = 34;
            this.labelHardwareVersionRead.Text = "    ";
            // 
            // labelHardwareVersion
            // 
            this.labelHardwareVersion.AutoSize = true;
            this.labelHardwareVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelHardwareVersion.Location = new System.Drawing.Point(6, 95);
            this.labelHardwareVersion.Name = "labelHardwareVersion";
            this.labelHardwareVersion.Size = new System.Drawing.Size(162, 20);
            this.labelHardwareVersion.TabIndex = 33;
            this.labelHardwareVersion.Text = "Versión de Hardware:";
            // 
            // labelSerialNumberRead
            // 
            this.labelSerialNumberRead.AutoSize = true;
            this.labelSerialNumberRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSerialNumberRead.Location = new System.Drawing.Point(174, 75);
            this.labelSerialNumberRead.Name = "labelSerialNumberRead";
            this.labelSerialNumberRead.Size = new System.Drawing.Size(25, 20);
            this.labelSerialNumberRead.TabIndex = 32;
            this.labelSerialNumberRead.Text = "    ";
            // 
            // labelModelRead
            // 
            this.labelModelRead.AutoSize = true;
            this.labelModelRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelModelRead.Location = new System.Drawing.Point(174, 55);
            this.labelModelRead.Name = "labelModelRead";
            this.labelModelRead.Size = new System.Drawing.Size(25, 20);
            this.labelModelRead.TabIndex = 31;
            this.labelModelRead.Text = "    ";
            // 
            // labelManufacturerIDRead
            // 
            this.labelManufacturerIDRead.AutoSize = true;
            this.labelManufacturerIDRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelManufacturerIDRead.Location = new System.Drawing.Point(174, 35);
            this.labelManufacturerIDRead.Name = "labelManufacturerIDRead";
            this.labelManufacturerIDRead.Size = new System.Drawing.Size(25, 20);
            this.labelManufacturerIDRead.TabIndex = 30;
            this.labelManufacturerIDRead.Text = "    ";
            // 
            // labelLabelRead
            // 
            this.labelLabelRead.AutoSize = true;
            this.labelLabelRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelLabelRead.Location = new System.Drawing.Point(174, 15);
            this.labelLabelRead.Name = "labelLabelRead";
            this.labelLabelRead.Size = new System.Drawing.Size(25, 20);
            this.labelLabelRead.TabIndex = 29;
            this.labelLabelRead.Text = "    ";
            // 
            // labelSerialNumber
            // 
            this.labelSerialNumber.AutoSize = true;
            this.labelSerialNumber.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSerialNumber.Location = new System.Drawing.Point(6, 75);
            this.labelSerialNumber.Name = "labelSerialNumber";
            this.labelSerialNumber.Size = new System.Drawing.Size(132, 20);
            this.labelSerialNumber.TabIndex = 28;
            this.labelSerialNumber.Text = "Número de Serie:";
            // 
            // labelModel
            // 
            this.labelModel.AutoSize = true;
            this.labelModel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelModel.Location = new System.Drawing.Point(6, 55);
            this.labelModel.Name = "labelModel";
            this.labelModel.Size = new System.Drawing.Size(65, 20);
            this.labelModel.TabIndex = 27;
            this.labelModel.Text = "Modelo:";
            // 
            // labelManufacturerID
            // 
            this.labelManufacturerID.AutoSize = true;
            this.labelManufacturerID.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelManufacturerID.Location = new System.Drawing.Point(6, 35);
            this.labelManufacturerID.Name = "labelManufacturerID";
            this.labelManufacturerID.Size = new System.Drawing.Size(89, 20);
            this.labelManufacturerID.TabIndex = 26;
            this.labelManufacturerID.Text = "Fabricante:";
            // 
            // labelLabel
            // 
            this.labelLabel.AutoSize = true;
            this.labelLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelLabel.Location = new System.Drawing.Point(6, 15);
            this.labelLabel.Name = "labelLabel";
            this.labelLabel.Size = new System.Drawing.Size(73, 20);
            this.labelLabel.TabIndex = 25;
            this.labelLabel.Text = "Etiqueta:";
            // 
            // labelNoCardPresent
            // 
            this.labelNoCardPresent.AutoSize = true;
            this.labelNoCardPresent.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F,
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelNoCardPresent.Location = new System.Drawing.Point(52, 130);
            this.labelNoCardPresent.Name = "labelNoCardPresent";
            this.labelNoCardPresent.Size = new System.Drawing.Size(237, 32);
            this.labelNoCardPresent.TabIndex = 2;
            // Shown over the tab control whenever no usable card is present.
            this.labelNoCardPresent.Text = "No hay ninguna BRIVIVIA presente.\r\nInserte una BRIVIVIA para continuar...";
            // 
            // menuStripBarraDeHerramientas
            // 
            this.menuStripBarraDeHerramientas.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.herramientasToolStripMenuItem,
            this.ayudaToolStripMenuItem});
            this.menuStripBarraDeHerramientas.Location = new System.Drawing.Point(0, 0);
            this.menuStripBarraDeHerramientas.Name = "menuStripBarraDeHerramientas";
            this.menuStripBarraDeHerramientas.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.menuStripBarraDeHerramientas.Size = new System.Drawing.Size(488, 24);
            this.menuStripBarraDeHerramientas.TabIndex = 3;
            this.menuStripBarraDeHerramientas.Text = "menuStripBarraDeHerramientas";
            this.menuStripBarraDeHerramientas.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.menuStripBarraDeHerramientas_ItemClicked);
            // 
            // herramientasToolStripMenuItem
            // 
            this.herramientasToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.actualizarToolStripMenuItem,
            this.listadoDeLectoresToolStripMenuItem});
            this.herramientasToolStripMenuItem.Name = "herramientasToolStripMenuItem";
            this.herramientasToolStripMenuItem.Size = new System.Drawing.Size(83, 20);
            this.herramientasToolStripMenuItem.Text = "Herramientas";
            // 
            // actualizarToolStripMenuItem
            // 
            this.actualizarToolStripMenuItem.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.updateIcon;
            this.actualizarToolStripMenuItem.Name = "actualizarToolStripMenuItem";
            this.actualizarToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
            this.actualizarToolStripMenuItem.Text = "Buscar actualizaciones";
            this.actualizarToolStripMenuItem.Click += new System.EventHandler(this.actualizarToolStripMenuItem_Click);
            // 
            // listadoDeLectoresToolStripMenuItem
            // 
            this.listadoDeLectoresToolStripMenuItem.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.readerIconSmall;
            this.listadoDeLectoresToolStripMenuItem.Name = "listadoDeLectoresToolStripMenuItem";
            this.listadoDeLectoresToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
            this.listadoDeLectoresToolStripMenuItem.Text = "Listado de lectores";
            this.listadoDeLectoresToolStripMenuItem.Click += new System.EventHandler(this.listadoDeLectoresToolStripMenuItem_Click);
            // 
            // ayudaToolStripMenuItem
            // 
            this.ayudaToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.manualDeUsoToolStripMenuItem,
            this.acercaDeToolStripMenuItem});
            this.ayudaToolStripMenuItem.Name = "ayudaToolStripMenuItem";
            this.ayudaToolStripMenuItem.Size = new System.Drawing.Size(50, 20);
            this.ayudaToolStripMenuItem.Text = "Ayuda";
            // 
            // manualDeUsoToolStripMenuItem
            // 
            this.manualDeUsoToolStripMenuItem.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.helpIcon;
            this.manualDeUsoToolStripMenuItem.Name = "manualDeUsoToolStripMenuItem";
            this.manualDeUsoToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
            this.manualDeUsoToolStripMenuItem.Text = "Manual de Uso";
            this.manualDeUsoToolStripMenuItem.Click += new System.EventHandler(this.manualDeUsoToolStripMenuItem_Click);
            // 
            // acercaDeToolStripMenuItem
            // 
            this.acercaDeToolStripMenuItem.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.aboutIcon;
            this.acercaDeToolStripMenuItem.Name = "acercaDeToolStripMenuItem";
            this.acercaDeToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
            this.acercaDeToolStripMenuItem.Text = "Acerca de...";
            this.acercaDeToolStripMenuItem.Click += new System.EventHandler(this.acercaDeToolStripMenuItem_Click);
            // 
            // BRIVIVIAManagerLiteGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(488, 294);
            // labelNoCardPresent is added before the tab control. Which of the two shows on top is
            // then decided at run time by BringToFront or SendToBack.
            this.Controls.Add(this.labelNoCardPresent);
            this.Controls.Add(this.tabControlPestañas);
            this.Controls.Add(this.menuStripBarraDeHerramientas);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStripBarraDeHerramientas;
            this.MaximizeBox = false;
            // Equal minimum and maximum sizes, plus the disabled maximize box, fix the window at
            // one size.
            this.MaximumSize = new System.Drawing.Size(496, 328);
            this.MinimumSize = new System.Drawing.Size(496, 328);
            this.Name = "BRIVIVIAManagerLiteGUI";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Administrador de BRIVIVIA";
            // These handlers make up the tray behaviour: Load starts minimized, minimizing hides
            // the window, and a close by the user is turned into a hide.
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BRIVIVIAManagerLiteGUI_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.BRIVIVIAManagerLiteGUI_FormClosed);
            this.Load += new System.EventHandler(this.BRIVIVIAManagerLiteGUI_Load);
            this.Resize += new System.EventHandler(this.BRIVIVIAManagerLiteGUI_Resize);
            this.tabControlPestañas.ResumeLayout(false);
            this.tabPageClavesYCertificados.ResumeLayout(false);
            this.tabPageAdministracionDePIN.ResumeLayout(false);
            this.tabPageAdministracionDePIN.PerformLayout();
            this.tabPageDatosBRIVIVIA.ResumeLayout(false);
            this.tabPageDatosBRIVIVIA.PerformLayout();
            this.menuStripBarraDeHerramientas.ResumeLayout(false);
            this.menuStripBarraDeHerramientas.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /// <summary>
        /// Returns true only when the first character is a space; null or zero-length input gives
        /// false. Example: " 1234" gives true and "1234 " gives false. The PIN display uses it to
        /// add a warning about a leading space to the shown PIN.
        /// </summary>
        public static Boolean espacioInicio(String value)
        {
            if (value !=null && value.Length!=0)
            {
                String a = value.Substring(0,1);
                if(" ".Equals(a))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mirror of espacioInicio for the last character. Example: "1234 " takes Substring(4, 1),
        /// which is a space, so it returns true. Null or zero-length input gives false.
        /// </summary>
        public static Boolean espacioFinal(String value)
        {
            if (value != null && value.Length != 0)
            {
                String a = value.Substring(value.Length - 1, 1);
                if (" ".Equals(a))
                {
                    return true;
                }
            }
            return false;
        }
    

        /// <summary>
        /// Builds the tray icon, tooltips, image lists and both context menus, then starts with the
        /// card tabs disabled and the no-card label in front. No PKCS#11 work happens here; that
        /// begins in Load.
        /// </summary>
        public BRIVIVIAManagerLiteGUI ()
        {
            InitializeComponent ();


            // form Objects    
            this.systemTrayNotifyIcon                = new System.Windows.Forms.NotifyIcon();
            systemTrayNotifyIcon.Text = "Administrador de BRIVIVIA";
            // The tray icon starts with the removed-card image. Each icon in this class is built
            // at the inserted image's size, so every state icon has the same dimensions.
            systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                    CIPElogoSysTrayRemoved
                    , global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);
            this.systemTrayNotifyIcon.DoubleClick += new System.EventHandler (this.systemTrayNotifyIcon_DoubleClick);
            this.systemTrayNotifyIcon.BalloonTipClicked += new System.EventHandler (this.systemTrayNotifyIcon_BalloonTipClicked);

            briviviaMonitor                              = null;
            readerMonitor                            = null;
            briviviaPresent                              = false;
            certificates                             = new X509Certificate2Collection ();
            loginPINDialog                           = null;
            changeUserPIN                            = null;
            rsaPrivateKeyGUI                         = null;
            saveFileDlg                              = null;

            toolTipBRIVIVIAManagerDoc                    = new ToolTip();
            toolTipBRIVIVIAManagerDoc.AutoPopDelay       = 5000;
            toolTipBRIVIVIAManagerDoc.InitialDelay       = 1000;
            toolTipBRIVIVIAManagerDoc.ReshowDelay        = 500;
            toolTipBRIVIVIAManagerDoc.ShowAlways         = true;
            toolTipBRIVIVIAManagerDoc.SetToolTip ( listViewCertificados                    , "En este cuadro se muestran los certificados de clave pública presentes en la tarjeta");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( labelLabelRead                          , "Etiqueta de la BRIVIVIA");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( labelManufacturerIDRead                 , "Fabricante de la tarjeta inteligente");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( labelModelRead                          , "Modelo de tarjeta inteligente");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( labelSerialNumberRead                   , "Número de Serie de la BRIVIVIA");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( labelHardwareVersionRead                , "Versión del hardware de la tarjeta inteligente");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( labelFirmwareVersionRead                , "Versión del firmware de la tarjeta inteligente");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( Limpiar, "Elimina las claves privadas que no se \nencuentran asociadas a ningún certificado.");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( labelFreeMemoryRead                     , "Memoria libre (disponible) en bytes de la tarjeta");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( checkBoxTokenInitialized                , "Indica si la BRIVIVIA fue correctamente inicializada");
            toolTipBRIVIVIAManagerDoc.SetToolTip ( checkBoxUserPINInitialized              , "Indica si el PIN del habitante fue correctamente inicializado");

            // In both image lists the certificate icon is image index 0, and refreshListView
            // creates every item with that index.
            ImageList SysTrayCertificateLargeImageList  = new ImageList();
            SysTrayCertificateLargeImageList.ImageSize  = new Size(48, 36);
            SysTrayCertificateLargeImageList.Images.Add(global::AdministradorDeBRIVIVIA.Properties.Resources.largeCertificateIcon);

            ImageList SysTrayCertificateSmallImageList  = new ImageList();
            SysTrayCertificateSmallImageList.ImageSize  = new Size(18, 16);
            SysTrayCertificateSmallImageList.Images.Add(global::AdministradorDeBRIVIVIA.Properties.Resources.certificateIcon);
            
            this.listViewCertificados.LargeImageList    = SysTrayCertificateLargeImageList;
            this.listViewCertificados.SmallImageList    = SysTrayCertificateSmallImageList;

            // The certificate context menu's items act on publicCertificateMenuStrip.Tag.
            // publicCertificateMenuStrip_Opened sets that tag from the selected list item each
            // time the menu opens.
            this.publicCertificateMenuStrip                = new ContextMenuStrip ();
            ToolStripMenuItem       viewMenuItem           = new ToolStripMenuItem ("Ver"               , global::AdministradorDeBRIVIVIA.Properties.Resources.viewIcon);
            ToolStripMenuItem       exportMenuItem         = new ToolStripMenuItem ("Exportar"          , global::AdministradorDeBRIVIVIA.Properties.Resources.exportIcon);
            ToolStripMenuItem       eraseMenuItem          = new ToolStripMenuItem ("Eliminar"          , global::AdministradorDeBRIVIVIA.Properties.Resources.deleteIcon);
            ToolStripMenuItem       keyInfoMenuItem        = new ToolStripMenuItem ("Clave Privada"     , global::AdministradorDeBRIVIVIA.Properties.Resources.keyInfoIcon);
            viewMenuItem.Click      += new EventHandler (this.viewCertificateEventHandler);
            exportMenuItem.Click    += new EventHandler (this.exportCertificateEventHandler);
            eraseMenuItem.Click     += new EventHandler(this.deleteCertificateEventHandler);
            keyInfoMenuItem.Click   += new EventHandler (this.propertiesKeyEventHandler);

            this.publicCertificateMenuStrip.Items.Add (viewMenuItem);
            this.publicCertificateMenuStrip.Items.Add (exportMenuItem);
            this.publicCertificateMenuStrip.Items.Add(eraseMenuItem);
            this.publicCertificateMenuStrip.Items.Add (keyInfoMenuItem);
            this.publicCertificateMenuStrip.Opened += new System.EventHandler (this.publicCertificateMenuStrip_Opened);


            // Tray menu: Restaurar shows the window, the update item calls lookForUpdates with
            // messages turned on, and Cerrar resets the card state before Application.Exit.
            this.systemTrayMenuStrip                = new ContextMenuStrip ();
            ToolStripMenuItem       restoreMenuItem = new ToolStripMenuItem ("Restaurar"                , global::AdministradorDeBRIVIVIA.Properties.Resources.restoreIcon);
            ToolStripMenuItem       lookForUpdates  = new ToolStripMenuItem ("Buscar actualizaciones"   , global::AdministradorDeBRIVIVIA.Properties.Resources.updateIcon);
            ToolStripMenuItem       closeMenuItem   = new ToolStripMenuItem ("Cerrar"                   , global::AdministradorDeBRIVIVIA.Properties.Resources.closeIcon);
                     restoreMenuItem.Click   += new EventHandler (this.tsiSysTrayRestore_Click);
                     lookForUpdates.Click    += new EventHandler(this.tsiSysTrayUpdate_Click);
                     closeMenuItem.Click     += new EventHandler (this.tsiSysTrayClose_Click);

            this.systemTrayMenuStrip.Items.Add (restoreMenuItem);
            this.systemTrayMenuStrip.Items.Add(lookForUpdates);
            this.systemTrayMenuStrip.Items.Add (closeMenuItem);

            this.systemTrayNotifyIcon.ContextMenuStrip = this.systemTrayMenuStrip;
            // The tray icon is made visible here and hidden again only during a close that the
            // user did not start, in FormClosing.
            this.systemTrayNotifyIcon.Visible = true;

            this.certificatesPKCS11              = new List <X509PublicKeyCertificate>();

            // Until a card is read, the certificate tab is selected, the tab control and its
            // buttons are disabled, and the no-card label covers them.
            this.tabControlPestañas.SelectedTab   = this.tabPageClavesYCertificados;
            this.tabControlPestañas.Enabled       = false;
            this.buttonVer.Enabled                = false;
            this.buttonExportar.Enabled           = false;
            this.buttonActualizar.Enabled         = false;
            this.tabControlPestañas.Enabled       = false;
            this.labelNoCardPresent.BringToFront ();

            // The DorvoVel object is created up front because the PIN display error path reads
            // retry counters from it.
            brivivia = new BRIVIVIA();
        }
       
        /// <summary>
        /// Starts minimized, loads and initializes the PKCS#11 module, makes sure a reader has been
        /// chosen, reads its name and starts both monitors. A TokenException anywhere in these
        /// steps closes and disposes the form.
        /// </summary>
        private void BRIVIVIAManagerLiteGUI_Load (object sender, EventArgs e)
        {
            this.initializing   = true;
            this.WindowState    = FormWindowState.Minimized;

            try {
                // Initialize must succeed before any monitor or dialog uses cryptoki.
                // cryptokiInitialized records that FormClosing may call Finalize_ later.
                this.cryptoki = pkcsharp11.Module.GetInstance ("asepkcs.dll");
                this.cryptoki.Initialize ();
                this.cryptokiInitialized = true;

                // When name.data does not exist in the per-user application data folder, the
                // reader selection dialog is shown first. The file is read right after this block.
                if (!File.Exists(Application.LocalUserAppDataPath + "\\name.data"))
                {
                    SelectDisp Disp = new SelectDisp(cryptoki);
                    Disp.ShowDialog();
                }

                StreamReader sr = new System.IO.StreamReader(Application.LocalUserAppDataPath + "\\name.data");
                ReaderName = sr.ReadToEnd();
                sr.Close();

                // The reader monitor starts before the card monitor. Both monitors' handlers only
                // pass their data on to the UI thread.
                readerMonitor                   = new ReaderMonitor (cryptoki);
                readerMonitor.ReaderInserted    += new ReaderInsertedEvent (readerMonitor_ReaderInserted);
                readerMonitor.ReaderRemoved     += new ReaderRemovedEvent (readerMonitor_ReaderRemoved);
                readerMonitor.Start ();



                briviviaMonitor                     = new BRIVIVIAMonitor (this.cryptoki);
                briviviaMonitor.CardInserted        += new CardInsertedEvent (this.briviviaMonitor_CardInserted);
                briviviaMonitor.CardRemoved         += new CardRemovedEvent (this.briviviaMonitor_CardRemoved);
                briviviaMonitor.Start ();

            } catch (TokenException ex) {
                // CKR_GENERAL_ERROR is reported with a hint about missing reader drivers; any
                // other code shows the library's message. In both cases the form is closed and
                // disposed from inside Load.
                String showMsg = ex.Message;
                if(ex.ErrorCode == CKR.CKR_GENERAL_ERROR)
                {
                    showMsg = "Error Genérico.\nEs probable que no tenga instalado los drivers de ningún lector de tarjetas inteligentes.\nDe ser así, instale los drivers de su lector de tarjetas para continuar.";
                }
                MessageBox.Show (showMsg + "\nEl programa se cerrará.", "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close ();
                this.Dispose ();
            }
        }
       
       
        /// <summary>
        /// Runs on the tab control's VisibleChanged. The first time, while initializing is still
        /// true, it hides the form and clears the flag, so the application lives in the tray from
        /// startup without flashing a window.
        /// </summary>
        void BRIVIVIAManagerLiteGUI_VisibleChanged (object sender, EventArgs e)
        {
            if (this.initializing) {
                this.Hide ();
                this.initializing   = false;
            }
        }
       
       
        /// <summary>
        /// Minimizing hides the window, so it leaves the taskbar and can be reached again only
        /// through the tray icon.
        /// </summary>
        void BRIVIVIAManagerLiteGUI_Resize (object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized) {
                this.Hide ();
            }
        }
       
       
        /// <summary>
        /// A close started by the user, such as the title-bar button, is cancelled and becomes a
        /// hide to the tray. Any other reason, such as Application.Exit from the tray menu or the
        /// update check, or a system shutdown, runs the cleanup. Any exception during these steps
        /// is shown in a message box.
        /// </summary>
        void BRIVIVIAManagerLiteGUI_FormClosing (object sender, FormClosingEventArgs e)
        {
            try {               
                if (e.CloseReason != System.Windows.Forms.CloseReason.UserClosing)
                {
                    // Cleanup order: the card's certificates leave the personal store, both
                    // monitors stop, and only then is the module finalized, so no monitor is still
                    // polling it.
                    removeCertificatesOpenedFromStore();
                    if (this.briviviaMonitor != null)
                        this.briviviaMonitor.Stop ();
                
                    if (this.readerMonitor != null)
                        this.readerMonitor.Stop ();

                    if (this.cryptokiInitialized) 
                        this.cryptoki.Finalize_ ();

                    this.systemTrayNotifyIcon.Visible = false;

                } 
                else
                {
                    e.Cancel = true;
                    WindowState = System.Windows.Forms.FormWindowState.Minimized;
                    this.Hide();
                }
            
            } catch (Exception ex) {
                MessageBox.Show (ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void BRIVIVIAManagerLiteGUI_FormClosed (object sender, FormClosedEventArgs e)
        {
        }


        /// <summary>
        /// Monitor callback; it only hands the checked slot list to the thread-safe wrapper.
        /// </summary>
        private void readerMonitor_ReaderInserted (Object sender, ReaderStatusEventArgs e)
        {
            safeUpdateGUIOnReaderInserted (e.CheckedList);
        }

        /// <summary>
        /// Invoke runs the update synchronously on the UI thread, so the monitor's thread waits
        /// until the GUI has been updated.
        /// </summary>
        private void safeUpdateGUIOnReaderInserted (List <Slot> slotListInserted)
        {
            if (this.InvokeRequired) {
                this.Invoke (new updateGUIOnReaderInsertedCallback (this.updateGUIOnReaderInserted), new Object [] {slotListInserted});
            } else {
                this.updateGUIOnReaderInserted (slotListInserted);
            }
        }

        /// <summary>
        /// Passes the new slot list to the card monitor only while the reader monitor reports a
        /// connected reader. It then shows an information balloon naming the description of the
        /// last slot in the list.
        /// </summary>
        private void updateGUIOnReaderInserted (List <Slot> CheckedSlotList)
        {
            if (readerMonitor.readerConnected)
            {
                briviviaMonitor.UpdateBRIVIVIAMonitor (CheckedSlotList);                           
            }
            
            // Notify to user.
            systemTrayNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            systemTrayNotifyIcon.BalloonTipTitle = "Conexión de Lector de Tarjetas Inteligentes";
            string msg = "Se ha insertado el lector de tarjetas Inteligentes: " + CheckedSlotList[CheckedSlotList.Count - 1].SlotInfo.SlotDescription;
            systemTrayNotifyIcon.BalloonTipText = msg;
            // The argument is a timeout in milliseconds. Windows applies its own minimum and
            // maximum display times, so a value of 1 still shows the balloon.
            systemTrayNotifyIcon.ShowBalloonTip(1);
        }

        private void readerMonitor_ReaderRemoved (Object sender, ReaderStatusEventArgs e)
        {
            safeUpdateGUIOnReaderRemoved (e.CheckedList);
        }

        private void safeUpdateGUIOnReaderRemoved (List <Slot> CheckedSlotList)
        {
            if (this.InvokeRequired) {
                this.Invoke (new updateGUIOnReaderRemovedCallback (this.updateGUIOnReaderRemoved), new Object [] {CheckedSlotList});
            }
            else {
                this.updateGUIOnReaderRemoved (CheckedSlotList);
            }
        }

        /// <summary>
        /// Refreshes the card monitor's list first, then resets the GUI. Both branches end in
        /// updateGUINoCardPresent because updateGUIMoreCardPresent only calls it. Finally it shows
        /// the removed icon and a warning balloon.
        /// </summary>
        private void updateGUIOnReaderRemoved (List <pkcsharp11.Slot> CheckedSlotList)
        {
            briviviaMonitor.UpdateBRIVIVIAMonitor (CheckedSlotList);
            
            if (briviviaMonitor.GetBRIVIVIAListSize () == 0)
            {
                updateGUINoCardPresent();
            }
            else
            {
                updateGUIMoreCardPresent();
            }

            // Notify to user.
            systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                    CIPElogoSysTrayRemoved
                    , global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);
            systemTrayNotifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
            systemTrayNotifyIcon.BalloonTipTitle = "Desconexión de Lector de Tarjetas Inteligentes";
            string msg = "Se ha extraído el lector de tarjetas Inteligentes.";
            systemTrayNotifyIcon.BalloonTipText = msg;
            systemTrayNotifyIcon.ShowBalloonTip(1);
        }

        /// <summary>
        /// Determina si la BRIVIVIA que acaba de ser insertada es la misma de la última vez.
        /// </summary>
        private Boolean esLaMismaBRIVIVIA()
        {
            // Compares only the first serial of the current card against every previous serial,
            // and returns false when either list is null or empty. Example: current [A, B] and
            // previous [B, A] give true, because A is found; an empty current list gives false.
            if (this.currentsSerials!= null && this.currentsSerials.Count>0)
            {
                String SerialActual = this.currentsSerials.ElementAt(0);
              
                
                if (this.previousSerials != null && this.previousSerials.Count > 0)
                {
                    foreach (String serialPrevio in this.previousSerials)
                    {
                        
                        if (serialPrevio.Equals(SerialActual))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Indica si el número de serie dado pertenece a alguno de los certificados de la BRIVIVIA insertada anteriormente.
        /// </summary>
        private Boolean serialEnSerialsPrevios(String serialNumber)
        {
            // Exact, case-sensitive match of one serial against each entry of previousSerials. A
            // null or empty list gives false.
            if (this.previousSerials!= null && this.previousSerials.Count>0)
            {
                foreach (String serialPrevio in this.previousSerials)
                {
                    if (serialPrevio.Equals(serialNumber))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Elimina los certificados anteriores que se encuentran almacenados en la máquina cuyo numero de serie coincida con el de
        /// la tarjeta actualmente insertada. Esto es para resolver el problema del sistema que aún almacena certificados antiguos
        /// de la BRIVIVIA incluso luego de haberla extraído.  
        /// </summary>
        private void eliminarPrevios()
        {
            // si no es la misma que se insertó la vez pasada
            if (this.previousSerials != null && this.previousSerials.Count > 0 && !esLaMismaBRIVIVIA())
            {
                // El almacén donde se han guardado los certificados de la BRIVIVIA.
                X509Store TempStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // Runs only when an earlier insertion left serials and the new card's first serial
                // is not among them. It opens the current user's personal store read-write,
                // collects every certificate whose SerialNumber equals a previous serial, and
                // removes them all with one RemoveRange call. The serial lists are filled from
                // X509Certificate2.SerialNumber, so both sides use the same hex string format.
                OpenFlags flags = OpenFlags.ReadWrite; // Para obtener y eliminar los certificados almacenados
                TempStore.Open(flags);

                // Los certificados almacenados
                X509Certificate2Collection CertificateCollection = TempStore.Certificates;
                X509Certificate2Collection resultado = new X509Certificate2Collection();

                // recorro todos los certificados
                foreach (X509Certificate2 c in CertificateCollection)
                {
                    // Si el numero de serie coincide con alguno de los previos, eliminamos
                    if (serialEnSerialsPrevios(c.SerialNumber))
                    {
                        resultado.Add(c);
                    }
                }
                TempStore.RemoveRange(resultado);
                TempStore.Close();
            }
        }

        /// <summary>
        /// Muestra el BRIVIVIA que se acaba de insertar y todos los certificados correspondientes a la misma.
        /// </summary>
        private void briviviaMonitor_CardInserted (Object sender, CardStatusEventArgs e) 
        {
            // When called off the UI thread, the handler re-invokes itself and returns, so every
            // later step runs on the UI thread. Order matters: the card must be read, which fills
            // currentsSerials, before eliminarPrevios compares serials, and previousSerials is
            // overwritten only after that.
            if (this.InvokeRequired) {
                this.Invoke (new CardInsertedEvent (this.briviviaMonitor_CardInserted), new Object [] {sender, e});
                return;
            }
            // Luego de insertada, muestra el mensaje "Leyendo BRIVIVIA..."
            systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                    CIPElogoSysTrayRemoved
                    , global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);
            systemTrayNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            systemTrayNotifyIcon.BalloonTipTitle = "Inserción de BRIVIVIA";
            string msg = "Leyendo BRIVIVIA... No retire la tarjeta hasta que el proceso de carga de certificados haya finalizado.";
            systemTrayNotifyIcon.BalloonTipText = msg;
            // This first balloon appears before the card is read. updateGUIOnCardInserted then
            // replaces the icon and may show a second balloon.
            systemTrayNotifyIcon.ShowBalloonTip(1);
               
            // Already on the UI thread here, so the wrapper calls updateGUIOnCardInserted
            // directly. That call replaces currentsSerials before the purge below.
            safeUpdateGUIOnCardInserted (e.slot);

            // eliminar certificados que hayan quedado previos si es que alguno tiene el mismo numero de serie que la tarjeta actualmente insertada
            eliminarPrevios();
            // guardamos la inserción actual con éste campo que acaba de ser creado.
            previousSerials = currentsSerials;
        }

        private void safeUpdateGUIOnCardInserted (Slot SlotInserted)
        {
            if (this.InvokeRequired) {
                this.Invoke (new updateGUIOnCardInsertedCallback (this.updateGUIOnCardInserted), new Object [] {SlotInserted});
            } else {
                this.updateGUIOnCardInserted (SlotInserted);
            }
        }

        /// <summary>
        /// Reads token info into the labels, derives the PIN retry estimate, opens a session, loads
        /// certificates into the list and the store, and enables the tabs. On any exception it
        /// disables the tabs and brings the no-card label back. The error goes to a message box
        /// when the window is visible, or to a balloon when it is hidden.
        /// </summary>
        private void updateGUIOnCardInserted (Slot SlotInserted)
        {
            try {
                Token token = SlotInserted.Token;
                this.slot   = SlotInserted;
                this.token  = token;
                // Set before any token call, and none of the catch blocks reset it, so a balloon
                // click can still restore the window after a read error.
                briviviaPresent = true;
                
                if  (this.slot.SlotInfo.IsTokenPresent) {
                    this.labelLabelRead.Text                            = this.token.TokenInfo.Label;
                    this.labelManufacturerIDRead.Text                   = this.token.TokenInfo.ManufacturerID;
                    this.labelModelRead.Text                            = this.token.TokenInfo.Model;
                    this.labelSerialNumberRead.Text                     = this.token.TokenInfo.SerialNumber;
                    this.labelHardwareVersionRead.Text                  = ""+this.token.TokenInfo.HardwareVersion;
                    this.labelFirmwareVersionRead.Text                  = ""+this.token.TokenInfo.FirmwareVersion;
                    // FreePublicMemory is shown as a raw number followed by the word Bytes; the
                    // Actualizar and cleanup actions update this label again.
                    this.labelFreeMemoryRead.Text                       = this.token.TokenInfo.FreePublicMemory +" Bytes";
                    this.checkBoxUserPINInitialized.Checked             = this.token.TokenInfo.UserPinInitialized;
                    this.checkBoxTokenInitialized.Checked               = this.token.TokenInfo.TokenInitialized;
                   
                    // A token that is not marked initialized is treated as fatal. The thrown
                    // Exception reaches the general catch, which appends the token details
                    // gathered there.
                    if (!this.token.TokenInfo.TokenInitialized)
                    {
                        throw new Exception ("BRIVIVIA no inicializada.\nDado que este error es grave se le sugiere que recurra al Centro de Emisión más cercano.");
                    }
                }

                // Retry estimate, checked in this order: locked or must-change gives 0, final try
                // gives 1, a counter that is not low gives MAX_USER_RETRIES (10). A low counter
                // that is not the final try, or no token, gives null. Example: UserPinCountLow
                // true and UserPinFinalTry false ends at null.
                if (this.slot.SlotInfo.IsTokenPresent && 
                    (this.token.TokenInfo.UserPinLocked || this.token.TokenInfo.UserPinToBeChanged)) {
                    this.numberOfUserPINRetries     = 0;
                    
                } else if (this.slot.SlotInfo.IsTokenPresent && this.token.TokenInfo.UserPinFinalTry) {
                    this.numberOfUserPINRetries     = 1;
                    
                } else if (this.slot.SlotInfo.IsTokenPresent && !this.token.TokenInfo.UserPinCountLow) {
                    this.numberOfUserPINRetries     = BRIVIVIAManagerLiteGUI.MAX_USER_RETRIES;
                    
                } else {
                    this.numberOfUserPINRetries     = null;
                }
                
                if(this.slot.SlotInfo.IsTokenPresent)
                {
                // The session opened here is the one every later search, login and destroy uses,
                // until updateGUINoCardPresent drops it.
                this.session                = this.token.OpenSession(false);
                // Order: the search fills certificates and currentsSerials, the store copy uses
                // that collection, and the list view is rebuilt from certificatesPKCS11.
                buscarCertificados();
                addCertificatesOpenedToStore();
                this.refreshListView();

                this.tabControlPestañas.Enabled     = true;
                // Sending the label back uncovers the now enabled tab control.
                this.labelNoCardPresent.SendToBack();
                }
                
                // Notify to user.
                if  (this.slot.SlotInfo.IsTokenPresent) {

                    systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                            CIPElogoSysTrayInserted,
                            global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);
                    if (!this.Visible) {
                        systemTrayNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                        systemTrayNotifyIcon.BalloonTipTitle = "Inserción de BRIVIVIA";
                        String msg = "Se ha insertado la BRIVIVIA: "+this.labelLabelRead.Text;
                        // Example balloon text: with 2 certificates it adds "La misma posee 2
                        // certificados.", with 1 it uses the singular, and with 0 it adds no count
                        // line.
                        if (certificates.Count > 0)
                        {
                            msg = msg + "\nLa misma posee " + certificates.Count;
                            if (certificates.Count == 1)
                            {
                                msg += " certificado.";
                            }
                            if (certificates.Count > 1)
                            {
                                msg += " certificados.";
                            }
                        }
                        msg += "\nHaga click en este globo para abrir el Administrador de BRIVIVIA.";
                        systemTrayNotifyIcon.BalloonTipText = msg;
                        systemTrayNotifyIcon.ShowBalloonTip(1);
                    }
                }
                else {
                    // A slot without a token present gets the error icon and, when the window is
                    // hidden, a short error balloon. The tabs stay as they were.
                    systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                            CIPElogoSysTrayError,
                            global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);
                    if (!this.Visible) {
                        systemTrayNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                        systemTrayNotifyIcon.BalloonTipTitle = "Inserción de BRIVIVIA";
                        String msg = "ERROR: ";
                        msg += "\nHaga click en este globo para abrir el Administrador de BRIVIVIA.";                 
                        systemTrayNotifyIcon.BalloonTipText = msg;
                        systemTrayNotifyIcon.ShowBalloonTip(1);
                    }
                }
            } catch (TokenException ex) {
                String token_data_msg = "\n\nInformación extra de BRIVIVIA insertada:\n";
                // An unrecognized token gets a fixed error balloon, plus a message box when the
                // window is visible. Any other TokenException lists whatever token fields can be
                // read.
                if (ex.ErrorCode == CKR.CKR_TOKEN_NOT_RECOGNIZED)
                {
                    systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                            CIPElogoSysTrayError,
                            global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);
                    systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                            CIPElogoSysTrayError,
                            global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);
                    systemTrayNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                    systemTrayNotifyIcon.BalloonTipTitle = "Inserción de BRIVIVIA";
                    systemTrayNotifyIcon.BalloonTipText = "Error al leer BRIVIVIA... Verifique su tarjeta, si sigue obteniendo este mensaje diríjase a un Centro de Emisión.";
                    systemTrayNotifyIcon.ShowBalloonTip(1);
                    if (this.Visible) {
                        MessageBox.Show("Error al leer BRIVIVIA... Verifique su tarjeta, si sigue obteniendo este mensaje diríjase a un Centro de Emisión.", "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Both error branches leave the GUI in the no-card layout, although
                    // briviviaPresent, slot and token keep their values.
                    this.tabControlPestañas.SelectedTab = this.tabPageClavesYCertificados;
                    this.tabControlPestañas.Enabled     = false;
                    labelNoCardPresent.BringToFront();
                }
                else
                {
                    // Each field is appended only when it is non-null. Free memory is appended
                    // only when it is neither long.MinValue nor long.MaxValue, so values the token
                    // does not supply are left out of the details.
                    if (this.slot.SlotInfo.IsTokenPresent && this.token.TokenInfo != null)
                    {
                        if (this.token.TokenInfo.Label != null)
                        {
                            token_data_msg += this.labelLabel.Text + " " + this.token.TokenInfo.Label + "\n";
                        }
                        if (this.token.TokenInfo.ManufacturerID != null)
                        {
                            token_data_msg += this.labelManufacturerID.Text + " " + this.token.TokenInfo.ManufacturerID + "\n";
                        }
                        if (this.token.TokenInfo.Model != null)
                        {
                            token_data_msg += this.labelModel.Text + " " + this.token.TokenInfo.Model + "\n";
                        }
                        if (this.token.TokenInfo.SerialNumber != null)
                        {
                            token_data_msg += this.labelSerialNumber.Text + " " + this.token.TokenInfo.SerialNumber + "\n";
                        }
                        if (this.token.TokenInfo.HardwareVersion != null)
                        {
                            token_data_msg += this.labelHardwareVersion.Text + " " + this.token.TokenInfo.HardwareVersion + "\n";
                        }
                        if (this.token.TokenInfo.FirmwareVersion != null)
                        {
                            token_data_msg += this.labelFirmwareVersion.Text + " " + this.token.TokenInfo.FirmwareVersion + "\n";
                        }
                        if (this.token.TokenInfo.FreePublicMemory != long.MinValue && this.token.TokenInfo.FreePublicMemory != long.MaxValue)
                        {
                            token_data_msg += this.labelFreeMemory.Text + " " + this.token.TokenInfo.FreePublicMemory + " Bytes\n";
                        }
                    }
                    if (this.Visible)
                    {
                        // The visible window gets the full message with token details. A hidden
                        // window gets only ex.Message in the balloon.
                        MessageBox.Show(ex.Message + token_data_msg, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        systemTrayNotifyIcon.BalloonTipIcon = ToolTipIcon.Error;
                        systemTrayNotifyIcon.BalloonTipTitle = "Error";
                        systemTrayNotifyIcon.BalloonTipText = ex.Message;
                        systemTrayNotifyIcon.ShowBalloonTip(1);
                    }
                    this.tabControlPestañas.SelectedTab = this.tabPageClavesYCertificados;
                    this.tabControlPestañas.Enabled     = false;
                    labelNoCardPresent.BringToFront();
                }

            } catch (Exception ex) {
                String token_data_msg = "\n\nInformación extra de BRIVIVIA insertada:\n";

                // Builds the same detail list as the TokenException branch, read from this.token's
                // info.
                if (this.token.TokenInfo != null)
                {
                    if (this.token.TokenInfo.Label != null)
                    {
                        token_data_msg += this.labelLabel.Text + " " + this.token.TokenInfo.Label + "\n";
                    }
                    if (this.token.TokenInfo.ManufacturerID != null)
                    {
                        token_data_msg += this.labelManufacturerID.Text + " " + this.token.TokenInfo.ManufacturerID + "\n";
                    }
                    if (this.token.TokenInfo.Model != null)
                    {
                        token_data_msg += this.labelModel.Text + " " + this.token.TokenInfo.Model + "\n";
                    }
                    if (this.token.TokenInfo.SerialNumber != null)
                    {
                        token_data_msg += this.labelSerialNumber.Text + " " + this.token.TokenInfo.SerialNumber + "\n";
                    }
                    if (this.token.TokenInfo.HardwareVersion != null)
                    {
                        token_data_msg += this.labelHardwareVersion.Text + " " + this.token.TokenInfo.HardwareVersion + "\n";
                    }
                    if (this.token.TokenInfo.FirmwareVersion != null)
                    {
                        token_data_msg += this.labelFirmwareVersion.Text + " " + this.token.TokenInfo.FirmwareVersion + "\n";
                    }
                    if (this.token.TokenInfo.FreePublicMemory != long.MinValue && this.token.TokenInfo.FreePublicMemory != long.MaxValue)
                    {
                        token_data_msg += this.labelFreeMemory.Text + " " + this.token.TokenInfo.FreePublicMemory + " Bytes\n";
                    }
                }

                if (this.Visible)
                {
                    MessageBox.Show(ex.Message + token_data_msg, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    systemTrayNotifyIcon.BalloonTipIcon  = ToolTipIcon.Error;
                    systemTrayNotifyIcon.BalloonTipTitle = "Error";
                    systemTrayNotifyIcon.BalloonTipText  = ex.Message;
                    systemTrayNotifyIcon.ShowBalloonTip(1);
                }
                this.tabControlPestañas.SelectedTab   = this.tabPageClavesYCertificados;
                this.tabControlPestañas.Enabled       = false;
                this.labelNoCardPresent.BringToFront ();
            }
        }

        private void briviviaMonitor_CardRemoved (Object sender, CardStatusEventArgs e)
        {
            // Monitor callback; it passes the removed token on to the thread-safe wrapper.
            safeUpdateGUIOnCardRemoved (e.token);
        }

        private void safeUpdateGUIOnCardRemoved (Token tokenRemoved)
        {
            if (this.InvokeRequired) {
                this.Invoke (new updateGUIOnCardRemovedCallback (this.updateGUIOnCardRemoved), new Object [] {tokenRemoved});
            } else {
                this.updateGUIOnCardRemoved (tokenRemoved);
            }
        }

        /// <summary>
        /// Resets the GUI whatever the count of remaining cards, switches the tray to the removed
        /// icon and, only while the window is hidden, shows an extraction balloon.
        /// </summary>
        private void updateGUIOnCardRemoved (Token tokenRemoved)
        {
            if (briviviaMonitor.GetBRIVIVIAListSize () == 0)
            {
                updateGUINoCardPresent();
            }
            else
            {
                updateGUIMoreCardPresent();
            }
            
            // Notify to user.
            systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                    CIPElogoSysTrayRemoved,
                    global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);
            if (!this.Visible)
            {
                systemTrayNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                systemTrayNotifyIcon.BalloonTipTitle = "Extracción de BRIVIVIA";
                string msg = "Se ha extraído la BRIVIVIA del lector de tarjetas inteligentes." + this.labelLabelRead.Text;
                systemTrayNotifyIcon.BalloonTipText = msg;
                systemTrayNotifyIcon.ShowBalloonTip(1);
            }
        }

        /// <summary>
        /// Performs exactly the same reset as updateGUINoCardPresent; it does not read any card
        /// that is still present.
        /// </summary>
        private void updateGUIMoreCardPresent ()
        {
            updateGUINoCardPresent ();
        }
        
        /// <summary>
        /// Central reset used on card or reader removal, reader change and tray close. It clears
        /// labels, session, login state and retries, empties the list, and disables the buttons and
        /// tabs. It also disposes dialogs that still exist, removes this card's certificates from
        /// the personal store and empties certificatesPKCS11, so the next search treats every
        /// certificate as new.
        /// </summary>
        private void updateGUINoCardPresent ()
        {
            this.token                            = null;
            this.briviviaPresent                      = false;

            this.labelLabelRead.Text              = "";
            this.labelManufacturerIDRead.Text     = "";
            this.labelModelRead.Text              = "";
            this.labelSerialNumberRead.Text       = "";
            this.labelHardwareVersionRead.Text    = "";
            this.labelFirmwareVersionRead.Text    = "";
            this.labelFreeMemoryRead.Text         = "";
            this.checkBoxUserPINInitialized.Checked = false;
            this.checkBoxTokenInitialized.Checked   = false;
            this.session                          = null;
            this.numberOfUserPINRetries             = null;
            this.loggedInAsUser                     = false;

            this.listViewCertificados.Items.Clear ();

            this.buttonActualizar.Enabled = false;
            this.buttonExportar.Enabled   = false;
            this.buttonVer.Enabled        = false;
                        
            this.tabControlPestañas.SelectedTab = this.tabPageClavesYCertificados;
            this.tabControlPestañas.Enabled     = false;

            // Disposing these fields closes any PIN, key or save dialog that belonged to the card
            // being removed; the fields themselves keep the disposed objects.
            if (this.loginPINDialog        != null)
                this.loginPINDialog.Dispose ();

            if (this.changeUserPIN           != null)
                this.changeUserPIN.Dispose ();

            if (this.rsaPrivateKeyGUI   != null)
                this.rsaPrivateKeyGUI.Dispose ();

            if(this.saveFileDlg         != null)
                this.saveFileDlg.Dispose ();

            // removeCertificatesOpenedFromStore also clears the certificates collection, so after
            // these two lines both certificate lists are empty.
            this.removeCertificatesOpenedFromStore();
            this.certificatesPKCS11.Clear();

            labelNoCardPresent.BringToFront();

        }
                                
        /// <summary>
        /// Resets the card state first so its certificates leave the store. Application.Exit then
        /// raises FormClosing with a reason other than a user close, which runs the remaining
        /// cleanup.
        /// </summary>
        private void tsiSysTrayClose_Click (Object sender, EventArgs e)
        {
            updateGUINoCardPresent();
            Application.Exit ();
        }

        private void tsiSysTrayUpdate_Click(Object sender, EventArgs e)
        {
            // Manual update check: true makes lookForUpdates show its error and up-to-date
            // messages.
            lookForUpdates(true);
        }

        private void tsiSysTrayRestore_Click (Object sender, EventArgs e)
        {
            this.restore ();
        }

        private void systemTrayNotifyIcon_BalloonTipClicked (Object sender, EventArgs e)
        {
            // A balloon click opens the window only when it is hidden and a card has been
            // inserted; clicks on reader or removal balloons after a reset do nothing.
            if (!this.Visible && briviviaPresent) {                            
                this.restore ();
            }
        }

        private void systemTrayNotifyIcon_DoubleClick (Object sender, EventArgs e)
        {
            // Double-clicking the tray icon always restores the window.
            this.restore (); 
        }

        // Restore applications from systemTrayNotifyIcon.
        private void restore ()
        {
            // Shows the window in normal state. If the reader monitor's ReaderName contains that
            // fixed marker text, the reader selection dialog opens right away.
            Show ();
            WindowState = FormWindowState.Normal;

            if (this.readerMonitor.ReaderName.Contains("XXXXX"))
            {
                seleccionarDispositivo();
            }        
        }
        
        /// <summary>
        /// Static update check that can be called without a form instance. It reads a remote XML
        /// file for the latest version, the minimum supported version and two installer URLs. It
        /// then compares these with the running assembly and may open the installer URL and exit
        /// the application. When notificationsEnabled is false, errors and the up-to-date message
        /// stay silent.
        /// </summary>
        public static void lookForUpdates (Boolean notificationsEnabled)
        {
            String  UrlToGetTheSetup = ""
                    , url_x86 = "", url_x64 = "";
            Version version          = null, minVersion = null;

            // The version XML is read straight from a fixed web address, and DTD processing is
            // ignored.
            const String VersionDataURL = "http://updates.example/PKIWeb/Contenido/PaginaPKI48/File/latestVersion.xml";
            XmlTextReader VersionDataReader = null;

            try
            {
                VersionDataReader = new XmlTextReader(VersionDataURL);
                VersionDataReader.DtdProcessing = DtdProcessing.Ignore;
                // MoveToContent moves to the root element. Parsing happens only when the root is
                // named Aplicaciones; otherwise no value is read and the finally block skips the
                // comparison.
                VersionDataReader.MoveToContent();

                string elementName = "";

                if (VersionDataReader.NodeType == XmlNodeType.Element && VersionDataReader.Name == "Aplicaciones")
                {
                    // Skips forward to the first AdministradorDeBRIVIVIA element; the next loop
                    // continues reading from there.
                    while (VersionDataReader.Read())
                        if (VersionDataReader.NodeType == XmlNodeType.Element &&
                            VersionDataReader.Name == "AdministradorDeBRIVIVIA")
                            break;

                    Boolean adminBriviviaVersionFound   = false
                            , minVersionFound       = false
                            , foundURL32            = false
                            , foundURL64            = false;

                    // Remembers the most recent element name and assigns the next text node to the
                    // matching field. The loop stops once all four values have been found or the
                    // document ends. Example: <version>2.1.0</version> sets version to 2.1.0,
                    // while a string that cannot be parsed makes the Version constructor throw
                    // into the catch. Element names are matched case-sensitively.
                    while (VersionDataReader.Read() && (!adminBriviviaVersionFound || !minVersionFound || 
                                                        !foundURL32 || !foundURL64 ))
                    {
                        if (VersionDataReader.NodeType == XmlNodeType.Element)
                            elementName = VersionDataReader.Name;
                        else 
                        {
                            if ((VersionDataReader.NodeType == XmlNodeType.Text) && VersionDataReader.HasValue)
                            {
                                switch (elementName)
                                {
                                    case "minversion" :
                                        // minversion sets the support floor: a running version
                                        // below it forces the unsupported dialog in the finally
                                        // block.
                                        minVersion          = new Version (VersionDataReader.Value);
                                        minVersionFound     = true;
                                        break;

                                    case "version":
                                        version = new Version(VersionDataReader.Value);
                                        adminBriviviaVersionFound = true;
                                        break;

                                    case "url32":
                                        url_x86 = VersionDataReader.Value;
                                        foundURL32 = true;
                                        break;

                                    case "url64":
                                        url_x64 = VersionDataReader.Value;
                                        foundURL64 = true;
                                        break;
                                }
                            }
                        }
                    }

                    // url de un x86 o x64?
                    Platform platform = GetPlatform();

                    // Only X86 and X64 select a download URL. IA64 or Unknown throws, and the
                    // catch reports it only for manual checks.
                    if (platform == Platform.X86)
                        UrlToGetTheSetup = url_x86;
                    else
                        if (platform == Platform.X64)
                            UrlToGetTheSetup = url_x64;
                        else
                            throw new Exception("Error: No pudo determinarse el tipo de plataforma de la máquina.");
                }
            }
            catch (Exception ex)
            {
                // Errors are shown only for manual checks. The finally block still runs the
                // comparison with whatever values were read before the error.
                if (notificationsEnabled == true)
                    MessageBox.Show("No fue posible verificar si hay una nueva versión disponible.\n\n" + ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (VersionDataReader != null)
                    VersionDataReader.Close ();

                if (version != null || minVersion != null)
                {
                    try 
                    {
                        // The running version comes from the executing assembly's AssemblyVersion.
                        Version adminBRIVIVIAVersion = Assembly.GetExecutingAssembly().GetName().Version;

                        if (adminBRIVIVIAVersion.CompareTo(minVersion) < 0)
                        {
                            DialogResult res = MessageBox.Show	("La versión actual (" +
                                                                                adminBRIVIVIAVersion.Major + "." +
                                                                                adminBRIVIVIAVersion.Minor + "." +
                                                                                adminBRIVIVIAVersion.Build + ") ya no posee soporte!\n" +
                                                                 "Debe actualizar a la última versión de \"Administrador de BRIVIVIA\" " +
                                                                 "disponible: " + 
                                                                                version.Major + "." +
                                                                                version.Minor + "." +
                                                                                version.Build + "\n",
                                                                "Nueva versión disponible", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                            // Process.Start is called only for an absolute http or https URL. The
                            // application exits after this dialog whether or not a download page
                            // was opened.
                            if (res == DialogResult.OK && IsWebUrl(UrlToGetTheSetup))
                                Process.Start(UrlToGetTheSetup);

                            Application.Exit();
                        }

                        else if (adminBRIVIVIAVersion.CompareTo(version) < 0)
                        {
                            DialogResult res = MessageBox.Show("La versión " +
                                                                version.Major + "." +
                                                                version.Minor + "." +
                                                                version.Build + " de \"Administrador de BRIVIVIA\" está disponible.\n" +
                                                                "¿Desea descargarla?",
                                                                "Nueva versión disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                            if (res == DialogResult.Yes)
                            {
                                // Accepting the offer exits the application even when no usable
                                // URL was found; declining keeps it running.
                                if (IsWebUrl(UrlToGetTheSetup))
                                    Process.Start(UrlToGetTheSetup);
                                Application.Exit();
                            }

                        }
                        else if (notificationsEnabled == true)
                        {
                            MessageBox.Show("La aplicación \"Administrador de BRIVIVIA\" ya está actualizada.\n" +
                                            "No hay actualizaciones para instalar.",
                                            "Administrador de BRIVIVIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (notificationsEnabled == true)
                            MessageBox.Show("No fue posible verificar si hay una nueva versión disponible.\n\n" + ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void tabControlPestañas_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Asks for confirmation and shows a wait cursor during the whole revocation check and
        /// deletion, which can take up to the certutil timeout.
        /// </summary>
        private void deleteCertificateEventHandler(Object sender, EventArgs e)
        {
            DialogResult dlgRes = MessageBox.Show("A continuación se procederá a eliminar este certificado.\n¿Desea continuar?", "Advertencia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dlgRes == DialogResult.Yes)
            {
                Cursor.Current = Cursors.WaitCursor;
                this.deleteCertificate();
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Deletes a certificate only when certutil reports it as revoked. The selected certificate
        /// is written as DER to temp.cer in the per-user data folder and checked with the bundled
        /// certutil, fetching revocation data over the network. The output is then searched for
        /// fixed English phrases. If it reports revoked, the user logs in if needed, the
        /// certificate leaves the personal store and the token, and RSA private keys with the same
        /// Id are destroyed.
        /// </summary>
        private void deleteCertificate()
        {
            // objTag is the object captured when the context menu opened, while cer comes from the
            // current list selection. The token object that gets destroyed is objTag.
            PKCS11Object        objTag = this.publicCertificateMenuStrip.Tag as PKCS11Object;
            X509PublicKeyCertificate    cer    = null;
            ListViewItem        lvItem = null;

            if (this.listViewCertificados.SelectedItems.Count > 0)
                lvItem = this.listViewCertificados.SelectedItems [0];

            if (lvItem != null)
        {
                cer = lvItem.Tag as X509PublicKeyCertificate;
                File.WriteAllBytes(Application.LocalUserAppDataPath + "\\temp.cer", this.X509PublicKeyCertificateToX509Certificate2(cer).Export(X509ContentType.Cert));

                // Proceso para llamar a certutil.exe
                Process comm = new Process();
                string salida = "";
                comm.StartInfo.FileName = Application.StartupPath + "\\bin\\certutil.exe";
                comm.StartInfo.UseShellExecute = false;
                comm.StartInfo.CreateNoWindow = true;
                comm.StartInfo.RedirectStandardInput = true;
                comm.StartInfo.RedirectStandardOutput = true;
                // The path of temp.cer is quoted because the per-user data folder can contain
                // spaces.
                comm.StartInfo.Arguments = "-f -urlfetch -verify \"" + Application.LocalUserAppDataPath + "\\temp.cer\"";

                try
                {
                    comm.Start();
                    // Standard output is read to the end before WaitForExit, which stops the child
                    // from blocking on a full output pipe. ReadToEnd returns only once certutil
                    // closes its output.
                    salida = comm.StandardOutput.ReadToEnd();
                    comm.WaitForExit(MAX_MSECS_TO_WAIT);

                    // kill the process.
                    if (!comm.HasExited)
                    {
                        // If certutil has not exited after MAX_MSECS_TO_WAIT, a responding process
                        // is asked to close its main window and any other is killed. The second
                        // check kills it if it is still running.
                        if (comm.Responding) comm.CloseMainWindow();
                        else comm.Kill();
                    }
                    
                    if (!comm.HasExited)
                    {
                        comm.Kill();
                    }

                    // print certutil output:
                    File.WriteAllText(Application.LocalUserAppDataPath + "\\certutilOutput.txt", salida);
                    // closing certutil
                    comm.Close();

                    // The decision depends on certutil's English output text. Any output without
                    // either phrase falls into the last branch, and nothing is deleted.
                    if (salida.Contains("Leaf certificate is REVOKED"))
                    {
                        // El certificado SI fue revocado y puede eliminarse
                        try
                        {
                            // delete cer file and output txt file,
                            if (File.Exists(Application.LocalUserAppDataPath + "\\certutilOutput.txt"))
                                File.Delete(Application.LocalUserAppDataPath + "\\certutilOutput.txt");
                            if (File.Exists(Application.LocalUserAppDataPath + "\\temp.cer"))
                                File.Delete(Application.LocalUserAppDataPath + "\\temp.cer");
                        }
                        catch (Exception exDeleteTempFiles)
                        {
                        }

                        // Without an active user login, LoginPINDialog logs in on the current
                        // session. The retry estimate is copied back from the dialog whether or
                        // not the login succeeded.
                        if (!this.loggedInAsUser)
                        {
                            this.loginPINDialog = new LoginPINDialog(this.session, UserType.CKU_USER, this.numberOfUserPINRetries);
                            if (this.loginPINDialog.ShowDialog() == DialogResult.OK)
                                this.loggedInAsUser = true;
                            else
                                this.loggedInAsUser = false;
                                this.numberOfUserPINRetries = this.loginPINDialog.NumberOfRetries;
                        }
                        if (this.loggedInAsUser && cer != null)
                        {
                            // The store copy is removed first, then the token certificate object,
                            // then the matching private keys.
                            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                            OpenFlags flags = OpenFlags.ReadWrite;
                            store.Open(flags);

                            X509Certificate2 cert2 = X509PublicKeyCertificateToX509Certificate2(cer);

                            store.Remove(cert2);
                            store.Close();

                            // just destroying all cert & private key
                            // X509PublicKeyCertificate
                            this.destroyObject(objTag);
                            // Removing the certificate from certificatesPKCS11 keeps it out of the
                            // rebuilt list. Its copy in the certificates collection stays there
                            // until the next store removal.
                            this.certificatesPKCS11.Remove(cer);

                            // RSAPrivateKey
                            PKCS11Attribute[] attrTemplate = new PKCS11Attribute[0];
                            // An empty template matches every object, as PKCS#11 defines. Only the
                            // first MAX_FIND_OBJECTS results are scanned for RSA private keys.
                            this.session.FindObjectsInit(attrTemplate);
                            PKCS11Object[] foundObjs = this.session.FindObjects(MAX_FIND_OBJECTS);
                            this.session.FindObjectsFinal();
                            foreach (PKCS11Object o in foundObjs)
                            {
                                if (o.GetType() == typeof(RSAPrivateKey))
                                {
                                    // Ids are compared as BitConverter hex strings such as
                                    // "01-A2", so byte arrays with equal contents give equal
                                    // strings.
                                    if (BitConverter.ToString((o as RSAPrivateKey).Id.Value) == BitConverter.ToString(cer.Id.Value))
                                    {
                                        this.destroyObject(o);
                                    }
                                }
                            }
                            // refreshListView rebuilds the list from certificatesPKCS11, from
                            // which the deleted certificate was just removed.
                            this.refreshListView();
                        }
                    }
                    else if (salida.Contains("Leaf certificate revocation check passed"))
                    {
                        // A passed revocation check deletes the temporary files and refuses the
                        // deletion.
                        try
                        {
                            // delete cer file and output txt file,
                            if (File.Exists(Application.LocalUserAppDataPath + "\\certutilOutput.txt"))
                                File.Delete(Application.LocalUserAppDataPath + "\\certutilOutput.txt");
                            if (File.Exists(Application.LocalUserAppDataPath + "\\temp.cer"))
                                File.Delete(Application.LocalUserAppDataPath + "\\temp.cer");
                        }
                        catch (Exception exDeleteTempFiles)
                        {
                        }
                        MessageBox.Show("El certificado no se ha podido eliminar:\n\nEl certificado no se encuentra revocado.", "La operación solicitada no es válida.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        // Any other output, such as a failed network fetch, leaves temp.cer and
                        // certutilOutput.txt in place and reports that the check could not be
                        // completed.
                        MessageBox.Show("No pudo comprobarse el estado de revocación del certificado.\n\nVerifique su conexión a internet.", "La operación solicitada no pudo ser realizada", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
            } 
                catch (Exception ex)
            {
                    MessageBox.Show(ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
        }

        /// <summary>
        /// Destroys one token object through the current session. A success message appears only
        /// for an X509PublicKeyCertificate, so private-key deletions are silent. Errors are shown
        /// in a message box and are not passed on to the caller.
        /// </summary>
        private void destroyObject(PKCS11Object objectToDestroy)
        {
            try
            {
                this.session.DestroyObject(objectToDestroy);
                if (objectToDestroy.GetType().Name == "X509PublicKeyCertificate")
                {
                    MessageBox.Show("El certificado se eliminó correctamente", "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the system certificate viewer for the certificate the context menu captured when
        /// it opened.
        /// </summary>
        private void viewCertificateEventHandler (Object sender, EventArgs e)
        {
            try {
                X509PublicKeyCertificate cer    = this.publicCertificateMenuStrip.Tag as X509PublicKeyCertificate;
                X509Certificate2        cert2   = this.X509PublicKeyCertificateToX509Certificate2 (cer);

                WinCertificateViewer.viewCertificate (cert2);

            } catch (Exception ex) {
                MessageBox.Show (ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Exports the certificate the context menu captured, through the save dialog in
        /// exportX509Certificate2.
        /// </summary>
        private void exportCertificateEventHandler (Object sender, EventArgs e)
        {
            try {
                X509PublicKeyCertificate cer    = this.publicCertificateMenuStrip.Tag as X509PublicKeyCertificate;
                X509Certificate2        cert2   = this.X509PublicKeyCertificateToX509Certificate2 (cer);
                
                this.exportX509Certificate2 (cert2);

            } catch (Exception ex) {
                MessageBox.Show (ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Logs in if needed, then finds the private key that shares the certificate's Id and opens
        /// RSAPrivateKeyInfoGUI for it. The template combines CKO_PRIVATE_KEY with the
        /// certificate's Id attribute and reads a single handle. If none is found, or the object is
        /// not an RSAPrivateKey, nothing is shown.
        /// </summary>
        private void propertiesKeyEventHandler (Object sender, EventArgs e)
        {
            if (!this.loggedInAsUser) {
                this.loginPINDialog = new LoginPINDialog (this.session, UserType.CKU_USER, this.numberOfUserPINRetries);
                if (this.loginPINDialog.ShowDialog () == DialogResult.OK)
                    this.loggedInAsUser = true;
                else
                    this.loggedInAsUser = false;
                    // The retry estimate is copied from the dialog whether or not the login
                    // succeeded.
                    this.numberOfUserPINRetries = this.loginPINDialog.NumberOfRetries;
            }

            if (this.loggedInAsUser) {
                try {
                    if (this.publicCertificateMenuStrip.Tag != null && this.slot.SlotInfo.IsTokenPresent) {
                        X509PublicKeyCertificate cer    = this.publicCertificateMenuStrip.Tag as X509PublicKeyCertificate;

                        PKCS11Attribute [] attrTemplate = new PKCS11Attribute [] {
                            new ObjectClassAttribute (CKO.CKO_PRIVATE_KEY),
                            cer.Id
                        };

                        this.session.FindObjectsInit (attrTemplate);
                        PKCS11Object [] foundObjs   = this.session.FindObjects (1);
                        this.session.FindObjectsFinal ();

                        if (foundObjs != null && this.slot.SlotInfo.IsTokenPresent) {
                            if (foundObjs.Length > 0) {
                                if (foundObjs [0].GetType ().Name == "RSAPrivateKey") {
                                    RSAPrivateKey privKey   = foundObjs [0] as RSAPrivateKey;
                                    this.propertiesPrivateKey (privKey);
                                }
                            }
                        }
                    }
                
                } catch (TokenException ex) {
                    MessageBox.Show ("No pudo completarse la operacion.\nCódigo de Error:" + ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                } catch (Exception ex) {
                    MessageBox.Show (ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Busca y agrega objetos tipo <see cref="X509Certificate2"/> encontrados.
        /// </summary>
        private void buscarCertificados()
        {
            // currentsSerials is replaced on every call, so it lists only certificates that were
            // new in this search. The method searches CKO_CERTIFICATE objects, at most
            // MAX_FIND_OBJECTS, and keeps those whose type name is X509PublicKeyCertificate. Each
            // one whose Id is not yet in certificatesPKCS11 is added there, and to certificates
            // for the store, and its serial goes into currentsSerials. Errors are shown in a
            // message box, and the lists keep whatever was added before the error.
            this.currentsSerials = new List<String>();

            try {
                PKCS11Attribute[] attrTemplate = new PKCS11Attribute[] {
                    new ObjectClassAttribute(pkcsharp11.Wrapper.CKO.CKO_CERTIFICATE)
                            };
                this.session.FindObjectsInit(attrTemplate);
                PKCS11Object[] foundObj = this.session.FindObjects(BRIVIVIAManagerLiteGUI.MAX_FIND_OBJECTS);

                this.session.FindObjectsFinal();
                if (foundObj.Length > 0)
                {
                    X509PublicKeyCertificate cer;
                    Boolean pkcs11certFound;
                    X509Certificate2 cert2;
                    X509Certificate2 cert3;

                    foreach (PKCS11Object p11o in foundObj)
                    {
                        if (p11o.GetType().Name == "X509PublicKeyCertificate")
                        {
                            cer = p11o as X509PublicKeyCertificate;
                            // Determining if we have already this X509PublicKeyCertificate stored into our private
                            // X509PublicKeyCertificate collection.
                            // If not exists, we add it.

                            if (this.certificatesPKCS11.Count > 0)
                            {
                                // Example: the list holds Ids {01} and {02}. A found certificate
                                // with Id {02} matches and is skipped, while one with {03} is
                                // added. The scan does not stop at the first match.
                                pkcs11certFound = false;
                                foreach (X509PublicKeyCertificate pkcs11cert in this.certificatesPKCS11)
                                    if (this.areX509PublicKeyCertificateEquals(cer, pkcs11cert) == true)
                                        pkcs11certFound = true;

                                if (!pkcs11certFound)
                                {
                                    this.certificatesPKCS11.Add(cer);
                                    cert2 = X509PublicKeyCertificateToX509Certificate2(cer);
                                    this.certificates.Add(cert2);
                                    this.currentsSerials.Add(cert2.SerialNumber);
                                }
                            }
                            else
                            {
                                // With an empty list the duplicate scan is skipped and every
                                // certificate found is added.
                                this.certificatesPKCS11.Add(cer);
                                cert3 = X509PublicKeyCertificateToX509Certificate2(cer);
                                this.certificates.Add(cert3);
                                this.currentsSerials.Add(cert3.SerialNumber);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Byte-by-byte comparison of the Id attribute only: {01,02} against {01,02} gives true,
        /// and {01,02} against {01,02,03} gives false on length. Labels and values are not
        /// compared, so two certificates that share an Id count as the same.
        /// </summary>
        private Boolean areX509PublicKeyCertificateEquals (X509PublicKeyCertificate cert1, X509PublicKeyCertificate cert2)
        {
            byte [] id1 = cert1.Id.Value;
            byte [] id2 = cert2.Id.Value;

            if (id1.Length != id2.Length) return false;

            for(int i = 0; i < id1.Length; i++)
                if (id1 [i] != id2 [i]) return false;

            return true;
        }
       
        /// <summary>
        /// Rebuilds the list from certificatesPKCS11 only: one item per object whose exact type is
        /// X509PublicKeyCertificate, with the CN as text and the certificate object as Tag.
        /// BeginUpdate and EndUpdate batch the redraw. The finally block always enables Actualizar
        /// and enables Ver and Exportar when items exist; it never disables them, which is left to
        /// updateGUINoCardPresent.
        /// </summary>
        private void refreshListView ()
        {
            this.listViewCertificados.Items.Clear ();
            
            try {
                this.listViewCertificados.BeginUpdate ();
                List <ListViewItem> lvItems = new List <ListViewItem> ();
                
                foreach (X509PublicKeyCertificate cer in this.certificatesPKCS11) {
                    if (cer.GetType () == typeof (X509PublicKeyCertificate)) {                    
                        X509Certificate2 cert2 = this.X509PublicKeyCertificateToX509Certificate2 (cer);
                        String friendlyName   = this.getNameFromX509Certificate2Subject (cert2.Subject);
                        ListViewItem lvItem   = new ListViewItem (friendlyName, 0);
                        lvItem.Tag            = cer;
                        lvItems.Add (lvItem);
                    }
                }

                this.listViewCertificados.Items.AddRange (lvItems.ToArray ());
                
            } catch (Exception ex) {
                MessageBox.Show (ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            
            } finally {
                this.listViewCertificados.EndUpdate ();
                this.buttonActualizar.Enabled   = true;
                if (this.listViewCertificados.Items.Count > 0) {
                    this.buttonVer.Enabled      = true;
                    this.buttonExportar.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Captures the current selection into the menu's Tag when it opens, so the menu handlers
        /// keep working on that item even if the selection changes afterwards. With no selection
        /// the tag becomes null.
        /// </summary>
        private void publicCertificateMenuStrip_Opened (Object sender, EventArgs e)
        {
            ListViewItem lvItem = null;

            if (this.listViewCertificados.SelectedItems.Count > 0)
                lvItem = this.listViewCertificados.SelectedItems [0];

            if (lvItem != null)
                this.publicCertificateMenuStrip.Tag = lvItem.Tag;
            else
                this.publicCertificateMenuStrip.Tag = null;
        }

        private void listViewCertificados_MouseClick (Object sender, MouseEventArgs e)
        {
            // A right click opens the certificate menu at the screen position of the cursor.
            if (e.Button == MouseButtons.Right)
                this.publicCertificateMenuStrip.Show (Control.MousePosition);
        }

        /// <summary>
        /// Double-clicking an item opens the same viewer as the Ver button.
        /// </summary>
        private void listViewCertificados_MouseDoubleClick (Object sender, MouseEventArgs e)
        {
            this.verCertificadoSeleccionado ();
        }

        /// <summary>
        /// Shows the first selected item's certificate in the system certificate viewer. With no
        /// selection nothing happens.
        /// </summary>
        private void verCertificadoSeleccionado()
        {
            try {
	         ListViewItem lvItem = null;
	            if (this.listViewCertificados.SelectedItems.Count > 0)
		             lvItem = this.listViewCertificados.SelectedItems [0];

	            if (lvItem != null) {
		            X509PublicKeyCertificate cer = lvItem.Tag as X509PublicKeyCertificate;
                    X509Certificate2 cert2 = X509PublicKeyCertificateToX509Certificate2(cer);
                    WinCertificateViewer.viewCertificate(cert2);
		        }
            } catch (Exception ex) {
                MessageBox.Show (ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Exports the first selected item's certificate. With no selection nothing happens.
        /// </summary>
        private void exportarCertificadoSeleccionado()
        {
            try {
	         ListViewItem lvItem = null;
	            if (this.listViewCertificados.SelectedItems.Count > 0)
		             lvItem = this.listViewCertificados.SelectedItems [0];

	            if (lvItem != null) {
		            X509PublicKeyCertificate cer = lvItem.Tag as X509PublicKeyCertificate;
                    X509Certificate2 cert2 = X509PublicKeyCertificateToX509Certificate2(cer);
                    exportX509Certificate2(cert2);
                }
            } catch (Exception ex) {
                MessageBox.Show (ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }     


        /// <summary>
        /// Repeats the insertion steps on the current session: a search that adds only new
        /// certificates, the store copy, the list rebuild, and then the free-memory label from
        /// TokenInfo.
        /// </summary>
        private void buttonActualizar_Click (Object sender, EventArgs e)
        {
            this.buscarCertificados ();
            this.addCertificatesOpenedToStore();
            this.refreshListView ();
            this.labelFreeMemoryRead.Text = token.TokenInfo.FreePublicMemory + " Bytes";
        }

        private void buttonVer_Click (Object sender, EventArgs e)
        {
            this.verCertificadoSeleccionado();
        }

        private void buttonExportar_Click (Object sender, EventArgs e)
        {
            this.exportarCertificadoSeleccionado();
        }


        /// <summary>
        /// Cambiar el PIN de usuario
        /// </summary>
        private void buttonCambiarPINdeUsuario_Click (Object sender, EventArgs e)
        {
            // ChangeUserPin works on the current session. After a successful change while logged
            // in, the session is logged out, loggedInAsUser is cleared and Actualizar is disabled,
            // so the next key operation asks for the new PIN.
            try {
                this.changeUserPIN = new ChangeUserPin (this.session);
                DialogResult dlgRes = this.changeUserPIN.ShowDialog ();
                if (dlgRes == DialogResult.OK && this.loggedInAsUser) {
                    session.Logout();
                    this.loggedInAsUser = false;
                    this.buttonActualizar.Enabled = false;
                }
            } catch (Exception ex) {
                MessageBox.Show (ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonMostrarPINActual_Click (Object sender, EventArgs e)
        {
            // Asks for confirmation, restarts the user login, reads the stored PIN data object,
            // checks it by logging in with it and then shows it. The final block logs the session
            // out in every path that reaches it.
            DialogResult dlgRes = MessageBox.Show( "A continuación se mostrará el PIN actual de su BRIVIVIA,\n" +
                                                    "ingresando previamente su huella dactilar." +
                                                    "\nAsegúrese de no compartir esta información y de mantener" +
                                                    "\nsu PIN en secreto." +
                                                    "\n¿Está seguro que desea continuar?\n" +
                                                    "\nNota: Para que esta función esté habilitada," +
                                                    "\nla tarjeta debe tener sus huellas almacenadas y"+
                                                    "\nel PIN tiene que haber sido resguardado durante" +
                                                    "\nsu emisión o con el uso del \"Administrador de BRIVIVIA\".", "Administrador de BRIVIVIA", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (dlgRes == DialogResult.Yes)
            {
                try {
                    // RESTART SESSION
                    try
                    {
                        // A logout that fails with CKR_USER_NOT_LOGGED_IN is ignored. Any other
                        // code is rethrown as a new TokenException with the same code.
                        session.Logout();
                        this.loggedInAsUser = false;
                    }
                    catch (TokenException exLogout) 
                    {
                        if (exLogout.ErrorCode != CKR.CKR_USER_NOT_LOGGED_IN)
                        {
                            throw new TokenException(exLogout.ErrorCode);
                        }
                    }
                    try
                    {
                        // Errors from this login are translated: CKR_FUNCTION_CANCELED becomes
                        // MSG_HUELLA_CANCELADO, CKR_PIN_INCORRECT becomes MSG_HUELLA_INVALIDA, and
                        // CKR_USER_ALREADY_LOGGED_IN is accepted. The outer catch later appends
                        // the retry counters to both messages.
                        session.Login(UserType.CKU_USER, "".ToCharArray());
                        loggedInAsUser = true;
                    }
                    catch (TokenException ex)
                    {
                        // Si ya estaba logueado, puede seguir con la ejecución.
                        if (ex.ErrorCode != CKR.CKR_USER_ALREADY_LOGGED_IN) 
                        {
                            if (ex.ErrorCode == CKR.CKR_FUNCTION_CANCELED) 
                            {
                                throw new Exception(BRIVIVIAManagerLiteGUI.MSG_HUELLA_CANCELADO);
                            }
                            else if (ex.ErrorCode == CKR.CKR_PIN_INCORRECT)
                            {
                                throw new Exception(BRIVIVIAManagerLiteGUI.MSG_HUELLA_INVALIDA);
                            }
                            else 
                            {
                                throw new TokenException(ex.ErrorCode);
                            }
                        }
                    }

                    // LA EJECUCION CONTINUA AQUI SI SE LOGEA CORRECTAMENTE CON HUELLA O SI YA ESTABA LOGEADO
                    Data dtoPINUsuarioActual = this.getLastPINData();
                    // The stored PIN object's value is decoded as UTF-8. A null result means no
                    // stored PIN was found, and only an error message is shown.
                    if (dtoPINUsuarioActual != null)
                    {
                        string PinActual = UTF8Encoding.UTF8.GetString(dtoPINUsuarioActual.Value.Value);
                        try
                        {
                            //Desogueo de la sesion anterior
                            try
                            {
                                // The first login is ended before logging in with the stored PIN,
                                // so the stored value itself is tested against the card.
                                session.Logout();
                                this.loggedInAsUser = false;
                            }
                            catch (TokenException exLogout) 
                            {
                                if (exLogout.ErrorCode != CKR.CKR_USER_NOT_LOGGED_IN)
                                {
                                    throw new TokenException(exLogout.ErrorCode);
                                }
                            }
                            //Activacion de la nueva.
                            session.Login(UserType.CKU_USER, PinActual.ToCharArray());
                            // CKS_RW_USER_FUNCTIONS is the PKCS#11 state of a read-write session
                            // with a user login. Only in that state is the PIN treated as
                            // verified, the retry estimate reset to MAX_USER_RETRIES, and the PIN
                            // displayed.
                            if (session.SessionInfo.State == CKS.CKS_RW_USER_FUNCTIONS)
                            {
                                this.loggedInAsUser = true;
                                this.numberOfUserPINRetries = BRIVIVIAManagerLiteGUI.MAX_USER_RETRIES;
                                string mensajeEscondido = "";
                                // Example: " 1234 " has a space at both ends and gets the warning
                                // for both sides, "1234 " gets the trailing warning, and "1234"
                                // gets none.
                                if (BRIVIVIAManagerLiteGUI.espacioInicio(PinActual))
                                {//Si la pin tiene un espacio al principio.
                                    if (BRIVIVIAManagerLiteGUI.espacioFinal(PinActual))
                                    {//Si la pin tiene un espacio al final tambien.
                                        mensajeEscondido = "Atención: el pin posee un espacio delante y detrás.";
                                    }
                                    else
                                    {//Si la pin tiene solo un espacio al principio.
                                        mensajeEscondido = "Atención: el pin posee un espacio delante.";
                                    }
                                }
                                else
                                {
                                    if (BRIVIVIAManagerLiteGUI.espacioFinal(PinActual))
                                    {//Si la pin tiene  un espacio al final.
                                        mensajeEscondido = "Atención: el pin posee un espacio detrás.";
                                    }
                                }

                                // mensajeEscondido keeps its initial value when no warning
                                // applies, and then the PIN is shown on its own.
                                if ("".Equals(mensajeEscondido))
                                {//no tiene espacios
                                    MessageBox.Show("Su PIN actual es:\n\n     " + PinActual, "Administrador de BRIVIVIA", MessageBoxButtons.OK, MessageBoxIcon.Information);           
                                }
                                else
                                {//Tiene espacios, informar al administrados.
                                    MessageBox.Show("Su PIN actual es:\n\n     " + PinActual + "\n\n " + mensajeEscondido, "Administrador de BRIVIVIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                        }
                        catch (TokenException exL)
                        {
                            if (exL.ErrorCode != CKR.CKR_USER_ALREADY_LOGGED_IN)
                            {
                                if (exL.ErrorCode == CKR.CKR_PIN_INCORRECT)
                                {
                                    // Nullable arithmetic: 10 becomes 9, while a null estimate
                                    // stays null and the message then shows no number.
                                    this.numberOfUserPINRetries -= 1;
                                    throw new Exception("El PIN resguardado no coincide con el actual.\nNo pudo recuperarse el PIN actual.\nCantidad de reintentos: "+this.numberOfUserPINRetries);
                                }
                                else
                                {
                                    throw new TokenException(exL.ErrorCode);
                                }
                            }
                        }
                    } 
                    else
                    {
                        MessageBox.Show("No pudo recuperarse el PIN actual.\nSeguramente, el PIN actual no fue resguardado la última vez.", "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    //DESLOGEO de la nueva o vieja session según corresponda, luego de consultar la PIN, para que no
                    //queden seciones abiertas
                    try
                    {
                        // The final logout leaves no user login open after the PIN has been shown;
                        // CKR_USER_NOT_LOGGED_IN is ignored here too.
                        session.Logout();
                        this.loggedInAsUser = false;
                    }
                    catch (TokenException exLogout) 
                    {
                        if (exLogout.ErrorCode != CKR.CKR_USER_NOT_LOGGED_IN)
                        {
                            throw new TokenException (exLogout.ErrorCode);
                        }
                    }

                } catch (TokenException ex) {
                    MessageBox.Show ("No pudo completarse la operacion.\nCódigo de Error:" + ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                } catch (Exception ex) {
                    // Only the two fingerprint messages get the PIN and fingerprint retry counters
                    // read through brivivia; any other message is shown as it is.
                    if (BRIVIVIAManagerLiteGUI.MSG_HUELLA_INVALIDA.Equals(ex.Message) ||
                            BRIVIVIAManagerLiteGUI.MSG_HUELLA_CANCELADO.Equals(ex.Message))
                    {
                        String msg = ex.Message + " Restan " + this.brivivia.getPinRetryCounter()
                                + " intentos de ingreso de PIN y " + this.brivivia.getBiometricRetryCounter()
                                + " intentos de ingreso de huella.";
                        MessageBox.Show (msg, "AdministrAdor de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(ex.Message, "AdministrAdor de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the certificates collection, which holds only newly found certificates, to the
        /// current user's personal store. An empty collection leaves the store untouched. Only
        /// TokenException is caught here, so store errors reach the caller's own handler.
        /// </summary>
        private void addCertificatesOpenedToStore()
        {
            try
            {
                if (this.certificates.Count > 0)
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    OpenFlags flags = OpenFlags.ReadWrite;
                    store.Open(flags);

                    store.AddRange(this.certificates);
                    store.Close();
                }
            }
            catch (TokenException ex)
            {
                MessageBox.Show(ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes exactly the certificates added through the certificates collection, then clears
        /// it, so a second call removes nothing. The store is opened even when there is nothing to
        /// remove.
        /// </summary>
        private void removeCertificatesOpenedFromStore()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            OpenFlags flags = OpenFlags.ReadWrite;
            store.Open(flags);

            if (this.certificates != null)
            {
                store.RemoveRange(this.certificates);
                this.certificates.Clear();
            }

            store.Close();
        }

        /// <summary>
        /// A new About dialog is created and shown modally on each click.
        /// </summary>
        private void acercaDeToolStripMenuItem_Click (Object sender, EventArgs e)
        {
            aboutDialog = new AboutDialog ();
            aboutDialog.ShowDialog ();
        }
        private void actualizarToolStripMenuItem_Click (Object sender, EventArgs e)
        {
            // Same manual check as the tray menu item, with messages turned on.
            lookForUpdates (true);
        }

        /// <summary>
        /// Looks through up to MAX_FIND_OBJECTS data objects and returns the first whose label is
        /// "PIN habitante" and that is both a token object and private. Returns null when none
        /// matches. Under PKCS#11, private objects are visible only after a user login, which is
        /// why the caller logs in first.
        /// </summary>
        private Data getLastPINData ()
        {
            Data user_pin = null;
            
            PKCS11Attribute [] attrTemplate = new PKCS11Attribute [] {
                new ObjectClassAttribute (CKO.CKO_DATA)
                };
            this.session.FindObjectsInit (attrTemplate);
            PKCS11Object [] foundObjs = this.session.FindObjects (BRIVIVIAManagerLiteGUI.MAX_FIND_OBJECTS);
            this.session.FindObjectsFinal ();

            if (foundObjs.Length > 0) {
                Data dtoAux;
                foreach (PKCS11Object p11o in foundObjs) {
                    dtoAux = p11o as Data;
                    if (dtoAux.Label.ToString ().Equals ("PIN habitante") && dtoAux.Token.Value && dtoAux.Private.Value) {
                        user_pin = dtoAux;
                        break;
                    }
                }
            }

            return user_pin;
        }

        /// <summary>
        /// Shown modeless, so the main form stays usable. The field keeps the window so it can be
        /// disposed when the card is removed.
        /// </summary>
        private void propertiesPrivateKey (RSAPrivateKey privateKey)
        {
            this.rsaPrivateKeyGUI  = new RSAPrivateKeyInfoGUI (privateKey);
            this.rsaPrivateKeyGUI.Show ();
        }

        /// <param name="cer2"></param>
        private void exportX509Certificate2 (X509Certificate2 cer2)
        {
            // Proposes the certificate's CN as the file name only when it contains no invalid path
            // character. The dialog asks before overwriting a file, and the method writes the DER
            // encoding from Export(X509ContentType.Cert).
            String certToExportFilename = getNameFromX509Certificate2Subject (cer2.Subject);
            this.saveFileDlg = new SaveFileDialog ();
            this.saveFileDlg.OverwritePrompt = true;
            this.saveFileDlg.Filter = "X509 Certificate (*.cer)" +
                                "|*.cer";
            this.saveFileDlg.RestoreDirectory = true;
            this.saveFileDlg.DefaultExt = "cer";
            if(this.IsValidFilename(certToExportFilename))
            this.saveFileDlg.FileName = certToExportFilename;

            if (saveFileDlg.ShowDialog () == DialogResult.OK)
            File.WriteAllBytes(this.saveFileDlg.FileName, cer2.Export(X509ContentType.Cert));
        }

        /// <param name="cer"></param>
        /// <returns></returns>
        private X509Certificate2 X509PublicKeyCertificateToX509Certificate2(X509PublicKeyCertificate cer)
        {
            // Builds a new X509Certificate2 from the token object's DER value on every call, so no
            // two callers share an instance.
            X509Certificate2 dotNetCertificate = new X509Certificate2(cer.Value.Value);

            try
            {
                if (cer.Label != null)
                {
                    // A label that differs from the Id's UTF-8 text becomes the friendly name;
                    // otherwise the CN decides. Example: when the label equals the Id text and the
                    // CN is "Test (FIRMA)", FriendlyName is FIRMA. A CN of "Test (AUTENTICACION)"
                    // gives AUTENTICACION, and any other CN is used as it is.
                    if (cer.Label.ToString() != UTF8Encoding.UTF8.GetString(cer.Id.Value))
                    {
                        dotNetCertificate.FriendlyName = cer.Label.ToString();
                    }
                    else
                    {
                        String friendlyName = this.getNameFromX509Certificate2Subject(dotNetCertificate.Subject);
                        if (friendlyName.Contains("(AUTENTICACION)"))
                        {
                            dotNetCertificate.FriendlyName = "AUTENTICACION";
                        }
                        else
                        {
                            if (friendlyName.Contains("(FIRMA)"))
                            {
                                dotNetCertificate.FriendlyName = "FIRMA";
                            }
                            else
                            {
                                dotNetCertificate.FriendlyName = friendlyName;
                            }
                        }
                    }
                }
            }
            catch (PlatformNotSupportedException)
            {
                // Mono cannot set a certificate's FriendlyName on Unix; it keeps its subject.
            }

            try
            {
                // Links the certificate to a key container, named by the Id's UTF-8 text, in the
                // named CSP, so the .NET object carries a private key handle into the personal
                // store. A failure shows the full error and stack trace but still returns the
                // certificate without that link.
                CspParameters csp = new CspParameters();
                if (cer.Id.Value != null)
                {
                    csp.KeyContainerName = UTF8Encoding.UTF8.GetString(cer.Id.Value);
                }
                csp.ProviderName = "Athena ASECard Crypto CSP";
                csp.ProviderType = 1;
                csp.KeyNumber = 1;
                dotNetCertificate.PrivateKey = new RSACryptoServiceProvider(csp);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al intentar hacer uso del Proveedor de Servicios Criptgraficos (CSP).\nA continuación se presentan los detalles del Error:\n\nError Message: " + ex.Message + "\nStack Trace:\n" + ex.StackTrace, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
            return dotNetCertificate;
        }

        /// <summary>
        /// Returns the text between the first "CN=" and the next comma. Example: "CN=Test (FIRMA),
        /// O=Org" gives start 3 and the comma at 15, so the length is 12 and the result is "Test
        /// (FIRMA)". When the CN is the last part and no comma follows, IndexOf returns -1,
        /// Substring throws, and the method returns null.
        /// </summary>
        public String getNameFromX509Certificate2Subject (String x509Certificate2Subject)
        {
            try
            {
                const String x509CertificateSubjectTag  = "CN=";
                int startName = x509Certificate2Subject.IndexOf (x509CertificateSubjectTag) + x509CertificateSubjectTag.Length;
                int lastName = x509Certificate2Subject.IndexOf (',', startName);
                int length = (lastName - startName);

                String friendlyName = x509Certificate2Subject.Substring (startName, length);
                return friendlyName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only for an absolute URI with the http or https scheme. Example: an ftp address or
        /// a relative path gives false.
        /// </summary>
        private static Boolean IsWebUrl (string value)
        {
            Uri uri;
            return Uri.TryCreate (value, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Builds a regex character class from Path.GetInvalidPathChars, escaped with Regex.Escape,
        /// and rejects any name that contains one of those characters.
        /// </summary>
        private Boolean IsValidFilename (string testName)
        {
            string containsABadCharacter = "[" + Regex.Escape (new string (Path.GetInvalidPathChars ())) + "]";
            if (new Regex (containsABadCharacter).IsMatch (testName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Chooses the Win32 call by OS version, then maps the architecture code. Example: a 32-bit
        /// build on Windows 6.1 calls GetNativeSystemInfo and gets PROCESSOR_ARCHITECTURE_AMD64, so
        /// X64. Version 5.0 uses GetSystemInfo.
        /// </summary>
        public static Platform GetPlatform()
        {
            SYSTEM_INFO systemInfo = new SYSTEM_INFO();

            if ((Environment.OSVersion.Version.Major > 5)
                || ((Environment.OSVersion.Version.Major == 5) && (Environment.OSVersion.Version.Minor >= 1)))
            {
                GetNativeSystemInfo(ref systemInfo);
            }
            else
            {
                GetSystemInfo(ref systemInfo);
            }

            switch (systemInfo.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_IA64:
                    return Platform.IA64;

                case PROCESSOR_ARCHITECTURE_AMD64:
                    return Platform.X64;

                case PROCESSOR_ARCHITECTURE_INTEL:
                    return Platform.X86;

                default:
                    return Platform.Unknown;
            }
        }
        private void listViewCertificados_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void menuStripBarraDeHerramientas_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private void ayudaToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// After confirmation and a user login, it destroys every RSA private key without a
        /// certificate of the same Id, and every certificate without such a key. It then takes the
        /// store copies out, empties the list and runs the Actualizar steps to reload from the
        /// token.
        /// </summary>
        private void Limpiar_Click(object sender, EventArgs e)
        {
            DialogResult dlgRes = MessageBox.Show("A continuación se procederá a eliminar las claves privadas que no se " +
                "" + "" +
                "encuentren asociadas a ningún certificado, y los certificados que no tengan una clave privada asociada." +
                "\n¿Desea continuar?", "Advertencia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dlgRes == DialogResult.Yes)
            {
                if (!this.loggedInAsUser)
                {
                    this.loginPINDialog = new LoginPINDialog(this.session, UserType.CKU_USER, this.numberOfUserPINRetries);
                    if (this.loginPINDialog.ShowDialog() == DialogResult.OK)
                        this.loggedInAsUser = true;
                    else
                        this.loggedInAsUser = false;
                    // The retry estimate is copied from the dialog whether or not the login
                    // succeeded.
                    this.numberOfUserPINRetries = this.loginPINDialog.NumberOfRetries;
                }

                if (this.loggedInAsUser)
                {
                    //Encontrar todos los objetos.
                    PKCS11Attribute[] attrTemplate = new PKCS11Attribute[]{};
                // With an empty template every visible object matches, up to MAX_FIND_OBJECTS.
                this.session.FindObjectsInit(attrTemplate);

                PKCS11Object[] foundObjs = this.session.FindObjects(BRIVIVIAManagerLiteGUI.MAX_FIND_OBJECTS);
                this.session.FindObjectsFinal();

                //Por cada clave privada sin certificado con el mismo ID, y por cada certificado
                //sin clave privada con el mismo ID, se elimina el objeto.
            
                bool eliminar;
                string ID, objID;
                
                foreach (PKCS11Object p1o in foundObjs)
                {
                    // A private key is destroyed when no certificate in the found set has the same
                    // Id. Example: keys {01} and {02} with one certificate {01} means key {02} is
                    // destroyed.
                    if (p1o.GetType() == typeof(RSAPrivateKey))
                    {
                        eliminar        = true;
                        ID              = BitConverter.ToString((p1o as RSAPrivateKey).Id.Value);

                        foreach (PKCS11Object p2o in foundObjs)
                        {
                            if (p2o.GetType() == typeof(X509PublicKeyCertificate))
                            {
                                objID = BitConverter.ToString((p2o as X509PublicKeyCertificate).Id.Value);
                                if (ID == objID)
                                    eliminar = false;
                            }
                        }
                        if (eliminar == true)
                        {
                            this.session.DestroyObject(p1o);
                        }
                    }

                    // Matching pass for certificates: one whose Id matches no RSA private key in
                    // the same found set is destroyed.
                    if (p1o.GetType() == typeof(X509PublicKeyCertificate))
                    {
                        eliminar = true;
                        ID = BitConverter.ToString((p1o as X509PublicKeyCertificate).Id.Value);

                        foreach (PKCS11Object p2o in foundObjs)
                        {
                            if (p2o.GetType() == typeof(RSAPrivateKey))
                            {
                                objID = BitConverter.ToString((p2o as RSAPrivateKey).Id.Value);
                                if (ID == objID)
                                    eliminar = false;
                            }
                        }
                        if (eliminar == true)
                        {
                            this.session.DestroyObject(p1o);
                        }
                    }
                }

                // La lista y el almacén dejan de mostrar los certificados eliminados.
                this.removeCertificatesOpenedFromStore ();
                // Clearing certificatesPKCS11 before buttonActualizar_Click makes the search treat
                // every remaining certificate as new, so the list and the store copies are rebuilt
                // from the token.
                this.certificatesPKCS11.Clear ();
                this.buttonActualizar_Click (sender, e);

                MessageBox.Show(
                          "La limpieza de memoria se realizó satisfactoriamente.",
                          "Finalizado", MessageBoxButtons.OK,MessageBoxIcon.Information);
                // Free memory is shown again after the destroys, in bytes, the same way as on
                // insertion.
                labelFreeMemoryRead.Text = token.TokenInfo.FreePublicMemory + " Bytes";
            }
            }
        }

        private void listadoDeLectoresToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the reader selection from the menu; the same method also runs from restore
            // when the reader name contains the marker text.
            seleccionarDispositivo();

        }

        /// <summary>
        /// After the selection dialog returns OK, the card state is reset, the old monitors are
        /// stopped, and new monitors are started on the same cryptoki. The reader name is then read
        /// again from name.data. Cancelling changes nothing.
        /// </summary>
        private void seleccionarDispositivo()
        {
            SelectDisp Disp = new SelectDisp(cryptoki);
            DialogResult dlgRes = Disp.ShowDialog();
            if (dlgRes == DialogResult.OK)
            {
                updateGUINoCardPresent();
                systemTrayNotifyIcon.Icon = new Icon(global::AdministradorDeBRIVIVIA.Properties.Resources.
                         CIPElogoSysTrayRemoved, global::AdministradorDeBRIVIVIA.Properties.Resources.CIPElogoSysTrayInserted.Size);

                // Los monitores del lector anterior se detienen antes de crear los nuevos.
                if (this.readerMonitor != null)
                    this.readerMonitor.Stop ();
                if (this.briviviaMonitor != null)
                    this.briviviaMonitor.Stop ();

                readerMonitor = new ReaderMonitor(cryptoki);
                readerMonitor.ReaderInserted += new ReaderInsertedEvent(readerMonitor_ReaderInserted);
                readerMonitor.ReaderRemoved += new ReaderRemovedEvent(readerMonitor_ReaderRemoved);
                readerMonitor.Start();

                briviviaMonitor = new BRIVIVIAMonitor(cryptoki);
                briviviaMonitor.CardInserted += new CardInsertedEvent(briviviaMonitor_CardInserted);
                briviviaMonitor.CardRemoved += new CardRemovedEvent(briviviaMonitor_CardRemoved);
                briviviaMonitor.Start();

                
                StreamReader sr = new System.IO.StreamReader(Application.LocalUserAppDataPath + "\\name.data");
                ReaderName = sr.ReadToEnd();

                sr.Close();
            }
            
        }

        private void manualDeUsoToolStripMenuItem_Click(object sender, EventArgs e)
        {

            // Opens the bundled PDF manual from the docs folder through the shell's default
            // handler for that file type.
            System.Diagnostics.Process.Start(Application.StartupPath + "\\docs\\Manual_Administrador_De_BRIVIVIA.pdf");

        }
    }
}
