/*
 * Turns incoming text messages into named events with string arguments. Each MessageData rule
 * first checks a case-insensitive prefix, then optionally applies an anchored regex to the
 * remainder. The regex capture groups become the arguments and also fill the name template that
 * forms the event name. MessageHandler tries its rules in order and returns the first one that
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quaneren.Plotting
{
    public class StringTemplate
    {
        #region Properties

        public string Format { get; private set; }
        public int ParameterCount { get; private set; }

        #endregion

        #region Constructor

        public StringTemplate(string format, int parameterCount)
        {
            Format = format;
            ParameterCount = parameterCount;
        }

        #endregion

        #region Methods

        /// <summary>
        /// With parameters, the count must match exactly or null is returned; e.g. format "Tool{0}"
        /// with count 1 and ["3"] gives "Tool3".
        /// </summary>
        public string Build(IEnumerable<string> parameters)
        {
            // This allows the StringTemplate to act as a const string, otherwise
            // format can fail if message has a { } pair in it.
            if (ParameterCount == 0)
                return Format;

            if (parameters == null)
                return null;
            var ps = parameters.ToArray();
            if (ps.Length != ParameterCount)
                return null;
            return string.Format(Format, ps);
        }

        #endregion
    }

    public class MessageData
    {
        #region Properties

        public StringTemplate Name { get; private set; }
        public string RuleName { get; private set; }
        public string Prefix { get; private set; }
        public Regex Regex { get; private set; }

        #endregion

        #region Constructor

        public MessageData(string name, string prefix, string regex, string ruleName)
        {
            RuleName = ruleName;
            // The count is the number of '{' characters, so "Tool{0}" needs 1 value, and a
            // template using {0} twice needs 2 values.
            Name = new StringTemplate(name, name.Count(c => c == '{'));
            Prefix = prefix.ToLower();
            if (!string.IsNullOrEmpty(regex))
            {
                try
                {
                    // Anchoring forces the regex to cover the whole remainder. An invalid pattern
                    // surfaces as InvalidOperationException.
                    Regex = new Regex("^" + regex + "$", RegexOptions.IgnoreCase);
                }
                catch (ArgumentException ex)
                {
                    throw new InvalidOperationException("Invalid Regex.", ex);
                }
            }
        }

        #endregion

        #region Match

        public KeyValuePair<string, IEnumerable<string>>? Match(string message)
        {
            // An empty prefix matches every message.
            if (!message.StartsWith(Prefix, StringComparison.InvariantCultureIgnoreCase))
                return null;
            var rest = message.Substring(Prefix.Length);
            var data = ExtractData(rest);
            if (data == null)
                return null;
            var eventName = Name.Build(data);
            if (eventName == null)
                return null;
            return new KeyValuePair<string, IEnumerable<string>>(eventName, data);
        }

        private IEnumerable<string> ExtractData(string s)
        {
            // A rule without a regex ignores whatever follows the prefix and yields no arguments.
            if (Regex == null)
                return new string[0];
            var m = Regex.Match(s);
            if (!m.Success)
                return null;
            // Skip(1) drops group 0, the whole match; e.g. prefix "xy", regex "(\d+),(\d+)" and
            // message "XY10,20" give ["10","20"].
            return Groups(m.Groups).Skip(1);
        }

        private static IEnumerable<string> Groups(GroupCollection gs)
        {
            foreach (Group g in gs)
            {
                yield return g.Value;
            }
        }

        #endregion
    }

    public class MessageHandler
    {
        #region Properties

        /// <summary>
        /// Rules in priority order; the first match wins.
        /// </summary>
        private IEnumerable<MessageData> data;

        #endregion

        #region Constuctor

        public MessageHandler(IEnumerable<MessageData> data)
        {
            this.data = data;
        }

        #endregion

        #region Match

        public KeyValuePair<string, IEnumerable<string>>? Match(string message)
        {
            // Evaluation is lazy and stops at the first rule that matches; the result is null when
            // no rule matches.
            return data.Select(d => d.Match(message)).Where(m => m.HasValue).FirstOrDefault();
        }

        #endregion
    }
}
