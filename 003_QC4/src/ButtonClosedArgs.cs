/*
 * Passes ButtonClosed subscribers the notification's ID, whether it closed by responding, and the
 * notification object itself.
 */
namespace QC4
{
    using System;
    public class ButtonClosedArgs : System.EventArgs
    {
        public string ID { get; set; }
        public bool Responded { get; set; }
        public ButtonReciever Button { get; set; }
    }
}
