/*
 * Watches a caller-supplied list of slots on a background thread and raises CardInserted or
 * CardRemoved as cards come and go. UpdateBRIVIVIAMonitor hands over the list by reference, and
 * AddBRIVIVIAMonitor and RemoveBRIVIVIAMonitor change that same object, so the thread sees their changes
 * on its next pass. Each pass sleeps a second, compares the list size with the previous pass, then
 * asks the module for a slot event and reacts to it; it reads a copy of the list, which the caller may
 * change meanwhile. Stop only clears the flag the loop tests; a loop also ends once Start has given
 * its place to a new thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using pkcsharp11;

namespace AdministradorDeBRIVIVIA
{
    public class BRIVIVIAMonitor : IDisposable
    {
        public event CardInsertedEvent CardInserted;

        public event CardRemovedEvent CardRemoved;

        internal Thread monitorthread;
        private Module cryptoki;
        internal bool monitoring;
        /// <summary>
        /// Null until UpdateBRIVIVIAMonitor runs; AddBRIVIVIAMonitor and RemoveBRIVIVIAMonitor need it set
        /// first.
        /// </summary>
        private List<Slot> CheckedSlotList;

        public bool Monitoring
        {
            get { return monitoring; }
        }
        public BRIVIVIAMonitor( Module cryptoki )
        {
            this.cryptoki = cryptoki;
            monitoring = false;
        }

        public void UpdateBRIVIVIAMonitor( List<Slot> Checked_SlotList )
        {
            CheckedSlotList = Checked_SlotList;
        }

        public void AddBRIVIVIAMonitor( Slot CheckedSlot )
        {
            CheckedSlotList.Add(CheckedSlot);
        }

        public void RemoveBRIVIVIAMonitor( Slot CheckedSlot )
        {
            CheckedSlotList.Remove(CheckedSlot);
        }

        /// <summary>
        /// Counts the slots whose SlotInfo reports a token; three slots with a card in one of them
        /// give 1.
        /// </summary>
        public int GetBRIVIVIAListSize()
        {
            int i = 0;

            foreach( Slot s in CheckedSlotList.ToArray() )
            {
                if( s.SlotInfo.IsTokenPresent == true )
                    i++;
            }
            return i;
        }
        #region IDisposable Members

        ~BRIVIVIAMonitor()
        {
            Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        #endregion

        public void Stop()
        {
            if( monitoring == true )
            {
                monitoring = false;
            }
        }

        /// <summary>
        /// A running monitor is stopped by its flag only, and the old thread is not joined: it ends
        /// its loop on its next check, as it is no longer monitorthread. Monitoring reads false
        /// until the new thread sets it.
        /// </summary>
        public void Start()
        {
            if( monitoring == true )
            {
                Stop();
            }

            lock( this )
            {
                monitorthread = new Thread( StartMonitor );
                monitorthread.IsBackground = true;
                monitorthread.Start();
            }
        }

        private void StartMonitor()
        {
            // Holds the list count recorded at the last size change, so a first pass with a non-empty
            // list enters the growth branch unless the start already reported the card.
            int checkedSlotCount = 0;
            Token p_token = null;
            Slot p_slot = null;
            monitoring = true;

            // Only the last slot in the list is checked here; if it holds a card, CardInserted
            // fires and its slot, its token and the list count are kept.
            if( CheckedSlotList != null && CheckedSlotList.Count > 0 && CheckedSlotList[ CheckedSlotList.Count - 1 ].SlotInfo.IsTokenPresent == true )
            {
                
                CardInserted?.Invoke(this, new CardStatusEventArgs( CheckedSlotList[ CheckedSlotList.Count - 1 ] ));
                p_slot = CheckedSlotList[ CheckedSlotList.Count - 1 ];
                p_token = p_slot.Token;
                checkedSlotCount = CheckedSlotList.Count;
            }
            while( Monitoring && monitorthread == Thread.CurrentThread )
            {
                Thread.Sleep( 1000 );
                try
                {
                    // The list shrank: if the remembered slot left it, CardRemoved fires with its
                    // token. Example: the count was 2, the caller removes that slot, 1 < 2, so
                    // removal fires and both remembered values are cleared.
                    if( CheckedSlotList != null && CheckedSlotList.Count < checkedSlotCount )
                    {

                        Slot aslot = null;
                        foreach( Slot s in CheckedSlotList.ToArray() )
                        {
                            if( s == p_slot )
                            {
                                aslot = p_slot;
                            }
                        }

                        if( aslot == null && p_slot != null )
                        {
                            CardRemoved?.Invoke(this, new CardStatusEventArgs( p_token ));
                            p_token = null;
                            p_slot = null;
                        }

                        checkedSlotCount = CheckedSlotList.Count;
                    }

                    // The list grew: the last slot in list order that holds a card becomes
                    // current, after CardRemoved for any other remembered slot.
                    if( CheckedSlotList != null && CheckedSlotList.Count > checkedSlotCount )
                    {
                        Slot s_Slot = null;
                        foreach( Slot s in CheckedSlotList.ToArray() )
                        {
                            if( s.SlotInfo.IsTokenPresent == true )
                            {
                                s_Slot = s;
                            }
                        }

                        if( s_Slot != null && s_Slot != p_slot )
                        {
                            if( p_slot != null )
                            {
                                CardRemoved?.Invoke(this, new CardStatusEventArgs( p_token ));
                            }
                            CardInserted?.Invoke(this, new CardStatusEventArgs( s_Slot ));
                            p_token = s_Slot.Token;
                            p_slot = s_Slot;

                        }

                        checkedSlotCount = CheckedSlotList.Count;
                    }

                    // Event slot ids that match no slot in the list are ignored.
                    uint? slotEvent = cryptoki.GetSlotEvent( true );
                    if( slotEvent.HasValue && CheckedSlotList != null )
                    {
                        foreach( Slot s in CheckedSlotList.ToArray() )
                        {
                            if( slotEvent.Value == s.SlotId )
                            {
                                if( s.SlotInfo.IsTokenPresent == true )
                                {
                                    // A remembered token is reported removed before the new
                                    // insertion, so one card is current at a time.
                                    if( p_token != null )
                                    {
                                        CardRemoved?.Invoke(this, new CardStatusEventArgs( p_token ));
                                    }
                                    CardInserted?.Invoke(this, new CardStatusEventArgs( s ));
                                    p_token = s.Token;
                                    p_slot = s;
                                }
                                else
                                {
                                    // Passes the remembered token, clears both remembered values,
                                    // and fires only when CardRemoved has subscribers.
                                    if( s.SlotInfo.IsTokenPresent == false && CardRemoved != null )
                                    {
                                        CardRemoved(this, new CardStatusEventArgs( p_token ));
                                        p_token = null;
                                        p_slot = null;
                                    }
                                }
                            }
                        }
                    }
                }
                catch( TokenException )
                {
                    // A TokenException ends only the current pass; other exception types are not
                    // caught here.
                }
            }
            if( monitorthread == Thread.CurrentThread )
                monitoring = false;
        }
    }
}
