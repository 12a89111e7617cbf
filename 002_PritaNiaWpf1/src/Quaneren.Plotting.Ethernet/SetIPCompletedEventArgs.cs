/*
 * Completion data for an asynchronous operation that returns a ConnectionEndPoint, carried
 * alongside the base error, cancellation and user-state fields.
 */
using System;
using System.ComponentModel;

namespace Quaneren.Plotting.Ethernet
{
    public class SetIPCompletedEventArgs : AsyncCompletedEventArgs
    {
        public ConnectionEndPoint EndPoint { get; private set; }

        public SetIPCompletedEventArgs(Exception error, bool cancelled, Object state, ConnectionEndPoint result)
            : base(error, cancelled, state)
        {
            this.EndPoint = result;
        }
    }
}
