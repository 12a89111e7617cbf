using System;
using System.Collections.Generic;
using System.Linq;
using Quaneren.UI.State.Extensions;
using System.Diagnostics;

namespace Quaneren.UI.State {
  public class RunAutomaton<S, E> {
    public static readonly RunAutomaton<S, E> Empty =
      new RunAutomaton<S, E>(
	ListMap<string, PersistentAutomatonClass<S, E>>.Empty,
	ListMap<E, Annotated<Id<S>?>>.Empty,
	null,
	PersistentAutomatonClass<S, E>.Empty,
	default(S));

    public IPersistentMap<string, PersistentAutomatonClass<S, E>> Classes { get { return classes; } }

    S state;
    PersistentAutomatonClass<S, E> current;
    Func<S, RunAutomaton<S, E>> continuation; // used when escaping state boundaries, to possibly rebind variables
    IPersistentMap<string, PersistentAutomatonClass<S, E>> classes;
    IPersistentMap<E, Annotated<Id<S>?>> globalEvents;

    public Annotated<S> Current {
      get {
	var state = current.States.Lookup(this.state);
	if (state == null) throw new InvalidOperationException("Current state is invalid.");
	return this.state.WithAnnotation(state.Value.Value.Annotation);
      }
    }

    public IPersistentMap<E, string> CurrentEvents {
      get {
	Id<Annotated<IPersistentMap<E, Annotated<S>>>>? state = current.States.Lookup(this.state);
        if (state == null) {
	  if (!current.IsVariable(this.state))
	    throw new InvalidOperationException("Current state is invalid.");
	  else
	    return ListMap<E, string>.Empty;
	}
	else
	  return state.Value.Value.Value.Map(s => s.Annotation).Prepend(ImplementationEvents(this.state));
      }
    }

    public IEnumerable<E> NonGlobalEvents(Func<S, bool> f) {
      return classes.Select(p => p.Value).SelectMany(c => c.GetEvents(f), (c, e) => e);
    }

    public IEnumerable<E> GlobalEvents {
      get {
	return globalEvents.Select(p => p.Key);
      }
    }

    public RunAutomaton(IPersistentMap<string, PersistentAutomatonClass<S, E>> classes,
	     IPersistentMap<E, Annotated<Id<S>?>> globalEvents,
	     Func<S, RunAutomaton<S, E>> continuation,
	     PersistentAutomatonClass<S, E> current,
	     S start) {
      this.classes = classes;
      state = start;
      this.globalEvents = globalEvents ?? ListMap<E, Annotated<Id<S>?>>.Empty;
      this.current = current;
      this.continuation = continuation;
      if (continuation == null && current.Variables.Count() != 0)
	throw new InvalidOperationException("Unbound variable in construction.");
    }

    [Conditional("DEBUG")]
    void RunLog(string format, params object[] parameters) {
#if DEBUG
      Console.WriteLine(format, parameters);
#endif
    }

    public IEither<string, RunAutomaton<S, E>> Run(E e) {
      var state = current.States.Lookup(this.state);
      Func<Id<S>?, S> nonVariable = i => (i ?? this.state.Id()).Value;
      Id<Annotated<S>>? localEvent = null;
      if (state == null) {
	if (!current.IsVariable(this.state))
	  throw new InvalidOperationException("Invalid state.");
	else {
	  RunLog("Running on variable state {0}", this.state);
	}
      }
      else {
	localEvent = state.Value.Value.Value.Lookup(e);
	if (localEvent == null) {
	  var globalEvent = globalEvents.Lookup(e);
	  if (globalEvent != null)
	    localEvent = globalEvent.Value.Value.Map(nonVariable).Id();
	}
      }
      if (localEvent == null) {
	RunLog("Local search of {0} for {1} unsuccessful.", state, e);
	foreach (var am in Implementations(this.state)) {
	  RunLog("Downward trying {0}.", am.state);
	  var result = am.Run(e);
	  if (result.IsRight)
	    return result;
	  else {
	    RunLog("Failed in {0}.", result.Left);
	  }
	}
	return Either<string, RunAutomaton<S, E>>.Left("Unknown event " + e + ".");
      }
      else
      if (current.Variables.Contains(localEvent.Value.Value.Value)) {
	if (continuation == null) throw new InvalidOperationException("Unbound variable.");
	RunLog("Upward trying {0} from {1}", localEvent.Value.Value.Value, Current);
	return Either<string, RunAutomaton<S, E>>.Right(continuation(localEvent.Value.Value.Value));
      }
      RunLog("Resulting in {0} from {1} {2}", localEvent.Value.Value.Value, Current,
	     state == null ? "from implementation" : "from syntax");
      return Either<string, RunAutomaton<S, E>>.Right(WithState(localEvent.Value.Value.Value));
    }

