/*
 * Ejemplo de uso de DorvoVel contra el primer lector con una tarjeta BRIVIVIA:
 *   mono Ejemplo.exe PIN TEXTO_A_FIRMAR [foto.jpg]
 */
using System;
using System.Text;
using DorvoVel;

namespace Ejemplo
{
    class Ejemplo
    {
        static int Main(string[] args)
        {
            // Both the PIN and the text to sign are required, so the program exits with code 2
            // before using the card when either is missing. The photo path is optional.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: Ejemplo.exe PIN TEXTO_A_FIRMAR [foto.jpg]");
                return 2;
            }
            BRIVIVIA tarjeta = new BRIVIVIA();
            Console.WriteLine("Nombre: " + tarjeta.getNombre());
            Console.WriteLine("DNI: " + tarjeta.getDNI());
            Console.WriteLine("País: " + tarjeta.getPais());
            Console.WriteLine("Provincia: " + tarjeta.getProvincia());
            Console.WriteLine("Localidad: " + tarjeta.getLocalidad());
            Console.WriteLine("Email: " + tarjeta.getEmail());
            Console.WriteLine("Fecha de nacimiento: " + tarjeta.getFechaNacimiento());
            Console.WriteLine("ID: " + tarjeta.getID());

            System.Drawing.Bitmap foto = tarjeta.getFoto();
            // Without a third argument the photo is written to foto.jpg in the working directory.
            string fichero = args.Length > 2 ? args[2] : "foto.jpg";
            if (foto != null)
            {
                foto.Save(fichero, System.Drawing.Imaging.ImageFormat.Jpeg);
                Console.WriteLine("Foto: " + foto.Width + "x" + foto.Height + " guardada en " + fichero);
            }

            // A null list becomes an empty array, so neither the loop nor the check before signing
            // needs a null test.
            string[] certificados = tarjeta.getNombresCertificados() ?? new string[0];
            foreach (string nombre in certificados)
                Console.WriteLine("Certificado: " + nombre);

            Console.WriteLine("Login: " + tarjeta.logIn(args[0]));
            // The retry counters are read only after the logIn attempt.
            Console.WriteLine("Intentos de PIN: " + tarjeta.getPinRetryCounter() + " de " + tarjeta.getPinMaxRetryCounter());
            Console.WriteLine("Intentos de huella: " + tarjeta.getBiometricRetryCounter() + " de " + tarjeta.getBiometricMaxRetryCounter());

            // The text is sent as the Base64 of its UTF-8 bytes, so "hola" becomes aG9sYQ==.
            // Signing is skipped when no certificate name was read, and the PIN is passed again.
            if (certificados.Length > 0)
                Console.WriteLine("Firma: " + tarjeta.sign(Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1])), args[0], null));
            // Only the argument check returns a nonzero code. A failed login or signature still
            // ends with 0.
            return 0;
        }
    }
}
