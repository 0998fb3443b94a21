/*
 * Defines a text box that catches the Windows paste message and passes the clipboard text to any
 * Pasted subscriber. The message is then neutralised so the box never inserts the pasted text
 * itself.
 */
using System;
using System.Windows.Forms;
using pkcsharp11;
using pkcsharp11.Wrapper;
using pkcsharp11.Objects;

namespace AdministradorDeBRIVIVIA
{
    public class ClipboardEventArgs : EventArgs
    {
        public string ClipboardText { get; set; }

        public ClipboardEventArgs(string clipboardText)
        {
            this.ClipboardText = clipboardText;
        }
    }

    class MyTextBox : TextBox
    {
        const int WM_PASTE = 0x302;

        public event EventHandler<ClipboardEventArgs> Pasted;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_PASTE)
            {
                var handler = this.Pasted;
                if (handler != null)
                    handler(this, new ClipboardEventArgs(Clipboard.GetText()));
                // Zeroing Msg happens even with no subscriber, so base.WndProc receives a message
                // it ignores and pasting is always blocked.
                m.Msg = 0;
            }
            base.WndProc(ref m);
        }
    }
}
