/*
 * Attributes tie a method to a named link and a binding kind, and MakeHandler turns that method
 * into a delegate over an object array whose string items are parsed to the method's parameter
 * types before reflection invokes it. The three subclasses differ only in the binding they pass to
 * the base constructor.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Quaneren.UI.State
{
    /// <summary>
    /// AllowMultiple lets one method carry several links; Inherited = false keeps these attributes
    /// off overriding methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public class StateLinkAttribute : Attribute
    {
        private string name;
        private StateLinkBinding binding;

        public StateLinkAttribute(string name, StateLinkBinding binding)
        {
            this.name    = name;
            this.binding = binding;
        }

        public string Name { get { return name; } }

        public string QualifiedName { get { return MakeQualifiedName(name, binding); } }

        /// <summary>
        /// Joins the binding's ToString text, a "$" and the name, so one name under different
        /// bindings gives distinct keys.
        /// </summary>
        public static string MakeQualifiedName(string name, StateLinkBinding binding)
        {
            return binding.ToString() + "$" + name;
        }

        public StateLinkBinding Binding { get { return binding; } }

        /// <summary>
        /// Methods returning bool report their own result; for any other return type the value is
        /// discarded and the handler reports true.
        /// </summary>
        public Func<object[],bool> MakeHandler(object host, MethodInfo method)
        {
            if (method.ReturnType == typeof(bool))
            {
                return data => { return (bool) method.Invoke(host, Coerce(method, data)); };
            }
            else
            {
                return data => { method.Invoke(host, Coerce(method, data)); return true; };
            }            
        }

        private static object[] Coerce(MethodInfo info, object[] data)
        {
            // Null or empty data is passed through unchanged rather than zipped with the
            // parameters.
            if (data == null || data.Length == 0)
            {
                return data;
            }
            // Zip stops at the shorter sequence, so surplus data items are dropped and too few
            // give a shorter argument array.
            return info.GetParameters().Zip(data, (p, d) => Coerce(p, d)).ToArray();
        }

        /// <summary>
        /// Only double, float, int, uint and string parameters are parsed; any other parameter type
        /// receives the data as is.
        /// </summary>
        private static object Coerce(ParameterInfo info, object data)
        {
            if (info.ParameterType == typeof(Double))
            {
                return Parse<Double>(data, Double.Parse);
            }
            else if (info.ParameterType == typeof(float))
            {
                return Parse<float>(data, float.Parse);
            }
            else if (info.ParameterType == typeof(int))
            {
                return Parse<int>(data, Int32.Parse);
            }
            else if (info.ParameterType == typeof(uint))
            {
                return Parse<uint>(data, uint.Parse);
            }
            else if (info.ParameterType == typeof(string))
            {
                return Parse<string>(data, s => s);
            }
            else
            {
                return data;
            }
        }

        private static object Parse<T>(object o, Func<string,T> parser)
        {
            // Non-string values are assumed to already match the parameter type; a bad string
            // makes the parser throw before the method is invoked.
            if (o is string)
            {
                return parser.Invoke((String) o);
            }
            else
            {
                return o;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public class EventLinkAttribute : StateLinkAttribute
    {
        public EventLinkAttribute(string name) : base(name, StateLinkBinding.PreEvent)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public class EnterLinkAttribute : StateLinkAttribute
    {
        public EnterLinkAttribute(string name) : base(name, StateLinkBinding.Enter)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public class ExitLinkAttribute : StateLinkAttribute
    {
        public ExitLinkAttribute(string name) : base(name, StateLinkBinding.Exit)
        {
        }
    }
}
