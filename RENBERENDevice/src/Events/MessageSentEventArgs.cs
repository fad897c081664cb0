/*
 * Reports to event handlers whether a message send succeeded, as a single flag fixed at
 * construction.
 */
using System;

namespace RENBEREN.Device.Events
{
    public class MessageSentEventArgs : EventArgs
    {
       private bool _success;
       public bool Success 
       {
           get { return _success; }
       }

       public MessageSentEventArgs(bool success)
       {
           this._success = success;
       }
    }
}
