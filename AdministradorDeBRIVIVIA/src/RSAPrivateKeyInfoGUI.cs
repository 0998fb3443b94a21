/*
 * Displays one RSA private key's attributes in a read-only form. The constructor stores the key
 * and sets the window title. The Load handler, which the designer wires to this form's Load event,
 * reads the stored key again: it attaches explanatory tooltips, copies the label, id and each
 * boolean attribute into their controls, then formats the modulus as hex and the public exponent
 * as an unsigned number. Nothing is written back to the key, because the text boxes are ReadOnly
 * and the check boxes have AutoCheck off.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;

using pkcsharp11.Objects;

namespace AdministradorDeBRIVIVIA
{
    public partial class RSAPrivateKeyInfoGUI : Form
    {
        /// <summary>
        /// Created in the Load handler rather than the constructor, so it is null until the form
        /// has loaded.
        /// </summary>
        private ToolTip toolTipRSAPrivateKeyInfoDoc;
        /// <summary>
        /// Set by the constructor and read in the Load handler; the handler assumes it is not null.
        /// </summary>
        private RSAPrivateKey rsaPrivateKey;

        /// <summary>
        /// Runs InitializeComponent first, so the controls exist before the Load handler fills
        /// them.
        /// </summary>
        public RSAPrivateKeyInfoGUI(RSAPrivateKey rsaPrivateKey)
        {
            InitializeComponent();
            this.rsaPrivateKey = rsaPrivateKey;
            // A key without a label gets a title of just its runtime type name; otherwise the
            // label is appended after ": ".
            if (rsaPrivateKey.Label != null)
            {
                this.Text = rsaPrivateKey.GetType().Name + ": " + rsaPrivateKey.Label.ToString();
            }
            else
            {
                this.Text = rsaPrivateKey.GetType().Name;
            }
        }

        /// <summary>
        /// The designer subscribes this handler by its current name, so renaming it requires the
        /// same change in InitializeComponent.
        /// </summary>
        private void RSAPrivateKeyInfoGUI_Load(object sender, EventArgs e)
        {
            toolTipRSAPrivateKeyInfoDoc = new ToolTip();
            // The three delays are in milliseconds. ShowAlways lets tips appear even when the form
            // is not the active window.
            toolTipRSAPrivateKeyInfoDoc.AutoPopDelay = 5000;
            toolTipRSAPrivateKeyInfoDoc.InitialDelay = 1000;
            toolTipRSAPrivateKeyInfoDoc.ReshowDelay = 500;
            toolTipRSAPrivateKeyInfoDoc.ShowAlways = true;
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.textBoxLabel, "Etiqueta de la clave privada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.textBoxId, "Número de identificación de la clave privada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxSensitive, "Indica si la clave es sensible, es decir, que NO puede extraerse\nsu valor de la tarjeta como texto plano (sin estar cifrado previamente).");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxDecrypt, "Indica si es posible llevar a cabo operaciones de descifrado haciendo uso de esta clave.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxSign, "Indica si es posible llevar a cabo operaciones de firma haciendo uso de esta clave,\ndonde la firma es un anexo a los datos.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxSignRecover, "Indica si es posible llevar a cabo operaciones de firma haciendo uso de esta clave,\ndonde los datos pueden recuperarse de la firma misma.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxUnwrap, "Indica si es posible llevar a cabo operaciones de desenvoltura (descifrado) de una clave\npara obtener una nueva clave privada o secreta, haciendo uso de esta clave privada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxAlwaysSensitive, "Indica si la clave privada siempre ha sido sensible, o se le asignó dicha propiedad luego de ser creada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxExtractable, "Indica si la clave puede o no ser extraída de la tarjeta, aun cuando esté cifrada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxNeverExtractable, "Indica si la clave privada nunca ha sido extraible, o si se le quito dicha propiedad luego de ser creada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxWrapWithTrusted, "Indica si esta clave privada puede ser envuelta (cifrada) sólo\ncon otra clave que tenga la propiedad \"Confiable\" como verdadera.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxAlwaysAuthenticate, "Indica si es necesario que el usuario ingrese su PIN cada vez que va a hacer uso de esta clave.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxLocal, "Indica si la clave privada fue generada\nlocalmente en la tarjeta, y no importada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxPrivate, "Indica si la clave es, efectivamente, privada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxModifiable, "Indica si la clave privada puede ser modificada.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxDerive, "Indica si otras claves pueden ser derivadas a partir de esta.");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.checkBoxToken, "Indica si la clave es un objeto permanente de la tarjeta\no un objeto de sessión (el cual que se destruye al finalizar la sesión actual).");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.textBoxModulus, "Módulo 'n' de la clave privada RSA");
            toolTipRSAPrivateKeyInfoDoc.SetToolTip(this.textBoxPublicExponent, "Exponente público 'e' de la clave privada RSA");
            // The label box is left empty when the key has no label, which matches the title logic
            // in the constructor.
            if (rsaPrivateKey.Label != null)
            {
                textBoxLabel.Text = rsaPrivateKey.Label.ToString();
            }
            // The id bytes are decoded as UTF-8 text, so an id that is not valid UTF-8 shows
            // replacement characters rather than hex.
            textBoxId.Text = Encoding.UTF8.GetString(rsaPrivateKey.Id.Value);
            // Each attribute below is dereferenced without a null check, so every one must be
            // present on the key or loading throws NullReferenceException.
            checkBoxToken.Checked = rsaPrivateKey.Token.Value;
            checkBoxPrivate.Checked = rsaPrivateKey.Private.Value;
            checkBoxModifiable.Checked = rsaPrivateKey.Modifiable.Value;
            checkBoxDerive.Checked = rsaPrivateKey.Derive.Value;
            checkBoxLocal.Checked = rsaPrivateKey.Local.Value;
            checkBoxSensitive.Checked = rsaPrivateKey.Sensitive.Value;
            checkBoxDecrypt.Checked = rsaPrivateKey.Decrypt.Value;
            checkBoxSign.Checked = rsaPrivateKey.Sign.Value;
            checkBoxSignRecover.Checked = rsaPrivateKey.SignRecover.Value;
            checkBoxUnwrap.Checked = rsaPrivateKey.UnWrap.Value;
            checkBoxAlwaysSensitive.Checked = rsaPrivateKey.AlwaysSensitive.Value;
            checkBoxExtractable.Checked = rsaPrivateKey.Extractable.Value;
            checkBoxNeverExtractable.Checked = rsaPrivateKey.NeverExtractable.Value;
            // WrapWithTrusted is the only flag guarded against null; its box stays unchecked when
            // the attribute is absent.
            if (rsaPrivateKey.WrapWithTrusted != null)
            {
                checkBoxWrapWithTrusted.Checked = rsaPrivateKey.WrapWithTrusted.Value;
            }
            checkBoxAlwaysAuthenticate.Checked = rsaPrivateKey.AlwaysAuthenticate.Value;

            //BitConverter.ToString convierte la cadena normal a un formato legible por humanos
            textBoxModulus.Text = BitConverter.ToString(rsaPrivateKey.Modulus.Value);

            //El valor viene almacenado en big-endian
            uint number = 0;
            foreach (byte b in rsaPrivateKey.PublicExponent.Value)
                number = (number << 8) | b;

            textBoxPublicExponent.Text = number.ToString();

            labelLabel.Select();
        }
    }
}
