/*
 * Builds a MessageHandler from rule text with one rule per line in the form "name = prefix $
 * regex". Text after the last "--" on a line is a comment, and blank lines are skipped. A line
 * that cannot be parsed throws, naming its 1-based line number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quaneren.Plotting
{
    public static class MessageParser
    {
        public static MessageHandler Parse(string data)
        {
            var sr = new System.IO.StringReader(data);
            return Parse(sr);
        }

        public static MessageHandler Parse(System.IO.TextReader tr)
        {
            var ms = new List<MessageData>();
            var lineNumber = 0;
            while (true)
            {
                // Incremented before reading, so the first line is numbered 1.
                lineNumber++;
                var ln = tr.ReadLine();
                if (ln == null)
                    break;
                var line = LexLine(ln).Trim();
                if (string.IsNullOrEmpty(line))
                    continue;
                var res = ParseLine(line, "Line " + lineNumber.ToString());
                if (res == null)
                    throw new InvalidOperationException(string.Format("Failed to parse message handler line {0}:\n{1}", lineNumber, line));
                ms.Add(res);
            }
            return new MessageHandler(ms.AsReadOnly());
        }

        public static string LexLine(string line)
        {
            // Only the last "--" starts the comment: "a--b -- c" becomes "a--b ".
            var iComment = line.LastIndexOf("--");
            if (iComment < 0)
                return line;
            return line.Substring(0, iComment);
        }

        public static MessageData ParseLine(string line)
        {
            return ParseLine(line, "");
        }

        public static MessageData ParseLine(string line, string ruleName)
        {
            line = LexLine(line);

            // The first '=' separates the name; a line without one returns null, which Parse turns
            // into an exception.
            var iEq = line.IndexOf("=");
            if (iEq < 0)
                return null;
            var name = line.Substring(0, iEq).Trim();

            line = line.Substring(iEq + 1);
            // The first '$' splits the line; e.g. "XY = xy $ (\d+),(\d+)" gives name "XY", prefix
            // "xy" and regex "(\d+),(\d+)".
            var iDollar = line.IndexOf("$");
            string prefix = "";
            string regex = "";
            if (iDollar >= 0)
            {
                prefix = UnEscape(line.Substring(0, iDollar)).Trim();
                // The regex is only trimmed, not unescaped, so its backslashes reach Regex intact.
                regex = line.Substring(iDollar + 1).Trim();
            }
            else
            {
                prefix = UnEscape(line.Substring(0)).Trim();
            }

            return new MessageData(name, prefix, regex, ruleName);
        }

        public static string UnEscape(string data)
        {
            // A backslash makes the next character literal, so "\=" becomes "=" and "\\" becomes
            // "\"; a trailing lone backslash is dropped.
            var sb = new StringBuilder();
            var escaped = false;
            foreach (var c in data)
            {
                if (escaped)
                {
                    sb.Append(c);
                    escaped = false;
                }
                else
                {
                    if (c == '\\')
                        escaped = true;
                    else
                        sb.Append(c);
                }
            }

            return sb.ToString();
        }
    }
}