    IEnumerable<RunAutomaton<S, E>> Implementations(S s) {
      var instances = current.InstancesAt(s);
      return from n in instances
	       let mc = classes.Lookup(n.Annotation)
	       where mc != null
	       let c = mc.Value.Value
	       let bindings = n.Value
	       let binding = MakeBinding(bindings, c.Variables)
	       let start = UnifiedEntry(s, bindings, c.Variables)
	       select new RunAutomaton<S, E>(
		 classes, globalEvents, // classes and global events are supposed to be shared globally (maybe modulo continuation)
		 i => WithState(binding(i)), // i is the implementation state ultimately
		 c.UnifyBindings(bindings),
		 start);
    }

    IPersistentMap<E, string> ImplementationEvents(S s) {
      return Implementations(s).Aggregate(ListMap<E, string>.Empty,
          (m, v) => m.Prepend(v.CurrentEvents));
    }

    S UnifiedEntry(S state, IEnumerable<S> bindings, IEnumerable<S> vars) {
      var entry = vars.Zip(bindings, (v, b) => new { V = v, B = b }).First(p => p.B.Equals(state));
      return entry.V;
    }

    static Func<S, S> MakeBinding(IEnumerable<S> bindings, IEnumerable<S> vars) {
      var kv = vars.Zip(bindings, (v, b) => new { K = v, V = b });
      var rdict = kv.ToDictionary(v => v.K, v => v.V);
      return s => rdict[s];
    }

    public RunAutomaton<S, E> WithState(S s) {
      return new RunAutomaton<S, E>(classes, globalEvents, continuation, current, s);
    }

    public RunAutomaton<S, E> WithClass(PersistentAutomatonClass<S, E> c) {
      if (c == PersistentAutomatonClass<S, E>.Empty) return this;
      if (string.IsNullOrEmpty(c.Name)) throw new InvalidOperationException("Unnamed class");
      if (classes.ContainsKey(c.Name)) throw new InvalidOperationException("Class " + c.Name + " was already defined");
      return new RunAutomaton<S, E>(classes.Cons(c.Name, c), globalEvents, continuation, current, state);
    }

    public RunAutomaton<S, E> WithGlobalEvents(IEnumerable<KeyValuePair<E, Annotated<S>>> es, S loopback) {
      return new RunAutomaton<S, E>(classes,
				    globalEvents.Prepend(es.Select(second<E, Annotated<S>,
							             Annotated<Id<S>?>>(a =>
							       a.Map(s => s.Equals(loopback) ? (Id<S>?)null : s.Id()))))
				   , continuation, current, state);
    }

    static Func<KeyValuePair<K, V>, KeyValuePair<K, U>> second<K, V, U>(Func<V, U> f) {
      return p => new KeyValuePair<K, U>(p.Key, f(p.Value));
    }

    public RunAutomaton<S, E> WithCurrent(PersistentAutomatonClass<S, E> c) {
      return new RunAutomaton<S, E>(classes, globalEvents, continuation, c, state);
    }
  }
}
