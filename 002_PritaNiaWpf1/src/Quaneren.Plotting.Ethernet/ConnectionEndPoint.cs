/*
 * Describes a networked device by name, IP address, subnet mask and its reported TCP connections,
 * and changes that device's IP over UDP on a BackgroundWorker. SetIPAsync starts the worker. The
 * worker sends an STNM packet (mask plus name) and an STIP packet (new address plus name) to the
 * current address on port 6201, and waits while reading replies on port 6202. It then sends
 * ACKRONCE to the new address and waits for a reply from it carrying the same name. Progress and
 * completion are relayed through SetIPProgressChanged and SetIPCompleted, and only one change may
 * run per instance at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Quaneren.Plotting.Ethernet {
    public class ConnectionEndPoint {
        public IPAddress IPAddress { get; private set; }
        public IPAddress Mask { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Holds a read-only copy of the sequence given to the constructor, so later changes to the
        /// caller's collection do not show here.
        /// </summary>
        public IEnumerable<TcpConnection> Connections { get; private set; }

        /// <summary>
        /// True when at least one connection was reported.
        /// </summary>
        public bool IsConnected { get {
                return (Connections.Count() > 0);
        } }
        public ConnectionEndPoint(string name, IPAddress address, IPAddress mask,
            IEnumerable<TcpConnection> connections )
        {
            Name = name;
            IPAddress = address;
            Mask = mask;
            // A null sequence becomes an empty list, so Connections and IsConnected never see
            // null.
            if (connections == null) {
                connections = new TcpConnection[] { };
            }
            Connections = connections.ToList().AsReadOnly();
        }
        /// <summary>
        /// Returns a new instance and leaves this one unchanged; the worker uses it to build the
        /// result of a successful change.
        /// </summary>
        public ConnectionEndPoint WithIP(IPAddress address)
        {
            return new ConnectionEndPoint(Name, address, Mask, Connections);
        }
        /// <summary>
        /// Throws if a previous change is still running; otherwise the new address travels to
        /// _worker_DoWork as the worker argument. BackgroundWorker raises its progress and
        /// completion events through the synchronization context current at this call.
        /// </summary>
        public void SetIPAsync(IPAddress address)
        {
            if (IsBusy) {
                throw new InvalidOperationException(
                    "Attempt to set IP already in progress.");
            }
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            _worker.ProgressChanged +=
                new ProgressChangedEventHandler(_worker_ProgressChanged);
            _worker.RunWorkerCompleted += 
                new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);
            _worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
            _worker.RunWorkerAsync(address);
        }
        public event EventHandler<SetIPCompletedEventArgs> SetIPCompleted;
        public event EventHandler<ProgressChangedEventArgs> SetIPProgressChanged;
        /// <summary>
        /// Null between runs: it is set here and cleared in _worker_RunWorkerCompleted, which is
        /// what IsBusy checks.
        /// </summary>
        private BackgroundWorker _worker;

        /// <summary>
        /// Only requests cancellation; the worker checks CancellationPending between steps, so it
        /// may stop up to one sleep interval later.
        /// </summary>
        public void CancelAsync()
        {
            if (_worker != null) {
                _worker.CancelAsync();
            }
        }
        public bool IsBusy {
            get { return (_worker != null && _worker.IsBusy); }
        }
        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Bound to port 6202 for the whole run so replies in both wait phases are caught; if
            // the port is taken, the constructor's SocketException reaches SetIPCompleted as the
            // error.
            using (UdpClient listener =
                    new UdpClient(6202)) {
                IPAddress address = e.Argument as IPAddress;
                // Packets go to the device's current address (the IPAddress property), not to the
                // requested one.
                IPEndPoint sendEndPoint =
                    new IPEndPoint(IPAddress, 6201);
                using (UdpClient client = new UdpClient()) {
                    _worker.ReportProgress(10);
                    client.Connect(sendEndPoint);
                    IPAddress mask = Mask ??
                        new IPAddress(new byte[]{ 255, 255, 255, 0 });
                    // Layout: ASCII "STNM", four mask bytes, then the name in ASCII plus a zero
                    // byte. For example, name "AB" gives 4 + 4 + 3 = 11 bytes.
                    byte[] bytes = Encoding.ASCII.GetBytes("STNM").
                        Concat(mask.GetAddressBytes()).
                        Concat(DataHelpers.GetNullTerminatingBytes(Name)).ToArray();
                    if (_worker.CancellationPending) {
                        e.Cancel = true;
                        return;
                    }
                    client.Send(bytes, bytes.Length);
                    _worker.ReportProgress(15);
                    // Same layout with "STIP" and the new address bytes in place of the mask.
                    bytes = Encoding.ASCII.GetBytes("STIP").
                        Concat(address.GetAddressBytes()).
                        Concat(DataHelpers.GetNullTerminatingBytes(Name)).ToArray();
                    if (_worker.CancellationPending) {
                        e.Cancel = true;
                        return;
                    }
                    client.Send(bytes, bytes.Length);
                }
                TimeSpan waitTime = TimeSpan.FromSeconds(5);
                // 5000 / 30 truncates to 166 ms. The loop bound 5000 / 166 ≈ 30.12 lets i run from
                // 0 to 30, giving 31 sleeps of about 5.1 s in all.
                int iterationWait = (int)(waitTime.TotalMilliseconds/30.0);
                for (int i = 0; i < waitTime.TotalMilliseconds/iterationWait; i++) {
                    Thread.Sleep(iterationWait);
                    if (_worker.CancellationPending) {
                        e.Cancel = true;
                        return;
                    }
                    // Maps i onto 0–29, so this phase reports progress from 20 to 49.
                    double prog = 30.0 * i /
                        (waitTime.TotalMilliseconds/iterationWait);
                    _worker.ReportProgress(20 + (int)prog);
                    // Reads any waiting replies, which empties the socket before the second phase.
                    if (listener.Available > 0) {
                        IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
                        byte[] resp = listener.Receive(ref source);
                        DataHelpers.ParseAckrOnceResponse(resp);
                    }
                }
                // From here on, packets are sent to the new address.
                sendEndPoint = new IPEndPoint(address, 6201);
                using (UdpClient client = new UdpClient()) {
                    client.Connect(sendEndPoint);
                    _worker.ReportProgress(60);
                    if (_worker.CancellationPending) {
                        e.Cancel = true;
                        return;
                    }
                    client.Send(DataHelpers.GetNullTerminatingBytes("ACKRONCE"), 8);
                    _worker.ReportProgress(70);
                }

                // Second wait; it ends early on the first matching reply. With no match, e.Result
                // stays null and the completion passes no end point.
                for (int i = 0; i < waitTime.TotalMilliseconds/iterationWait; i++) {
                    Thread.Sleep(iterationWait);
                    if (listener.Available > 0) {
                        IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
                        byte[] resp = listener.Receive(ref source);
                        ConnectionEndPoint conn =
                            DataHelpers.ParseAckrOnceResponse(resp);
                        // A match needs a parseable reply, a sender equal to the new address and
                        // the same name.
                        if (conn != null && source.Address.Equals(address) &&
                            conn.Name == Name) {
                            e.Result = WithIP(address);
                            break;
                        }
                    } else if (_worker.CancellationPending)  {
                        e.Cancel = true;
                        return;
                    }
                    double prog = 30.0 * i /
                        (waitTime.TotalMilliseconds/iterationWait);
                    // Reports progress from 70 to 99 across this phase.
                    _worker.ReportProgress(70 + (int)prog);
                }
            }
        }
        private void _worker_ProgressChanged(object sender,
            ProgressChangedEventArgs e)
        {
            var handler = SetIPProgressChanged;
            if (handler != null) {
                handler(this, e);
            }
        }
        /// <summary>
        /// Passes the worker's result only when there was no error and no cancellation. It then
        /// unhooks the handlers and clears _worker before disposing it, so IsBusy reports false
        /// afterwards.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender,
            RunWorkerCompletedEventArgs e)
        {
            var handler = SetIPCompleted;
            if (handler != null) {
                handler(this, new SetIPCompletedEventArgs(e.Error, e.Cancelled,
                    null, e.Error == null && !e.Cancelled ? e.Result as ConnectionEndPoint : null));
            }
            _worker.ProgressChanged -= _worker_ProgressChanged;
            _worker.RunWorkerCompleted -= _worker_RunWorkerCompleted;
            var worker = _worker;
            _worker = null;
            worker.Dispose();
        }
    }
}
