/*
 * Match turns a handler's result into "Name(group,group)", or null when nothing matched, so each
 * case is checked with one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quaneren.Plotting;
using Xunit;

namespace Quaneren.Tests.M8
{
	/// <summary>
	/// The rules of the message lines (MessageParser, MessageData, StringTemplate) and of the
	/// annotations (AnnotationParser) that the M8 resources are written in.
	/// </summary>
	public class MessageRulesTests
	{
		static string Match(MessageHandler h, string message)
		{
			var m = h.Match(message);
			// The pair's key is the built name and its value is the captured groups. For "pos
			// 1.5,-2" that gives "XY(1.5,-2)".
			return m == null ? null : m.Value.Key + "(" + string.Join(",", m.Value.Value) + ")";
		}

		[Fact]
		public void ALineMatchesByPrefixThenRegexAndItsGroupsFillTheName()
		{
			var h = MessageParser.Parse(
				"-- a comment line\n" +
				"\n" +
				"XY = POS $ \\s*(-?[0-9.]+),(-?[0-9.]+)  -- position\n" +
				"Key{0} = KEY $ \\s*([A-Z]+)\n" +
				"Two{0}{1} = TWO $ (.)\n" +
				"Ok = OK\n" +
				"Late = OK then\n" +
				"Any{0} =$([0-9]+)\n");

			// The prefix matches regardless of case. "POS 1.5" has the prefix but fails the regex,
			// which needs a comma, so the result is null.
			Assert.Equal("XY(1.5,-2)", Match(h, "pos 1.5,-2"));
			Assert.Null(Match(h, "POS 1.5"));
			Assert.Equal("KeyNEXT(NEXT)", Match(h, "KEY NEXT"));
			// Two{0}{1} needs two values but its regex captures one, so the name cannot be built
			// and the line does not match.
			Assert.Null(Match(h, "TWO x"));
			// Both Ok and Late fit "OK then". The earlier line wins, and a line without a regex
			// matches by prefix alone.
			Assert.Equal("Ok()", Match(h, "OK then"));
			Assert.Null(Match(h, "NOTHING"));
			// Any has an empty prefix, so any text its regex accepts matches it.
			Assert.Equal("Any42(42)", Match(h, "42"));
		}

		[Fact]
		public void ATemplateBuildsOnlyWithItsParameterCountAndWithoutParametersStaysAsWritten()
		{
			Assert.Equal("A-x-y", new StringTemplate("A-{0}-{1}", 2).Build(new[] { "x", "y" }));
			Assert.Null(new StringTemplate("A-{0}-{1}", 2).Build(new[] { "x" }));
			Assert.Null(new StringTemplate("A-{0}", 1).Build(null));
			// A template with zero parameters is returned as written, braces included, whatever
			// values are passed.
			Assert.Equal("A{}", new StringTemplate("A{}", 0).Build(new[] { "x" }));
		}

		[Fact]
		public void ACommentStartsAtTheLastDoubleDashAndEscapesAreDroppedFromThePrefix()
		{
			var d = MessageParser.ParseLine(@"E = A--B\\C\=D -- note");
			Assert.Equal("E", d.Name.Format);
			// Only the last "--" starts the comment, so A--B stays. Backslash escapes are removed
			// and the prefix is kept in lower case.
			Assert.Equal(@"a--b\c=d", d.Prefix);
			Assert.Null(d.Regex);
		}

		[Theory]
		[InlineData("OK\nno equals sign\n", "line 2")]
		[InlineData("E = X $ (unclosed\n", "Invalid Regex")]
		public void ABadLineThrows(string text, string message)
		{
			var e = Assert.Throws<InvalidOperationException>(() => MessageParser.Parse("Ok = OK\n" + text));
			Assert.Contains(message, e.Message + e.InnerException, StringComparison.OrdinalIgnoreCase);
		}

		[Fact]
		public void AnnotationsRunInOrderMagicByNameElseTheDefault()
		{
			var log = new List<string>();
			var actions = new Dictionary<string, Action> { { "Magic", () => log.Add("magic") } };
			// Items are split at semicolons and trimmed. A name found in actions runs that action,
			// and any other item goes to the sender.
			AnnotationParser.Run(" ID ;Magic; PA 1,2", actions, a => log.Add("send " + a));
			Assert.Equal(new[] { "send ID", "magic", "send PA 1,2" }, log);
		}

		[Fact]
		public void AGuardedAnnotationStopsAtTheFirstFalse()
		{
			var log = new List<string>();
			var guards = new Dictionary<string, Func<bool>> { { "No", () => false } };
			Func<string, bool> send = a => { log.Add(a); return true; };
			// The guard No returns false, so B is never sent and Run returns false. The next run
			// is not affected.
			Assert.False(AnnotationParser.Run("A; No; B", guards, send));
			Assert.True(AnnotationParser.Run("C", guards, send));
			Assert.Equal(new[] { "A", "C" }, log);
		}
	}
}
