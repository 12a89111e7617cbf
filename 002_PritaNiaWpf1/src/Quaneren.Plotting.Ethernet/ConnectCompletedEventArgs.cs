/*
 * Completion data for an asynchronous connect that adds a Success flag beside the base error and
 * cancellation fields; user state is always null.
 */
using System;
using System.ComponentModel;

namespace Quaneren.Plotting.Ethernet
{
    public class ConnectCompletedEventArgs : AsyncCompletedEventArgs
    {
        public bool Success { get; private set; }

        public ConnectCompletedEventArgs(Exception error, bool cancelled, bool success)
            : base(error, cancelled, null)
        {
            this.Success = success;
        }
    }
} 
