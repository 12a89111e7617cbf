// Stand-in for the M8 plotter, which is not here: the state of the device and the lines it answers
// on its main channel (TCP 23), those M8Messages (004) reads among them: READY/BUSY to ID, POS x,y
// after a move (PA x,y, HM, the operator's AT x,y) and KEY ENTER for an entered point. Network side: Program.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Quaneren.Stubs
{
    public class Device
    {
        public string Name { get; set; }
        public IPAddress Address { get; set; }
        public IPAddress Mask { get; set; }

        // hosts on the main channel (kept by Program.cs); the pen or cursor position in inches
        public int Hosts { get; set; }
        public double X { get; private set; }
        public double Y { get; private set; }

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

            if (cmd == "ID")                    // the M8 handshake: READY for one host, BUSY with more
                return new[] { (Hosts > 1 ? "BUSY " : "READY ") + Name };
            if (cmd == "HM")
                return MoveTo(0, 0);
            if (cmd.StartsWith("PA "))          // plot absolute: PA x,y
                return MoveTo(cmd.Substring(3));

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

        // turns a line the operator types at the table into the lines the device sends:
        // "AT x,y" moves the cursor, "ENTER" enters the point under it, anything else goes as it is
        public IEnumerable<string> Operator(string line)
        {
            string cmd = line.Trim().ToUpperInvariant();
            if (cmd.StartsWith("AT "))
                return MoveTo(cmd.Substring(3));
            if (cmd == "ENTER")
                return new[] { Position(), "KEY ENTER" };
            return new[] { line };
        }

        IEnumerable<string> MoveTo(string xy)
        {
            string[] parts = xy.Split(',');
            double x, y;
            if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                return new[] { "ERROR not a point x,y: " + xy };
            return MoveTo(x, y);
        }

        IEnumerable<string> MoveTo(double x, double y)
        {
            X = x;
            Y = y;
            return new[] { Position() };
        }

        // the position report
        public string Position()
        {
            return "POS " + X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture);
        }
    }
}
