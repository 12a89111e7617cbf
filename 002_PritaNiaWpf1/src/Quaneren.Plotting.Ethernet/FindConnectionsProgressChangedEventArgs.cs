/*
 * Progress report for a connection search that may carry a newly found end point;
 * NewConnectionEndPointWasFound is true only when the three-argument constructor received a
 * non-null end point.
 */
using System.ComponentModel;

namespace Quaneren.Plotting.Ethernet {
    public class FindConnectionsProgressChangedEventArgs : ProgressChangedEventArgs {
        public FindConnectionsProgressChangedEventArgs(int progressPercentage,
            object userState) : base(progressPercentage, userState)
        { }
        public FindConnectionsProgressChangedEventArgs(int progressPercentage,
            object userState, ConnectionEndPoint endPoint) :
                base(progressPercentage, userState)
        {
            ConnectionEndPoint = endPoint;
        }
        public bool NewConnectionEndPointWasFound {
            get { return (ConnectionEndPoint != null); }
        }
        public ConnectionEndPoint ConnectionEndPoint { get; private set; }
    }
}
