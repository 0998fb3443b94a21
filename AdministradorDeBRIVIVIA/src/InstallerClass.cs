/*
 * Installer hooks for the tool's setup. After commit, Committed waits until no process named
 * AdministradorDeBRIVIVIA is running, prompting the user to close it and force-closing it on Cancel.
 * It then registers the CSP DLL silently with regsvr32 and launches the installed executable from
 * the assembly's folder. Before uninstall, the same process wait runs and the DLL is unregistered.
 * Commit and BeforeUninstall both stop by throwing when isIDProtectInstalled finds its executable.
 * The remaining handlers and overrides only return or call the base class.
 */
using System;
using System.IO;
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.Windows.Forms;


namespace AdministradorDeBRIVIVIA
{
    /// <summary>
    /// RunInstaller(true) lets install tools such as installutil and setup custom actions find and
    /// run this class.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class InstallerClass : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Returns true at the first of three fixed paths where the manager executable exists: the
        /// Spanish-localized Program Files folder, Program Files and Program Files (x86), all on
        /// drive C. Any other location returns false.
        /// </summary>
        private bool isIDProtectInstalled()
        {
            if (System.IO.File.Exists("C:\\Archivos de programa\\Athena\\IDProtect Client\\Utils\\IDProtect Manager.exe") == true)
            {
                return (true);
            }
            if (System.IO.File.Exists("C:\\Program Files\\Athena\\IDProtect Client\\Utils\\IDProtect Manager.exe") == true)
            {
                return (true);
            }
            if (System.IO.File.Exists("C:\\Program Files (x86)\\Athena\\IDProtect Client\\Utils\\IDProtect Manager.exe") == true)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Only Committed and BeforeUninstall do work; the Committing and BeforeRollback handlers
        /// return at once.
        /// </summary>
        public InstallerClass()
        {
            // This call is required by the Designer.
            InitializeComponent();

            this.Committed +=new InstallEventHandler(MyInstaller_Committed);
            this.Committing += new InstallEventHandler(MyInstaller_Committing);
            this.BeforeUninstall +=new InstallEventHandler(MyInstaller_BeforeUninstall);
            this.BeforeRollback += new InstallEventHandler(MyInstaller_BeforeRollback);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
        }
        #endregion

        private void MyInstaller_Committing(object sender, InstallEventArgs e)
        {
            return;
        }        

        /// <summary>
        /// Runs after base.Commit has finished its work, and every failure here is reported in a
        /// message box instead of being thrown back to the installer.
        /// </summary>
        private void MyInstaller_Committed(object sender, InstallEventArgs e)
        {
            try
            {
                System.Diagnostics.Process[] RunningProcess;
                bool AdministradorBRIVIVIARunning;
                // Starts as None, so a first scan without a match sets OK and the loop runs once.
                DialogResult AdministradorRunningState = DialogResult.None;

                // Repeats full process scans until one finds no running copy; each pass resets the
                // flag, so only the latest scan decides.
                do
                {
                    AdministradorBRIVIVIARunning = false;
                    RunningProcess = System.Diagnostics.Process.GetProcesses();
                    foreach (System.Diagnostics.Process p in RunningProcess)
                    {
                        // Exact, case-sensitive match on the process name without extension; every
                        // matching instance gets its own prompt.
                        if (p.ProcessName == "AdministradorDeBRIVIVIA")
                        {
                            AdministradorBRIVIVIARunning = true;
                            // Retry sets the state to Retry, so the loop scans again once this
                            // pass ends; nothing is closed on Retry.
                            AdministradorRunningState = MessageBox.Show(
                                "Para continuar correctamente con la instalación, asegúrese de cerrar el Administrador de BRIVIVIA realizando los siguientes pasos:\n\n" +
                                "1) Haga clic con el botón derecho sobre el icono de BRIVIVIA en el área de notificación." +
                                "\n2) Presione la opción \"Cerrar\".\n\nFinalmente, presione el boton \"Reintentar\" de este mensaje de texto.",
                                "Hay un Administrador de BRIVIVIA ejecutándose!",
                                MessageBoxButtons.RetryCancel,
                                MessageBoxIcon.Information);

                            // Cancel force-closes this instance and breaks out of the foreach, but
                            // the state stays Cancel, so the do-while scans again. Example: Kill
                            // succeeds, the next scan finds no match, the state becomes OK and the
                            // loop exits.
                            if (AdministradorRunningState == DialogResult.Cancel)
                            {
                                MessageBox.Show(
                                    "Ha cancelado el cierre manual del Administrador de BRIVIVIA que estaba ejecutándose.\n\nA continuación dicho programa se cerrará forzadamente"+
                                    " por lo que podrían quedar certificados anteriores almacenados en su PC.",
                                    "Advertencia",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                                // The process may have exited while the message box was open,
                                // leaving nothing to close.
                                if (p.HasExited == true)
                                {
                                    break; // foreach, ya está cerrado
                                }
                                try
                                {
                                    // Asks the main window to close and waits one second; any
                                    // exception is swallowed because Kill follows when the process
                                    // is still running.
                                    p.CloseMainWindow();
                                    p.WaitForExit(1000);
                                }
                                catch (System.Exception)
                                {
                                    /* nada, lo que importa es que en vez de cerrarse se mate la aplicación */
                                }
                                if (p.HasExited == true)
                                {
                                    break; // foreach se cerró
                                }
                                // Fallback when the close request did not end the process within
                                // the second.
                                p.Kill();
                                p.WaitForExit(1000);
                                if (p.HasExited == true)
                                {
                                    break; // foreach
                                }
                                // Reached when even Kill left the process running after one
                                // second; the next scan prompts for it again.
                                MessageBox.Show(
                                    "No pudo cerrarse el Administrador de BRIVIVIA que estaba ejecutándose.\n\nDeberá cerrarlo usted más tarde.",
                                    "Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                                break; // foreach
                            }
                        }
                    }
                    // A scan without a match sets OK; a scan with a match keeps the last prompt's
                    // result, Retry or Cancel, so the loop repeats.
                    if (AdministradorBRIVIVIARunning == false) AdministradorRunningState = DialogResult.OK;
                } while (AdministradorRunningState != DialogResult.OK);


                string CSPFilename = "aseCardCryptoCSP.dll";
                try
                {
                    // /s keeps regsvr32 from showing its own dialogs; the quoted file name carries
                    // no directory.
                    string registerCSPArguments = "/s \"" + CSPFilename + "\"";
                    System.Diagnostics.Process registerProcess = new System.Diagnostics.Process();

                    registerProcess.StartInfo.FileName = "regsvr32.exe";
                    registerProcess.StartInfo.Arguments = registerCSPArguments;
                    // Redirecting standard output requires UseShellExecute to be false;
                    // CreateNoWindow hides the console.
                    registerProcess.StartInfo.UseShellExecute = false;
                    registerProcess.StartInfo.CreateNoWindow = true;
                    registerProcess.StartInfo.RedirectStandardOutput = true;

                    registerProcess.Start();

                    // Blocks until regsvr32 exits; only an exception from starting or waiting
                    // reaches the catch below.
                    registerProcess.WaitForExit();
                    // Close frees the Process object's resources and does not affect the finished
                    // regsvr32.
                    registerProcess.Close();
                }
                catch (System.Exception registerException)
                {
                    MessageBox.Show(
                        "Ocurrió una excepción al intentar registrar el servidor criptográfico \"" + CSPFilename + "\" con \"regsrv32.exe\".\n\n" +
                        "Exception Message: " + registerException.Message,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                // Runs even when registration failed, because that error was caught above.
                try
                {
                    // The working directory becomes the assembly's folder, which the started
                    // executable inherits, and the executable path is built from the same folder.
                    System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
                    System.Diagnostics.Process p = System.Diagnostics.Process.Start(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\AdministradorDeBRIVIVIA.exe");
                }
                catch (System.Exception problemException)
                {
                    MessageBox.Show(
                        "Ocurrió una excepción al intentar ejecutar el Administrador de BRIVIVIA recientemente instalado.\n\n" +
                        "Exception Message: " + problemException.Message,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (System.Exception problemException)
            {
                // Catches anything escaping the inner blocks, including process enumeration
                // errors, so errors in Committed are shown instead of being thrown to the
                // installer.
                MessageBox.Show(
                    "Ocurrió una excepción al finalizar la instalación.\n\n" +
                    "Exception Message: " + problemException.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same shutdown loop as MyInstaller_Committed, followed by unregistering the DLL.
        /// </summary>
        private void MyInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            // The exception stops this handler before the process check and unregistration run.
            if (isIDProtectInstalled() == true)
            {
                throw (new System.Exception("Para desinstalar AdministradorBRIVIVIA, primero desinstale IDProtect e intente nuevamente..."));
            }
            try
            {
                System.Diagnostics.Process[] RunningProcess;
                bool AdministradorBRIVIVIARunning;
                string Procesos = "";
                DialogResult AdministradorRunningState = DialogResult.None;

                do
                {
                    AdministradorBRIVIVIARunning = false;
                    RunningProcess = System.Diagnostics.Process.GetProcesses();
                    foreach (System.Diagnostics.Process p in RunningProcess)
                    {
                        Procesos += p.ProcessName + "\n";
                        if (p.ProcessName == "AdministradorDeBRIVIVIA")
                        {
                            AdministradorBRIVIVIARunning = true;
                            // ServiceNotification puts this prompt on the active desktop even when
                            // the uninstalling process has no interactive window; only this first
                            // prompt uses it.
                            AdministradorRunningState = MessageBox.Show(
                                "Para continuar correctamente con la desinstalación, asegúrese de cerrar el Administrador de BRIVIVIA realizando los siguientes pasos:\n\n" +
                                "1) Haga clic con el botón derecho sobre el icono de BRIVIVIA en el área de notificación." +
                                "\n2) Presione la opción \"Cerrar\".\n\nFinalmente, presione el botón \"Reintentar\" de este mensaje de texto.",
                                "Hay un Administrador de BRIVIVIA ejecutándose!",
                                MessageBoxButtons.RetryCancel,
                                MessageBoxIcon.Information,
                                MessageBoxDefaultButton.Button1,
                                MessageBoxOptions.ServiceNotification);
                            if (AdministradorRunningState == DialogResult.Cancel)
                            {
                                MessageBox.Show(
                                    "Ha cancelado el cierre manual del Administrador de BRIVIVIA que estaba ejecutándose.\n\nA continuación dicho programa se cerrará forzadamente"+
                                    " por lo que podrían quedar certificados anteriores almacenados en su PC.",
                                    "Advertencia",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                                if (p.HasExited == true)
                                {
                                    break; // foreach, ya está cerrado
                                }
                                try
                                {
                                    p.CloseMainWindow();
                                    p.WaitForExit(1000);
                                }
                                catch (System.Exception)
                                {
                                    /* nada, lo que importa es que en vez de cerrarse se mate la aplicación */
                                }
                                if (p.HasExited == true)
                                {
                                    break; // foreach se cerró
                                }
                                p.Kill();
                                p.WaitForExit(1000);
                                if (p.HasExited == true)
                                {
                                    break; // foreach
                                }
                                MessageBox.Show(
                                    "No pudo cerrarse el Administrador de BRIVIVIA que estaba ejecutándose.\n\nDeberá cerrarlo usted más tarde.",
                                    "Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                                break; // foreach
                            }
                        }
                    }
                    // Same exit rule as in Committed: only a scan that finds no running copy ends
                    // the loop.
                    if (AdministradorBRIVIVIARunning == false) AdministradorRunningState = DialogResult.OK;
                } while (AdministradorRunningState != DialogResult.OK);


                // Same DLL name as registered in MyInstaller_Committed, so the registration and
                // removal calls match.
                string CSPFilename = "aseCardCryptoCSP.dll";
                try
                {
                    // /u makes regsvr32 unregister the DLL instead of registering it; /s again
                    // suppresses its dialogs.
                    string registerCSPArguments = "/s /u \"" + CSPFilename + "\"";
                    System.Diagnostics.Process registerProcess = new System.Diagnostics.Process();

                    registerProcess.StartInfo.FileName = "regsvr32.exe";
                    registerProcess.StartInfo.Arguments = registerCSPArguments;
                    registerProcess.StartInfo.UseShellExecute = false;
                    registerProcess.StartInfo.CreateNoWindow = true;
                    registerProcess.StartInfo.RedirectStandardOutput = true;

                    registerProcess.Start();

                    registerProcess.WaitForExit();
                    registerProcess.Close();
                }
                catch (System.Exception registerException)
                {
                    MessageBox.Show(
                        "Ocurrió una excepción al intentar quitar del registro al servidor criptográfico \"" + CSPFilename + "\" con \"regsrv32.exe\".\n\n" +
                        "Exception Message: " + registerException.Message,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (System.Exception problemException)
            {
                // Errors are shown rather than thrown, so the handler returns normally after a
                // failure here.
                MessageBox.Show(
                    "Ocurrió una excepción al finalizar la instalación.\n\n" +
                    "Exception Message: " + problemException.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void MyInstaller_BeforeRollback(object sender, InstallEventArgs e)
        {
            return;
        }

        /// <summary>
        /// Install, Rollback and Uninstall only forward to the base class.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            // Checked before base.Commit, so when it throws, the Committing and Committed handlers
            // do not run.
            if (isIDProtectInstalled() == true)
            {
                throw (new System.Exception("Para instalar AdministradorBRIVIVIA, primero desinstale IDProtect e intente nuevamente..."));
            }
            base.Commit(savedState);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
                base.Rollback(savedState);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only on an explicit dispose; the field is never
            // assigned here, so only base.Dispose does work.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
