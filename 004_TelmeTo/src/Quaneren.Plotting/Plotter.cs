/*
 * Drives a plotter device through a state machine loaded from resources. Device messages and UI
 * ids are matched by message tables into events, which feed the StateMachine. Annotations on
 * transitions and states are split by AnnotationParser, and each item either runs a registered
 * hook or is sent to the device as a command. All UI feedback leaves as id/data pairs through
 * UpdateUI, including enabling items for events whose names end in "FromUI". Command lists gather
 * commands under an id from any thread and send them when the list is ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quaneren.UI.State;
using Quaneren.Plotting.Ethernet;
using Quaneren.Plotting.Extensions;

namespace Quaneren.Plotting
{
    internal class Plotter : IStateAnnotationHandler
    {
        #region Query Constants

        /// <summary>
        /// Suffix marking events that originate from UI items; stripping it gives the UI item id.
        /// </summary>
        private const string _strFromUI = "FromUI";

        #endregion

        #region Members

        // We can receieve commands in another thread so use a special member to lock the queues.
        private object _queueLock = new object();
        private StateMachine _state;
        private RunAutomaton<string, string> _automaton;
        private MessageHandler _messages;
        private MessageHandler _uiMessages;
        private PlotterCommunicator _com;
        /// <summary>
        /// Pending command lists by id; guarded by _queueLock.
        /// </summary>
        private Dictionary<string, CommandQueue> _queues = new Dictionary<string, CommandQueue>();
        /// <summary>
        /// FromUI events enabled in the UI after the last state annotation.
        /// </summary>
        private HashSet<string> _currentEvents = new HashSet<string>();
        /// <summary>
        /// Every FromUI event of the automaton; all are disabled on UILoaded and on Connected.
        /// </summary>
        private HashSet<string> _toggleEvents;
        /// <summary>
        /// Last position from the XY event, read through X and Y.
        /// </summary>
        private double _x;
        private double _y;
        /// <summary>
        /// Hooks for transition annotations; returning false stops the rest of the annotation.
        /// </summary>
        private IDictionary<string, Func<bool>> preEventMagic = new Dictionary<string, Func<bool>>();
        /// <summary>
        /// Hooks run when a state annotation names them.
        /// </summary>
        private IDictionary<string, Action> enterStateMagic = new Dictionary<string, Action>();

        #endregion

        #region Constructor

        public Plotter(PlotterCommunicator com, RunAutomaton<string, string> automaton, MessageHandler messages, MessageHandler uiMessages)
        {
            _com = com;
            _automaton = automaton;
            _com.Message += new EventHandler<PlotterMessageEventArgs>(PlotterMessage);
            _messages = messages;
            _uiMessages = uiMessages;
            _state = new StateMachine(_automaton, this);
            // Collects the FromUI-suffixed names from the automaton's NonGlobalEvents with the
            // filter shown.
            _toggleEvents = new HashSet<string>(_automaton.NonGlobalEvents(s => s != "_").Where(IsFromUI));
        }

        #endregion

        #region Shutdown

        public void Shutdown()
        {
            // A new delegate with the same target and method removes the subscription. Commands
            // cannot be sent afterwards because _com is cleared.
            _com.Message -= new EventHandler<PlotterMessageEventArgs>(PlotterMessage);
            _com = null;
            _state.Shutdown();
        }

        #endregion

        #region Event Handlers

        private void PlotterMessage(object sender, PlotterMessageEventArgs e)
        {
            // Every non-empty raw message is logged to the UI, even when no rule matches; only the
            // match uses the trimmed text.
            AddMessage(e.Message);
            var kvp = _messages.Match(e.Message.Trim());
            if (kvp == null)
                return;
            // The event name "_" marks a recognised message that drives no transition.
            if (kvp.Value.Key != "_")
                _state.HandleEvent(kvp.Value.Key, kvp.Value.Value.ToArray());
        }

        #endregion

        #region UI Events

        public void UIEvent(string id, string data)
        {
            // The first letter is upper-cased and the caller's data is appended, so key "abc" with
            // arguments ["1"] and data "x" becomes event "Abc" with ["1","x"].
            var kvp = _uiMessages.Match(id.Trim());
            if (kvp == null)
                return;
            if (kvp.Value.Key != "_")
                _state.HandleEvent(Cased(kvp.Value.Key), WithData(kvp.Value.Value, data));
        }

        private T[] WithData<T>(IEnumerable<T> vs, T d)
        {
            // Data is appended even when empty, so the argument count is always one more than the
            // captured groups.
            return vs.Concat(new T [] { d }).ToArray();
        }

        private string Cased(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        #endregion

        #region UI Communication

        /// <summary>
        /// Ids carry a prefix such as "set-", "settext-", "add-", "clear-" or "enable-", followed
        /// by the item name.
        /// </summary>
        public event Action<string, string> UpdateUI;
        protected virtual void OnUpdateUI(string id, string data)
        {
            var h = UpdateUI;
            if (h != null)
                h(id, data);
        }

        public void UILoaded()
        {
            // Starts every toggle item disabled; EnterStateAnnotation later enables those the
            // current state offers.
            foreach (var s in _toggleEvents)
                EnableItem(ToUI(s), false);
        }

        private void SetData(string id, object data)
        {
            SetData(id, data.ToString());
        }

        private void SetData(string id, double x, double y)
        {
            // E.g. 10 and 20 are sent as "10,20".
            SetData(id, string.Format("{0},{1}", x, y));
        }

        private void SetText(string id, string data)
        {
            OnUpdateUI("settext-" + id, data);
        }

        private void SetData(string id, string data)
        {
            OnUpdateUI("set-" + id, data);
        }

        private void SetStatus(string status)
        {
            SetData("status", status);
        }

        private void SetConnection(string connection)
        {
            SetData("connection", connection);
        }

        private void AddMessage(string message)
        {
            // ignore empty messages
            if (!string.IsNullOrEmpty(message))
                AddData("message", message);
        }

        private void AddCommand(string command)
        {
            // ignore empty commands
            if (!string.IsNullOrEmpty(command))
                AddData("command", command);
        }

        private void ClearCommands()
        {
            OnUpdateUI("clear-command", "");
        }

        private void ClearMessages()
        {
            OnUpdateUI("clear-message", "");
        }

        private void AddData(string id, string data)
        {
            OnUpdateUI("add-" + id, data);
        }

        private void EnableItem(string id, bool bEnable)
        {
            OnUpdateUI("enable-" + id, bEnable ? "True" : "False");
        }

        private void CheckItem(string id, bool bChecked)
        {
            // Uses the same "set-" prefix as SetData, with "True" or "False" as data.
            OnUpdateUI("set-" + id, bChecked ? "True" : "False");
        }

        #endregion

        #region Command Communication

        public void SendCommand(string command)
        {
            // The command is logged before sending, and a newline terminates it on the wire.
            AddCommand(command);
            _com.SendMessage(command + "\n");
        }

        // CommandLists allow several commands to be sent and a response returned after all
        // commands have completed.  This is the only way of handling some UI interactions.
        public void BeginCommandList(string id)
        {
            CommandQueue queue;
            lock (_queueLock)
            {
                // Calling Begin twice keeps the existing queue and its items.
                if (!_queues.TryGetValue(id, out queue))
                {
                    queue = new CommandQueue();
                    _queues[id] = queue;
                }
            }
        }

        public void CommandListItem(string id, string data)
        {
            CommandQueue queue;
            lock (_queueLock)
            {
                if (!_queues.TryGetValue(id, out queue))
                {
                    // Items require a prior BeginCommandList for the same id.
                    throw new InvalidOperationException("CommandQueue does not exist for id " + id + ".");
                }
                queue.Enqueue(data);
            }
        }

        public void EndCommandList(string id)
        {
            CommandQueue queue;
            lock (_queueLock)
            {
                // The queue is detached under the lock and drained outside it. For an unknown id,
                // the queue is null and nothing is sent.
                _queues.TryGetValue(id, out queue);
                _queues.Remove(id);
            }
            // Polls CommandReady without blocking and sends items until it reports none ready.
            while (queue != null && queue.CommandReady.WaitOne(0))
                SendCommand(queue.Dequeue());
        }

        #endregion

        #region Loading

        private static RunAutomaton<string, string> LoadAutomaton(string name)
        {
            // A missing resource makes GetString return null, and StringReader then throws
            // ArgumentNullException.
            using (var sr = new System.IO.StringReader(Properties.Resources.ResourceManager.GetString(name, Properties.Resources.Culture)))
            {
                var p = new PersistentAutomatonParser();
                p.Parse(sr);
                return p.Run;
            }
        }

        private static MessageHandler LoadMessages(string name)
        {
            using (var sr = new System.IO.StringReader(Properties.Resources.ResourceManager.GetString(name, Properties.Resources.Culture)))
            {
                return MessageParser.Parse(sr);
            }
        }

        public static Plotter Load(PlotterCommunicator com, string name)
        {
            // Three resources share the base name; e.g. "Foo" loads "FooMessages", "FooUIMessages"
            // and "FooPlotList".
            var messages = LoadMessages(name + "Messages");
            var uiMessages = LoadMessages(name + "UIMessages");
            var automaton = LoadAutomaton(name + "PlotList");
            return new Plotter(com, automaton, messages, uiMessages);
        }

        #endregion

        #region IStateAnnotationHandler Members

        public void AddEventMagic(string name, Func<bool> f)
        {
            // Registering an existing name replaces its earlier hook.
            preEventMagic[name] = f;
        }

        public void AddStateMagic(string name, Action act)
        {
            enterStateMagic[name] = act;
        }

        public bool PreEventAnnotation(string s, string annotation)
        {
            // Unregistered items are sent as device commands and count as success. The first hook
            // returning false ends the run, and false goes back to the state machine.
            return AnnotationParser.Run(annotation, preEventMagic, a => { SendCommand(a); return true; });
        }

        public void EnterStateAnnotation(string s, string annotation)
        {
            // Unregistered items are sent to the device as commands.
            AnnotationParser.Run(annotation, enterStateMagic, SendCommand);

            // Because the new plot list format has annotations on every
            // transition, this may be called more than once per state, so
            // we have to check the difference with the reported data.
            var newEv = new HashSet<string>(_state.Events.Select(p => p.Key).Where(IsFromUI));
            // Item1 holds removed events and Item2 holds added ones; e.g. {A,B} to {B,C} gives
            // removed A and added C.
            var res = GetChanges(_currentEvents, newEv);

            // Disable removed events.
            foreach (var v in res.Item1)
                EnableItem(ToUI(v), false);
            // Enable new events.
            foreach (var v in res.Item2)
                EnableItem(ToUI(v), true);

            _currentEvents = newEv;          
        }

        private static bool IsFromUI(string s)
        {
            return s.EndsWith(_strFromUI);
        }

        private static string ToUI(string s)
        {
            // E.g. "PenFromUI" becomes "pen".
            return s.RemoveSuffix(_strFromUI).ToLower();
        }

        public Tuple<IEnumerable<T>, IEnumerable<T>> GetChanges<T>(HashSet<T> from, HashSet<T> to)
        {
            // Both results are lazy and are enumerated before _currentEvents is replaced.
            var shared = from.Intersect(to);
            return Tuple.Create(from.Except(shared), to.Except(shared));
        }

        #endregion

        #region Automaton Events

        /// <summary>
        /// On entering OOBCheck, the state machine is fed an empty-named event.
        /// </summary>
        [EnterLink("OOBCheck")]
        public void OOBCheck()
        {
            _state.HandleEvent("");
        }

        [EventLink("XY")]
        public void XY(double x, double y)
        {
            _x = x;
            _y = y;
            SetData("position", x, y);
        }

        [EventLink("ConnectFailed")]
        public void ConnectFailed()
        {
            SetConnection("Failed.");
        }

        [EventLink("Connected")]
        public void Connected()
        {
            // A new connection disables every toggle item again before reporting the status.
            foreach (var s in _toggleEvents)
                EnableItem(ToUI(s), false);
            SetConnection("Connected.");
        }

        #endregion

        #region Move semantics

        public event EventHandler Exit;
        /// <summary>
        /// Raised with this Plotter as sender when the Exit state is entered.
        /// </summary>
        [EnterLink("Exit")]
        public void OnExit()
        {
            var h = Exit;
            if (h != null)
                h(this, EventArgs.Empty);
        }

        #endregion

        #region Properties

        public double X { get { return _x; } }
        public double Y { get { return _y; } }

        #endregion
    }
}
