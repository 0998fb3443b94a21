namespace AdministradorDeBRIVIVIA
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;
    using DorvoVel;
    using pkcsharp11;
    using pkcsharp11.Objects;
    using pkcsharp11.Wrapper;

    public class ChangeUserPin : Form
    {
        private const int MAX_CHARS = 12;
        private const int MIN_CHARS = 8;
        private const int MIN_ALPHA = 3;
        private const int MAX_SEQUENCE = 4;
        private const int MAX_REPEAT = 2;

        /// <summary>
        /// Enumerador de Reglas y bits de descripción de PIN
        /// </summary>
        private enum PIN_STATUS
        {
            VALID                 = 0,     // El PIN cumple con las reglas de complejidad
            MIN_CHAR_INVALID      = 1 << 0,  // Inválido por longitud menor a la admitida
            MAX_CHAR_INVALID      = 1 << 1,  // Inválido por longitud mayor a la admitida
            MIN_ALPHA_INVALID     = 1 << 2,  // Inválido por no cumplir con la cantidad mínima de caracteres alfabéticos
            MAX_SEQUENCE_INVALID  = 1 << 3,  // Inválido por no cumplir con la máxima cantidad de caracteres consecutivos
            MAX_REPEAT_INVALID    = 1 << 4,  // Inválido por no cumplir con la máxima cantidad de cualquier carácter reiterado
        };

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChangeUserPin));
            this.buttonSetPIN = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.textBoxOldPIN = new MyTextBox();
            this.textBoxNewPIN = new MyTextBox();
            this.textBoxConfirmNewPIN = new MyTextBox();
            this.labelOldPIN = new System.Windows.Forms.Label();
            this.labelNewPIN = new System.Windows.Forms.Label();
            this.labelConfirmNewPIN = new System.Windows.Forms.Label();
            this.checkBoxShowPIN = new System.Windows.Forms.CheckBox();
            this.linkLabelNoRecuerdaPINAnterior = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // buttonSetPIN
            // 
            this.buttonSetPIN.Enabled = false;
            this.buttonSetPIN.Location = new System.Drawing.Point(192, 167);
            this.buttonSetPIN.Name = "buttonSetPIN";
            this.buttonSetPIN.Size = new System.Drawing.Size(75, 23);
            this.buttonSetPIN.TabIndex = 0;
            this.buttonSetPIN.Text = "Cambiar PIN";
            this.buttonSetPIN.UseVisualStyleBackColor = true;
            this.buttonSetPIN.Click += new System.EventHandler(this.buttonSetPIN_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(111, 167);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Cancelar";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // textBoxOldPIN
            // 
            this.textBoxOldPIN.Location = new System.Drawing.Point(127, ChangeUserPin.MAX_CHARS);
            this.textBoxOldPIN.MaxLength = ChangeUserPin.MAX_CHARS;
            this.textBoxOldPIN.Name = "textBoxOldPIN";
            this.textBoxOldPIN.Size = new System.Drawing.Size(140, 20);
            this.textBoxOldPIN.TabIndex = 2;
            this.textBoxOldPIN.UseSystemPasswordChar = true;
            this.textBoxOldPIN.TextChanged += new System.EventHandler(this.textBoxOldPIN_TextChanged);
            this.textBoxOldPIN.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxOldPIN_KeyPress);
            this.textBoxOldPIN.Leave += new System.EventHandler(this.textBoxOldPIN_Leave);
            // 
            // textBoxNewPIN
            // 
            this.textBoxNewPIN.Enabled = false;
            this.textBoxNewPIN.Location = new System.Drawing.Point(127, 79);
            this.textBoxNewPIN.MaxLength = ChangeUserPin.MAX_CHARS;
            this.textBoxNewPIN.Name = "textBoxNewPIN";
            this.textBoxNewPIN.Size = new System.Drawing.Size(140, 20);
            this.textBoxNewPIN.TabIndex = 3;
            this.textBoxNewPIN.UseSystemPasswordChar = true;
            this.textBoxNewPIN.TextChanged += new System.EventHandler(this.textBoxNewPIN_TextChanged);
            this.textBoxNewPIN.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxNewPIN_KeyPress);
            this.textBoxNewPIN.Leave += new System.EventHandler(this.textBoxNewPIN_Leave);
            // 
            // textBoxConfirmNewPIN
            // 
            this.textBoxConfirmNewPIN.Enabled = false;
            this.textBoxConfirmNewPIN.Location = new System.Drawing.Point(127, 119);
            this.textBoxConfirmNewPIN.MaxLength = ChangeUserPin.MAX_CHARS;
            this.textBoxConfirmNewPIN.Name = "textBoxConfirmNewPIN";
            this.textBoxConfirmNewPIN.Size = new System.Drawing.Size(140, 20);
            this.textBoxConfirmNewPIN.TabIndex = 4;
            this.textBoxConfirmNewPIN.UseSystemPasswordChar = true;
            this.textBoxConfirmNewPIN.TextChanged += new System.EventHandler(this.textBoxConfirmNewPIN_TextChanged);
            this.textBoxConfirmNewPIN.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxConfirmNewPIN_KeyPress);
            this.textBoxConfirmNewPIN.Leave += new System.EventHandler(this.textBoxConfirmNewPIN_Leave);
            // 
            // labelOldPIN
            // 
            this.labelOldPIN.AutoSize = true;
            this.labelOldPIN.Location = new System.Drawing.Point(57, 15);
            this.labelOldPIN.Name = "labelOldPIN";
            this.labelOldPIN.Size = new System.Drawing.Size(64, 13);
            this.labelOldPIN.TabIndex = 5;
            this.labelOldPIN.Text = "PIN Anterior";
            // 
            // labelNewPIN
            // 
            this.labelNewPIN.AutoSize = true;
            this.labelNewPIN.Location = new System.Drawing.Point(61, 82);
            this.labelNewPIN.Name = "labelNewPIN";
            this.labelNewPIN.Size = new System.Drawing.Size(60, 13);
            this.labelNewPIN.TabIndex = 6;
            this.labelNewPIN.Text = "Nuevo PIN";
            // 
            // labelConfirmNewPIN
            // 
            this.labelConfirmNewPIN.AutoSize = true;
            this.labelConfirmNewPIN.Location = new System.Drawing.Point(17, 122);
            this.labelConfirmNewPIN.Name = "labelConfirmNewPIN";
            this.labelConfirmNewPIN.Size = new System.Drawing.Size(104, 13);
            this.labelConfirmNewPIN.TabIndex = 7;
            this.labelConfirmNewPIN.Text = "Confirme Nuevo PIN";
            // 
            // checkBoxShowPIN
            // 
            this.checkBoxShowPIN.AutoSize = true;
            this.checkBoxShowPIN.Location = new System.Drawing.Point(16, 171);
            this.checkBoxShowPIN.Name = "checkBoxShowPIN";
            this.checkBoxShowPIN.Size = new System.Drawing.Size(82, 17);
            this.checkBoxShowPIN.TabIndex = 8;
            this.checkBoxShowPIN.Text = "Mostrar PIN";
            this.checkBoxShowPIN.UseVisualStyleBackColor = true;
            this.checkBoxShowPIN.CheckedChanged += new System.EventHandler(this.checkBoxShowPIN_CheckedChanged);
            // 
            // linkLabelNoRecuerdaPINAnterior
            // 
            this.linkLabelNoRecuerdaPINAnterior.AutoSize = true;
            this.linkLabelNoRecuerdaPINAnterior.Location = new System.Drawing.Point(122, 35);
            this.linkLabelNoRecuerdaPINAnterior.Name = "linkLabelNoRecuerdaPINAnterior";
            this.linkLabelNoRecuerdaPINAnterior.Size = new System.Drawing.Size(151, 13);
            this.linkLabelNoRecuerdaPINAnterior.TabIndex = 10;
            this.linkLabelNoRecuerdaPINAnterior.TabStop = true;
            this.linkLabelNoRecuerdaPINAnterior.Text = "¿No recuerda su PIN anterior?";
            this.linkLabelNoRecuerdaPINAnterior.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelNoRecuerdaPINAnterior_LinkClicked);
            // 
            // ChangeUserPin
            // 
            this.AcceptButton = this.buttonSetPIN;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(279, 202);
            this.Controls.Add(this.linkLabelNoRecuerdaPINAnterior);
            this.Controls.Add(this.checkBoxShowPIN);
            this.Controls.Add(this.labelConfirmNewPIN);
            this.Controls.Add(this.labelNewPIN);
            this.Controls.Add(this.labelOldPIN);
            this.Controls.Add(this.textBoxConfirmNewPIN);
            this.Controls.Add(this.textBoxNewPIN);
            this.Controls.Add(this.textBoxOldPIN);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonSetPIN);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(287, 236);
            this.Name = "ChangeUserPin";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Cambiar PIN de Ciudadano";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button buttonSetPIN;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.TextBox textBoxOldPIN;
        private System.Windows.Forms.TextBox textBoxNewPIN;
        private System.Windows.Forms.TextBox textBoxConfirmNewPIN;
        private System.Windows.Forms.Label labelOldPIN;
        private System.Windows.Forms.Label labelNewPIN;
        private System.Windows.Forms.Label labelConfirmNewPIN;
        private System.Windows.Forms.CheckBox checkBoxShowPIN;
        private System.Windows.Forms.LinkLabel linkLabelNoRecuerdaPINAnterior;
        private DorvoVel.BRIVIVIA brivivia;
        private pkcsharp11.Session _session;
        private System.Windows.Forms.ToolTip tooltip;

        public static bool isPasteCaracter(char KeyChar)
        {
            if (KeyChar == (char)22) //"CTRL+V", "PASTE"
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Devuelve si el caracter pertenece a la lista de caracteres admitidos
        /// </summary>
        /// <param name="KeyChar"></param>
        /// <returns></returns>
        public static bool checkIfCharValid(char KeyChar)
        {
            bool bCharValid = true;
            if (!((KeyChar >= 65 && KeyChar <= 90) ||      //Letras Mayúsculas
                    (KeyChar >= 97 && KeyChar <= 122) ||    //Letras Minúsculas
                    (KeyChar >= 48 && KeyChar <= 57) ||     //Números
                    (KeyChar >= 33 && KeyChar <= 47) ||     //Símbolos gráficos
                    (KeyChar >= 58 && KeyChar <= 64) ||
                    (KeyChar >= 91 && KeyChar <= 95) ||
                    (KeyChar >= 123 && KeyChar <= 126) ||
                    (KeyChar == 32)           ||     //Espacio
                    (KeyChar == 8)            ||     //BackSpace
                    (KeyChar == '\r')         ||     //Enter
                    (KeyChar == '@')))               //Monkey
            {
                bCharValid = false;
            }
            else
            {
                bCharValid = true;
            }
            return bCharValid;
        }

        private string getComplexityRulesFeedback(PIN_STATUS PINStatus) {
            string complexityRulesFeedback;
            string strMinChar = PINStatus.HasFlag(PIN_STATUS.MIN_CHAR_INVALID) ? "No verifica" : "OK";
            string strMaxChar = PINStatus.HasFlag(PIN_STATUS.MAX_CHAR_INVALID) ? "No verifica" : "OK";
            string strMinAlpha = PINStatus.HasFlag(PIN_STATUS.MIN_ALPHA_INVALID) ? "No verifica" : "OK";
            string strMaxSequence = PINStatus.HasFlag(PIN_STATUS.MAX_SEQUENCE_INVALID) ? "No verifica" : "OK";
            string strMaxRepeat = PINStatus.HasFlag(PIN_STATUS.MAX_REPEAT_INVALID) ? "No verifica" : "OK";

            complexityRulesFeedback =   "\nLongitud mínima del PIN:\t\t\t"               + MIN_CHARS.ToString()  + "\t---> " + strMinChar +
                                        "\nLongitud máxima del PIN:\t\t\t"               + MAX_CHARS.ToString()  + "\t---> " + strMaxChar +
                                        "\nMínima cantidad de caracteres alfabéticos:\t" + MIN_ALPHA.ToString()  + "\t---> " + strMinAlpha +
                                        "\nMáxima cantidad de caracteres consecutivos:\t"+ MAX_SEQUENCE.ToString() + "\t---> " + strMaxSequence +
                                        "\nMáxima cantidad de caracteres repetidos:\t"   + MAX_REPEAT.ToString()    + "\t---> " + strMaxRepeat;
            return complexityRulesFeedback;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="session">Sesión</param>
        public ChangeUserPin(Session session)
        {
            InitializeComponent();
            this.MaximizeBox = false;
            this.components = new System.ComponentModel.Container();
            this.tooltip = new ToolTip(this.components);
            _session = session;

            /* Da el foco al primer control del form y
            ajusta el orden de las teclas cuando se 
            presiona TAB */
            this.textBoxOldPIN.Select();
            this.textBoxOldPIN.TabIndex = 0;
            this.textBoxNewPIN.TabIndex = 1;
            this.textBoxConfirmNewPIN.TabIndex =2;
            this.buttonSetPIN.TabIndex = 3;
            this.buttonCancel.TabIndex = 4;
            this.checkBoxShowPIN.TabIndex = 5;
            this.labelOldPIN.TabIndex = 6;
            this.labelNewPIN.TabIndex = 7;
            this.labelConfirmNewPIN.TabIndex = 8;
        }

        public Session session
        {
            get
            {
                return _session;
            }
        }

        /// <summary>
        /// Al cambiar el PIN anterior, habilita el ingreso del nuevo PIN y el botón Cancelar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void textBoxOldPIN_TextChanged(object sender, System.EventArgs e)
        {
            textBoxNewPIN.Enabled = true;
            buttonCancel.Enabled = true;
        }

        private void textBoxNewPIN_TextChanged(object sender, System.EventArgs e)
        {
            textBoxConfirmNewPIN.Enabled = true;
        }

        private void textBoxConfirmNewPIN_TextChanged(object sender, System.EventArgs e)
        {
            buttonSetPIN.Enabled = true;
        }

        private void buttonSetPIN_Click(object sender, System.EventArgs e)
        {
            try
            {
                PIN_STATUS newPINStatus = validatePINComplexityRules(textBoxNewPIN.Text);
                PIN_STATUS confirmPINStatus = PIN_STATUS.VALID;
                if (newPINStatus == PIN_STATUS.VALID) {
                    confirmPINStatus = validatePINComplexityRules(textBoxConfirmNewPIN.Text);
                    if(confirmPINStatus == PIN_STATUS.VALID) {
                        if(validateBothNewPINsAreEqual()){
                            if(validateNewPINDiffersFromOldPIN()) {
                                session.SetPIN(textBoxOldPIN.Text.ToCharArray(), textBoxNewPIN.Text.ToCharArray());
                                try {
                                    session.Logout();
                                } catch (TokenException tEx) {
                                    //Si "session.Logout()" no realizó ningún "Login()",
                                    //levanta la excepción "CKR_USER_NOT_LOGGED_IN"
                                    if (tEx.ErrorCode != CKR.CKR_USER_NOT_LOGGED_IN) {
                                        throw new TokenException(tEx.ErrorCode);
                                    }
                                }
                                try {
                                    // Nuevo Login con el PIN nuevo cambiado, pero podría ocurrir que
                                    // ya haya habido un login por huella y el PIN se ha recuperado
                                    session.Login(UserType.CKU_USER, textBoxNewPIN.Text.ToCharArray());
                                } catch (TokenException tEx) {
                                    // Código de Error: Ya había ocurrido un Login antes
                                    if (tEx.ErrorCode != CKR.CKR_USER_ALREADY_LOGGED_IN) {
                                        throw new TokenException(tEx.ErrorCode);
                                    }
                                    //Si ya había ocurrido un Login antes, no es necesario repetirlo, continúa...
                                } finally {
                                    // Si ya tenía el resguardo del PIN, sólo debe cambiar
                                    // el valor del Objeto Data con el Label "PIN habitante"
                                    // si no, debe generarlo la primera vez
                                    Data dataObject = getLastPINData();
                                    if (dataObject != null) { // Ya estaba resguardado
                                        PKCS11Attribute[] newDataAttributes = new PKCS11Attribute[] {
                                            new ByteArrayAttribute(CKA.CKA_VALUE, 
                                                                    Encoding.UTF8.GetBytes(textBoxNewPIN.Text))
                                        };
                                        session.SetAttributeValue(dataObject, newDataAttributes);
                                    } else { // No estaba resguardado, lo emite para asegurarse de generar el backup del usuario
                                        PKCS11Attribute[] dataAttributes = new PKCS11Attribute[] {
                                            new ObjectClassAttribute(CKO.CKO_DATA), 
                                            new BooleanAttribute(CKA.CKA_TOKEN, true), 
                                            new BooleanAttribute(CKA.CKA_PRIVATE, true), 
                                            new CharArrayAttribute(CKA.CKA_LABEL, "PIN habitante".ToCharArray()), 
                                            new CharArrayAttribute(CKA.CKA_APPLICATION, "Administrador de BRIVIVIA".ToCharArray()), 
                                            new ByteArrayAttribute(CKA.CKA_VALUE, 
                                                                    Encoding.UTF8.GetBytes(textBoxNewPIN.Text))
                                        };
                                        session.CreateObject(dataAttributes);
                                    }
                                    session.Logout();
                                }
                                
                                MessageBox.Show("El PIN se ha cambiado satisfactoriamente", "OK", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                buttonCancel.Enabled = false;
                                buttonSetPIN.Enabled = false;
                                textBoxNewPIN.Enabled = false;
                                textBoxConfirmNewPIN.Enabled = false;
                                DialogResult = DialogResult.OK;
                                Close();
                            } else {
                                MessageBox.Show("Asegúrese de que el nuevo PIN sea distinto al anterior.", "Advertencia: Nuevo PIN inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        } else {
                            MessageBox.Show("Asegúrese de haber ingresado dos veces el mismo nuevo PIN.", "Advertencia: La confirmación de nuevo PIN no es correcta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    } else {
                        MessageBox.Show("Asegúrese de que la confirmación de nuevo PIN cumpla con las siguientes reglas de complejidad:\n" + getComplexityRulesFeedback(confirmPINStatus), "Advertencia: Confirmación de nuevo PIN inválida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        textBoxConfirmNewPIN.Select();
                    }
                } else {
                    MessageBox.Show("Asegúrese de que el nuevo PIN cumpla con las siguientes reglas de complejidad:\n" + getComplexityRulesFeedback(newPINStatus), "Advertencia: Nuevo PIN inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    textBoxNewPIN.Select();
                }
            } catch (Exception ex) {
                if(ex is TokenException) {
                    TokenException tEx = (TokenException)ex;
                    if (tEx.ErrorCode == CKR.CKR_PIN_INVALID) {
                        MessageBox.Show("El PIN anterior ingresado no corresponde con el actual o el nuevo PIN sigue sin cumplir alguna de las reglas de complejidad.", "Error: No pudo completarse la operacion", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    } else {
                        if (brivivia == null) {
                            brivivia = new BRIVIVIA();
                        }
                        MessageBox.Show("Código de error: " + ex.Message + " Restan " + brivivia.getPinRetryCounter() + " intentos.", "Error: No pudo completarse la operacion", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                } else {
                    MessageBox.Show("Código de error: " + ex.Message, "Error: No pudo completarse la operacion", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                try {
                    session.Logout();
                } catch (TokenException tEx) {
                    //Si "session.Logout()" no realizó ningún "Login()",
                    //levanta la excepción "CKR_USER_NOT_LOGGED_IN"
                    if (tEx.ErrorCode != CKR.CKR_USER_NOT_LOGGED_IN) {
                        throw new TokenException(tEx.ErrorCode);
                    }
                }
            }
        }

        /// <summary>
        /// Función que hace una primera validación del pin en base a
        /// las reglas de complejidad definidas por la aplicación
        /// </summary>
        /// <param name="PIN">PIN a validar</param>
        /// <returns></returns>
        private PIN_STATUS validatePINComplexityRules(string PIN) {
            PIN_STATUS resultado = PIN_STATUS.VALID;
            if (PIN.Length < MIN_CHARS) { //Longitud del PIN menor a la admitida
                resultado |= PIN_STATUS.MIN_CHAR_INVALID;
            }
            if (PIN.Length > MAX_CHARS) { //Longitud del PIN mayor a la admitida
                resultado |= PIN_STATUS.MAX_CHAR_INVALID;
            }
            int numAlpha = 0;
            foreach (char PINchar in PIN) {
                //Verifica si los caracteres del password cumplen con la cantidad mínima de caracteres alfabéticos
                if (Char.IsLetter(PINchar)) {
                    numAlpha += 1;
                }
            }
            if (numAlpha < MIN_ALPHA) { //El PIN no tiene la cantidad suficiente de caracteres alfabéticos
                resultado |= PIN_STATUS.MIN_ALPHA_INVALID;
            }
            foreach (char PINchar in PIN) { //Bucle con ocurrencias posibles en el password
                if ((PIN.Count(x => x == PINchar)) > MAX_REPEAT) { //Metodo que cuenta la cantidad de veces que aparece un caracter en la cadena
                    resultado |= PIN_STATUS.MAX_REPEAT_INVALID;
                    break;
                }
            }
            char previousPINChar = '\0';
            int charSequence = 1;
            foreach (char PINchar in PIN) {
                if (PINchar == previousPINChar + 1) {
                    charSequence += 1;
                    if (charSequence > MAX_SEQUENCE) { //Se ha alcanzado el máximo de caracteres consecutivos admitido
                        resultado |= PIN_STATUS.MAX_SEQUENCE_INVALID;
                        break;
                    }
                } else {
                    charSequence = 1;
                }
                previousPINChar = PINchar;
            }
            return resultado;
        }

        /// <summary>
        /// Función que valida que el texto en ambos cuadros de texto coincida.
        /// </summary>
        private bool validateBothNewPINsAreEqual()
        {
            return (textBoxNewPIN.Text == textBoxConfirmNewPIN.Text);
        }

        private bool validateNewPINDiffersFromOldPIN()
        {
            return (textBoxNewPIN.Text != textBoxOldPIN.Text);
        }

        /// <summary>
        /// Setea el valor "DialogResult.Cancel" en el botón "Cancelar" para así poder cerrar
        /// la aplicación desde la forma principal
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            try
            {
                this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Código de Error: " + ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Habilita ó deshabilita la visibilidad del "PIN"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxShowPIN_CheckedChanged(object sender, EventArgs e)
        {
            textBoxOldPIN.UseSystemPasswordChar = !this.checkBoxShowPIN.Checked;
            textBoxNewPIN.UseSystemPasswordChar = !this.checkBoxShowPIN.Checked;
            textBoxConfirmNewPIN.UseSystemPasswordChar = !this.checkBoxShowPIN.Checked;
        }

        private void textBoxOldPIN_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(isPasteCaracter(e.KeyChar))
            {
                e.Handled = true;
                return;
            }
            if(!checkIfCharValid(e.KeyChar))
            {
                e.Handled = true;
                showToolTipCharInvalid(textBoxOldPIN);
                return;
            }
        }
        private void textBoxNewPIN_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(isPasteCaracter(e.KeyChar))
            {
                e.Handled = true;
                return;
            }
            if(!checkIfCharValid(e.KeyChar))
            {
                e.Handled = true;
                showToolTipCharInvalid(textBoxNewPIN);
                return;
            }
        }
        private void textBoxConfirmNewPIN_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(isPasteCaracter(e.KeyChar))
            {
                e.Handled = true;
                return;
            }
            if(!checkIfCharValid(e.KeyChar))
            {
                e.Handled = true;
                showToolTipCharInvalid(textBoxConfirmNewPIN);
                return;
            }
        }
        /// <summary>
        /// Muestra mensaje de error de caracteres inválidos en el ingreso.
        /// </summary>
        private void showToolTipCharInvalid(IWin32Window textBox)
        {
            this.tooltip.ToolTipTitle = "Caracter inválido";
            this.tooltip.Show( "Lista de caracteres válidos:\n" +
                "Letras:\t\tA B C D E F G H I J K L M N O P Q R S T U V W X Y Z\n" +
                "\t\ta b c d e f g h i j k l m n o p q r s t u v w x y z\n" +
                "Numeros:\t0 1 2 3 4 5 6 7 8 9\n" +
                "Graficos:\t! “ # $ % & ‘ ( ) * + , - . / : ; < = > ? [ \\ ] ^ _ { | } ~ @\n" +
                "Espacio:\t' '", textBox, 0, 20, 2500);
        }

        private void textBoxOldPIN_Leave(object sender, EventArgs e)
        {
        }

        private void textBoxNewPIN_Leave(object sender, EventArgs e)
        {
        }

        private void textBoxConfirmNewPIN_Leave(object sender, EventArgs e)
        {
        }

        private void linkLabelNoRecuerdaPINAnterior_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e){
            if (MessageBox.Show(  "Si no recuerda el PIN actual de su BRIVIVIA,\n" + 
                                    "usted puede aún cambiar su PIN ingresando\n" +
                                    "a continuación su huella dactilar.\n" +
                                    "¿Desea continuar?\n" +
                                    "\nNota: Para que esta recuperación sea posible,\n" +
                                    "la tarjeta debe tener sus huellas almacenadas y\n" +
                                    "el PIN tiene que haber sido resguardado durante\n" +
                                    "su emisión o con el uso del \"Administrador de BRIVIVIA\".", 
                                        "Administrador de BRIVIVIA", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == 
                                            DialogResult.Yes) {
                try {
                    // Me logueo con la huella para recuperar el PIN anterior
                    // De todas maneras, note que probablemente ya haya logueado con
                    // el PIN anterior, y esta sentencia lanzaría la excepción
                    // "CKR.CKR_USER_ALREADY_LOGGED_IN" en ese caso, pero me logueo de nuevo
                    // por las dudas y para que el token por api (PC/SC) se libere de la huella dactilar
                    try {
                        // Que siempre haga lo mismo
                        session.Logout(); //Ya puede haber hecho login con el PIN anterior, pero le dejo el logout es por si acaso
                    } catch (TokenException tEx) {
                        if(tEx.ErrorCode != CKR.CKR_USER_NOT_LOGGED_IN) {
                            throw new TokenException(tEx.ErrorCode);
                        }
                    }
                    try {
                        session.Login(UserType.CKU_USER, "".ToCharArray());
                    } catch (TokenException tEx) {
                        if(tEx.ErrorCode != CKR.CKR_USER_ALREADY_LOGGED_IN) {
                            // Errores de la lectora de huellas, no todos son por baja calidad de huella
                            if (tEx.ErrorCode == CKR.CKR_FUNCTION_CANCELED) {
                                throw new Exception(BRIVIVIAManagerLiteGUI.MSG_HUELLA_CANCELADO);
                            }
                            // Huella incorrecta, la podemos considerar como "de baja calidad"
                            if (tEx.ErrorCode == CKR.CKR_PIN_INCORRECT) {
                                throw new Exception(BRIVIVIAManagerLiteGUI.MSG_HUELLA_INVALIDA);
                            }
                            // Otros errores
                            throw new TokenException(tEx.ErrorCode);
                        }
                    }

                    Data dataObject = getLastPINData();

                    //Recuperación del PIN anterior para completar casillas
                    if (dataObject != null) { // Estaba resguardado
                        string PINValue = Encoding.UTF8.GetString(dataObject.Value.Value);
                        // Ahora el Token está "logueado por huella", debo desloguear
                        // y loguearme con el último PIN resguardado
                        try {
                            // Que siempre haga lo mismo
                            session.Logout(); //Seguro que hizo Login con la huella
                        } catch (TokenException tEx) {
                            if (tEx.ErrorCode != CKR.CKR_USER_NOT_LOGGED_IN) {
                                throw new TokenException(tEx.ErrorCode);
                            }
                        }
                        // Me logueo con lo que digo que debería ser el PIN que está resguardado
                        try {
                            session.Login(UserType.CKU_USER, PINValue.ToCharArray());
                            if (this.session.SessionInfo.State == CKS.CKS_RW_USER_FUNCTIONS) {
                                // No hubo excepción con el Login anterior, por lo tanto,
                                // llenado del campo "textBoxOldPIN" con el PIN recuperado
                                textBoxOldPIN.Text = PINValue;
                            }
                        } catch (TokenException tEx) {
                            // Código de Error: Ya había ocurrido un Login antes
                            if (tEx.ErrorCode != CKR.CKR_USER_ALREADY_LOGGED_IN) {
                                // Código de Error: PIN Incorrecto
                                if (tEx.ErrorCode == CKR.CKR_PIN_INCORRECT) {
                                    // El PIN no es el que interpreta que está resguardado
                                    throw new Exception("El PIN resguardado no coincide con el actual.\n" +
                                                        "No pudo recuperarse el PIN actual.");
                                } else {
                                    // Otros errores
                                    throw new TokenException(tEx.ErrorCode);
                                }
                            }
                            //Si ya había ocurrido un Login antes, no es necesario repetirlo, continúa...
                        }
                    } else {
                        // No pudo recuperarse
                        // No hay ningún Data Object con dicho Label
                        MessageBox.Show( "No pudo recuperarse el PIN actual.\n" + 
                                "Seguramente, el PIN actual no fue resguardado la última vez.", 
                                "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    // Siempre deslogueamos al finalizar el resguardo del PIN anterior
                    try {
                        session.Logout(); // Fundamental si logueo con la huella, para liberar el dispositivo PC/SC
                    } catch (TokenException tEx) {
                        if (tEx.ErrorCode != CKR.CKR_USER_NOT_LOGGED_IN) {
                            throw new TokenException(tEx.ErrorCode);
                        }
                    }
                } catch (TokenException ex) {
                    MessageBox.Show( "No pudo completarse la operacion.\n" + 
                            "Código de Error:" + ex.Message, 
                            "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                } catch (Exception ex) {
                    if (brivivia == null) {
                        brivivia = new BRIVIVIA();
                    }
                    if (BRIVIVIAManagerLiteGUI.MSG_HUELLA_INVALIDA.Equals(ex.Message) || 
                        BRIVIVIAManagerLiteGUI.MSG_HUELLA_CANCELADO.Equals(ex.Message)) {
                            // Si no son problemas de emisión:
                            // le tiro el mensaje de error en crudo
                            string exceptionMessage =
                                           ex.Message + " Restan " + 
                                           brivivia.getPinRetryCounter() + " intentos de ingreso de PIN y " +
                                           brivivia.getBiometricRetryCounter() + " intentos de ingreso de huella.";
                            MessageBox.Show(exceptionMessage,
                                    "AdministrAdor de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        } else {
                            MessageBox.Show(
                                    ex.Message, 
                                    "AdministrAdor de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }   
                }
            }
        }

        private Data getLastPINData()
        {
            Data dataObject = null;
            PKCS11Attribute[] dataFindTemplate = new PKCS11Attribute[] { new ObjectClassAttribute(CKO.CKO_DATA) };
            session.FindObjectsInit(dataFindTemplate);
            PKCS11Object[] dataObjects = session.FindObjects(20);
            session.FindObjectsFinal();
            if (dataObjects.Length > 0) {
                foreach (PKCS11Object pkcs11Object in dataObjects) {
                    Data currentData = pkcs11Object as Data;
                    // Buscamos el que tenía el último PIN
                    if (currentData.Label.ToString() == "PIN habitante" && currentData.Token.Value && currentData.Private.Value) {
                        dataObject = currentData;
                        break;
                    }
                }
            }
            return dataObject;
        }
    }
}
