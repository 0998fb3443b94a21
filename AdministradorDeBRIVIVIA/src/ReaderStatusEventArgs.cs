/*
 * Event data for a reader change: the slots of the chosen reader, and the delegates of the reader
 * and card events that ReaderMonitor and BRIVIVIAMonitor raise.
 */
using System;
using System.Collections.Generic;
using pkcsharp11;

namespace AdministradorDeBRIVIVIA
{
    public delegate void CardInsertedEvent( object sender, CardStatusEventArgs e );
    public delegate void CardRemovedEvent( object sender, CardStatusEventArgs e );
    public delegate void ReaderInsertedEvent( object sender, ReaderStatusEventArgs e );
    public delegate void ReaderRemovedEvent( object sender, ReaderStatusEventArgs e );

    public class ReaderStatusEventArgs : EventArgs
    {
        public List<Slot> CheckedList;

        public ReaderStatusEventArgs( List<Slot> checkedList )
        {
            this.CheckedList = checkedList;
        }
    }
}
