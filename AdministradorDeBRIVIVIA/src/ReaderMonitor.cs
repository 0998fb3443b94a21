/*
 * Watches the module's slot list on a background thread for the reader chosen in SelectDisp, whose
 * description is the text of name.data ("XXXXX" when the choice was put off). When slots of that
 * reader appear, at start too, it sets readerConnected and raises ReaderInserted with them; when they
 * go, it raises ReaderRemoved with an empty list. Its first look comes a second after Start: under Mono a
 * form that starts it in its Load owns its handle's thread only once Load has returned, and an earlier
 * event would be handled on this thread. Stop only clears the flag the loop tests; a loop also ends once
 * Start has given its place to a new thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using pkcsharp11;

namespace AdministradorDeBRIVIVIA
{
    public class ReaderMonitor : IDisposable
    {
        public event ReaderInsertedEvent ReaderInserted;

        public event ReaderRemovedEvent ReaderRemoved;

        internal Thread monitorthread;
        private Module cryptoki;
        internal bool monitoring;
        public bool readerConnected;

        public string ReaderName { get; private set; }

        public ReaderMonitor( Module cryptoki )
        {
            this.cryptoki = cryptoki;
            string nameData = Application.LocalUserAppDataPath + "\\name.data";
            ReaderName = File.Exists( nameData ) ? File.ReadAllText( nameData ).Trim() : "XXXXX";
        }

        public void Dispose()
        {
            Stop();
        }

        public void Stop()
        {
            monitoring = false;
        }

        public void Start()
        {
            Stop();
            lock( this )
            {
                monitorthread = new Thread( StartMonitor );
                monitorthread.IsBackground = true;
                monitorthread.Start();
            }
        }

        private void StartMonitor()
        {
            monitoring = true;
            Thread.Sleep( 1000 );
            while( monitoring && monitorthread == Thread.CurrentThread )
            {
                try
                {
                    List<Slot> checkedList = cryptoki.GetSlotList( false )
                        .Where( s => s.SlotInfo.SlotDescription.Trim() == ReaderName ).ToList();

                    if( checkedList.Count > 0 && !readerConnected )
                    {
                        readerConnected = true;
                        ReaderInserted?.Invoke( this, new ReaderStatusEventArgs( checkedList ) );
                    }
                    else if( checkedList.Count == 0 && readerConnected )
                    {
                        readerConnected = false;
                        ReaderRemoved?.Invoke( this, new ReaderStatusEventArgs( checkedList ) );
                    }
                }
                catch( TokenException )
                {
                    // A module error ends only the current pass.
                }
                Thread.Sleep( 1000 );
            }
        }
    }
}
