using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaneren.UI.State
{
    using Quaneren.UI.State.Extensions;

    ///////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Definition of the immutable automaton class.
    /// </summary>
    public class PersistentAutomatonClass<S,E>
    {
        /// <summary>
        /// Instances are immutable. Every With and Unify method returns a new object that shares
        /// the unchanged parts.
        /// </summary>
        public string Name { get; private set; }

        public IEnumerable<S> Variables { get; private set; }

        /// <summary>
        /// Each state maps to its annotation and its outgoing events, and each event maps to its
        /// annotated destination.
        /// </summary>
        public IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> States { get; private set; }

        public IPersistentList<Annotated<IEnumerable<S>>> Instances { get; private set; }

        ////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The events leaving the states for which the predicate holds.
        /// </summary>
        public IEnumerable<E> GetEvents(Func<S,bool> f)
        {
            // An event leaving several selected states appears once per state.
            return States.Where(p => f(p.Key))
                         .Select(p => p.Value)
                         .SelectMany(s => s.Value.Select(p => p.Key), (s,e) => e);
        }

        /// <summary>
        /// Whether or not this automaton contains variables.
        /// </summary>
        public bool HasVariables
        {
            get { return Variables.IsNonEmpty(); }
        }

        public bool IsVariable(S v)
        {
            return Variables.Contains(v);
        }

        /// <summary>
        /// Create an empty automaton class.
        /// </summary>
        /// <param name="name">The name of the automaton to create.</param>
        /// <returns>A new, empty automaton.</returns>
        public static PersistentAutomatonClass<S,E> Declare(string name)
        {
            return Declare(name, Empty.Variables);
        }

        /// <summary>
        /// Create an empty automaton class.
        /// </summary>
        /// <param name="name">The name of the automaton to create.</param>
        /// <param name="vars">
        /// Enumerable collection describing the number and names of this automaton's variables.
        /// </param>
        /// <returns>A new, empty automaton.</returns>
        public static PersistentAutomatonClass<S,E> Declare(string name, IEnumerable<S> vars)
        {
            return new PersistentAutomatonClass<S,E>(name, vars, Empty.States, Empty.Instances);
        }

        /// <summary>
        /// Private constructor.
        /// </summary>
        private PersistentAutomatonClass(string n,
                                         IEnumerable<S> vs,
                                         IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> ss,
                                         IPersistentList<Annotated<IEnumerable<S>>> ins)
        {
            Name = n;
            Variables = vs;
            States = ss;
            Instances = ins;
        }

        /// <summary>
        /// Create a copy of this automaton with the specified name
        /// </summary>
        public PersistentAutomatonClass<S,E> WithName(string name)
        {
            return new PersistentAutomatonClass<S, E>(name, Variables, States, Instances);
        }

        /// <summary>
        /// Create a new automaton with an additional variable.
        /// </summary>
        /// <param name="var">New automaton variable.</param>
        /// <returns>A new automaton with the variable bound.</returns>
        public PersistentAutomatonClass<S,E> WithVariable(S var)
        {
            // Cons puts the new variable first, giving it position 0. UnifyBindings pairs bindings
            // with variables by position.
            return new PersistentAutomatonClass<S,E>(Name, Variables.ToPList().Cons(var), States, Instances);
        }

        /// <summary>
        /// Replace the variables of this automaton class with those in the provided collection.
        /// </summary>
        /// <param name="vars">Collection of variable names to use.</param>
        /// <returns>A new automaton class with the variables from 'vars'.</returns>
        public PersistentAutomatonClass<S,E> WithVariables(IEnumerable<S> vars)
        {
            return new PersistentAutomatonClass<S,E>(Name, vars, States, Instances);
        }

        /// <summary>
        /// Add the a state to this automaton class.
        /// </summary>
        /// <param name="s">New state.</param>
        /// <returns>An automaton class with state added.</returns>
        public PersistentAutomatonClass<S,E> WithState(Annotated<S> s)
        {
            // An existing state keeps its events and annotation; s.Annotation is used only when
            // the state is new.
            return new PersistentAutomatonClass<S,E>(Name, Variables, Merge(States, s), Instances);
        }

        /// <summary>
        /// Add an event to this automaton class, leaving state and event annotations as empty strings.
        /// </summary>
        /// <param name="a">The state the event originates from.</param>
        /// <param name="e">The event.</param>
        /// <param name="b">The state the event results in.</param>
        /// <returns>An automaton class with the event added.</returns>
        public PersistentAutomatonClass<S,E> WithEvent(S a, E e, S b)
        {
            return this.WithEvent(a, e, b, "");
        }

        /// <summary>
        /// Add an event to this automaton class, with the specified state to state event annotations.
        /// </summary>
        /// <param name="a">The state the event originates from.</param>
        /// <param name="e">The event.</param>
        /// <param name="b">The state the event results in and it's annotation.</param>
        /// <param name="note">The event's annotation.</param>
        /// <returns>An automaton class with the event added.</returns>
        public PersistentAutomatonClass<S,E> WithEvent(S a, E e, S b, string note)
        {
            // A second event with the same name from a replaces the earlier destination. A missing
            // source state is created.
            return new PersistentAutomatonClass<S,E>(Name,
                                                     Variables,
                                                     Merge(States, a, e, new Annotated<S>(b, note)),
                                                     Instances);
        }

        /// <summary>
        /// Add a the events 'es' to the state 's' in this automaton class.
        /// </summary>
        /// <param name="s">The state with which to update.</param>
        /// <param name="es">A mapping of additional events.</param>
        /// <returns>An automaton class with bindings added.</returns>
        public PersistentAutomatonClass<S,E> WithEvents(S s, IPersistentMap<E,Annotated<S>> es)
        {
            return new PersistentAutomatonClass<S,E>(Name,
                                                     Variables,
                                                     Merge(States, s, es),
                                                     Instances);
        }

        /// <summary>
        /// Add a new automaton instance to this class.
        /// </summary>
        /// <param name="i">An enumerable of state values as references to allocated variables.</param>
        /// <returns>A new automaton class with an additional instance.</returns>
        public PersistentAutomatonClass<S,E> WithInstance(Annotated<IEnumerable<S>> i)
        {
            // Prepended, so the newest instance comes first.
            return new PersistentAutomatonClass<S,E>(Name, 
                                                     Variables,
                                                     States,
                                                     PersistentList<Annotated<IEnumerable<S>>>.Cons(i, Instances));
        }

        /// <summary>
        /// Unifies the variables in this automaton.
        /// </summary>
        /// <remarks>
        /// The ith element of 'bindings' is the value taken 
        /// by the ith element of 'Variables', which should 
        /// contain all distinct elements.  Consequently, the 
        /// collection 'bindings' should contain no more than
        /// 'Variables.Count' elements, repeated elements of 
        /// 'bindings' are then unified, as well as those 
        /// automaton state variables corresponding to the 
        /// same element of 'Variables'.
        /// </remarks>
        public PersistentAutomatonClass<S,E> UnifyBindings(IEnumerable<S> bindings)
        {
            // Pairs each binding with its position and keeps only values bound more than once.
            // With Variables [x, y, z] and bindings [p, q, p], one group forms at positions 0 and
            // 2, so z is unified into x.
            var unify = 
                from s in bindings.Zip(0.To(), (a,b) => new { v=a, i=b })
                group s by s.v into g
                where g.Count() > 1
                select g;

            if (unify.Count() == 0) return this;

            // Positions index the original variables, captured before any unify removes entries.
            var vars = Variables.ToArray();
            var result = this;
            
            foreach(var group in unify)
            {
                result = result.Unify(from _ in @group select vars[_.i]);
            }

            return result;
        }

        public PersistentAutomatonClass<S,E> Unify(IEnumerable<S> states)
        {
            // The first state survives and all others merge into it. Zero or one state leaves the
            // class unchanged.
            var list = states.ToArray();

            var result = this;
            for (int i = 1; i < list.Length; i++)
            {
                result = result.Unify(list[0], list[i]);
            }

            return result;
        }

        /// <summary>
        /// Unifies two states in this automaton, replacing instances of 'b' by 'a'.
        /// Consequently, the result is not a general unification of this automaton,
        /// but rather a unification of a copy of this automaton with the states
        /// 'a' and 'b' renamed to 'a'.
        /// </summary>
        /// <param name="a">Left unification state.</param>
        /// <param name="b">Right unification state.</param>
        /// <returns>A new automaton with both 'a' and 'b' mapped to 'a'.</returns>
        public PersistentAutomatonClass<S,E> Unify(S a ,S b)
        {
            Func<S,S> f = s => s.Equals(b) ? a : s;

            
            // b stops being a variable, and a keeps its position.
            IEnumerable<S> vars = Variables.Where(v => !v.Equals(b));

            // Order matters. b's events are first merged into a, reading the original States. Then
            // b is removed, and finally every destination naming b is renamed to a.
            IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> states = States.Modify(a, v => Unify(v, States.Lookup(b)))
                                                                                       .Remove(b)
                                                                                       .Map(x => x.Map(m => m.Map(z => z.Map(f))));

            // Instances that referred to b now refer to a.
            IPersistentList<Annotated<IEnumerable<S>>> instances = Instances.Map(x => x.Map(s => s.Select(f)));

            return new PersistentAutomatonClass<S,E>(Name, vars, states, instances);
        }

        private Annotated<IPersistentMap<E,Annotated<S>>> Unify(Id<Annotated<IPersistentMap<E,Annotated<S>>>>? a, Id<Annotated<IPersistentMap<E,Annotated<S>>>>? b)
        {
            // If a has no entry, b's entry moves under a. If neither has one, an empty state with
            // annotation "" is made.
            if (a == null) return (b ?? NewEmptyState("").Id()).Value;
            if (b == null) return a.Value.Value;

            // a's events are consed in front of b's, so on a clash a's destination wins lookups.
            // a's annotation is kept.
            return new Annotated<IPersistentMap<E,Annotated<S>>>(ListMap<E,Annotated<S>>.Prepend(a.Value.Value.Value, b.Value.Value.Value), a.Value.Value.Annotation);
        }

        public IEnumerable<Annotated<IEnumerable<S>>> InstancesAt(S s)
        {
            return Instances.Where(i => i.Value.Contains(s));
        }

        ////////////////////////////////////////////////////////////////////////

        public static readonly PersistentAutomatonClass<S,E> Empty = 
            new PersistentAutomatonClass<S, E>("", 
                                               new S[0], 
                                               ListMap<S,Annotated<IPersistentMap<E,Annotated<S>>>>.Empty,
                                               PersistentList<Annotated<IEnumerable<S>>>.Empty);



        ////////////////////////////////////////////////////////////////////////

        private static IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> Merge(IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> ss,
                                                                                          Annotated<S> s)
        {
            // An existing state is returned unchanged.
            return ss.Modify(s.Value, v => (v ?? NewEmptyState(s.Annotation).Id()).Value);
        }

        private static IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> Merge(IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> ss,
                                                                                          S s, E e, Annotated<S> d)
        {
            return ss.Modify(s, v => InsertEvent(v, e, d));
        }

        private static IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> Merge(IPersistentMap<S,Annotated<IPersistentMap<E,Annotated<S>>>> ss,
                                                                                          S s, IPersistentMap<E, Annotated<S>> es)
        {
            return ss.Modify(s, v => InsertEvents(v, es));
        }

        private static Annotated<IPersistentMap<E,Annotated<S>>> InsertEvent(Id<Annotated<IPersistentMap<E,Annotated<S>>>>? v, E e, Annotated<S> d)
        {
            var m = (v ?? new Annotated<IPersistentMap<E,Annotated<S>>>(ListMap<E,Annotated<S>>.Empty).Id()).Value;

            // Replaces any existing destination for e.
            return m.Map(m1 => m1.Modify(e, _ => d));
        }

        private static Annotated<IPersistentMap<E,Annotated<S>>> InsertEvents(Id<Annotated<IPersistentMap<E, Annotated<S>>>>? v, IPersistentMap<E, Annotated<S>> es)
        {
            var m = (v ?? new Annotated<IPersistentMap<E,Annotated<S>>>(ListMap<E,Annotated<S>>.Empty).Id()).Value;

            // Entries of es are applied in order, and each replaces a binding with the same event.
            return es.Aggregate(m, (x, p) => x.Map(m1 => m1.Modify(p.Key, _ => p.Value)));
        }

        private static Annotated<IPersistentMap<E,Annotated<S>>> NewEmptyState(string note)
        {
            return new Annotated<IPersistentMap<E,Annotated<S>>>(ListMap<E,Annotated<S>>.Empty, note);
        }
    }

    ///////////////////////////////////////////////////////////////////////////

    public static partial class ListMap<K,V>
    {
        /// <summary>
        /// There is no duplicate check; the new cell shadows any older binding with the same key.
        /// </summary>
        public static IPersistentMap<K,V> Cons(K key, V value, IPersistentMap<K,V> map)
        {
            return new ConsData(key, value, map);
        }

        public static IPersistentMap<K,V> Prepend(IEnumerable<KeyValuePair<K,V>> values, IPersistentMap<K,V> map)
        {
            // Each pair is consed in front in turn, so the values end up reversed ahead of map:
            // [k1, k2] onto m gives k2, k1, m.
            return values.Aggregate(map, (m, p) => Cons(p.Key, p.Value, m));
        }

        /// <summary>
        /// Shared terminator of every list.
        /// </summary>
        public static readonly IPersistentMap<K,V> Empty = new Nil();

        private class Nil : IPersistentMap<K,V>
        {
            public Nil()
            {
            }

            public Id<V>? Lookup(K key)
            {
                return null;
            }

            public bool ContainsKey(K key)
            {
                return false;
            }

            public IPersistentMap<K,V> Modify(K key, Func<Id<V>?,V> f)
            {
                // A key not found anywhere is added at the end of the list.
                return Cons(key, f(null), this);
            }

            public IPersistentMap<K,V> Remove(K key)
            {
                return this;
            }

            public IPersistentMap<K,T> Map<T>(Func<V,T> f)
            {
                return ListMap<K,T>.Empty;
            }

            public IEnumerator<KeyValuePair<K,V>> GetEnumerator()
            {
                yield break;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
        }

        private partial class ConsData : IPersistentMap<K,V>
        {
            private KeyValuePair<K,V> value;
            private IPersistentMap<K,V> tail;

            public ConsData(K key, V value, IPersistentMap<K,V> tail)
            {
                this.value = new KeyValuePair<K, V>(key, value);
                this.tail = tail;
            }

            public IPersistentMap<K,V> Modify(K key, Func<Id<V>?,V> f)
            {
                // Only the first cell with the key is replaced, and it keeps its position. Cells
                // before it are copied; cells after it are shared.
                if (value.Key.Equals(key))
                {
                    return Cons(key, f(value.Value.Id()), tail);
                }

                var mod = tail.Modify(key, f);

                if (object.Equals(mod,tail))
                {
                    return this;
                }
                return new ConsData(value.Key, value.Value, mod);
            }

            public IPersistentMap<K,V> Remove(K key)
            {
                // Removes only the first matching cell. A duplicate further down, possible through
                // Cons or Prepend, then becomes visible.
                if (value.Key.Equals(key))
                {
                    return tail;
                }
                var rem = tail.Remove(key);

                // When the key was absent the tail comes back unchanged, and this cell is reused
                // rather than copied.
                if (object.Equals(rem, tail))
                {
                    return this;
                }
                return new ConsData(value.Key, value.Value, rem);
            }

            public IPersistentMap<K,T> Map<T>(Func<V,T> f)
            {
                // Keeps order and shadowed duplicates. Recursion depth grows with list length.
                return ListMap<K,T>.Cons(value.Key, f(value.Value), tail.Map(f));
            }

            /// <summary>
            /// Yields every cell in list order, shadowed duplicates included.
            /// </summary>
            public IEnumerator<KeyValuePair<K,V>> GetEnumerator()
            {
                yield return value;

                IPersistentMap<K,V> t = tail;
                while(t is ConsData)
                {
                    var c = t as ConsData;
                    yield return c.value;
                    t = c.tail;
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
        }
    }
}
