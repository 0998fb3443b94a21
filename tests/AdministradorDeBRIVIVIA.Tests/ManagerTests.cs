/*
 * xUnit tests that drive the manager's forms and monitors against the token and card reader that
 * ManagerFixture starts, reaching private handlers and fields by name through Priv. A renamed
 * handler or field in the manager therefore breaks a test at run time, not at compile time.
 * Message boxes are answered by the background watcher and queued, and each test reads only the
 * boxes shown since its constructor ran. All tests share one token, one name.data file and one
 * certificate store, so several put back what they change: the user PIN 1234, the put-off marker
 * XXXXX, and a store without the token's certificates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using pkcsharp11;
using pkcsharp11.Objects;
using pkcsharp11.Wrapper;
using Xunit;

namespace AdministradorDeBRIVIVIA.Tests
{
    [Collection("manager")]
    public class ManagerTests
    {
        /// <summary>
        /// The one fixture of the "manager" collection, built once and shared by every test in it;
        /// its module stays initialized from one test to the next.
        /// </summary>
        readonly ManagerFixture fx;

        public ManagerTests(ManagerFixture fx)
        {
            this.fx = fx;
            // Drops boxes left by the fixture's start or an earlier test. xUnit builds a new
            // instance for each test, so this runs before each one and later Take calls see only
            // this test's boxes.
            MessageBoxes.Take();
        }

        string TokenReader
        {
            // The token slot's reader name, as SelectDisp lists it and as name.data keeps a chosen
            // reader.
            get { return fx.TokenSlot.SlotInfo.SlotDescription; }
        }

        Session LoggedIn()
        {
            // A read-write session (false means not read-only) logged in with 1234, the user PIN
            // the other tests leave on the token; the caller logs out.
            Session session = fx.TokenSlot.Token.OpenSession(false);
            session.Login(UserType.CKU_USER, "1234".ToCharArray());
            return session;
        }

        static T[] Find<T>(Session session, params PKCS11Attribute[] template) where T : PKCS11Object
        {
            // Init, FindObjects and Final run in this order and the search is closed before
            // returning; at most 20 objects come back, and OfType drops those of other types, so a
            // certificate template yields only objects that Read made as X509PublicKeyCertificate.
            session.FindObjectsInit(template);
            PKCS11Object[] found = session.FindObjects(20);
            session.FindObjectsFinal();
            return found.OfType<T>().ToArray();
        }

        static Data PinBackup(Session session)
        {
            // The data object labelled "PIN habitante", or null when there is none; a second one
            // makes SingleOrDefault throw. The one the tests create is private, so it is found
            // only while the session is logged in.
            return Find<Data>(session, new ObjectClassAttribute(CKO.CKO_DATA)).SingleOrDefault(d => d.Label.ToString() == "PIN habitante");
        }

        [Fact]
        public void StartLoadsModuleAndStartsBothMonitors()
        {
            // State left by the fixture's Load: the module is initialized, and the reader monitor
            // took the marker XXXXX that the fixture wrote to name.data.
            Assert.True(Priv.Get<bool>(fx.Gui, "cryptokiInitialized"));
            Assert.Equal("XXXXX", Priv.Get<ReaderMonitor>(fx.Gui, "readerMonitor").ReaderName);
            Assert.NotNull(Priv.Get<BRIVIVIAMonitor>(fx.Gui, "briviviaMonitor"));
            Assert.Empty(MessageBoxes.Take());
        }

        /// <summary>
        /// xUnit applies Timeout only to async tests, hence the Task return; the 120000 ms bound a
        /// hang of the window below.
        /// </summary>
        [Fact(Timeout = 120000)]
        public async Task SelectDispListsSlotsAndSavesTheChoice()
        {
            // With no earlier choice, the first Más tarde must write the put-off marker.
            File.Delete(ManagerFixture.NameData);
            using (SelectDisp dialog = new SelectDisp(fx.Module))
            {
                Priv.Click(dialog, "SelectDisp_Load");
                ListView list = Priv.Get<ListView>(dialog, "listaReaders");
                // Creates the list's handle, as showing the dialog would, before its items are
                // read and selected.
                IntPtr handle = list.Handle;
                Assert.Contains(TokenReader, list.Items.Cast<ListViewItem>().Select(i => i.Text));

                // Más tarde with no earlier choice puts it off.
                Priv.Click(dialog, "BtnCancelar_Click");
                Assert.Equal("XXXXX", File.ReadAllText(ManagerFixture.NameData).Trim());

                // Selecting the token's reader and pressing Aceptar stores its description as the
                // choice.
                list.Items.Cast<ListViewItem>().First(i => i.Text == TokenReader).Selected = true;
                Priv.Click(dialog, "aceptar_Click");
                Assert.Equal(TokenReader, File.ReadAllText(ManagerFixture.NameData).Trim());

                // Más tarde keeps an earlier choice.
                Priv.Click(dialog, "BtnCancelar_Click");
                Assert.Equal(TokenReader, File.ReadAllText(ManagerFixture.NameData).Trim());
            }

            // Herramientas > Listado de lectores: Aceptar stops the monitors of the reader chosen before. The window
            // lives on a thread of its own, so that a hang of Mono's X11 driver ends in the timeout.
            string reader = TokenReader;
            await Task.Run(() =>
            {
                using (BRIVIVIAManagerLiteGUI gui = new BRIVIVIAManagerLiteGUI())
                {
                    // Monitors marked as running but never started, so the menu handler has
                    // monitors to stop and the asserts can see monitoring turn false.
                    BRIVIVIAMonitor cards = new BRIVIVIAMonitor(fx.Module);
                    ReaderMonitor readers = new ReaderMonitor(fx.Module);
                    cards.monitoring = readers.monitoring = true;
                    Priv.Set(gui, "cryptoki", fx.Module);
                    Priv.Set(gui, "briviviaMonitor", cards);
                    Priv.Set(gui, "readerMonitor", readers);
                    // As when the window has been shown; under Mono its tabs may still have no handle.
                    IntPtr handle = gui.Handle;
                    // Answered from the dialog's own loop once it shows.
                    EventHandler answer = null;
                    // ShowDialog's modal loop raises Application.Idle on this thread. The handler
                    // skips rounds before the dialog is visible, and it unsubscribes before
                    // clicking, so a later round cannot press Aceptar a second time.
                    answer = (s, e) =>
                    {
                        SelectDisp open = Application.OpenForms.OfType<SelectDisp>().FirstOrDefault(f => f.Visible);
                        if (open == null)
                            return;
                        Application.Idle -= answer;
                        Priv.Get<ListView>(open, "listaReaders").Items.Cast<ListViewItem>().First(i => i.Text == reader).Selected = true;
                        Priv.Get<Button>(open, "BtnAceptar").PerformClick();
                    };
                    Application.Idle += answer;
                    // Returns only after the dialog has closed, which the Idle handler brings
                    // about; only then are the old monitors checked.
                    Priv.Click(gui, "listadoDeLectoresToolStripMenuItem_Click");
                    Assert.False(cards.monitoring);
                    Assert.False(readers.monitoring);

                    // The new monitors run as a user meets them: the reader's event hands the card monitor the
                    // reader's slot, and the card monitor reports the card (its handler ends by keeping the serials).
                    // Handled on the window's thread, every balloon then closes by itself (one shown from a
                    // monitor's thread never does), and the certificates are listed and put in the store.
                    Func<bool> balloonShown = () => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "BalloonWindow" && f.Visible);
                    // DoEvents pumps this thread's queue so the monitors' events, handled on the
                    // window's thread, can run. The wait ends once the card handler has set
                    // previousSerials and no balloon is left; it fails after 30 s.
                    Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return Priv.Get<List<string>>(gui, "previousSerials") != null && !balloonShown(); }, 30000));
                    // The token holds two certificates, so both the list and the store show two.
                    Assert.Equal(2, Priv.Get<ListView>(gui, "listViewCertificados").Items.Count);
                    Assert.Equal(2, StoreCount());

                    ReaderMonitor newReaders = Priv.Get<ReaderMonitor>(gui, "readerMonitor");
                    BRIVIVIAMonitor newCards = Priv.Get<BRIVIVIAMonitor>(gui, "briviviaMonitor");
                    // Stopped and waited for up to 5 s, pumping messages meanwhile, so that no
                    // monitor thread outlives this window and takes a later test's slot events.
                    newReaders.Stop();
                    newCards.Stop();
                    SpinWait.SpinUntil(() => { Application.DoEvents(); return !newReaders.monitorthread.IsAlive && !newCards.monitorthread.IsAlive; }, 5000);
                    // Empties the store so that StoreCount starts from zero in the other tests.
                    Priv.Call(gui, "removeCertificatesOpenedFromStore");
                    // As Cerrar does: a tray icon left visible keeps the process from ending.
                    Priv.Get<NotifyIcon>(gui, "systemTrayNotifyIcon").Visible = false;
                }
            }).ConfigureAwait(false); // not back through the dialog's context: this thread runs no message loop
            // Puts back the put-off marker the fixture wrote.
            File.WriteAllText(ManagerFixture.NameData, "XXXXX\n");
        }

        [Fact]
        public void ReaderMonitorFindsTheChosenReader()
        {
            string reader = TokenReader;
            // Makes the token's reader the chosen one for this monitor.
            File.WriteAllText(ManagerFixture.NameData, reader + "\n");
            ReaderMonitor monitor = new ReaderMonitor(fx.Module);
            ReaderStatusEventArgs inserted = null, removed = null;
            using (AutoResetEvent seen = new AutoResetEvent(false))
            {
                monitor.ReaderInserted += (s, e) => { inserted = e; seen.Set(); };
                monitor.ReaderRemoved += (s, e) => { removed = e; seen.Set(); };
                monitor.Start();
                // The first event comes because the reader is already present, within 5 s.
                Assert.True(seen.WaitOne(5000));

                // The reader unplugged, then plugged in again with the card.
                ManagerFixture.Card("unplug");
                // After the unplug, the removal event carries an empty CheckedList and
                // readerConnected turns false.
                Assert.True(seen.WaitOne(5000));
                Assert.False(monitor.readerConnected);
                Assert.Empty(removed.CheckedList);
                ManagerFixture.Card("start " + Path.Combine(ManagerFixture.Run, "card"));
                // Plugged back with the card gives another insertion, whose CheckedList holds only
                // the slot of the chosen reader.
                Assert.True(seen.WaitOne(5000));
                monitor.Stop();
            }
            Assert.True(monitor.readerConnected);
            Assert.Equal(reader, inserted.CheckedList.Single().SlotInfo.SlotDescription);

            File.WriteAllText(ManagerFixture.NameData, "XXXXX\n");
            // With the marker XXXXX no reader is chosen, so in 1.5 s no insertion may come and
            // readerConnected stays false.
            ReaderMonitor putOff = new ReaderMonitor(fx.Module);
            putOff.ReaderInserted += (s, e) => Assert.Fail("no reader was chosen");
            putOff.Start();
            Thread.Sleep(1500);
            putOff.Stop();
            Assert.False(putOff.readerConnected);
        }

        [Fact]
        public void CardMonitorFollowsTheCardAndTheSlotList()
        {
            // GetSlotEvent(true) does not block and gives null once no event is queued, so this
            // loop empties the queue.
            while (fx.Module.GetSlotEvent(true) != null) { } // left by earlier tests
            BRIVIVIAMonitor monitor = new BRIVIVIAMonitor(fx.Module);
            var seen = new ConcurrentQueue<CardStatusEventArgs>();
            monitor.CardInserted += (s, e) => seen.Enqueue(e);
            monitor.CardRemoved += (s, e) => seen.Enqueue(e);
            // Waits until exactly n events have come and returns the latest; an extra event makes
            // the count skip n, and the wait then fails after 5 s.
            Func<int, CardStatusEventArgs> wait = n => { Assert.True(SpinWait.SpinUntil(() => seen.Count == n, 5000)); return seen.Last(); };
            // A list given before the start is reported once; a second start replaces the running loop
            // and reports the card again.
            List<Slot> list = new List<Slot> { fx.TokenSlot };
            monitor.UpdateBRIVIVIAMonitor(list);
            monitor.Start();
            // Assert.Same: the event carries the very Slot object from the list, not a new one.
            Assert.Same(fx.TokenSlot, wait(1).slot);
            Thread.Sleep(1500);
            // No repeat within 1.5 s while the card stays in.
            Assert.Single(seen);
            monitor.Start();
            Assert.Same(fx.TokenSlot, wait(2).slot);
            // One BRIVIVIA card counted in the monitored list.
            Assert.Equal(1, monitor.GetBRIVIVIAListSize());

            // The card taken out and put back: the module's slot events.
            ManagerFixture.Card("eject");
            // A removal carries the token, and the count drops from 1 to 0.
            Assert.NotNull(wait(3).token);
            Assert.Equal(0, monitor.GetBRIVIVIAListSize());
            ManagerFixture.Card("start " + Path.Combine(ManagerFixture.Run, "card"));
            Assert.Same(fx.TokenSlot, wait(4).slot);

            // Another slot put before it leaves the card where it is; the card's slot taken out of the
            // list and put back.
            list.Insert(0, fx.Module.GetSlotList(false).First(s => s.SlotId != fx.TokenSlot.SlotId));
            Thread.Sleep(1500);
            // Still 4 events after 1.5 s.
            Assert.Equal(4, seen.Count);
            monitor.RemoveBRIVIVIAMonitor(fx.TokenSlot);
            // Taking the slot out of the list reports a removal whose token is labelled BRIVIVIA.
            Assert.Equal("BRIVIVIA", wait(5).token.TokenInfo.Label);
            monitor.AddBRIVIVIAMonitor(fx.TokenSlot);
            Assert.Same(fx.TokenSlot, wait(6).slot);

            // Taken out, then its slot leaves the list: the removal is reported once, by one loop.
            ManagerFixture.Card("eject");
            Assert.NotNull(wait(7).token);
            monitor.RemoveBRIVIVIAMonitor(fx.TokenSlot);
            Thread.Sleep(1500);
            monitor.Stop();
            // No eighth event came after the slot left the list.
            Assert.Equal(7, seen.Count);

            // A monitor without handlers runs on when it finds the card.
            ManagerFixture.Card("start " + Path.Combine(ManagerFixture.Run, "card"));
            // A monitor with no handler must not stop when it finds the card: its thread is still
            // alive after 1.5 s. Stop and Join end that thread before the next test.
            BRIVIVIAMonitor bare = new BRIVIVIAMonitor(fx.Module);
            bare.UpdateBRIVIVIAMonitor(new List<Slot> { fx.TokenSlot });
            bare.Start();
            Thread.Sleep(1500);
            Assert.True(bare.monitorthread.IsAlive);
            bare.Stop();
            bare.monitorthread.Join();
        }

        [Fact]
        public void CardInsertedFillsTheWindowAndTheStoreAndRemovalClearsThem()
        {
            using (BRIVIVIAManagerLiteGUI gui = new BRIVIVIAManagerLiteGUI())
            {
                // The window is given a card monitor with an empty slot list before the handler
                // runs.
                Priv.Set(gui, "briviviaMonitor", new BRIVIVIAMonitor(fx.Module));
                Priv.Get<BRIVIVIAMonitor>(gui, "briviviaMonitor").UpdateBRIVIVIAMonitor(new System.Collections.Generic.List<Slot>());
                // Called directly on the test thread with the token's slot, as the card monitor's
                // insertion would.
                Priv.Call(gui, "updateGUIOnCardInserted", fx.TokenSlot);

                Assert.Equal("BRIVIVIA", Priv.Get<Label>(gui, "labelLabelRead").Text);
                // The label and the model come from the token's info; SoftHSM reports its model as
                // SoftHSM v2.
                Assert.Equal("SoftHSM v2", Priv.Get<Label>(gui, "labelModelRead").Text);
                Assert.True(Priv.Get<CheckBox>(gui, "checkBoxTokenInitialized").Checked);
                ListView list = Priv.Get<ListView>(gui, "listViewCertificados");
                // One list item per token certificate, sorted before the comparison.
                Assert.Equal(new[] { "Juan Perez (AUTENTICACION)", "Juan Perez (FIRMA)" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t));
                // Under Mono the Windows CSP link of each certificate fails with the code's own box.
                Assert.All(MessageBoxes.Take(), m => Assert.StartsWith("Error al intentar hacer uso del Proveedor", m));
                Assert.Equal(2, StoreCount());

                // A removal with a null token empties the list, the labels and the store.
                Priv.Call(gui, "updateGUIOnCardRemoved", (Token)null);
                Assert.Empty(list.Items);
                Assert.Equal("", Priv.Get<Label>(gui, "labelLabelRead").Text);
                Assert.Equal(0, StoreCount());

                // A different card after this one: its certificates left in the store are taken out.
                Priv.Call(gui, "updateGUIOnCardInserted", fx.TokenSlot);
                Assert.Equal(2, StoreCount());
                // As if a card with only serial 99 followed this one: previousSerials takes the
                // two current serials, and neither is in the new list, so eliminarPrevios takes
                // both out of the store, 2 to 0.
                Priv.Set(gui, "previousSerials", Priv.Get<List<string>>(gui, "currentsSerials"));
                Priv.Set(gui, "currentsSerials", new List<string> { "99" });
                Priv.Call(gui, "eliminarPrevios");
                Assert.Equal(0, StoreCount());
            }
        }

        [Fact]
        public void ClosingHidesTheWindowAndExitCleansUp()
        {
            using (BRIVIVIAManagerLiteGUI gui = new BRIVIVIAManagerLiteGUI())
            {
                FormClosingEventArgs byUser = new FormClosingEventArgs(CloseReason.UserClosing, false);
                // A close by the user is cancelled and only hides the window.
                Priv.Call(gui, "BRIVIVIAManagerLiteGUI_FormClosing", gui, byUser);
                Assert.True(byUser.Cancel);
                Assert.False(gui.Visible);

                Priv.Call(gui, "updateGUIOnCardInserted", fx.TokenSlot);
                Assert.Equal(2, StoreCount());
                BRIVIVIAMonitor cards = new BRIVIVIAMonitor(fx.Module);
                ReaderMonitor readers = new ReaderMonitor(fx.Module);
                cards.monitoring = readers.monitoring = true;
                Priv.Set(gui, "briviviaMonitor", cards);
                Priv.Set(gui, "readerMonitor", readers);

                // An exit call, unlike the user's close, empties the store and stops both
                // monitors.
                Priv.Call(gui, "BRIVIVIAManagerLiteGUI_FormClosing", gui, new FormClosingEventArgs(CloseReason.ApplicationExitCall, false));
                Assert.Equal(0, StoreCount());
                Assert.False(cards.monitoring);
                Assert.False(readers.monitoring);
            }
        }

        static int StoreCount()
        {
            // Counts only the certificates whose subject holds Juan Perez in the current user's
            // personal store, opened read-only; any other certificates there are not counted.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            int n = store.Certificates.Cast<X509Certificate2>().Count(c => c.Subject.Contains("Juan Perez"));
            store.Close();
            return n;
        }

        [Fact]
        public void LoginKeepsThePinInItsBackupObject()
        {
            Session session = fx.TokenSlot.Token.OpenSession(false);
            // The third argument is the retry count: a wrong PIN lowers it by one, 10 to 9, and a
            // right one puts it back to 10.
            using (LoginPINDialog dialog = new LoginPINDialog(session, UserType.CKU_USER, 10))
            {
                TextBox pin = Priv.Get<TextBox>(dialog, "textBoxPIN");

                pin.Text = "123";
                // A three-character PIN gets the complexity box.
                Priv.Click(dialog, "buttonLogin_Click");
                Assert.StartsWith("Asegúrese de que el PIN contenga", MessageBoxes.Take().Single());

                pin.Text = "9999";
                Priv.Click(dialog, "buttonLogin_Click");
                Assert.Equal("El PIN ingresado no es el correcto.", MessageBoxes.Take().Single());
                Assert.Equal(9, dialog.NumberOfRetries);

                pin.Text = "1234";
                Priv.Click(dialog, "buttonLogin_Click");
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(10, dialog.NumberOfRetries);
            }
            // The dialog logged the session in, so the private backup object is visible and holds
            // the PIN as UTF-8 bytes.
            Assert.Equal("1234", Encoding.UTF8.GetString(PinBackup(session).Value.Value));
            session.Logout();
        }

        [Fact]
        public void FingerLogsInAndRecoversTheStoredPin()
        {
            Session session = fx.TokenSlot.Token.OpenSession(false);
            // A PIN login keeps the PIN in its backup object.
            using (LoginPINDialog dialog = new LoginPINDialog(session, UserType.CKU_USER, 10))
            {
                Priv.Get<TextBox>(dialog, "textBoxPIN").Text = "1234";
                Priv.Click(dialog, "buttonLogin_Click");
            }
            // Logged out, so the fingerprint login below starts from a public session.
            session.Logout();

            using (LoginPINDialog dialog = new LoginPINDialog(session, UserType.CKU_USER, 10))
            {
                Priv.Click(dialog, "buttonBiometricLogin_Click");
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
            // A read-write session logged in as user.
            Assert.Equal(CKS.CKS_RW_USER_FUNCTIONS, session.SessionInfo.State);
            session.Logout();

            // ¿No recuerda su PIN anterior? and Mostrar PIN Actual, each after its question.
            using (ChangeUserPin dialog = new ChangeUserPin(session))
            {
                // The watcher answers each question with its first button; the link fills the old
                // PIN from the backup object.
                Priv.Call(dialog, "linkLabelNoRecuerdaPINAnterior_LinkClicked", null, null);
                Assert.Equal("1234", Priv.Get<TextBox>(dialog, "textBoxOldPIN").Text);
            }
            ShowCurrentPin(session);
            // The last box is the PIN text shown after the question.
            Assert.Equal("Su PIN actual es:\n\n     1234", MessageBoxes.Take().Last());
        }

        [Fact]
        public void WithheldFingerShowsTheCodesErrors()
        {
            string finger = Path.Combine(ManagerFixture.Run, "softhsm/huella");
            // The finger file is moved aside so that fingerprint checks fail; the finally block
            // puts it back even when an assertion fails, since the other tests need it.
            File.Move(finger, finger + ".retirada");
            try
            {
                Session session = fx.TokenSlot.Token.OpenSession(false);
                using (LoginPINDialog dialog = new LoginPINDialog(session, UserType.CKU_USER, 10))
                {
                    Priv.Click(dialog, "buttonBiometricLogin_Click");
                    // A failed finger costs one retry, 10 to 9.
                    Assert.Equal(9, dialog.NumberOfRetries);
                }
                Assert.Equal("La huella ingresada no es válida.", MessageBoxes.Take().Single());

                using (ChangeUserPin dialog = new ChangeUserPin(session))
                    Priv.Call(dialog, "linkLabelNoRecuerdaPINAnterior_LinkClicked", null, null);
                ShowCurrentPin(session);
                // Each after its question; the counters come from the card's LASER applet.
                string error = "La PIN o huella ingresada no es válida. Restan 3 intentos de ingreso de PIN y 5 intentos de ingreso de huella.";
                string[] shown = MessageBoxes.Take();
                // Four boxes in this order: question, error, question, error, so the errors sit at
                // 1 and 3.
                Assert.Equal(4, shown.Length);
                Assert.Equal(error, shown[1]);
                Assert.Equal(error, shown[3]);
            }
            finally
            {
                File.Move(finger + ".retirada", finger);
            }
        }

        static void ShowCurrentPin(Session session)
        {
            // A fresh window given only the session; the button reads the PIN through that
            // session.
            using (BRIVIVIAManagerLiteGUI gui = new BRIVIVIAManagerLiteGUI())
            {
                Priv.Set(gui, "session", session);
                Priv.Click(gui, "buttonMostrarPINActual_Click");
            }
        }

        [Fact]
        public void ChangeUserPinSetsTheNewPinAndUpdatesTheBackup()
        {
            Session session = LoggedIn();
            // Creates the private backup holding 1234 when no earlier test left one, so the change
            // below has an object to update.
            if (PinBackup(session) == null)
                session.CreateObject(new PKCS11Attribute[] {
                    new ObjectClassAttribute(CKO.CKO_DATA), new BooleanAttribute(CKA.CKA_TOKEN, true),
                    new BooleanAttribute(CKA.CKA_PRIVATE, true), new CharArrayAttribute(CKA.CKA_LABEL, "PIN habitante".ToCharArray()),
                    new ByteArrayAttribute(CKA.CKA_VALUE, Encoding.UTF8.GetBytes("1234")) });
            session.Logout();

            ChangePin(session, "1234", "Brv7kq2Ma");
            Assert.Equal("El PIN se ha cambiado satisfactoriamente", MessageBoxes.Take().Single());
            session.Login(UserType.CKU_USER, "Brv7kq2Ma".ToCharArray());
            Assert.Equal("Brv7kq2Ma", Encoding.UTF8.GetString(PinBackup(session).Value.Value));
            // The backup is updated, not duplicated: exactly one data object keeps that label.
            Assert.Single(Find<Data>(session, new ObjectClassAttribute(CKO.CKO_DATA)), d => d.Label.ToString() == "PIN habitante");
            session.Logout();

            // A wrong old PIN changes nothing.
            ChangePin(session, "0000", "Otr4xPin9");
            // The module's error name reaches the text of the box.
            Assert.Contains("CKR_PIN_INCORRECT", MessageBoxes.Take().First());

            // Back to the token's PIN for the other tests (the rules allow this PIN only as the old one).
            session.SetPIN("Brv7kq2Ma".ToCharArray(), "1234".ToCharArray());
        }

        static void ChangePin(Session session, string oldPin, string newPin)
        {
            using (ChangeUserPin dialog = new ChangeUserPin(session))
            {
                Priv.Get<TextBox>(dialog, "textBoxOldPIN").Text = oldPin;
                Priv.Get<TextBox>(dialog, "textBoxNewPIN").Text = newPin;
                Priv.Get<TextBox>(dialog, "textBoxConfirmNewPIN").Text = newPin;
                Priv.Click(dialog, "buttonSetPIN_Click");
            }
        }

        [Theory]
        [InlineData("Brv7kq2Ma", 0)]
        [InlineData("ab1", 1 | 4)]
        [InlineData("Brv7kq2Ma12345", 2 | 8)]
        [InlineData("12x45y78", 4)]
        [InlineData("abcde7x9", 8)]
        [InlineData("aXa7aPq2", 16)]
        public void PinComplexityRules(string pin, int expected)
        {
            // No session is needed for the rules check. The result is a set of bits, one per rule
            // broken and 0 when none is, so "ab1" breaks two rules at once: 1 | 4 = 5.
            using (ChangeUserPin dialog = new ChangeUserPin(null))
                Assert.Equal(expected, Convert.ToInt32(Priv.Call(dialog, "validatePINComplexityRules", pin)));
        }

        [Fact]
        public void PinCharacterFilter()
        {
            // Letters, digits, space and printable symbols pass; ñ, accented letters, € and tab do
            // not. Character 22 is Ctrl+V, which counts as paste.
            Assert.True("aZ09 !@~".All(ChangeUserPin.checkIfCharValid));
            Assert.False("ñá€\t".Any(ChangeUserPin.checkIfCharValid));
            Assert.True(ChangeUserPin.isPasteCaracter((char)22));
        }

        [Fact]
        public void PrivateKeyWindowShowsTheRealExponent()
        {
            Session session = LoggedIn();
            RSAPrivateKey key = Find<RSAPrivateKey>(session, new ObjectClassAttribute(CKO.CKO_PRIVATE_KEY)).First();
            using (RSAPrivateKeyInfoGUI window = new RSAPrivateKeyInfoGUI(key))
            {
                Priv.Click(window, "RSAPrivateKeyInfoGUI_Load");
                // The exponent is shown in decimal, and the modulus as BitConverter's hex with
                // dashes.
                Assert.Equal("65537", Priv.Get<TextBox>(window, "textBoxPublicExponent").Text);
                Assert.Equal(BitConverter.ToString(key.Modulus.Value), Priv.Get<TextBox>(window, "textBoxModulus").Text);
                Assert.True(Priv.Get<CheckBox>(window, "checkBoxSign").Checked);
            }
            session.Logout();
        }

        [Fact]
        public void CleanupDestroysOnlyUnpairedObjects()
        {
            Session session = LoggedIn();
            byte[] orphanId = Encoding.UTF8.GetBytes("HUERFANO");
            // A certificate object whose key is gone: a copy of a token certificate under another id.
            X509PublicKeyCertificate cert = Find<X509PublicKeyCertificate>(session, new ObjectClassAttribute(CKO.CKO_CERTIFICATE)).First();
            // A new token certificate with the same value as an existing one but stored under
            // orphanId, so no private key shares its id.
            session.CreateObject(new PKCS11Attribute[] {
                new ObjectClassAttribute(CKO.CKO_CERTIFICATE), new BooleanAttribute(CKA.CKA_TOKEN, true),
                new ByteArrayAttribute((CKA)0x102, orphanId), new ByteArrayAttribute(CKA.CKA_VALUE, cert.Value.Value),
                new ByteArrayAttribute((CKA)0x101, new byte[] { 0x30, 0x00 }), new ByteArrayAttribute((CKA)0x80, new byte[8]) });

            string[] shown;
            using (BRIVIVIAManagerLiteGUI gui = new BRIVIVIAManagerLiteGUI())
            {
                Priv.Set(gui, "session", session);
                Priv.Set(gui, "token", fx.TokenSlot.Token);
                Priv.Set(gui, "loggedInAsUser", true);
                // With the session, the token and the user login set by hand, Actualizar lists the
                // two paired certificates and the new one: 3 in all.
                Priv.Click(gui, "buttonActualizar_Click");
                ListView list = Priv.Get<ListView>(gui, "listViewCertificados");
                Assert.Equal(3, list.Items.Count);
                // Boxes from the refresh are dropped, so that shown holds only those from Limpiar.
                MessageBoxes.Take();
                // The watcher answers the question with its first button, so the cleanup goes
                // ahead.
                Priv.Click(gui, "Limpiar_Click");
                // The certificate without key was named in the question, and leaves the list.
                shown = MessageBoxes.Take();
                Assert.Contains("los certificados que no tengan una clave privada asociada", shown.First());
                Assert.Equal(2, list.Items.Count);
                // Empties the store before the window is disposed.
                Priv.Call(gui, "removeCertificatesOpenedFromStore");
            }
            Assert.Equal("La limpieza de memoria se realizó satisfactoriamente.", shown.Last());
            var certs = Find<X509PublicKeyCertificate>(session, new ObjectClassAttribute(CKO.CKO_CERTIFICATE));
            // Only the unpaired certificate is gone from the token: two certificates remain, none
            // with the orphan id, and both private keys stay.
            Assert.Equal(2, certs.Length);
            Assert.DoesNotContain(certs, c => c.Id.Value.SequenceEqual(orphanId));
            Assert.Equal(2, Find<RSAPrivateKey>(session, new ObjectClassAttribute(CKO.CKO_PRIVATE_KEY)).Length);
            session.Logout();
        }
    }
}
