/*
 * Finds devices on the local IPv4 networks by sending a UDP broadcast to port 6201 on each network
 * and collecting replies on port 6202 for a bounded time. A BackgroundWorker runs the search. Its
 * DoWork thread parses replies and pushes them into a locked progress queue. Each progress
 * callback moves that queue into the final queue and raises one event per device found. The
 * completed callback drains everything and raises the completion event. FindConnections wraps the
 * asynchronous search in a blocking call, and only one search may run at a time.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Threading;

namespace Quaneren.Plotting.Ethernet
{
    // Searches the local networks for devices by UDP broadcast
    public class ConnectionManager
    {
        BackgroundWorker _worker;
        /// <summary>
        /// Replies parsed on the worker thread wait here until the next progress callback moves
        /// them on; guarded by _queueLock.
        /// </summary>
        Queue<ConnectionEndPoint> _resultProgressQueue;
        /// <summary>
        /// Holds every reply already reported through progress, so the completion event can still
        /// return the full list.
        /// </summary>
        Queue<ConnectionEndPoint> _resultFinalQueue;
        /// <summary>
        /// Interfaces to search. The single-interface constructor sets it; otherwise it is filled
        /// on the first search and reused by later ones.
        /// </summary>
        NetworkInterface[] _networks;
        /// <summary>
        /// Needed because the worker thread enqueues while the progress and completion callbacks
        /// dequeue.
        /// </summary>
        object _queueLock = new object();

        public event EventHandler<FindConnectionsCompletedEventArgs> FindConnectionsCompleted;
        public event EventHandler<FindConnectionsProgressChangedEventArgs> FindConnectionsProgressChanged;

        public ConnectionManager()
        {
            _resultProgressQueue = new Queue<ConnectionEndPoint>();
            _resultFinalQueue = new Queue<ConnectionEndPoint>();
            _worker = new BackgroundWorker();
            // Both flags must be on, or ReportProgress and CancelAsync on the worker throw
            // InvalidOperationException.
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            _worker.ProgressChanged += new ProgressChangedEventHandler(_worker_ProgressChanged);
            _worker.RunWorkerCompleted +=new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);
            _worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
        }

        /// <summary>
        /// Limits searching to the one given interface instead of every suitable one.
        /// </summary>
        public ConnectionManager(NetworkInterface network)
            : this()
        {
            _networks = new NetworkInterface[] {network};
        }

        /// <summary>
        /// Blocks the caller until the asynchronous search completes. A temporary completion
        /// handler captures the results and error, then signals a manual-reset event, and the
        /// handler is detached afterward. A worker error is rethrown wrapped in
        /// InvalidOperationException.
        /// </summary>
        public IEnumerable<ConnectionEndPoint> FindConnections(TimeSpan searchTime)
        {
            List<ConnectionEndPoint> results = null;
            Exception error = null;
            EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset);
            EventHandler<FindConnectionsCompletedEventArgs> handler = (s, e) =>
            {
                results = e.Result.ToList();
                error = e.Error;
                handle.Set();
            };
            FindConnectionsCompleted += handler;
            FindConnectionsAsync(searchTime);
            handle.WaitOne();
            FindConnectionsCompleted -= handler;
            if (error != null)
                throw new InvalidOperationException("Looking for connections failed.", error);
            return results.AsReadOnly();
        }

        /// <summary>
        /// Throws while a search is running because the single worker can't run twice; searchTime
        /// reaches DoWork as the worker argument.
        /// </summary>
        public void FindConnectionsAsync(TimeSpan searchTime)
        {
            if (IsBusy)
                throw new InvalidOperationException("Already looking for connections.");

            _worker.RunWorkerAsync(searchTime);
        }

        /// <summary>
        /// Cancels the current search.  Note that if called during the connect processing stage, it will still
        /// complete normally
        /// </summary>
        public void CancelAsync()
        {
            _worker.CancelAsync();
        }

        public Boolean IsBusy { get { return _worker.IsBusy; } }

        void AddToQueue(ConnectionEndPoint data)
        {
            lock (_queueLock)
            {
                // Null entries are dropped, which lets progress-only reports pass null without
                // adding anything.
                if (_resultProgressQueue == null || data == null) return;
                _resultProgressQueue.Enqueue(data);
            }
        }

        // pulls the queue of found devices
        List<ConnectionEndPoint> ProcessQueue()
        {
            // this queue is the connections found since the last progress report
            List<ConnectionEndPoint> resultCopy = new List<ConnectionEndPoint>();
            // Moves each pending reply to the final queue while copying it into the returned list,
            // so progress reports each reply once and completion still keeps it.
            lock (_queueLock)
            {
                if (_resultProgressQueue == null) return resultCopy;
                while(_resultProgressQueue.Count > 0)
                {
                    var v = _resultProgressQueue.Dequeue();
                    resultCopy.Add(v);
                    _resultFinalQueue.Enqueue(v);
                }
            }
            return resultCopy;
        }

        // pulls all the found devices
        List<ConnectionEndPoint> FinishQueue()
        {
            // Collects replies from both queues, already reported ones first and then pending
            // ones. It then replaces both queues with empty ones so the next search starts clear.
            List<ConnectionEndPoint> result = new List<ConnectionEndPoint>();

            lock (_queueLock)
            {
                if (_resultProgressQueue == null) return result;
                // move all the items from the progress queue onto the final queue
                while (_resultProgressQueue.Count > 0)
                    _resultFinalQueue.Enqueue(_resultProgressQueue.Dequeue());
            
                // extract the results
                while (_resultFinalQueue.Count > 0)
                    result.Add(_resultFinalQueue.Dequeue());

                // get rid of queues
                _resultProgressQueue = new Queue<ConnectionEndPoint>();
                _resultFinalQueue = new Queue<ConnectionEndPoint>();
            }
            return result;
        }

        /// <summary>
        /// Keeps interfaces that are up, not loopback, multicast-capable and have at least one IPv4
        /// unicast address; throws InvalidOperationException when none qualify.
        /// </summary>
        public static NetworkInterface[] GetNetworkInterfaces()
        {
            // first, fill the network adapter array with all the valid IPv4 network adapters we can find.
            var networksQry = from NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces()
                              where
                                  iface.OperationalStatus == OperationalStatus.Up && iface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                  iface.SupportsMulticast && iface.GetIPProperties().UnicastAddresses.Count(a => a.Address.AddressFamily == AddressFamily.InterNetwork) > 0
                              select iface;

            NetworkInterface[] networks = networksQry.ToArray();

            if (networks.Length == 0)
            {
                throw new InvalidOperationException("Could not find a suitable network.");
            }

            return networks.ToArray();
        }

        // queues a found connection (or none) and reports the search progress
        void OnUpdateProgress(int percent, ConnectionEndPoint connection)
        {
            // The connection may be null for a progress-only report, in which case only the
            // percent is reported.
            AddToQueue(connection);
            _worker.ReportProgress(percent);
        }

        /// <summary>
        /// Sends the fixed 8-byte discovery message from a short-lived client; with broadcast
        /// enabled, Connect lets Send reach the broadcast endpoint.
        /// </summary>
        void SendAckrOnce(IPEndPoint endpoint)
        {
            using (UdpClient client = new UdpClient())
            {
                client.EnableBroadcast = true;
                client.Connect(endpoint);
                client.Send(DataHelpers.GetNullTerminatingBytes("ACKRONCE"), 8);
            }
        }

        // do the background broadcast search operation
        void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            TimeSpan maxSearchTime = (TimeSpan)e.Argument;
            // Example: a 3-second request becomes 5 seconds, so no search runs shorter than 5
            // seconds.
            if (maxSearchTime.TotalMilliseconds < 5000) maxSearchTime = TimeSpan.FromSeconds(5);
            
            if (_networks == null)
            {
                // This runs on the worker thread, so a failure here reaches the completion event
                // as its Error.
                _networks = GetNetworkInterfaces();
            }

            // get the broadcast addresses of the networks we want to query
            var addresses =
            from iface in _networks
            let ip = iface.GetIPProperties()
            let ipv4info = ip.UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            let ipv4bytes = ipv4info.Address.GetAddressBytes()
            let maskbytes = ipv4info.IPv4Mask.GetAddressBytes()
            let broadcast = new IPAddress(ipv4bytes.Select((b, i) => (byte)(b | ~maskbytes[i])).ToArray())
            select broadcast;

            // make an IPEndPoint out of each distinct address
            var endpoints = from ip in addresses.Distinct()
                            select new IPEndPoint(ip, 6201);
            
            // 6202 listens for responses
            using (UdpClient client = new UdpClient(6202))
            {
                // timer to control the granularity of the sweep
                var actionTimer = new Stopwatch();
                actionTimer.Start();

                // The poll interval is a thirtieth of the search time but at least 100 ms: 5 s
                // gives 166 ms and 30 s gives 1000 ms.
                int sleepms = (int)Math.Max(maxSearchTime.TotalMilliseconds / 30, 100);

                // send the discovery message to every network
                foreach (var endpoint in endpoints)
                {
                    SendAckrOnce(endpoint);
                }

                // while we haven't exceeded the maximum search time
                do
                {
                    // check for possible incoming data
                    Thread.Sleep(sleepms);
                    // Reads every datagram already buffered on port 6202 before checking the time.
                    while (client.Available > 0)
                    {
                        var source = new IPEndPoint(IPAddress.Any, 0);
                        var data = client.Receive(ref source);

                        long elapsedms = actionTimer.ElapsedMilliseconds;
                        // Percent of the search time elapsed when the reply is read; for example,
                        // 2500 ms of 5000 ms gives 50.
                        int percent = (int)((elapsedms / maxSearchTime.TotalMilliseconds) * 100);
                        var endpoint = DataHelpers.ParseAckrOnceResponse(data);
                        // Replies that parse to null are skipped; a parsed endpoint takes its
                        // address from the datagram's source.
                        if (endpoint != null)
                        {
                            OnUpdateProgress(percent, endpoint.WithIP(source.Address));
                        }
                    }

                    // check for sweep end
                    if (actionTimer.ElapsedMilliseconds > maxSearchTime.TotalMilliseconds || _worker.CancellationPending)
                    {
                        // Timeout and cancellation end the loop only here, so a cancel request
                        // takes effect after the current sleep and drain. Queued replies are still
                        // delivered on completion, even when the search was cancelled.
                        e.Cancel = _worker.CancellationPending;
                        return;
                    }

                    // send progress event without any data
                    int reportPercent = (int)((actionTimer.ElapsedMilliseconds / maxSearchTime.TotalMilliseconds) * 100);
                    // A report without a connection still fires the progress callback, which also
                    // drains anything already queued.
                    OnUpdateProgress(reportPercent, null);
                } while (true);
            }
        }

        // publish any data events
        void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Drains before checking for subscribers, so replies move to the final queue even when
            // no one listens. ReportProgress posts asynchronously, so one callback may pick up
            // replies from several reports and a later one may find none.
            var results = ProcessQueue();

            // report progress changed calls
            var delegates = FindConnectionsProgressChanged;
            if (delegates == null) return;

            // With nothing found, one event carries only the percent; otherwise one event is
            // raised per device, all with the same percent.
            if (results.Count == 0) // report 0 objects
            {
                delegates(this, new FindConnectionsProgressChangedEventArgs(e.ProgressPercentage, e.UserState));
            }
            else // report found result data
            {
                foreach (var r in results)
                    delegates(this, new FindConnectionsProgressChangedEventArgs(e.ProgressPercentage, e.UserState, r));
            }
        }

        // done
        void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after DoWork returns or throws. e.Error and e.Cancelled pass through unchanged,
            // and the list holds every reply collected during the search.
            var results = this.FinishQueue();

            // report search complete
            var delegates = FindConnectionsCompleted;
            if(delegates != null) delegates(this, new FindConnectionsCompletedEventArgs(e.Error, e.Cancelled, null, results));
        }
    }
}
