/*
 * Completion data for a connection search: the given connections are copied into a new list once
 * at construction, so later changes to the source don't show, and Result exposes that copy only
 * through a read-only wrapper.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;

namespace Quaneren.Plotting.Ethernet
{
    public class FindConnectionsCompletedEventArgs : AsyncCompletedEventArgs
    {
        public IEnumerable<ConnectionEndPoint> Result
        {
            get
            {
                return _connections.AsReadOnly();
            }
        }

        List<ConnectionEndPoint> _connections;

        public FindConnectionsCompletedEventArgs(Exception error, bool cancelled, object userState, IEnumerable<ConnectionEndPoint> connections)
            : base(error, cancelled, userState)
        {
            _connections = connections.ToList();
        }
    }
}
