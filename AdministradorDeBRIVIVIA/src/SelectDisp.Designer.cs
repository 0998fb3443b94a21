namespace AdministradorDeBRIVIVIA
{
    partial class SelectDisp
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( SelectDisp ) );
            this.BtnAceptar = new System.Windows.Forms.Button();
            this.listaReaders = new System.Windows.Forms.ListView();
            this.BtnCancelar = new System.Windows.Forms.Button();
            this.linkListadoLectoresHelp = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // BtnAceptar
            // 
            this.BtnAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.BtnAceptar.Enabled = false;
            this.BtnAceptar.Location = new System.Drawing.Point( 257, 138 );
            this.BtnAceptar.Name = "BtnAceptar";
            this.BtnAceptar.Size = new System.Drawing.Size( 100, 25 );
            this.BtnAceptar.TabIndex = 0;
            this.BtnAceptar.Text = "Aceptar";
            this.BtnAceptar.UseVisualStyleBackColor = true;
            this.BtnAceptar.Click += new System.EventHandler( this.aceptar_Click );
            // 
            // listaReaders
            // 
            this.listaReaders.Location = new System.Drawing.Point( 6, 6 );
            this.listaReaders.Name = "listaReaders";
            this.listaReaders.Size = new System.Drawing.Size( 349, 121 );
            this.listaReaders.TabIndex = 1;
            this.listaReaders.UseCompatibleStateImageBehavior = false;
            this.listaReaders.SelectedIndexChanged += new System.EventHandler( this.listaReaders_SelectedIndexChanged );
            // 
            // BtnCancelar
            // 
            this.BtnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.BtnCancelar.Location = new System.Drawing.Point( 6, 138 );
            this.BtnCancelar.Name = "BtnCancelar";
            this.BtnCancelar.Size = new System.Drawing.Size( 100, 25 );
            this.BtnCancelar.TabIndex = 2;
            this.BtnCancelar.Text = "Más tarde...";
            this.BtnCancelar.UseVisualStyleBackColor = true;
            this.BtnCancelar.Click += new System.EventHandler( this.BtnCancelar_Click );
            // 
            // linkListadoLectoresHelp
            // 
            this.linkListadoLectoresHelp.AutoSize = true;
            this.linkListadoLectoresHelp.Location = new System.Drawing.Point( 112, 144 );
            this.linkListadoLectoresHelp.Name = "linkListadoLectoresHelp";
            this.linkListadoLectoresHelp.Size = new System.Drawing.Size( 13, 13 );
            this.linkListadoLectoresHelp.TabIndex = 3;
            this.linkListadoLectoresHelp.TabStop = true;
            this.linkListadoLectoresHelp.Text = "?";
            this.linkListadoLectoresHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler( this.linkListadoLectoresHelp_LinkClicked );
            // 
            // SelectDisp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 373, 170 );
            this.ControlBox = false;
            this.Controls.Add( this.linkListadoLectoresHelp );
            this.Controls.Add( this.BtnCancelar );
            this.Controls.Add( this.listaReaders );
            this.Controls.Add( this.BtnAceptar );
            this.Icon = ( ( System.Drawing.Icon )( resources.GetObject( "$this.Icon" ) ) );
            this.MaximumSize = new System.Drawing.Size( 381, 204 );
            this.MinimumSize = new System.Drawing.Size( 381, 204 );
            this.Name = "SelectDisp";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Seleccione un lector de tarjetas inteligentes de la lista:";
            this.Load += new System.EventHandler( this.SelectDisp_Load );
            this.ResumeLayout( false );
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button BtnAceptar;
        private System.Windows.Forms.ListView listaReaders;
        private System.Windows.Forms.Button BtnCancelar;
        private System.Windows.Forms.LinkLabel linkListadoLectoresHelp;
    }
}
