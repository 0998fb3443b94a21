/*
 * Starts the Windows Forms message loop with a BRIVIVIAManagerLiteGUI as the main form.
 */
using System;
using System.Windows.Forms;

namespace AdministradorDeBRIVIVIA
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new BRIVIVIAManagerLiteGUI());
        }
    }
}
