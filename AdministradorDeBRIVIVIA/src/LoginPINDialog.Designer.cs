namespace AdministradorDeBRIVIVIA
{
    partial class LoginPINDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginPINDialog));
            this.buttonLogin = new System.Windows.Forms.Button();
            this.textBoxPIN = new System.Windows.Forms.TextBox();
            this.labelPIN = new System.Windows.Forms.Label();
            this.labelNumberOfRetries = new System.Windows.Forms.Label();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.labelTheNumberOfRetries = new System.Windows.Forms.Label();
            this.buttonBiometricLogin = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonLogin
            // 
            this.buttonLogin.Location = new System.Drawing.Point(46, 45);
            this.buttonLogin.Name = "buttonLogin";
            this.buttonLogin.Size = new System.Drawing.Size(86, 23);
            this.buttonLogin.TabIndex = 0;
            this.buttonLogin.Text = "Aceptar";
            this.buttonLogin.UseVisualStyleBackColor = true;
            this.buttonLogin.Click += new System.EventHandler(this.buttonLogin_Click);
            // 
            // textBoxPIN
            // 
            this.textBoxPIN.Location = new System.Drawing.Point(46, 6);
            this.textBoxPIN.Name = "textBoxPIN";
            this.textBoxPIN.Size = new System.Drawing.Size(178, 20);
            this.textBoxPIN.TabIndex = 1;
            this.textBoxPIN.UseSystemPasswordChar = true;
            this.textBoxPIN.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxPIN_KeyPress);
            // 
            // labelPIN
            // 
            this.labelPIN.AutoSize = true;
            this.labelPIN.Location = new System.Drawing.Point(12, 9);
            this.labelPIN.Name = "labelPIN";
            this.labelPIN.Size = new System.Drawing.Size(28, 13);
            this.labelPIN.TabIndex = 2;
            this.labelPIN.Text = "PIN:";
            // 
            // labelNumberOfRetries
            // 
            this.labelNumberOfRetries.AutoSize = true;
            this.labelNumberOfRetries.Location = new System.Drawing.Point(43, 29);
            this.labelNumberOfRetries.Name = "labelNumberOfRetries";
            this.labelNumberOfRetries.Size = new System.Drawing.Size(121, 13);
            this.labelNumberOfRetries.TabIndex = 3;
            this.labelNumberOfRetries.Text = "Cantidad de Reintentos:";
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(138, 45);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(86, 23);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "Cancelar";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // labelTheNumberOfRetries
            // 
            this.labelTheNumberOfRetries.AutoSize = true;
            this.labelTheNumberOfRetries.Location = new System.Drawing.Point(170, 29);
            this.labelTheNumberOfRetries.Name = "labelTheNumberOfRetries";
            this.labelTheNumberOfRetries.Size = new System.Drawing.Size(13, 13);
            this.labelTheNumberOfRetries.TabIndex = 5;
            this.labelTheNumberOfRetries.Text = "0";
            // 
            // buttonBiometricLogin
            // 
            this.buttonBiometricLogin.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonBiometricLogin.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.Fingerprint;
            this.buttonBiometricLogin.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonBiometricLogin.Location = new System.Drawing.Point(279, 5);
            this.buttonBiometricLogin.Name = "buttonBiometricLogin";
            this.buttonBiometricLogin.Size = new System.Drawing.Size(145, 72);
            this.buttonBiometricLogin.TabIndex = 6;
            this.buttonBiometricLogin.Text = "Ingresar\r\nHuella\r\n";
            this.buttonBiometricLogin.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.buttonBiometricLogin.UseVisualStyleBackColor = true;
            this.buttonBiometricLogin.Click += new System.EventHandler(this.buttonBiometricLogin_Click);
            // 
            // LoginPINDialog
            // 
            this.AcceptButton = this.buttonLogin;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(436, 81);
            this.Controls.Add(this.buttonBiometricLogin);
            this.Controls.Add(this.labelTheNumberOfRetries);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.labelNumberOfRetries);
            this.Controls.Add(this.labelPIN);
            this.Controls.Add(this.textBoxPIN);
            this.Controls.Add(this.buttonLogin);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(444, 115);
            this.Name = "LoginPINDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "LoginPINDialog";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button buttonLogin;
        private System.Windows.Forms.TextBox textBoxPIN;
        private System.Windows.Forms.Label labelPIN;
        private System.Windows.Forms.Label labelNumberOfRetries;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Label labelTheNumberOfRetries;
        private System.Windows.Forms.Button buttonBiometricLogin;
    }
}
