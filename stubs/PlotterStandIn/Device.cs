// Stand-in for the M8 plotter, which is not here: the state of the device and the lines it answers
// on its main channel (TCP 23). Network side: Program.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Quaneren.Stubs
{
    public class Device
    {
        public string Name { get; set; }
        public IPAddress Address { get; set; }
        public IPAddress Mask { get; set; }

        // settings set by "KEY = VALUE" and how often each bare command ran
        readonly SortedDictionary<string, string> _values = new SortedDictionary<string, string>();
        readonly SortedDictionary<string, int> _runs = new SortedDictionary<string, int>();

        public Device(string name, IPAddress address)
        {
            Name = name;
            Address = address;
            Mask = new IPAddress(new byte[] { 255, 255, 255, 0 });
        }

        // the line sent when a host connects to the main channel, and on "?"
        public string Status()
        {
            return "STATUS " + Name + " " + Address + " " + Mask +
                string.Concat(_values.Select(v => " " + v.Key + "=" + v.Value)) +
                string.Concat(_runs.Select(r => " " + r.Key + "*" + r.Value));
        }

        // turns one command line from the host into the lines the device answers
        public IEnumerable<string> Reply(string line)
        {
            string cmd = line.Trim();
            if (cmd.Length == 0)
                return new string[0];
            if (cmd == "?")
                return new[] { Status() };

            int eq = cmd.IndexOf('=');
            if (eq < 0)
            {
                int runs;
                _runs.TryGetValue(cmd, out runs);
                _runs[cmd] = ++runs;
                return new[] { "OK " + cmd + " " + runs };
            }

            string key = cmd.Substring(0, eq).Trim();
            string value = cmd.Substring(eq + 1).Trim();
            if (key.Length == 0)
                return new[] { "ERROR no name before = in: " + cmd };
            string old;
            if (_values.TryGetValue(key, out old) && old == value)
                return new[] { "OK " + key + "=" + value + " unchanged" };
            _values[key] = value;
            return new[] { "OK " + key + "=" + value + (old == null ? "" : " was " + old) };
        }
    }
}
