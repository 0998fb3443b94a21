namespace AdministradorDeBRIVIVIA
{
    partial class RSAPrivateKeyInfoGUI
    {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RSAPrivateKeyInfoGUI));
            this.labelLabel = new System.Windows.Forms.Label();
            this.textBoxLabel = new System.Windows.Forms.TextBox();
            this.textBoxModulus = new System.Windows.Forms.TextBox();
            this.textBoxId = new System.Windows.Forms.TextBox();
            this.labelId = new System.Windows.Forms.Label();
            this.groupBoxPrivateKeyFeatures = new System.Windows.Forms.GroupBox();
            this.checkBoxModifiable = new System.Windows.Forms.CheckBox();
            this.checkBoxToken = new System.Windows.Forms.CheckBox();
            this.checkBoxPrivate = new System.Windows.Forms.CheckBox();
            this.checkBoxLocal = new System.Windows.Forms.CheckBox();
            this.checkBoxDerive = new System.Windows.Forms.CheckBox();
            this.checkBoxAlwaysAuthenticate = new System.Windows.Forms.CheckBox();
            this.checkBoxUnwrap = new System.Windows.Forms.CheckBox();
            this.checkBoxWrapWithTrusted = new System.Windows.Forms.CheckBox();
            this.checkBoxNeverExtractable = new System.Windows.Forms.CheckBox();
            this.checkBoxAlwaysSensitive = new System.Windows.Forms.CheckBox();
            this.checkBoxSignRecover = new System.Windows.Forms.CheckBox();
            this.checkBoxSign = new System.Windows.Forms.CheckBox();
            this.checkBoxDecrypt = new System.Windows.Forms.CheckBox();
            this.checkBoxExtractable = new System.Windows.Forms.CheckBox();
            this.checkBoxSensitive = new System.Windows.Forms.CheckBox();
            this.textBoxPublicExponent = new System.Windows.Forms.TextBox();
            this.labelPublicExponent = new System.Windows.Forms.Label();
            this.labelModulus = new System.Windows.Forms.Label();
            this.groupBoxPrivateKeyFeatures.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelLabel
            // 
            this.labelLabel.AutoSize = true;
            this.labelLabel.Location = new System.Drawing.Point(9, 9);
            this.labelLabel.Name = "labelLabel";
            this.labelLabel.Size = new System.Drawing.Size(49, 13);
            this.labelLabel.TabIndex = 2;
            this.labelLabel.Text = "Etiqueta:";
            // 
            // textBoxLabel
            // 
            this.textBoxLabel.Location = new System.Drawing.Point(114, 6);
            this.textBoxLabel.Name = "textBoxLabel";
            this.textBoxLabel.ReadOnly = true;
            this.textBoxLabel.Size = new System.Drawing.Size(329, 20);
            this.textBoxLabel.TabIndex = 3;
            // 
            // textBoxModulus
            // 
            this.textBoxModulus.Location = new System.Drawing.Point(12, 278);
            this.textBoxModulus.Multiline = true;
            this.textBoxModulus.Name = "textBoxModulus";
            this.textBoxModulus.ReadOnly = true;
            this.textBoxModulus.Size = new System.Drawing.Size(432, 84);
            this.textBoxModulus.TabIndex = 58;
            // 
            // textBoxId
            // 
            this.textBoxId.Location = new System.Drawing.Point(114, 35);
            this.textBoxId.Name = "textBoxId";
            this.textBoxId.ReadOnly = true;
            this.textBoxId.Size = new System.Drawing.Size(330, 20);
            this.textBoxId.TabIndex = 78;
            // 
            // labelId
            // 
            this.labelId.AutoSize = true;
            this.labelId.Location = new System.Drawing.Point(9, 38);
            this.labelId.Name = "labelId";
            this.labelId.Size = new System.Drawing.Size(19, 13);
            this.labelId.TabIndex = 77;
            this.labelId.Text = "Id:";
            // 
            // groupBoxPrivateKeyFeatures
            // 
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxModifiable);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxToken);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxPrivate);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxLocal);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxDerive);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxAlwaysAuthenticate);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxUnwrap);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxWrapWithTrusted);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxNeverExtractable);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxAlwaysSensitive);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxSignRecover);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxSign);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxDecrypt);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxExtractable);
            this.groupBoxPrivateKeyFeatures.Controls.Add(this.checkBoxSensitive);
            this.groupBoxPrivateKeyFeatures.Location = new System.Drawing.Point(12, 73);
            this.groupBoxPrivateKeyFeatures.Name = "groupBoxPrivateKeyFeatures";
            this.groupBoxPrivateKeyFeatures.Size = new System.Drawing.Size(431, 179);
            this.groupBoxPrivateKeyFeatures.TabIndex = 79;
            this.groupBoxPrivateKeyFeatures.TabStop = false;
            this.groupBoxPrivateKeyFeatures.Text = "Características de la Clave Privada";
            // 
            // checkBoxModifiable
            // 
            this.checkBoxModifiable.AutoCheck = false;
            this.checkBoxModifiable.AutoSize = true;
            this.checkBoxModifiable.Location = new System.Drawing.Point(331, 87);
            this.checkBoxModifiable.Name = "checkBoxModifiable";
            this.checkBoxModifiable.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxModifiable.Size = new System.Drawing.Size(80, 17);
            this.checkBoxModifiable.TabIndex = 103;
            this.checkBoxModifiable.Text = "Modificable";
            this.checkBoxModifiable.UseVisualStyleBackColor = true;
            // 
            // checkBoxToken
            // 
            this.checkBoxToken.AutoCheck = false;
            this.checkBoxToken.AutoSize = true;
            this.checkBoxToken.Location = new System.Drawing.Point(331, 56);
            this.checkBoxToken.Name = "checkBoxToken";
            this.checkBoxToken.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxToken.Size = new System.Drawing.Size(72, 17);
            this.checkBoxToken.TabIndex = 102;
            this.checkBoxToken.Text = "Hardware";
            this.checkBoxToken.UseVisualStyleBackColor = true;
            // 
            // checkBoxPrivate
            // 
            this.checkBoxPrivate.AutoCheck = false;
            this.checkBoxPrivate.AutoSize = true;
            this.checkBoxPrivate.Location = new System.Drawing.Point(331, 27);
            this.checkBoxPrivate.Name = "checkBoxPrivate";
            this.checkBoxPrivate.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxPrivate.Size = new System.Drawing.Size(62, 17);
            this.checkBoxPrivate.TabIndex = 101;
            this.checkBoxPrivate.Text = "Privada";
            this.checkBoxPrivate.UseVisualStyleBackColor = true;
            // 
            // checkBoxLocal
            // 
            this.checkBoxLocal.AutoCheck = false;
            this.checkBoxLocal.AutoSize = true;
            this.checkBoxLocal.Location = new System.Drawing.Point(331, 146);
            this.checkBoxLocal.Name = "checkBoxLocal";
            this.checkBoxLocal.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxLocal.Size = new System.Drawing.Size(52, 17);
            this.checkBoxLocal.TabIndex = 100;
            this.checkBoxLocal.Text = "Local";
            this.checkBoxLocal.UseVisualStyleBackColor = true;
            // 
            // checkBoxDerive
            // 
            this.checkBoxDerive.AutoCheck = false;
            this.checkBoxDerive.AutoSize = true;
            this.checkBoxDerive.Location = new System.Drawing.Point(331, 117);
            this.checkBoxDerive.Name = "checkBoxDerive";
            this.checkBoxDerive.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxDerive.Size = new System.Drawing.Size(71, 17);
            this.checkBoxDerive.TabIndex = 99;
            this.checkBoxDerive.Text = "Derivable";
            this.checkBoxDerive.UseVisualStyleBackColor = true;
            // 
            // checkBoxAlwaysAuthenticate
            // 
            this.checkBoxAlwaysAuthenticate.AutoCheck = false;
            this.checkBoxAlwaysAuthenticate.AutoSize = true;
            this.checkBoxAlwaysAuthenticate.Location = new System.Drawing.Point(167, 146);
            this.checkBoxAlwaysAuthenticate.Name = "checkBoxAlwaysAuthenticate";
            this.checkBoxAlwaysAuthenticate.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxAlwaysAuthenticate.Size = new System.Drawing.Size(161, 17);
            this.checkBoxAlwaysAuthenticate.TabIndex = 66;
            this.checkBoxAlwaysAuthenticate.Text = "Requiere Autenticar Siempre";
            this.checkBoxAlwaysAuthenticate.UseVisualStyleBackColor = true;
            // 
            // checkBoxUnwrap
            // 
            this.checkBoxUnwrap.AutoCheck = false;
            this.checkBoxUnwrap.AutoSize = true;
            this.checkBoxUnwrap.Location = new System.Drawing.Point(27, 146);
            this.checkBoxUnwrap.Name = "checkBoxUnwrap";
            this.checkBoxUnwrap.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxUnwrap.Size = new System.Drawing.Size(120, 17);
            this.checkBoxUnwrap.TabIndex = 65;
            this.checkBoxUnwrap.Text = "Puede Desenvolver";
            this.checkBoxUnwrap.UseVisualStyleBackColor = true;
            // 
            // checkBoxWrapWithTrusted
            // 
            this.checkBoxWrapWithTrusted.AutoCheck = false;
            this.checkBoxWrapWithTrusted.AutoSize = true;
            this.checkBoxWrapWithTrusted.Location = new System.Drawing.Point(27, 110);
            this.checkBoxWrapWithTrusted.Name = "checkBoxWrapWithTrusted";
            this.checkBoxWrapWithTrusted.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxWrapWithTrusted.Size = new System.Drawing.Size(118, 30);
            this.checkBoxWrapWithTrusted.TabIndex = 64;
            this.checkBoxWrapWithTrusted.Text = "Envolvible solo con\r\nclaves confiables";
            this.checkBoxWrapWithTrusted.UseVisualStyleBackColor = true;
            // 
            // checkBoxNeverExtractable
            // 
            this.checkBoxNeverExtractable.AutoCheck = false;
            this.checkBoxNeverExtractable.AutoSize = true;
            this.checkBoxNeverExtractable.Location = new System.Drawing.Point(167, 56);
            this.checkBoxNeverExtractable.Name = "checkBoxNeverExtractable";
            this.checkBoxNeverExtractable.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxNeverExtractable.Size = new System.Drawing.Size(124, 17);
            this.checkBoxNeverExtractable.TabIndex = 63;
            this.checkBoxNeverExtractable.Text = "Nunca Fue Extraíble";
            this.checkBoxNeverExtractable.UseVisualStyleBackColor = true;
            // 
            // checkBoxAlwaysSensitive
            // 
            this.checkBoxAlwaysSensitive.AutoCheck = false;
            this.checkBoxAlwaysSensitive.AutoSize = true;
            this.checkBoxAlwaysSensitive.Location = new System.Drawing.Point(27, 56);
            this.checkBoxAlwaysSensitive.Name = "checkBoxAlwaysSensitive";
            this.checkBoxAlwaysSensitive.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxAlwaysSensitive.Size = new System.Drawing.Size(128, 17);
            this.checkBoxAlwaysSensitive.TabIndex = 62;
            this.checkBoxAlwaysSensitive.Text = "Siempre Fue Sensible";
            this.checkBoxAlwaysSensitive.UseVisualStyleBackColor = true;
            // 
            // checkBoxSignRecover
            // 
            this.checkBoxSignRecover.AutoCheck = false;
            this.checkBoxSignRecover.AutoSize = true;
            this.checkBoxSignRecover.Location = new System.Drawing.Point(167, 87);
            this.checkBoxSignRecover.Name = "checkBoxSignRecover";
            this.checkBoxSignRecover.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxSignRecover.Size = new System.Drawing.Size(149, 17);
            this.checkBoxSignRecover.TabIndex = 61;
            this.checkBoxSignRecover.Text = "Puede Firmar y Recuperar";
            this.checkBoxSignRecover.UseVisualStyleBackColor = true;
            // 
            // checkBoxSign
            // 
            this.checkBoxSign.AutoCheck = false;
            this.checkBoxSign.AutoSize = true;
            this.checkBoxSign.Location = new System.Drawing.Point(27, 87);
            this.checkBoxSign.Name = "checkBoxSign";
            this.checkBoxSign.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxSign.Size = new System.Drawing.Size(88, 17);
            this.checkBoxSign.TabIndex = 60;
            this.checkBoxSign.Text = "Puede Firmar";
            this.checkBoxSign.UseVisualStyleBackColor = true;
            // 
            // checkBoxDecrypt
            // 
            this.checkBoxDecrypt.AutoCheck = false;
            this.checkBoxDecrypt.AutoSize = true;
            this.checkBoxDecrypt.Location = new System.Drawing.Point(167, 117);
            this.checkBoxDecrypt.Name = "checkBoxDecrypt";
            this.checkBoxDecrypt.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxDecrypt.Size = new System.Drawing.Size(102, 17);
            this.checkBoxDecrypt.TabIndex = 59;
            this.checkBoxDecrypt.Text = "Puede Descifrar";
            this.checkBoxDecrypt.UseVisualStyleBackColor = true;
            // 
            // checkBoxExtractable
            // 
            this.checkBoxExtractable.AutoCheck = false;
            this.checkBoxExtractable.AutoSize = true;
            this.checkBoxExtractable.Location = new System.Drawing.Point(167, 27);
            this.checkBoxExtractable.Name = "checkBoxExtractable";
            this.checkBoxExtractable.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxExtractable.Size = new System.Drawing.Size(68, 17);
            this.checkBoxExtractable.TabIndex = 58;
            this.checkBoxExtractable.Text = "Extraíble";
            this.checkBoxExtractable.UseVisualStyleBackColor = true;
            // 
            // checkBoxSensitive
            // 
            this.checkBoxSensitive.AutoCheck = false;
            this.checkBoxSensitive.AutoSize = true;
            this.checkBoxSensitive.Location = new System.Drawing.Point(27, 25);
            this.checkBoxSensitive.Name = "checkBoxSensitive";
            this.checkBoxSensitive.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBoxSensitive.Size = new System.Drawing.Size(66, 17);
            this.checkBoxSensitive.TabIndex = 57;
            this.checkBoxSensitive.Text = "Sensible";
            this.checkBoxSensitive.UseVisualStyleBackColor = true;
            // 
            // textBoxPublicExponent
            // 
            this.textBoxPublicExponent.Location = new System.Drawing.Point(114, 368);
            this.textBoxPublicExponent.Name = "textBoxPublicExponent";
            this.textBoxPublicExponent.ReadOnly = true;
            this.textBoxPublicExponent.Size = new System.Drawing.Size(111, 20);
            this.textBoxPublicExponent.TabIndex = 83;
            this.textBoxPublicExponent.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // labelPublicExponent
            // 
            this.labelPublicExponent.AutoSize = true;
            this.labelPublicExponent.Location = new System.Drawing.Point(9, 371);
            this.labelPublicExponent.Name = "labelPublicExponent";
            this.labelPublicExponent.Size = new System.Drawing.Size(99, 13);
            this.labelPublicExponent.TabIndex = 81;
            this.labelPublicExponent.Text = "Exponente Público:";
            // 
            // labelModulus
            // 
            this.labelModulus.AutoSize = true;
            this.labelModulus.Location = new System.Drawing.Point(9, 264);
            this.labelModulus.Name = "labelModulus";
            this.labelModulus.Size = new System.Drawing.Size(45, 13);
            this.labelModulus.TabIndex = 80;
            this.labelModulus.Text = "Módulo:";
            // 
            // RSAPrivateKeyInfoGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(455, 395);
            this.Controls.Add(this.textBoxPublicExponent);
            this.Controls.Add(this.labelPublicExponent);
            this.Controls.Add(this.labelModulus);
            this.Controls.Add(this.groupBoxPrivateKeyFeatures);
            this.Controls.Add(this.textBoxId);
            this.Controls.Add(this.labelId);
            this.Controls.Add(this.textBoxModulus);
            this.Controls.Add(this.textBoxLabel);
            this.Controls.Add(this.labelLabel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "RSAPrivateKeyInfoGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RSAPrivateKeyGUI";
            this.Load += new System.EventHandler(this.RSAPrivateKeyInfoGUI_Load);
            this.groupBoxPrivateKeyFeatures.ResumeLayout(false);
            this.groupBoxPrivateKeyFeatures.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelLabel;
        private System.Windows.Forms.TextBox textBoxLabel;
        private System.Windows.Forms.TextBox textBoxModulus;
        private System.Windows.Forms.TextBox textBoxId;
        private System.Windows.Forms.Label labelId;
        private System.Windows.Forms.GroupBox groupBoxPrivateKeyFeatures;
        private System.Windows.Forms.CheckBox checkBoxAlwaysAuthenticate;
        private System.Windows.Forms.CheckBox checkBoxUnwrap;
        private System.Windows.Forms.CheckBox checkBoxWrapWithTrusted;
        private System.Windows.Forms.CheckBox checkBoxNeverExtractable;
        private System.Windows.Forms.CheckBox checkBoxAlwaysSensitive;
        private System.Windows.Forms.CheckBox checkBoxSignRecover;
        private System.Windows.Forms.CheckBox checkBoxSign;
        private System.Windows.Forms.CheckBox checkBoxDecrypt;
        private System.Windows.Forms.CheckBox checkBoxExtractable;
        private System.Windows.Forms.CheckBox checkBoxSensitive;
        private System.Windows.Forms.TextBox textBoxPublicExponent;
        private System.Windows.Forms.Label labelPublicExponent;
        private System.Windows.Forms.Label labelModulus;
        private System.Windows.Forms.CheckBox checkBoxModifiable;
        private System.Windows.Forms.CheckBox checkBoxToken;
        private System.Windows.Forms.CheckBox checkBoxPrivate;
        private System.Windows.Forms.CheckBox checkBoxLocal;
        private System.Windows.Forms.CheckBox checkBoxDerive;
    }
}
