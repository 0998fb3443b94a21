/*
 * Event data for a card change: each constructor sets either the token or the slot, leaving the
 * other field null.
 */
using System;
using pkcsharp11;

namespace AdministradorDeBRIVIVIA
{
    public class CardStatusEventArgs : EventArgs
    {
        public Token token;
        public Slot slot;

        public CardStatusEventArgs( Token token )
        {
            this.token = token;
        }

        public CardStatusEventArgs( Slot slot )
        {
            this.slot = slot;
        }
    }
}
