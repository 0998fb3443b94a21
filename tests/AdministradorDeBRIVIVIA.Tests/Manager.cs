using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using pkcsharp11;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdministradorDeBRIVIVIA.Tests
{
    /// <summary>Reaches the forms' private handlers and fields, as their events would.</summary>
    static class Priv
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(method, All).Invoke(target is Type ? null : target, args);
        }

        public static void Click(object form, string handler)
        {
            Call(form, handler, null, EventArgs.Empty);
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, All).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, All).SetValue(target, value);
        }
    }

    /// <summary>
    /// Answers every message box the code shows by pressing its first button (OK, Yes, Retry), or the
    /// one Answer names, and keeps its text.
    /// </summary>
    public static class MessageBoxes
    {
        public static readonly ConcurrentQueue<string> Shown = new ConcurrentQueue<string>();
        public static int Answer;
        static Thread watcher;

        public static void Watch()
        {
            if (watcher != null)
                return;
            watcher = new Thread(() =>
            {
                while (true)
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList().Where(f => f.GetType().Name == "MessageBoxForm"))
                    {
                        if (box.Tag != null || !box.Visible)
                            continue;
                        box.Tag = "answered";
                        Shown.Enqueue(Priv.Get<string>(box, "msgbox_text"));
                        Button[] buttons = Priv.Get<Button[]>(box, "buttons");
                        box.BeginInvoke((Action)(() => (buttons[Answer] ?? buttons[0]).PerformClick()));
                    }
                    Thread.Sleep(100);
                }
            }) { IsBackground = true };
            watcher.Start();
        }

        public static string[] Take()
        {
            string[] all = Shown.ToArray();
            string ignored;
            while (Shown.TryDequeue(out ignored)) { }
            return all;
        }
    }

    /// <summary>
    /// Starts the manager as Main does, with the card in its reader (stubs/card.sh, as the start command does) and
    /// the token's reader already chosen, and keeps its module for the other tests (the module is initialized once
    /// per process).
    /// </summary>
    public class ManagerFixture : IDisposable
    {
        public readonly BRIVIVIAManagerLiteGUI Gui;
        public readonly pkcsharp11.Module Module;
        public readonly Slot TokenSlot;
        public static readonly string NameData = Application.LocalUserAppDataPath + "/name.data";
        public static readonly string Run = Environment.GetEnvironmentVariable("BRIVIVIA_RUN");

        public ManagerFixture()
        {
            MessageBoxes.Watch();
            Card("start " + Path.Combine(Run, "card"));
            Gui = new BRIVIVIAManagerLiteGUI();
            IntPtr handle = Gui.Handle;
            // The reader choice was put off before (SelectDisp's "Más tarde"), so no dialog opens.
            File.WriteAllText(NameData, "XXXXX\n");
            Priv.Call(Gui, "BRIVIVIAManagerLiteGUI_Load", null, EventArgs.Empty);
            Module = Priv.Get<pkcsharp11.Module>(Gui, "cryptoki");
            TokenSlot = Module.GetSlotList(true).First(s => s.Token.TokenInfo.Label == "BRIVIVIA");
            // Stopped once their threads run (a thread that starts later runs on), so that they take no slot event.
            ReaderMonitor readers = Priv.Get<ReaderMonitor>(Gui, "readerMonitor");
            BRIVIVIAMonitor cards = Priv.Get<BRIVIVIAMonitor>(Gui, "briviviaMonitor");
            SpinWait.SpinUntil(() => readers.monitoring && cards.monitoring, 5000);
            readers.Stop();
            cards.Stop();
            readers.monitorthread.Join();
            cards.monitorthread.Join();
        }

        public void Dispose()
        {
            Module.Finalize_();
            Card("stop");
        }

        /// <summary>Runs stubs/card.sh: the card and its reader, for PC/SC and for the card's module.</summary>
        public static void Card(string args)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/card.sh");
            using (Process p = Process.Start(new ProcessStartInfo("bash", script + " " + args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }

    [CollectionDefinition("manager")]
    public class ManagerCollection : ICollectionFixture<ManagerFixture> { }
}
