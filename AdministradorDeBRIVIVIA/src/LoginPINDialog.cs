/*
 * Shows a modal prompt that logs a PKCS#11 session in as the given user type, either with a typed
 * PIN or with an empty PIN through the fingerprint button. On a successful PIN login it saves the
 * PIN text into a private token data object labelled "PIN habitante": it updates the object if
 * getLastPINData finds one and creates it otherwise. The dialog tracks a remaining-retries count,
 * lowering it after each rejected attempt and resetting it to the full value after success. The
 * caller passes the count in and reads it back through NumberOfRetries once the dialog closes.
 * DialogResult is OK on success or on an already-logged-in session, and Cancel on cancellation.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using pkcsharp11;
using pkcsharp11.Objects;
using pkcsharp11.Wrapper;
using System.Security.Permissions;

namespace AdministradorDeBRIVIVIA
{
    public partial class LoginPINDialog : Form
    {
        /// <summary>
        /// These full-count constants do two jobs: the retry labels are hidden when the incoming
        /// count equals them, and numberOfRetries is reset to them after a successful login.
        /// </summary>
        private const int MAX_SO_RETRIES = 3;
        private const int MAX_USER_RETRIES = 10;
        /// <summary>
        /// Null means the count is unknown; the label then reads "Desconocido" and no decrement
        /// ever happens.
        /// </summary>
        private int? numberOfRetries;
        private UserType userType;
        private Session session;
        ToolTip toolTipLoginPINDialog;

        public LoginPINDialog(Session session, UserType userType, int? numberOfRetries)
        {
            InitializeComponent();

            this.session = session;
            this.userType = userType;
            this.numberOfRetries = numberOfRetries;

            //tool tip label text
            this.toolTipLoginPINDialog = new ToolTip();
            toolTipLoginPINDialog.AutoPopDelay = 5000;
            toolTipLoginPINDialog.InitialDelay = 1000;
            toolTipLoginPINDialog.ReshowDelay = 500;
            toolTipLoginPINDialog.ShowAlways = true;

            toolTipLoginPINDialog.SetToolTip(this.buttonLogin, "Iniciar sesión ingresando PIN.");
            toolTipLoginPINDialog.SetToolTip(this.buttonCancel, "Cancelar inicio de sesión.");
            toolTipLoginPINDialog.SetToolTip(this.buttonBiometricLogin, "Iniciar sesión ingresando huella digital.\n\n" +
                                                                        "Nota: Sólo funciona si la BRIVIVIA posee huellas almacenadas \n" +
                                                                        "y si dispone de un lector de tarjetas inteligentes biométrico");
            toolTipLoginPINDialog.SetToolTip(this.textBoxPIN, "Ingrese su PIN en este cuadro de texto");

            // Only the window title and PIN label text depend on the user type; the login itself
            // always uses userType as given.
            switch (userType)
            {
                case UserType.CKU_USER:
                    Text = "Ingrese PIN o Huella Digital";
                    labelPIN.Text = "PIN:";
                    break;
                case UserType.CKU_SO:
                    Text = "Ingrese PIN de Administrador";
                    labelPIN.Text = "Pin de Administrador:";
                    break;
                case UserType.CKU_CONTEXT_SPECIFIC:
                    Text = "Ingrese PIN de usuario de contexto específico";
                    labelPIN.Text = "PIN:";
                    break;
                default:
                    Text = "Ingrese PIN";
                    labelPIN.Text = "PIN:";
                    break;
            }

            // The retry labels are hidden only when the count is at its full value. For example, a
            // user at 10 sees no counter, while a user at 9 does. Other user types always show it,
            // and a null count leaves the labels visible with the unknown text.
            if (numberOfRetries != null)
            {
                labelTheNumberOfRetries.Text = numberOfRetries.Value.ToString();
                switch (userType)
                {
                    case UserType.CKU_USER:
                        if (numberOfRetries.Value == MAX_USER_RETRIES)
                        {
                            labelNumberOfRetries.Visible = false;
                            labelTheNumberOfRetries.Visible = false;
                        }
                        break;
                    case UserType.CKU_SO:
                        if (numberOfRetries.Value == MAX_SO_RETRIES)
                        {
                            labelNumberOfRetries.Visible = false;
                            labelTheNumberOfRetries.Visible = false;
                        }
                        break;
                    default:
                        labelNumberOfRetries.Visible = true;
                        labelTheNumberOfRetries.Visible = true;
                        break;
                }
            }
            else
            {
                labelTheNumberOfRetries.Text = "Desconocido";
            }
            textBoxPIN.Select();
        }

        /// <summary>
        /// Login comes first because any rejection throws a TokenException, which skips the
        /// stored-PIN update and the retry reset below.
        /// </summary>
        private void buttonLogin_Click(object sender, EventArgs e)
        {
            try
            {
                if (validatePINLength())
                {
                    session.Login(userType, textBoxPIN.Text.ToCharArray());

                    // Se actualiza el valor del PIN almacenado para el campo "value"
                    Data data = getLastPINData();
                    // The PIN is only written after Login succeeds. The object is private, and
                    // under PKCS#11 private objects can be found or created only in a logged-in
                    // session.
                    if (data != null)
                    {
                        PKCS11Attribute[] newAttributeList = new PKCS11Attribute[1];
                        newAttributeList[0] = new ByteArrayAttribute(CKA.CKA_VALUE, System.Text.Encoding.UTF8.GetBytes(textBoxPIN.Text));
                        session.SetAttributeValue(data, newAttributeList);
                    }
                    else
                    {
                        // The label, token and private flags here are the same values
                        // getLastPINData matches on, so later logins update this object instead of
                        // creating another.
                        PKCS11Attribute[] publicDataAttributeList = new PKCS11Attribute[6];
                        publicDataAttributeList[0] = new ObjectClassAttribute(CKO.CKO_DATA);
                        publicDataAttributeList[1] = new BooleanAttribute(CKA.CKA_TOKEN, true);
                        publicDataAttributeList[2] = new BooleanAttribute(CKA.CKA_PRIVATE, true);
                        publicDataAttributeList[3] = new CharArrayAttribute(CKA.CKA_LABEL, "PIN habitante".ToCharArray());
                        publicDataAttributeList[4] = new CharArrayAttribute(CKA.CKA_APPLICATION, "Administrador de BRIVIVIA".ToCharArray());
                        publicDataAttributeList[5] = new ByteArrayAttribute(CKA.CKA_VALUE, System.Text.Encoding.UTF8.GetBytes(textBoxPIN.Text)); // para que todo quede en el mismo objeto    
                        session.CreateObject(publicDataAttributeList);
                    }

                    if (userType == UserType.CKU_SO)
                    {
                        numberOfRetries = MAX_SO_RETRIES;
                    }
                    else
                    {
                        numberOfRetries = MAX_USER_RETRIES;
                    }
                    this.DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // The user stays in the dialog with focus back in the box; nothing is sent to
                    // the token.
                    MessageBox.Show("Asegúrese de que el PIN contenga entre 8 y 16 caracteres.",
                        "Advertencia: Longitud de PIN inválida", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    textBoxPIN.Select();
                }
            }
            catch (TokenException ex)
            {
                // The error-code checks are separate ifs, not else-if, and each one handles its
                // own code. Any token error code not listed leaves the dialog open with no
                // message.
                if (ex.ErrorCode == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    this.DialogResult = DialogResult.OK;
                    MessageBox.Show("El usuario ya inició sesión en la tarjeta.",
                        "Administrador de BRIVIVIA", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    Close();
                }
                if (ex.ErrorCode == CKR.CKR_PIN_INCORRECT)
                {
                    MessageBox.Show("El PIN ingresado no es el correcto.",
                        "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    // The count only drops when it is known and above zero, and the labels are
                    // forced visible even if the constructor hid them. For example, 3 becomes 2
                    // and the counter appears.
                    if (numberOfRetries != null && numberOfRetries > 0)
                    {
                        this.numberOfRetries--;
                        labelTheNumberOfRetries.Text = numberOfRetries.Value.ToString();
                        labelNumberOfRetries.Visible = true;
                        labelTheNumberOfRetries.Visible = true;
                    }
                }

                if (ex.ErrorCode == CKR.CKR_FUNCTION_CANCELED)
                {
                    this.DialogResult = DialogResult.Cancel;
                    MessageBox.Show("Se canceló el inicio de sesión.",
                        "Administrador de BRIVIVIA - Advertencia", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Other failures only show the exception message; the dialog stays open and
                // DialogResult is not set.
                MessageBox.Show(ex.Message, "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonBiometricLogin_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty PIN is passed to Login here. There is no length check, and no
                // stored-PIN object is read or written on this path.
                session.Login(userType, "".ToCharArray());
                if (userType == UserType.CKU_SO)
                {
                    numberOfRetries = MAX_SO_RETRIES;
                }
                else
                {
                    numberOfRetries = MAX_USER_RETRIES;
                }
                this.DialogResult = DialogResult.OK;
                Close();
            }
            catch (TokenException ex)
            {
                if (ex.ErrorCode == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    this.DialogResult = DialogResult.OK;
                    MessageBox.Show("El usuario ya inició sesión en la tarjeta.",
                        "Administrador de BRIVIVIA", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    Close();
                }
                // Unlike the PIN path, even the error message depends on the count being known and
                // positive. With a null or zero count, a rejected fingerprint shows nothing.
                if (ex.ErrorCode == CKR.CKR_PIN_INCORRECT
                     && numberOfRetries != null && numberOfRetries > 0)
                {
                    MessageBox.Show("La huella ingresada no es válida.",
                    "Administrador de BRIVIVIA - Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                    this.numberOfRetries--;
                    labelTheNumberOfRetries.Text = numberOfRetries.Value.ToString();
                    labelNumberOfRetries.Visible = true;
                    labelTheNumberOfRetries.Visible = true;
                }
                if (ex.ErrorCode == CKR.CKR_FUNCTION_CANCELED)
                {
                    this.DialogResult = DialogResult.Cancel;
                    MessageBox.Show("Se canceló el inicio de sesión.",
                        "Administrador de BRIVIVIA - Advertencia", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /**
         * Verifica que el pin tenga entre 4 y 16 caracteres
         */
        private bool validatePINLength()
        {
            // Length counts UTF-16 characters. For example, "abc" (3) fails, and 16 characters
            // pass while 17 fail.
            return (textBoxPIN.Text.Length >= 4 && textBoxPIN.Text.Length <= 16);
        }

        /// <summary>
        /// Read by the caller after the dialog closes to carry the updated count into the next
        /// prompt.
        /// </summary>
        public int? NumberOfRetries
        {
            get { return this.numberOfRetries; }
        }

        /// <summary>
        /// The paste check runs first, so a paste keystroke is swallowed silently with no tooltip.
        /// Any other character that ChangeUserPin.checkIfCharValid rejects is swallowed and the
        /// allowed-character list is shown.
        /// </summary>
        private void textBoxPIN_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (ChangeUserPin.isPasteCaracter(e.KeyChar))
            {
                e.Handled = true;
                return;
            }
            if (!ChangeUserPin.checkIfCharValid(e.KeyChar))
            {
                e.Handled = true;
                showToolTipCharInvalid(textBoxPIN);
            }
        }

        /// <summary>
        /// The list appears at offset (0, 20) from the given control, just below it, and disappears
        /// after 2500 ms.
        /// </summary>
        private void showToolTipCharInvalid(IWin32Window textBox)
        {
            toolTipLoginPINDialog.ToolTipTitle = "Caracter inválido";
            toolTipLoginPINDialog.Show("Lista de caracteres válidos:" + 
                                       "\nLetras:" +
                                       "\t\tA B C D E F G H I J K L M N O P Q R S T U V W X Y Z" +
                                       "\n\t\ta b c d e f g h i j k l m n o p q r s t u v w x y z" +
                                       "\nNumeros:" +
                                       "\t0 1 2 3 4 5 6 7 8 9" +
                                       "\nGraficos:" +
                                       "\t! “ # % & ‘ ( ) * + , - . / : ; < = > ? [ \\ ] ^ _ { | } ~ @" +
                                       "\nEspacio:" +
                                       "\t' '", textBox, 0, 20, 2500);
        }

        /// <summary>
        /// Returns the first data object labelled "PIN habitante" that is both a token and a
        /// private object, or null if there is none.
        /// </summary>
        private pkcsharp11.Objects.Data getLastPINData()
        {
            PKCS11Object[] foundObjects;
            Data lastPIN = null;
            PKCS11Attribute[] findAttributes = new PKCS11Attribute[1];
            findAttributes[0] = new ObjectClassAttribute(CKO.CKO_DATA);
            // PKCS#11 needs FindObjectsInit, FindObjects and FindObjectsFinal in this order, and
            // Final must run before the session starts another search. Only the first 20 data
            // objects returned are examined.
            this.session.FindObjectsInit(findAttributes);
            foundObjects = this.session.FindObjects(20);
            this.session.FindObjectsFinal();
            if (foundObjects.Length > 0)
            {
                foreach (PKCS11Object po in foundObjects)
                {
                    Data data = po as Data;
                    // These checks mirror the attributes buttonLogin_Click sets when it creates
                    // the object, so only that object matches.
                    if (data.Label.ToString() == "PIN habitante" && data.Token.Value == true &&
                        data.Private.Value == true)
                    {
                        lastPIN = data;
                        break;
                    }
                }
            }
            return lastPIN;
        }
    }
}
