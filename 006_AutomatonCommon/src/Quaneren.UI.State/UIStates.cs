using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Quaneren.UI.State {

	/// <summary>
	/// Wraps a value of type T.
	/// </summary>
	public struct Id<T> {
		public T Value { get; private set; }
		public Id(T value) : this() {
			Value = value;
		}
	}

	/// <summary>
	/// Represents a state. States are immutable, and two states are considered equal
	/// if their names are identical, string-wise.
	/// </summary>
	public class State {
		/// <summary>
		/// The name of the state.
		/// </summary>
		public virtual string Name { get; private set; }
		/// <summary>
		/// Annotated meta-information, for analysis or display purposes.
		/// </summary>
		public string Annotation { get; private set; }

		public State(State state)
			: this(state.Name, state.Annotation) {
		}

		public State(string name, string annotation) {
			Name = name;
			Annotation = annotation;
		}

		/// <summary>
		/// Puts a space before each uppercase letter and trims the leading one, e.g. "HomeButton"
		/// gives "Home Button" and "ABC" gives "A B C".
		/// </summary>
		private static string GetCamelName(string name) {
			StringBuilder sb = new StringBuilder();
			foreach(char c in name) {
				if(char.IsUpper(c))
					sb.Append(" ");
				sb.Append(c);
			}
			return sb.ToString().Trim();
		}

		/// <summary>
		/// Converts CamelCase to a Natural Language description.
		/// </summary>
		public string Description {
			get {
				return GetCamelName(Name);
			}
		}

		public override string ToString() {
			return Name;
		}

		/// <summary>
		/// Equality looks only at Name and ignores Annotation. Comparing against null throws here
		/// because both operands are dereferenced.
		/// </summary>
		public static bool operator==(State a, State b) {
			return a.Name == b.Name;
		}
		public static bool operator!=(State a, State b) {
			return a.Name != b.Name;
		}
		/// <summary>
		/// Name is virtual, so an ImplementationState compares by its class-prefixed name, e.g.
		/// "Pen.Idle" is not equal to "Idle".
		/// </summary>
		public override bool Equals(object obj) {
			if(obj is State) {
				return (obj as State).Name == Name;
			}
			// Objects that are not State fall back to reference equality.
			return base.Equals(obj);
		}
		public override int GetHashCode() {
			return Name.GetHashCode();
		}
	}

	/// <summary>
	/// A state that comes from automaton class implementation. From is used to help
	/// build meaningful descriptions.
	/// </summary>
	class ImplementationState : State {
		/// <summary>
		/// Uses the unprefixed name so that mapping an already mapped state does not stack class
		/// prefixes.
		/// </summary>
		private static string GetRootName(State s) {
			if(s is ImplementationState)
				return (s as ImplementationState).OriginalName;
			return s.Name;
		}

		/// <summary>
		/// Stores the root name; Name adds the class, e.g. class "Pen" over source "Idle" gives
		/// "Pen.Idle".
		/// </summary>
		public ImplementationState(string class_, string from, State source)
			: base(GetRootName(source), source.Annotation) {
			Class = class_;
			From = from;
		}

		/// <summary>
		/// Simple data about where this state was mapped from.
		/// </summary>
		public string From { get; private set; }
		
		/// <summary>
		/// Simple data about where this state was mapped from.
		/// </summary>
		public string Class { get; private set; }
		
		/// <summary>
		/// Simple data about where this state was mapped from.
		/// </summary>
		public string OriginalName {
			get {
				return base.Name;
			}
		}

		/// <summary>
		/// The name of the state.
		/// </summary>
		public override string Name {
			get {
				if(string.IsNullOrEmpty(Class))
					return base.Name;
				return Class + "." + base.Name;
			}
		}
	}

	/// <summary>
	/// Represents an event. Events are immutable, and two events are considered equal
	/// if their names are identical, string-wise.
	/// </summary>
	public class Event {
		/// <summary>
		/// The name of the event.
		/// </summary>
		public virtual string Name { get; private set; }
		/// <summary>
		/// The state reached after the event.
		/// </summary>
		public State Destination { get; private set; }
		/// <summary>
		/// Annotated meta-information, for analysis or display purposes.
		/// </summary>
		public string Annotation { get; private set; }

		public Event(string name, State destination, string annotation) {
			Name = name;
			Destination = destination;
			Annotation = annotation;
		}

		public override string ToString() {
			return Name;
		}
	}

	class ImplementationEvent : Event {
		private static string GetRootName(Event s) {
			if(s is ImplementationEvent)
				return (s as ImplementationEvent).OriginalName;
			return s.Name;
		}

		/// <summary>
		/// source.Name of an ImplementationEvent already carries its prefix, so Class is left empty
		/// to keep it from doubling; "A.go" mapped again stays "A.go".
		/// </summary>
		public ImplementationEvent(string class_, Event source, Func<State,State> stateMap)
			: base(source.Name, stateMap(source.Destination), source.Annotation) {
			if(source is ImplementationEvent)
				Class = "";
			else
				Class = class_;
		}

		/// <summary>
		/// Simple data about where this event was mapped from.
		/// </summary>
		public string Class { get; private set; }

		/// <summary>
		/// Simple data about where this event was mapped from.
		/// </summary>
		public string OriginalName {
			get {
				return base.Name;
			}
		}

		/// <summary>
		/// The name of the event.
		/// </summary>
		public override string Name {
			get {
				if(string.IsNullOrEmpty(Class))
					return base.Name;
				return Class + "." + base.Name;
			}
		}
	}

	/// <summary>
	/// Allows one to generate an automaton or an automaton class.
	/// </summary>
	public class AutomatonBuilder {
		List<State> _variables = new List<State>();
		List<State> _states = new List<State>();
		/// <summary>
		/// Keyed by State, which hashes and compares by name, so same-named states share one event
		/// list.
		/// </summary>
		Dictionary<State, List<Event>> _events = new Dictionary<State, List<Event>>();
		List<KeyValuePair<string, List<string>>> _implementations = new List<KeyValuePair<string, List<string>>>();

		public AutomatonBuilder() {
		}

		public AutomatonBuilder(Automaton source) {
			Name = source.Name;
			AddAutomaton(source);
		}

		public AutomatonBuilder(Automaton source, Func<State,State> stateMap, Func<Event, Func<State, State>, Event> eventMap) {
			Name = source.Name;
			AddAutomaton(source, stateMap, eventMap);
		}

		/// <summary>
		/// The name of the automaton built.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Adds a state that is marked as a variable.
		/// </summary>
		/// <param name="name"></param>
		public void AddVariable(string name) {
			AddVariable(GetOrAddState(name, ""));
		}
		/// <summary>
		/// Adds a state that is marked as a variable.
		/// </summary>
		/// <param name="state"></param>
		public void AddVariable(State state) {
			var vs = GetOrAddState(state);
			if(!_variables.Contains(vs)) {
				_variables.Add(vs);
			}
		}

		/// <summary>
		/// Returns true is there is atleast one variable state registered.
		/// </summary>
		public bool HasVariables {
			get {
				return _variables.Count > 0;
			}
		}

		/// <summary>
		/// Adds an automaton, while mapping the states according to the given implementation.
		/// </summary>
		/// <param name="graph"></param>
		/// <param name="stateMap"></param>
		public void AddAutomaton(Automaton graph, Func<State, State> stateMap, Func<Event, Func<State, State>, Event> eventMap) {
			// Every state is mapped before any event, so eventMap can resolve destinations through
			// map. A destination outside graph.States throws KeyNotFoundException.
			var map = new Dictionary<State, State>();
			foreach(var s in graph.States) {
				var mappedState = stateMap(s);
				map[s] = mappedState;
				AddState(mappedState);
			}
			foreach(var s in graph.States) {
				foreach(var e in graph.GetEvents(s)) {
					AddEvent(map[s], eventMap(e, (x) => map[x]));
				}
			}

			// If the automaton is an AutomatonClass, get any variable states.
			if(graph is AutomatonClass) {
				AutomatonClass gclass = graph as AutomatonClass;
				// A variable carries over only when some mapped state equals it by name.
				var ms = gclass.VariableStates.Where((s) => map.Values.Contains(s));
				foreach(var ss in ms)
					AddVariable(ss.Name);
			}
		}

		/// <summary>
		/// Adds an automaton.
		/// </summary>
		/// <param name="graph"></param>
		public void AddAutomaton(Automaton graph) {
			foreach(var s in graph.States) {
				AddState(s);
				// each state's own events; the global ones once, in "_" alone
				foreach(var e in graph.GetEvents(s).Except(s.Name == "_" ? new Event[0] : graph.GlobalEvents)) {
					AddEvent(s, e);
				}
			}
			// if it has variable states, carry those over, as they still need implementations.
			if(graph is AutomatonClass) {
				AutomatonClass gclass = graph as AutomatonClass;
				foreach(var svs in gclass.VariableStates) {
					AddVariable(svs.Name);
				}
			}
		}

		#region Adding States and Events
		/// <summary>
		/// Adds a state if it doesn't already exist.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="annotation"></param>
		public void AddState(string name, string annotation) {
			AddState(new State(name, annotation));
		}

		/// <summary>
		/// Adds the state if it doesn't already exist.
		/// </summary>
		/// <param name="state"></param>
		public void AddState(State state) {
			// A same-named state replaces the stored one in place only if it brings a non-empty
			// annotation; otherwise the first one is kept.
			if(!_states.Contains(state)) {
				_states.Add(state);
			}
			else if(!string.IsNullOrEmpty(state.Annotation))
				_states[_states.IndexOf(state)] = state;
		}

		/// <summary>
		/// Adds a state or returns the existing state based on the provided name.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="annotation"></param>
		/// <returns></returns>
		private State GetOrAddState(string name, string annotation) {
			return GetOrAddState(new State(name, annotation));
		}

		/// <summary>
		/// Adds a state or returns the existing state based on the provided one.
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		private State GetOrAddState(State state) {
			// Returns the stored instance, so the annotation passed in is dropped when the name
			// already exists.
			if(!_states.Contains(state)) {
				_states.Add(state);
			}
			else {
				state = _states.First((s) => (s == state));
			}
			return state;
		}

		public void AddEvent(string stateName, string name, string destination, string annotation) {
			var state = GetOrAddState(stateName, "");
			// A destination of "_" makes the event a self-loop back to the source state.
			if(destination == "_") {
				AddEvent(state, new Event(name, state, annotation));
			}
			else {
				var destinationState = GetOrAddState(destination, "");
				AddEvent(state, new Event(name, destinationState, annotation));
			}
		}

		/// <summary>
		/// Adds an event to the list.
		/// </summary>
		/// <param name="state"></param>
		/// <param name="event"></param>
		public void AddEvent(State state, Event @event) {
			// Missing states are added implicitly. The same event added twice appears twice in the
			// list.
			if(!_states.Contains(state)) {
				AddState(state);
			}
			if(!_states.Contains(@event.Destination)) {
				AddState(@event.Destination);
			}
			List<Event> list;
			if(!_events.TryGetValue(state, out list)) {
				list = new List<Event>();
				_events[state] = list;
			}
			list.Add(@event);
		}
		#endregion

		#region Adding Implementations
		/// <summary>
		/// Builds an implementtion declaration, which can be convereted to an automaton with ToAutomaton.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="arguments"></param>
		public void AddImplementation(string name, IEnumerable<string> arguments) {
			_implementations.Add(new KeyValuePair<string, List<string>>(name, new List<string>(arguments)));
		}
		#endregion

		#region Applying
		/// <summary>
		/// Implementations whose name matches no class are dropped by the join. The query is lazy
		/// and the lambda captures a, so each implementation's argument names resolve against the
		/// automaton left by the one before. A missing name makes First throw.
		/// </summary>
		private Automaton ApplyClasses(Automaton a, IEnumerable<AutomatonClass> classes) {
			var tuples = from pair in _implementations
						 join cls in classes on pair.Key equals cls.Name
						 select new {
							 Class = cls,
							 Arguments = pair.Value.ConvertAll((str) => a.States.First((s) => s.Name == str))
						 };

			foreach(var t in tuples) {
				a = t.Class.Apply(a, t.Arguments);
			}
			return a;
		}

		/// <summary>
		/// Creates an automaton out of the local modifications.
		/// </summary>
		/// <returns></returns>
		public Automaton ToAutomaton() {
			// The first state added becomes InitialState. The builder must hold at least one
			// state.
			return new Automaton(Name, _states, _events);
		}
		public Automaton ToAutomaton(IEnumerable<AutomatonClass> classes) {
			return ApplyClasses(ToAutomaton(), classes);
		}

		/// <summary>
		/// Creates a class out of the local modifications.
		/// </summary>
		/// <returns></returns>
		public AutomatonClass ToClass() {
			return new AutomatonClass(Name, _states, _events, _variables);
		}

		/// <summary>
		/// Takes a list of classes, and finds their related implementations and applies them.
		/// </summary>
		/// <param name="classes"></param>
		/// <returns></returns>
		public AutomatonClass ToClass(IEnumerable<AutomatonClass> classes) {
			var a = ApplyClasses(ToClass(), classes);
			if(a is AutomatonClass) {
				return a as AutomatonClass;
			}
			throw new InvalidOperationException("Transformation resulted in non-variable automaton when an automaton class was expected.");
		}
		#endregion
	}
	
	/// <summary>
	/// Represents an automaton.
	/// </summary>
	public class Automaton {
		#region Data
		List<Event> _globalEvents = new List<Event>();
		Dictionary<State, List<Event>> _events = new Dictionary<State, List<Event>>();
		Dictionary<string, State> _states = new Dictionary<string, State>();
		#endregion

		/// <summary>
		/// First throws on an empty state list. A later state with the same name replaces an
		/// earlier one. Events of the state "_" become global events. The event lists are copied,
		/// so later builder changes do not reach this automaton.
		/// </summary>
		public Automaton(string name, IEnumerable<State> states, IDictionary<State, List<Event>> events) {
			InitialState = states.First();
			_states = new Dictionary<string, State>();
			foreach(var s in states) {
				if(s.Name == "_" && events.ContainsKey(s))
					_globalEvents.AddRange(events[s]);
				_states[s.Name] = s;
			}
			_events = new Dictionary<State, List<Event>>();
			foreach(var ss in events) {
				_events.Add(ss.Key, new List<Event>(ss.Value));
			}
			Name = name;
		}

		/// <summary>
		/// Get the name of the automaton.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Returns the initial state of the automaton.
		/// </summary>
		public State InitialState { get; private set; }
		
		/// <summary>
		/// Returns the current state of the automaton.
		/// </summary>
		public State Current { get; private set; }
		
		/// <summary>
		/// Returns the global events of the automaton.
		/// </summary>
		public IEnumerable<Event> GlobalEvents {
			get {
				return _globalEvents.AsReadOnly();
			}
		}

		/// <summary>
		/// Acts upon the given event.
		/// </summary>
		/// <param name="eventName"></param>
		public void ActOnEvent(string eventName) {
			// First throws if the current state has no event with that name. The destination is
			// looked up by name, so Current is always this automaton's own instance.
			var destination = CurrentEvents.First((e) => e.Name == eventName).Destination;
			// a global event to "_" stays in the current state
			if(destination.Name != "_")
				SetState(GetState(destination.Name));
		}
		private void SetState(State state) {
			Current = state;
		}
		/// <summary>
		/// Returns the events the current state refers to.
		/// </summary>
		public IEnumerable<Event> CurrentEvents {
			get {
				return GetEvents(Current);
			}
		}
		/// <summary>
		/// Returns the events for the given state.
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public IEnumerable<Event> GetEvents(State state) {
			// The state's own events come first, then the global ones. For "_" the global ones
			// appear twice.
			if(_events.ContainsKey(state)) {
				foreach(var ss in _events[state]) {
					yield return ss;
				}
			}
			foreach(var e in _globalEvents) {
				yield return e;
			}
		}

		/// <summary>
		/// Returns the states of the automaton.
		/// </summary>
		public IEnumerable<State> States {
			get {
				foreach(var s in _states.Values) {
					yield return s;
				}
			}
		}

		/// <summary>
		/// Gets a state from the automaton.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public State GetState(string name) {
			State r;
			if(_states.TryGetValue(name, out r))
				return r;
			return null;
		}

		/// <summary>
		/// Resets the current state to the initial state.
		/// </summary>
		public void Reset() {
			Current = InitialState;
		}

		/// <summary>
		/// Writes an automaton text file.
		/// </summary>
		/// <param name="tw"></param>
		public virtual void WriteAutomaton(TextWriter tw) {
			tw.WriteLine("automaton " + Name);
			// Output format: "automaton Name", then "    State annotation", then "        event
			// annotation -> Destination". "_" is written once, at the end, and only if global
			// events exist.
			foreach(var s in States.Where((x) => x.Name != "_")) {
				tw.WriteLine("    " + s.Name + " " + s.Annotation);
				WriteAutomatonEvents(tw, GetEvents(s).Except(GlobalEvents));
			}
			Event[] gevents = GlobalEvents.ToArray();
			if(gevents.Length > 0) {
				tw.WriteLine("    _");
				WriteAutomatonEvents(tw, GlobalEvents);
			}
		}

		/// <summary>
		/// Writes the events in place (after a tab.)
		/// </summary>
		/// <param name="tw"></param>
		/// <param name="es"></param>
		protected void WriteAutomatonEvents(TextWriter tw, IEnumerable<Event> es) {
			foreach(var e in es) {
				tw.Write("        " + e.Name);
				if(!string.IsNullOrEmpty(e.Annotation)) {
					tw.Write(" " + e.Annotation);
				}
				tw.WriteLine(" -> " + e.Destination.Name);
			}
		}

		/// <summary>
		/// Writes a CSV String (events form the top in order, and states as rows in order.)
		/// </summary>
		/// <param name="tw"></param>
		public void WriteCSV(TextWriter tw) {
			// Columns are every event name, in first-seen order and without repeats. Each cell
			// holds the destination of the state's first event with that name, and is empty if
			// there is none.
			var names = _events.Aggregate((IEnumerable<string>)new string[0], (a, e) => a.Union(e.Value.ConvertAll(x => x.ToString())));
			tw.Write(" ");
			foreach(var n in names) {
				tw.Write(", " + n.ToString());
			}
			tw.WriteLine();
			foreach(var s in States) {
				tw.Write(s.ToString());
				var events_ = GetEvents(s);
				foreach(var n in names) {
					tw.Write(", ");
					var e_ = events_.FirstOrDefault((l) => l.ToString() == n);
					if(e_ != null) {
						tw.Write(e_.Destination);
					}
				}
				tw.WriteLine();
			}
		}
	}

	/// <summary>
	/// An automaton class is a special instance of an automaton, that uses
	/// variable states for generic implementations of otherwise state-specific
	/// automatons.
	/// </summary>
	public class AutomatonClass : Automaton {
		List<State> _variables;

		public AutomatonClass(string name, IEnumerable<State> states, IDictionary<State, List<Event>> events, IEnumerable<State> variables)
			: base(name, states, events) {
			_variables = new List<State>(variables);
		}

		/// <summary>
		/// Get the states which aren't variables.
		/// </summary>
		public IEnumerable<State> FixedStates {
			get {
				return States.Where((s) => !_variables.Contains(s));
			}
		}
		
		/// <summary>
		/// Get the states which are variables.
		/// </summary>
		public IEnumerable<State> VariableStates {
			get {
				return States.Where((s) => _variables.Contains(s));
			}
		}

		/// <summary>
		/// Builds a dictionary mapping the items of one sequence to the items of another by position.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="from"></param>
		/// <param name="to"></param>
		/// <returns></returns>
		private static Dictionary<T, T> BuildIndexKeyedMap<T>(IEnumerable<T> from, IEnumerable<T> to) {
			var dictionary = new Dictionary<T, T>();
			var fe = from.GetEnumerator();
			var se = to.GetEnumerator();
			while(fe.MoveNext() && se.MoveNext()) {
				dictionary[fe.Current] = se.Current;
			}
			return dictionary;
		}

		/// <summary>
		/// Yields the states that pass the condition and have at least one event into child, global
		/// events included.
		/// </summary>
		private IEnumerable<State> FindParents(State child, Func<State, bool> condition) {
			foreach(var i in States) {
				if(condition(i)) {
					Event e = GetEvents(i).FirstOrDefault((x) => x.Destination == child);
					if(e != null) {
						yield return i;
					}
				}
			}
		}


		private string GetOriginalName(State s) {
			if(s is ImplementationState)
				return (s as ImplementationState).OriginalName;
			return s.Name;
		}

		/// <summary>
		/// Describes where a state is reached from by walking back through its parents. A variable
		/// parent adds the name of its bound argument. A fixed parent adds "P from ..." and wraps
		/// the text in parentheses if it holds a space. Alternatives are joined by " or ". Example:
		/// B reached from A, and A reached from variable V bound to X, gives "A from X" for B.
		/// </summary>
		private string GetNameTree(State s, HashSet<State> history, Dictionary<State,State> varMap) {
			var ls = new List<string>();
			// FindParents is lazy, so states added to history during this loop, even by deeper
			// calls, are skipped by later branches. This is what ends cycles.
			foreach(var x in FindParents(s, (x) => !history.Contains(x))) {
				history.Add(x);
				if(VariableStates.Contains(x)) {
					ls.Add(GetOriginalName(varMap.ContainsKey(x) ? varMap[x] : x));
				}
				else {
					var ssa = GetNameTree(x, history, varMap);
					if(!string.IsNullOrEmpty(ssa)) {
						if(ssa.Contains(' '))
							ssa = "(" + ssa + ")";
						ls.Add(GetOriginalName(x) + " from " + ssa);
					}
				}
			}
			return string.Join(" or ", ls.ToArray());
		}

		/// <summary>
		/// Maps the implementation states to the arguments, and applies the mapping to the automaton.
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="states"></param>
		/// <returns></returns>
		public Automaton Apply(Automaton owner, IEnumerable<State> states) {
			// Extra arguments throw. Fewer arguments are allowed and leave the remaining variables
			// unbound.
			if(states.Count() > _variables.Count) {
				throw new InvalidOperationException(string.Format("Expected {0} or less parameters to a class application, got {1}.", _variables.Count, states.Count()));
			}
			var varMap = BuildIndexKeyedMap(_variables, states);

			#region Cross-reference stuff.
			// Records the ImplementationState created for each state that is not bound, so unbound
			// variables can be registered again below.
			Dictionary<State, State> otherMap = new Dictionary<State, State>();
			Func<State, State, State> RememberFirst = (old, @new) => {
				otherMap[old] = @new;
				return @new;
			};
			var sourceNames = new Dictionary<State, string>();
			foreach(var s in FixedStates) {
				var s1 = new HashSet<State>();
				s1.Add(s);
				// history starts with s itself so the walk never passes back through it.
				var name = GetNameTree(s, s1, varMap);
				if(!string.IsNullOrEmpty(name))
					sourceNames[s] = name;
				else
					sourceNames[s] = "?";
			}
			#endregion

			#region Map the Automaton Classs into an Automaton.
			// Starts from the owner. Bound variables become their arguments; every other class
			// state and event is wrapped with this class's name.
			var abuilder = new AutomatonBuilder(owner);
			abuilder.AddAutomaton(this, (s) =>
				(varMap.ContainsKey(s) ? varMap[s] :
					RememberFirst(s, new ImplementationState(Name, sourceNames.ContainsKey(s) ? sourceNames[s] : "?", s))), (e, m) => new ImplementationEvent(Name, e, m));

			// if the application is partial, keep the rest as variables.
			foreach(var v in _variables.Skip(states.Count())) {
				// otherMap has every unbound variable, because only bound ones are in varMap and
				// stateMap wraps all the rest.
				abuilder.AddVariable(otherMap[v]);
			}
			// The result is a class whenever a variable remains, whether from the owner or from a
			// partial application.
			if(abuilder.HasVariables) {
				return abuilder.ToClass();
			}
			else {
				return abuilder.ToAutomaton();
			}
			#endregion
		}

		public override void WriteAutomaton(TextWriter tw) {
			// Header example: "class Name(A, B)".
			tw.WriteLine("class " + Name + "(" + string.Join(", ", VariableStates.Select((v) => v.Name).ToArray()) + ")");
			foreach(var s in States.Where((x) => x.Name != "_")) {
				tw.WriteLine("    " + s.Name + " " + s.Annotation);
				WriteAutomatonEvents(tw, GetEvents(s).Except(GlobalEvents));
			}
			Event[] gevents = GlobalEvents.ToArray();
			if(gevents.Length > 0) {
				tw.WriteLine("    _");
				WriteAutomatonEvents(tw, GlobalEvents);
			}
		}
	}

	/// <summary>
	/// Pairs a value with an annotation string. Map keeps the annotation.
	/// </summary>
	public struct Annotated<T> {
		public string Annotation { get; private set; }
		public T Value { get; private set; }

		public Annotated(T value) : this() {
			Value = value;
			Annotation = "";
		}

		public Annotated(T value, string a)
			: this() {
			Value = value;
			Annotation = a;
		}

		public Annotated<U> Map<U>(Func<T, U> f) {
			return new Annotated<U>(f(Value), Annotation);
		}
	}
}
