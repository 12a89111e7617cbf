/*
 * Carries one text message as event data, set in the constructor.
 */
using System;

namespace Quaneren.Plotting.Ethernet
{
    public class PlotterMessageEventArgs : EventArgs
    {
        public string Message { get; private set; }

        public PlotterMessageEventArgs(string message)
        {
            this.Message = message;
        }
    }
}
