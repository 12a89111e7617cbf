/*
 * Drives a parsed RunAutomaton with named events and calls methods on a host object around each
 * transition. The constructor collects the host's public methods carrying StateLinkAttribute,
 * keyed by qualified name, and keeps the host as an IStateAnnotationHandler when it implements
 * one. HandleEvent lets pre-event links and the handler veto an event, runs the automaton, and on
 * success calls exit links for the old state, swaps in the new automaton, then notifies the
 * handler and calls enter links for the new state. With single-thread dispatch, calls from other
 * threads are queued to the constructing thread's Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;

namespace Quaneren.UI.State
{
    public class StateMachine
    {
        public StateMachine(RunAutomaton<string, string> automaton, object host)
        {
            _automaton = automaton;
            _handler = host as IStateAnnotationHandler;
            _map = ExtractHandlers(host);
        }

        /// <summary>
        /// CurrentDispatcher belongs to the thread running the constructor, so queued events are
        /// later handled on that thread.
        /// </summary>
        public StateMachine(RunAutomaton<string, string> automaton, object host, bool singleThreadDispatch)
            : this(automaton, host)
        {
            if (singleThreadDispatch)
                _dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Afterwards events still advance the automaton, but no links or handler run and calls are
        /// no longer marshalled.
        /// </summary>
        public void Shutdown()
        {
            _map.Clear();
            _handler = null;
            _dispatcher = null;
        }

        public void HandleEvent(string name)
        {
            HandleEvent(name, null);
        }

        public void HandleEvent(string name, object[] data)
        {
            // From another thread the event is queued asynchronously and this call returns before
            // it is handled; data is wrapped in a new array so BeginInvoke passes it as one
            // argument instead of spreading its elements.
            if (_dispatcher != null && !_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action<string, object[]>(HandleEvent),
                    name, new object[] { data });
                return;
            }

            if (!PreEvent(name, data))
                return;

            var tryRun = _automaton.Run(name);
            // A failed Run leaves the automaton unchanged and fires no exit or enter links.
            if (tryRun.IsRight)
            {
                Exit(_automaton.Current.Value);
                _automaton = tryRun.Right;
                Enter(_automaton.Current.Value, data);
            }
        }

        public IPersistentMap<string, string> Events
        {
            get
            {
                return _automaton.CurrentEvents;
            }
        }

        RunAutomaton<string, string> _automaton;
        IDictionary<string, IEnumerable<Func<object[], bool>>> _map;
        IStateAnnotationHandler _handler;
        Dispatcher _dispatcher = null;

        enum RunLinksResult { NoLinkFound = 0, Success = 1, Fail = 2 }

        /// <summary>
        /// Any pre-event link returning false blocks the event. With a handler and the event in
        /// CurrentEvents, the handler's answer decides; with a handler, no such event and no link,
        /// the event is blocked; without a handler, having no links lets the event proceed.
        /// </summary>
        bool PreEvent(string name, object[] data)
        {
            var result = RunLinks(name, StateLinkBinding.PreEvent, data);

            if (result != RunLinksResult.Fail && _handler != null)
            {
                var id = _automaton.CurrentEvents.Lookup(name);
                if (id.HasValue)
                    result = _handler.PreEventAnnotation(_automaton.Current.Value, id.Value.Value) ? RunLinksResult.Success : RunLinksResult.Fail;
                else if (result == RunLinksResult.NoLinkFound)
                    return false;
            }

            return result != RunLinksResult.Fail;
        }

        void Exit(string state)
        {
            RunLinks(state, StateLinkBinding.Exit);
        }

        /// <summary>
        /// The handler sees the new state and its annotation before the enter links run.
        /// </summary>
        void Enter(string state, object[] data)
        {
            if (_handler != null)
                _handler.EnterStateAnnotation(_automaton.Current.Value, _automaton.Current.Annotation);
            RunLinks(state, StateLinkBinding.Enter, data);
        }

        RunLinksResult RunLinks(string name, StateLinkBinding binding)
        {
            return RunLinks(name, binding, null);
        }

        /// <summary>
        /// Runs every handler registered for each name variant in list order and stops at the first
        /// that returns false; Success needs at least one handler, all returning true.
        /// </summary>
        RunLinksResult RunLinks(string name, StateLinkBinding binding, object[] data)
        {
            bool foundLink = false;
            foreach (var variant in NameVariants(name))
            {
                string qualifiedName = StateLinkAttribute.MakeQualifiedName(variant, binding);
                IEnumerable<Func<object[], bool>> handlers;
                if (!_map.TryGetValue(qualifiedName, out handlers))
                    continue;
                foreach (var handler in handlers)
                {
                    foundLink = true;
                    if (!handler(data))
                        return RunLinksResult.Fail;
                }
            }

            return foundLink ? RunLinksResult.Success : RunLinksResult.NoLinkFound;
        }

        /// <summary>
        /// Yields only the name itself.
        /// </summary>
        IEnumerable<string> NameVariants(string name)
        {
            yield return name;
        }

        /// <summary>
        /// Scans only public instance methods, reads attributes with inherit false, and gives one
        /// handler per attribute when a method has several.
        /// </summary>
        static IDictionary<string, IEnumerable<Func<object[], bool>>> ExtractHandlers(object host)
        {
            var t = host.GetType();
            var flags = BindingFlags.Public | BindingFlags.Instance;
            var tuples = t.GetMethods(flags)
                .Select(m => new
                {
                    m = m,
                    cs = m.GetCustomAttributes(typeof(StateLinkAttribute), false)
                })
                .Where(a => a.cs.Length > 0)
                .SelectMany(a => a.cs, (a, c) => new
                {
                    Method = a.m,
                    Link = (StateLinkAttribute)c
                });

            return ToMultiDictionary(tuples, m => m.Link.QualifiedName,
                m => m.Link.MakeHandler(host, m.Method));
        }

        /// <summary>
        /// Groups values by key in encounter order; the cast to IList works because every value
        /// list is a List created here.
        /// </summary>
        static IDictionary<K, IEnumerable<V>> ToMultiDictionary<T, K, V>(IEnumerable<T> items, Func<T, K> key, Func<T, V> value)
        {
            var map = new Dictionary<K, IEnumerable<V>>();
            foreach (var item in items)
            {
                var k = key(item);
                IEnumerable<V> existing;
                if (map.TryGetValue(k, out existing))
                    ((IList<V>)existing).Add(value(item));
                else
                    map[k] = new List<V> { value(item) };
            }
            return map;
        }
    }
}
