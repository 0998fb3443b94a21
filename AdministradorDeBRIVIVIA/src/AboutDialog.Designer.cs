namespace AdministradorDeBRIVIVIA
{
    partial class AboutDialog
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén utilizando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; de lo contrario, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutDialog));
            this.labelVersion = new System.Windows.Forms.Label();
            this.labelVersionRead = new System.Windows.Forms.Label();
            this.buttonAceptar = new System.Windows.Forms.Button();
            this.labelCopyright = new System.Windows.Forms.Label();
            this.pictureBoxPelraVioLogo = new System.Windows.Forms.PictureBox();
            this.pictureBoxBRIVIVIALogo = new System.Windows.Forms.PictureBox();
            this.labelCopyright2 = new System.Windows.Forms.Label();
            this.linkLabelBrinotiaLink = new System.Windows.Forms.LinkLabel();
            this.labelPlatformRead = new System.Windows.Forms.Label();
            this.labelPlatform = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPelraVioLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBRIVIVIALogo)).BeginInit();
            this.SuspendLayout();
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVersion.Location = new System.Drawing.Point(12, 137);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(136, 16);
            this.labelVersion.TabIndex = 1;
            this.labelVersion.Text = "Version del Producto:";
            // 
            // labelVersionRead
            // 
            this.labelVersionRead.AutoSize = true;
            this.labelVersionRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVersionRead.Location = new System.Drawing.Point(154, 137);
            this.labelVersionRead.Name = "labelVersionRead";
            this.labelVersionRead.Size = new System.Drawing.Size(11, 16);
            this.labelVersionRead.TabIndex = 2;
            this.labelVersionRead.Text = " ";
            // 
            // buttonAceptar
            // 
            this.buttonAceptar.Location = new System.Drawing.Point(378, 170);
            this.buttonAceptar.Name = "buttonAceptar";
            this.buttonAceptar.Size = new System.Drawing.Size(75, 23);
            this.buttonAceptar.TabIndex = 3;
            this.buttonAceptar.Text = "Aceptar";
            this.buttonAceptar.UseVisualStyleBackColor = true;
            this.buttonAceptar.Click += new System.EventHandler(this.buttonAceptar_Click);
            // 
            // labelCopyright
            // 
            this.labelCopyright.AutoSize = true;
            this.labelCopyright.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCopyright.Location = new System.Drawing.Point(12, 161);
            this.labelCopyright.Name = "labelCopyright";
            this.labelCopyright.Size = new System.Drawing.Size(85, 16);
            this.labelCopyright.TabIndex = 4;
            this.labelCopyright.Text = "© 2012 - 2014";
            // 
            // pictureBoxPelraVioLogo
            // 
            this.pictureBoxPelraVioLogo.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.PelraVioLogo;
            this.pictureBoxPelraVioLogo.Location = new System.Drawing.Point(317, 12);
            this.pictureBoxPelraVioLogo.Name = "pictureBoxPelraVioLogo";
            this.pictureBoxPelraVioLogo.Size = new System.Drawing.Size(136, 112);
            this.pictureBoxPelraVioLogo.TabIndex = 5;
            this.pictureBoxPelraVioLogo.TabStop = false;
            this.pictureBoxPelraVioLogo.Click += new System.EventHandler(this.pictureBoxPelraVioLogo_Click);
            // 
            // pictureBoxBRIVIVIALogo
            // 
            this.pictureBoxBRIVIVIALogo.Image = global::AdministradorDeBRIVIVIA.Properties.Resources.BRIVIVIALogoLarge;
            this.pictureBoxBRIVIVIALogo.Location = new System.Drawing.Point(12, 12);
            this.pictureBoxBRIVIVIALogo.Name = "pictureBoxBRIVIVIALogo";
            this.pictureBoxBRIVIVIALogo.Size = new System.Drawing.Size(288, 117);
            this.pictureBoxBRIVIVIALogo.TabIndex = 6;
            this.pictureBoxBRIVIVIALogo.TabStop = false;
            this.pictureBoxBRIVIVIALogo.Click += new System.EventHandler(this.pictureBoxBRIVIVIALogo_Click);
            // 
            // labelCopyright2
            // 
            this.labelCopyright2.AutoSize = true;
            this.labelCopyright2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCopyright2.Location = new System.Drawing.Point(12, 177);
            this.labelCopyright2.Name = "labelCopyright2";
            this.labelCopyright2.Size = new System.Drawing.Size(204, 16);
            this.labelCopyright2.TabIndex = 8;
            this.labelCopyright2.Text = "Todos los derechos reservados.";
            // 
            // linkLabelBrinotiaLink
            // 
            this.linkLabelBrinotiaLink.AutoSize = true;
            this.linkLabelBrinotiaLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkLabelBrinotiaLink.Location = new System.Drawing.Point(103, 161);
            this.linkLabelBrinotiaLink.Name = "linkLabelBrinotiaLink";
            this.linkLabelBrinotiaLink.Size = new System.Drawing.Size(80, 16);
            this.linkLabelBrinotiaLink.TabIndex = 9;
            this.linkLabelBrinotiaLink.TabStop = true;
            this.linkLabelBrinotiaLink.Text = "Brinotia S.A.";
            this.linkLabelBrinotiaLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelBrinotiaLink_LinkClicked);
            // 
            // labelPlatformRead
            // 
            this.labelPlatformRead.AutoSize = true;
            this.labelPlatformRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPlatformRead.Location = new System.Drawing.Point(396, 137);
            this.labelPlatformRead.Name = "labelPlatformRead";
            this.labelPlatformRead.Size = new System.Drawing.Size(11, 16);
            this.labelPlatformRead.TabIndex = 11;
            this.labelPlatformRead.Text = " ";
            // 
            // labelPlatform
            // 
            this.labelPlatform.AutoSize = true;
            this.labelPlatform.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPlatform.Location = new System.Drawing.Point(314, 137);
            this.labelPlatform.Name = "labelPlatform";
            this.labelPlatform.Size = new System.Drawing.Size(76, 16);
            this.labelPlatform.TabIndex = 10;
            this.labelPlatform.Text = "Plataforma:";
            // 
            // AboutDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(464, 206);
            this.Controls.Add(this.labelPlatformRead);
            this.Controls.Add(this.labelPlatform);
            this.Controls.Add(this.linkLabelBrinotiaLink);
            this.Controls.Add(this.labelCopyright2);
            this.Controls.Add(this.pictureBoxBRIVIVIALogo);
            this.Controls.Add(this.pictureBoxPelraVioLogo);
            this.Controls.Add(this.labelCopyright);
            this.Controls.Add(this.buttonAceptar);
            this.Controls.Add(this.labelVersionRead);
            this.Controls.Add(this.labelVersion);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(472, 233);
            this.Name = "AboutDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Acerca del Administrador de BRIVIVIA";
            this.Load += new System.EventHandler(this.AboutDialog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPelraVioLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBRIVIVIALogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.Label labelVersionRead;
        private System.Windows.Forms.Button buttonAceptar;
        private System.Windows.Forms.Label labelCopyright;
        private System.Windows.Forms.PictureBox pictureBoxPelraVioLogo;
        private System.Windows.Forms.PictureBox pictureBoxBRIVIVIALogo;
        private System.Windows.Forms.Label labelCopyright2;
        private System.Windows.Forms.LinkLabel linkLabelBrinotiaLink;
        private System.Windows.Forms.Label labelPlatformRead;
        private System.Windows.Forms.Label labelPlatform;
    }
}
