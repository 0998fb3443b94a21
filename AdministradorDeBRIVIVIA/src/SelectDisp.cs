/*
 * Dialog that lists the module's slots as readers and saves the chosen reader's description to
 * name.data in the user's local application data folder. Aceptar overwrites that file with the
 * selection; Más tarde writes a fixed line only when no file exists yet, so an earlier choice
 * survives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using pkcsharp11;
using System.IO;
using AdministradorDeBRIVIVIA.Properties;
using System.Configuration.Install;

namespace AdministradorDeBRIVIVIA
{
    public partial class SelectDisp : Form
    {

        Module cryptoki = null;
        Slot[] slotList;

        public SelectDisp( Module crypto )
        {
            InitializeComponent();

            this.cryptoki = crypto;

            // One 48x36 reader icon at index 0, which every list item uses.
            ImageList imageList = new ImageList();
            imageList.ImageSize = new Size( 48, 36 );
            imageList.Images.Add( AdministradorDeBRIVIVIA.Properties.Resources.readerIcon );

            this.listaReaders.LargeImageList = imageList;

            
        }

        private void SelectDisp_Load( object sender, EventArgs e )
        {
            listaReaders.Items.Clear();
            listaReaders.BeginUpdate();

            List< ListViewItem > items = new List< ListViewItem >();
            // Refilled on each Load; each item's Tag keeps its Slot so aceptar_Click can read the
            // description back.
            slotList = cryptoki.GetSlotList( false );

            foreach( Slot slot in slotList )
            {
                // Readers whose description contains this fixed text are left out of the list.
                if( slot.SlotInfo.SlotDescription.Contains("FT SCR2000") == false )
                {
                    string texto = slot.SlotInfo.SlotDescription;

                    ListViewItem item = new ListViewItem(texto, 0);
                    item.Tag = slot;
                    items.Add(item);
                }
            }
            listaReaders.Items.AddRange( items.ToArray() );

            listaReaders.EndUpdate();
        }

        /// <summary>
        /// Runs before the form closes, since the button's DialogResult is OK; a write error is
        /// shown, but the dialog still closes.
        /// </summary>
        private void aceptar_Click( object sender, EventArgs e )
        {
            
            try
            {
                // ini - CREACIÓN DE FICHERO
                using( StreamWriter file = new StreamWriter( Application.LocalUserAppDataPath + @"\name.data" ) )
                {
                    // The StreamWriter above replaces any earlier file, so the file holds only the
                    // latest description; it is closed on every path.
                    if( listaReaders.SelectedItems.Count > 0 )
                    {
                        Slot s = listaReaders.SelectedItems[0].Tag as Slot;

                        file.WriteLine( s.SlotInfo.SlotDescription );
                        file.Close();
                    }
                }
            }
            catch( Exception ex )
            {
                MessageBox.Show( ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        private void listaReaders_SelectedIndexChanged( object sender, EventArgs e )
        {
            // Keeps Aceptar disabled, as the designer starts it, whenever nothing is selected.
            if( listaReaders.SelectedItems.Count > 0 )
            {
                BtnAceptar.Enabled = true;
                return;
            }
            BtnAceptar.Enabled = false;
        }

        private void BtnCancelar_Click( object sender, EventArgs e )
        {
            // An existing file, such as one written by an earlier Aceptar, is left untouched.
            if( !File.Exists( Application.LocalUserAppDataPath + @"\name.data" ) )
            {
                StreamWriter file = new StreamWriter(Application.LocalUserAppDataPath + @"\name.data" );
                file.WriteLine( "XXXXX" );
                file.Close();
            }
        }

        private void linkListadoLectoresHelp_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            MessageBox.Show( "Puede seleccionar el lector de tarjetas inteligentes a utilizar más tarde haciendo clic en:\n\n" +
                "Herramientas -> Listado de Lectores", "Selección de Lector", MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
        }
    }
}
