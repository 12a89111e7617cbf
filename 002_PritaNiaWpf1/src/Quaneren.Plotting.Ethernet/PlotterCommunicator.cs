/*
 * Connects to a plotter over TCP, with one reader thread per named channel: "main" on port 23 and
 * "alt" on port 29. ConnectAsync runs on a BackgroundWorker that starts both channels through
 * Transactions at progress 25 and 75, and keeps the cleanup action it returns. Shutdown or Dispose
 * runs that action once. Each channel thread connects, records its stream in the shared map under
 * _mapLock, signals its starter, then reads until end of stream or cancel. Text on main is split
 * into lines and raised through Message; SendMessage and SendIAC write to the main and alt
 * streams.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Quaneren.Plotting.Ethernet {
    public class PlotterCommunicator : IDisposable {
        public event EventHandler<PlotterMessageEventArgs> Message;
        private object _mapLock = new object();
        /// <summary>
        /// Keyed by channel name and guarded by _mapLock. An entry is added before its thread
        /// starts, receives its stream from that thread, and is removed by CleanupThread.
        /// </summary>
        private Dictionary<string, ThreadInfo> _map =
            new Dictionary<string, ThreadInfo>();
        private BackgroundWorker _worker;
        private class ThreadInfo {
            public ThreadInfo(string name, Thread thread, int ordering)
            {
                Name = name;
                Thread = thread;
                Ordering = ordering;
            }
            public string Name { get; private set; }
            public Thread Thread { get; private set; }
            public int Ordering { get; private set; }
            public Stream Stream { get; set; }
            public EventWaitHandle Cancel { get; set; }
            public EventWaitHandle Finished { get; set; }
        }

        /// <summary>
        /// Holds a partial line; it is touched only from the main channel's reader thread.
        /// </summary>
        private StringBuilder _sbMain = new StringBuilder();
        /// <summary>
        /// Sends the ASCII bytes as given, with no line ending added; nothing is sent while main is
        /// not connected.
        /// </summary>
        public void SendMessage(string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            SendOnChannel("main", bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Always three bytes, for example command 244 gives 255 244 0, sent on the alt channel.
        /// </summary>
        public void SendIAC(byte command)
        {
            byte[] bytes = new byte[]{ 255, command, 0 };
            SendOnChannel("alt", bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Only the end point's IPAddress is used.
        /// </summary>
        public void ConnectAsync(ConnectionEndPoint e)
        {
            if (IsBusy) {
                throw new InvalidOperationException(
                    "Connection already in process.");
            }
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.ProgressChanged += 
                new ProgressChangedEventHandler(_worker_ProgressChanged);
            _worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);
            _worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
            _worker.RunWorkerAsync(e);
        }
        /// <summary>
        /// Set by the worker; Shutdown swaps it out under the lock, so the cleanup runs at most
        /// once even if Shutdown is called twice.
        /// </summary>
        Action _cleanup = null;
        public void Shutdown()
        {
            Action cleanup;
            lock (_mapLock) {
                cleanup = _cleanup;
                _cleanup = null;
            }
            if (cleanup != null) {
                cleanup();
            }
        }
        public event ProgressChangedEventHandler ConnectProgressChanged;
        public event EventHandler<ConnectCompletedEventArgs> ConnectCompleted;
        public bool IsBusy {
            get { return _worker != null && _worker.IsBusy; }
        }
        private void _worker_ProgressChanged(object sender,
            ProgressChangedEventArgs e)
        {
            var handler = ConnectProgressChanged;
            if (handler != null) {
                handler(this, e);
            }
        }
        /// <summary>
        /// e.Result is read only when there was no error, and it is true when _cleanup was
        /// obtained.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender,
            RunWorkerCompletedEventArgs e)
        {
            var handler = ConnectCompleted;
            if (handler != null) {
                handler(this, new ConnectCompletedEventArgs(
                    e.Error, e.Cancelled, e.Error == null && (bool)e.Result));
            }
        }
        /// <summary>
        /// Adds a progress report of percent, sent only while the worker is busy, and a guard that
        /// passes when its input is false or no cancellation is pending.
        /// </summary>
        private Func<bool, bool> Wrap(int percent, Func<bool, bool> f)
        {
            return Transactions.Guard(
                b => !b || !_worker.CancellationPending,
                Transactions.Wrap(f, _ => {
                    if (IsBusy) {
                        _worker.ReportProgress(percent);
                    }
                }));
        }
        /// <summary>
        /// Pairs starting the named thread with CleanupThread for the same name.
        /// </summary>
        private Func<bool, bool> Level<T>(int percent, string name,
            ParameterizedThreadStart start, T parameter)
        {
            return Wrap(percent, Transactions.Wrap(() => StartThread<T>(
                name, start, parameter), () => CleanupThread(name)));
        }
        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument must be a ConnectionEndPoint; otherwise the resulting
            // NullReferenceException reaches ConnectCompleted as the error.
            IPAddress ip = (e.Argument as ConnectionEndPoint).IPAddress;

            // Main is set up before alt.
            _cleanup = Transactions.NestedSequence(
                Level(25, "main", StartMainChannel, ip),
                Level(75, "alt", StartAltChannel, ip));
            e.Result = (_cleanup != null);
        }

        private void StartMainChannel(object parameter)
        {
            CheckedStartParameter<IPAddress> para =
                parameter as CheckedStartParameter<IPAddress>;
            StartTcp(para, 23, (bytes, len) => {
                BufferMainChannel(Encoding.ASCII.GetString(bytes, 0, len));
            });
        }
        private void StartBinaryChannel(object parameter)
        {
            CheckedStartParameter<IPAddress> para =
                parameter as CheckedStartParameter<IPAddress>;
            StartTcp(para, 24, (bytes, len) => {
            });
        }
        private void StartAltChannel(object parameter)
        {
            CheckedStartParameter<IPAddress> para =
                parameter as CheckedStartParameter<IPAddress>;
            StartTcp(para, 29, (bytes, len) => {
                foreach (var b in bytes) {
                    
                }
                // Do nothing for data on the alt channel yet
            });
        }
        private void StartRealTimeChannel(object parameter)
        {
            CheckedStartParameter<IPAddress> para =
                parameter as CheckedStartParameter<IPAddress>;
            StartTcp(para, 30, (bytes, len) => {
                // Do nothing for data on the real time data channel yet
            });
        }
        /// <summary>
        /// Both CR and LF end a line, and empty lines are skipped, so "A\r\nB\n" raises "A" then
        /// "B". Text after the last terminator waits for the next read, and Message fires on the
        /// reader thread.
        /// </summary>
        private void BufferMainChannel(string message)
        {
            foreach (char c in message) {
                bool isEol = (c == '\n') || (c == '\r');
                if (!isEol) {
                    _sbMain.Append(c);
                    continue;
                }
                if (_sbMain.Length == 0) {
                    continue;
                }
                string line = _sbMain.ToString();
                _sbMain = new StringBuilder();
                OnMessage(line);
            }
        }
        private void OnMessage(string message)
        {
            var handler = Message;
            if (handler != null) {
                handler(this, new PlotterMessageEventArgs(message));
            }
        }
        /// <summary>
        /// The write happens under _mapLock. It does nothing if the channel has no entry or its
        /// thread has not yet stored a stream.
        /// </summary>
        private void SendOnChannel(string name, byte[] bytes, int offset, int count)
        {
            ThreadInfo info;
            lock (_mapLock) {
                if (_map.TryGetValue(name, out info)) {
                    if (info.Stream != null) {
                        info.Stream.Write(bytes, offset, count);
                    }
                }
            }
        }
        /// <summary>
        /// Carries the argument to a channel thread along with the handle its starter waits on;
        /// Success is written before the handle is set.
        /// </summary>
        private class CheckedStartParameter<T> {
            public CheckedStartParameter(T parameter)
            {
                Parameter = parameter;
                StartHandle =
                    new EventWaitHandle(false, EventResetMode.AutoReset);
            }
            public bool Success { get; set; }
            public T Parameter { get; private set; }
            public EventWaitHandle StartHandle { get; private set; }
        }
        /// <summary>
        /// Runs on the channel thread and blocks in Connect. A SocketException reports failure to
        /// the starter, and finished is set on every exit.
        /// </summary>
        private void StartTcp(CheckedStartParameter<IPAddress> e, int port,
            Action<byte[], int> action)
        {
            EventWaitHandle cancel = new EventWaitHandle(false,
                EventResetMode.ManualReset);
            EventWaitHandle finished = new EventWaitHandle(false,
                EventResetMode.ManualReset);
            using (TcpClient client = new TcpClient()) {
                try {
                    IPEndPoint endPoint = new IPEndPoint(e.Parameter, port);
                    client.Connect(endPoint);
                    using (NetworkStream stream = client.GetStream()) {
                        // The stream is registered before Success and StartHandle, so it is in the
                        // map by the time the starter resumes.
                        SetStream(stream, cancel, finished);
                        e.Success = true;
                        e.StartHandle.Set();
                        TcpReadLoop(stream, action, cancel);
                    }
                } catch (SocketException) {
                    e.Success = false;
                    e.StartHandle.Set();
                } finally {
                    finished.Set();
                }
            }
        }
        private void TcpReadLoop(NetworkStream stream, Action<byte[], int> action)
        {
            byte[] bytes = new byte[1024];
            try {
                while (true) {
                    int count = stream.Read(bytes, 0, bytes.Length);
                    if (count == 0) {
                        break;
                    }
                    action(bytes, count);
                }
            } catch (IOException) {
            }
        }
        /// <summary>
        /// Each BeginRead is waited on together with cancel; index 1 means cancel, which leaves
        /// without EndRead and lets the caller's using dispose the stream. A count of 0 means the
        /// remote side closed, and an IOException also ends the loop quietly. The 1024-byte buffer
        /// is reused, so action must consume the bytes before returning.
        /// </summary>
        private void TcpReadLoop(NetworkStream stream, Action<byte[], int> action,
            EventWaitHandle cancel)
        {
            byte[] bytes = new byte[1024];
            try {
                while (true) {
                    var state = new object();
                    IAsyncResult res = stream.BeginRead(bytes, 0, bytes.Length,
                        null, state);
                    if (1 == WaitHandle.WaitAny(new WaitHandle[] {
                            res.AsyncWaitHandle, cancel })) {
                        break;
                    }
                    int count = stream.EndRead(res);
                    if (count == 0) {
                        break;
                    }
                    action(bytes, count);
                }
            } catch (IOException) {
            }
        }
        private void AddThread(string name, Thread thread)
        {
            lock (_mapLock) {
                // Ordering is the map's size when the entry is added; a repeated name replaces the
                // earlier entry.
                _map[name] = new ThreadInfo(name, thread, _map.Count);
            }
        }
        private void SetStream(Stream stream, EventWaitHandle cancel,
            EventWaitHandle finished)
        {
            ThreadInfo info;
            lock (_mapLock) {
                // Finds the entry by the current thread's id, which works because AddThread runs
                // before Thread.Start.
                info = _map.Values.FirstOrDefault(i =>
                    i.Thread.ManagedThreadId ==
                    Thread.CurrentThread.ManagedThreadId);
                info.Stream = stream;
                info.Cancel = cancel;
                info.Finished = finished;
            }
        }
        /// <summary>
        /// Blocks the calling worker thread until the channel thread has connected or failed, then
        /// returns that outcome.
        /// </summary>
        private bool StartThread<T>(string name,
            ParameterizedThreadStart start, T parameter)
        {
            var e = new CheckedStartParameter<T>(parameter);
            Thread thread = new Thread(start);
            AddThread(name, thread);
            thread.Start(e);
            e.StartHandle.WaitOne();
            return e.Success;
        }
        /// <summary>
        /// Removes the entry and signals cancel. It joins the thread unless it is running on that
        /// same thread, where a join would wait on itself forever. It always returns true.
        /// </summary>
        private bool CleanupThread(string name)
        {
            ThreadInfo info;
            lock (_mapLock) {
                if (_map.TryGetValue(name, out info)) {
                    _map.Remove(name);
                    info.Cancel.Set();
                }
            }
            // joined outside the lock: the thread's message handler may be sending
            if (info != null && info.Thread.ManagedThreadId !=
                Thread.CurrentThread.ManagedThreadId) {
                info.Thread.Join();
            }
            return true;
        }
        #region IDisposable
        private bool _disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); 
        }
        /// <summary>
        /// Runs Shutdown once when disposing; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) {
                return;
            }
            if (disposing) {
                Shutdown();
            }
            _disposed = true;
        }
        #endregion
    }
}
