/*
 * Turns an indentation-based text description into automata and classes. NextToken reads the
 * TextReader one character at a time and produces identifier, number, symbol, quoted-string and
 * newline tokens. Parse runs a state machine over those tokens and feeds an AutomatonBuilder. Each
 * class or automaton header starts a new builder and first hands the previous one to AddAutomaton,
 * which files it under Classes when it has variables and under Automatons otherwise. Every
 * character NextToken consumes is also copied into _sb, and Parse flushes that text to the
 * optional SyntaxHighlighter as it recognises each piece, so every chunk carries the whitespace in
 * front of it. The dictionaries live in fields, so one instance gathers definitions across Parse
 * calls, and a repeated name throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Quaneren.UI.State
{
	public class AutomatonParser
	{

		/// <summary>
		/// Read-only pair. Name is the raw token text, and quoted strings keep both quote
		/// characters. Indent is the width of whitespace skipped just before the token, where a tab
		/// counts 4 and any other whitespace counts 1.
		/// </summary>
		class Token
		{
			public Token(string name, int indent)
			{
				this.Name = name;
				this.Indent = indent;
			}

			public string Name
			{ get; private set; }

			public int Indent
			{ get; private set; }

			public static Token NewLine
			{ get { return _nl; } }

			/// <summary>
			/// Single shared newline token. Parse finds line ends by comparing against this
			/// instance by reference. Its Name is a backslash followed by n, and GetTokens yields
			/// it unchanged.
			/// </summary>
			static Token _nl = new Token("\\n", 0);
		}

		/// <summary>
		/// Parser positions. InClassEventName is entered after a complete event line and uses the
		/// next line's indentation to decide between another event, a new state and a new header.
		/// </summary>
		enum State
		{
			None = 0,
			InAutomatonName,
			InClass,

			InClassName,
			InClassArgumentsOpen,
			InClassArgument,
			InClassArguments,

			InClassState,
			InClassEventName,
			InClassEventAnnotation,
			InClassEventArrow,
			InClassEventDestination,

			InClassImplementationName,
			InClassImplementationArgumentsOpen,
			InClassImplementationArgument,
			InClassImplementationArguments,
		}

		/// <summary>
		/// Peeks before consuming, so the character that ends a token stays in the reader for the
		/// next call. Indent restarts at zero on every call: a line starting with a tab and two
		/// spaces gives its first token Indent 6, and "-&gt;" after a single space gets Indent 1.
		/// </summary>
		Token NextToken(TextReader tr)
		{
			TokenState state = TokenState.None;

			int indent = 0;

			bool ended = false;

			StringBuilder sb = new StringBuilder();

			while (true)
			{
				int c = tr.Peek();
				// End of input is treated as a newline with ended set, which makes the None state
				// return null instead of NewLine.
				if (c < 0)
				{
					c = '\n';
					ended = true;
				}

				char ch = (char)c;

				switch (state)
				{
					case TokenState.InIdentifier:
						{
							// An identifier ends at whitespace or at any character other than a
							// letter, digit or underscore, and that terminator is not read.
							if (Char.IsWhiteSpace(ch) || (ch != '_' && !Char.IsLetterOrDigit(ch)))
							{
								return new Token(sb.ToString(), indent);
							}

							sb.Append(ch);
							break;
						}

					case TokenState.InNumber:
						{
							// Digits only, so 12ab yields 12 and then the identifier ab.
							if (Char.IsWhiteSpace(ch) || !Char.IsDigit(ch))
							{
								return new Token(sb.ToString(), indent);
							}

							sb.Append(ch);
							break;
						}

					case TokenState.InSymbol:
						{
							// Adjacent punctuation stays in one run, so -> is a single token,
							// while ( followed by a letter splits into two.
							if (Char.IsWhiteSpace(ch) || Char.IsLetterOrDigit(ch))
							{
								return new Token(sb.ToString(), indent);
							}

							sb.Append(ch);
							break;
						}

					case TokenState.InQuote:
						{
							// A backslash switches to InEscape for exactly one character, and a
							// double quote moves to FinishQuote. Both are still appended.
							if (ch == '\\')
							{
								state = TokenState.InEscape;
							}
							else if (ch == '\"')
							{
								state = TokenState.FinishQuote;
							}
							sb.Append(ch);
							break;
						}

					// The closing quote was already appended and consumed, so the token is
					// returned without reading the next character.
					case TokenState.FinishQuote:
						{
							return new Token(sb.ToString(), indent);
						}

					case TokenState.InEscape:
						{
							state = TokenState.InQuote;
							// The escaped character replaces the backslash pair, e.g. backslash-n
							// becomes a real newline in the token text.
							sb.Append(Escape(ch));
							break;
						}

					case TokenState.None:
						{
							if (Char.IsWhiteSpace(ch))
							{
								// A newline consumes its character here, so \r\n gives two NewLine
								// tokens. Parse skips any newline it is not waiting for.
								if (ch == '\n' || ch == '\r')
								{
									_sb.Append(ch);

									tr.Read();

									if (ended)
									{
										return null;
									}

									return Token.NewLine;
								}

								if (ch == '\t')
								{
									indent += 4;
								}
								else
								{
									indent += 1;
								}
							}
							else
							{
								sb.Append(ch);

								if (Char.IsLetter(ch) || ch == '_')
								{
									state = TokenState.InIdentifier;
								}
								else if (Char.IsNumber(ch))
								{
									state = TokenState.InNumber;
								}
								else if (ch == '\"')
								{
									state = TokenState.InQuote;
								}
								else
								{
									state = TokenState.InSymbol;
								}
							}

							break;
						}


				}

				if (ended)
				{
					break;
				}

				// Every consumed character, whitespace included, also goes into _sb for the
				// highlighter.
				_sb.Append(ch);
				tr.Read();

			}

			if (sb.Length == 0)
			{
				return null;
			}

			return new Token(sb.ToString(), indent);
		}

		/// <summary>
		/// Maps n, r and t to control characters. Any other character stands for itself, so
		/// backslash-quote yields a quote and a doubled backslash yields one backslash.
		/// </summary>
		static string Escape(char c)
		{
			switch (c)
			{
				case 'n':
					{
						return "\n";
					}

				case 'r':
					{
						return "\r";
					}

				case 't':
					{
						return "\t";
					}

				default:
					{
						return c.ToString();
					}
			}
		}

		enum TokenState
		{
			None = 0,
			InIdentifier,
			InNumber,
			InSymbol,
			InQuote,
			FinishQuote,
			InEscape,
		}

		public enum TokenType
		{
			None,
			Name,
			Keyword,
			State,
			Event,
			Variable,
			Symbol,
			Implementation,
			Comment,
			Annotation,
		}

		/// <summary>
		/// Optional callback that receives each recognised chunk of raw text with its category.
		/// When it is null, chunks are dropped but _sb is still reset.
		/// </summary>
		public Action<string, TokenType> SyntaxHighlighter
		{ get; set; }

		/// <summary>
		/// Emits everything consumed since the last flush, including preceding spaces and newlines,
		/// then starts a fresh buffer.
		/// </summary>
		void Highlight(TokenType type)
		{
			if (this.SyntaxHighlighter != null)
			{
				this.SyntaxHighlighter(_sb.ToString(), type);
			}

			_sb = new StringBuilder();
		}

		/// <summary>
		/// Holds back a state name whose category depends on the next token: Implementation if it
		/// is followed by (, otherwise State or Variable. Only one chunk is held, so a second push
		/// overwrites the first.
		/// </summary>
		void HighlightPush()
		{
			_highlightStack = _sb.ToString();
			_sb = new StringBuilder();
		}

		/// <summary>
		/// Emits the held chunk with the category chosen now and clears the slot.
		/// </summary>
		void HighlightPop(TokenType type)
		{
			if (this.SyntaxHighlighter != null)
			{
				this.SyntaxHighlighter(_highlightStack, type);
			}

			_highlightStack = "";
		}

		string _highlightStack;

		/// <summary>
		/// Yields raw token names until end of input. It shares the reader and _sb with Parse, so
		/// the text it consumes stays in the highlight buffer.
		/// </summary>
		public IEnumerable<string> GetTokens(TextReader tr)
		{
			while (true)
			{
				var t = NextToken(tr);

				if (t == null)
				{
					break;
				}

				yield return t.Name;
			}

			yield break;
		}

		/// <summary>
		/// Each pass takes one token, or re-examines the same one when retry is set. last is the
		/// previous non-newline token, and state names are read from it once the following token
		/// shows what kind of line it was.
		/// </summary>
		public void Parse(TextReader tr)
		{
			AutomatonBuilder ab = new AutomatonBuilder();

			string implName = null;
			List<string> implArgs = new List<string>();

			// Sentinel with an empty name, so the builder receives "" when no quoted note was
			// given. Real annotations are passed with their quotes.
			Token noAnnotation = new Token("", 0);

			Token annotation = noAnnotation;

			Token cur = null;

			Token last = null;

			// Set when a line's construct is complete. The next token must then be a newline, or
			// Parse throws.
			bool matched = false;

			State state = State.None;

			string currentStateName = null;
			string currentEventName = null;
			int currentEventIndent = -1;

			// Argument names of the current class, cleared at each header and used only to choose
			// Variable or State highlighting.
			HashSet<string> variables = new HashSet<string>();

			bool retry = false;
			while (true)
			{
				if (!retry)
				{
					cur = NextToken(tr);
				}
				else
				{
					retry = false;
				}

				if (cur == null)
				{
					break;
				}

				if (matched)
				{
					if (cur != Token.NewLine)
					{
						ThrowExpectedException(cur, "\\n");
					}

					matched = false;
				}
				else if (cur != Token.NewLine)
				{
					switch (state)
					{
						case State.None:
							{
								variables.Clear();

								if (cur.Name == "class")
								{
									state = State.InClassName;
								}
								else if (cur.Name == "automaton")
								{
									state = State.InAutomatonName;
								}
								else
								{
									ThrowExpectedException(cur, "\"class\"", "\"automaton\"");
								}

								Highlight(TokenType.Keyword);
								break;
							}

						case State.InAutomatonName:
							{
								// Stores the previous definition before starting a new builder.
								// The first call sees an empty name and does nothing.
								AddAutomaton(ab);
								ab = new AutomatonBuilder();

								if (!IsValidIdentifier(cur.Name))
								{
									ThrowExpectedException(cur, "Identifier");
								}

								ab.Name = cur.Name;
								state = State.InClass;

								Highlight(TokenType.Name);

								break;
							}

						case State.InClassName:
							{
								AddAutomaton(ab);
								ab = new AutomatonBuilder();

								if (!IsValidIdentifier(cur.Name))
								{
									ThrowExpectedException(cur, "Identifier");
								}

								ab.Name = cur.Name;
								state = State.InClassArgumentsOpen;

								Highlight(TokenType.Name);
								break;
							}

						case State.InClassArgumentsOpen:
							{
								if (cur.Name != "(")
								{
									ThrowExpectedException(cur, "\"(\"");
								}

								state = State.InClassArgument;

								Highlight(TokenType.Symbol);
								break;
							}

						// At least one argument is required, since ) is not an identifier.
						case State.InClassArgument:
							{
								if (!IsValidIdentifier(cur.Name))
								{
									ThrowExpectedException(cur, "Identifier");
								}

								ab.AddVariable(cur.Name);
								variables.Add(cur.Name);

								state = State.InClassArguments;

								Highlight(TokenType.Variable);
								break;
							}

						case State.InClassArguments:
							{
								if (cur.Name == ",")
								{
									state = State.InClassArgument;
								}
								else if (cur.Name == ")")
								{
									state = State.InClass;
									// The closing parenthesis must end the header line.
									matched = true;
								}
								else
								{
									ThrowExpectedException(cur, "\",\"", "\")\"");
								}

								Highlight(TokenType.Symbol);
								break;
							}

						case State.InClass:
							{
								//new class is coming

								if (cur.Indent == 0)
								{
									if (cur.Name == "class" || cur.Name == "automaton")
									{
										state = State.None;
										retry = true;
										break;
									}
								}

								if (!IsValidIdentifier(cur.Name))
								{
									ThrowExpectedException(cur, "Identifier");
								}

								state = State.InClassState;

								HighlightPush();
								break;
							}

						case State.InClassState:
							{
								if (cur.Name == "(")
								{
									// Implementation line: the preceding identifier becomes
									// implName and is highlighted as an implementation.
									implName = last.Name;
									HighlightPop(TokenType.Implementation);
									state = State.InClassImplementationArgument;

									Highlight(TokenType.Symbol);
									break;
								}

								//string annotation
								if (cur.Name.StartsWith("\""))
								{
									// cur is reset to last so that last keeps pointing at the
									// state name, e.g. Idle "waiting" still leaves last as Idle.
									annotation = cur;
									cur = last;
									Highlight(TokenType.Annotation);
									break;
								}

								//new class is coming

								if (cur.Indent == 0)
								{
									if (cur.Name == "class" || cur.Name == "automaton")
									{
										ab.AddState(last.Name, annotation.Name);
										annotation = noAnnotation;
										HighlightPop(variables.Contains(last.Name) ? TokenType.Variable : TokenType.State);
										state = State.None;
										retry = true;
										break;
									}
								}

								// A line indented deeper than the state name starts that state's
								// first event, e.g. a state at indent 4 followed by an event at 8.
								if (cur.Indent > last.Indent)
								{
									//new event
							
									//add the state
									ab.AddState(last.Name, annotation.Name);
									HighlightPop(variables.Contains(last.Name) ? TokenType.Variable : TokenType.State);
									annotation = noAnnotation;

									currentStateName = last.Name;
									currentEventName = cur.Name;
									currentEventIndent = cur.Indent;

									//then go to event state
									state = State.InClassEventAnnotation;

									Highlight(TokenType.Event);
								}
								else if (cur.Indent == last.Indent)
								{
									//new state

									ab.AddState(last.Name, annotation.Name);
									annotation = noAnnotation;

									HighlightPop(variables.Contains(last.Name) ? TokenType.Variable : TokenType.State);

									if (!IsValidIdentifier(cur.Name))
									{
										ThrowExpectedException(cur, "Identifier");
									}

									HighlightPush();
								}
								else
								{
									//end state
									state = State.None;
								}

								break;
							}

						case State.InClassEventName:
							{
								//new event
								if (cur.Indent == currentEventIndent)
								{
									currentEventName = cur.Name;
									currentEventIndent = cur.Indent;

									state = State.InClassEventAnnotation;
									Highlight(TokenType.Event);
								}
								else if (cur.Indent < currentEventIndent)
								{
									//new state
									if (cur.Indent == 0)
									{
										state = State.None;
										retry = true;
										break;
									}

									state = State.InClassState;
									HighlightPush();
								}
								else
								{
									// An event line indented deeper than its siblings is rejected.
									ThrowIndentationException(cur, "matching or less indentation than " + currentEventIndent);
								}

								break;
							}

						case State.InClassEventAnnotation:
							{
								// The annotation is optional. A token without a quote is replayed
								// as the arrow.
								state = State.InClassEventArrow;

								if (!cur.Name.StartsWith("\""))
								{
									retry = true;
									break;
								}

								annotation = cur;

								Highlight(TokenType.Annotation);
								break;
							}

						case State.InClassEventArrow:
							{
								if (cur.Name != "->")
								{
									ThrowExpectedException(cur, "->");
								}

								state = State.InClassEventDestination;

								Highlight(TokenType.Symbol);
								break;
							}

						case State.InClassEventDestination:
							{
								if (!IsValidIdentifier(cur.Name))
								{
									ThrowExpectedException(cur, "Identifier");
								}

								// Records the source state, event name, destination and
								// annotation, then resets the annotation so it does not carry
								// over.
								ab.AddEvent(currentStateName, currentEventName, cur.Name, annotation.Name);

								annotation = noAnnotation;

								Highlight(variables.Contains(cur.Name) ? TokenType.Variable : TokenType.State);


								state = State.InClassEventName;
								matched = true;
								break;
							}

						// Implementation arguments are gathered until ) and highlighted by whether
						// they name a class argument.
						case State.InClassImplementationArgument:
							{
								if (!IsValidIdentifier(cur.Name))
								{
									ThrowExpectedException(cur, "Identifier");
								}

								implArgs.Add(cur.Name);
								Highlight(variables.Contains(cur.Name) ? TokenType.Variable : TokenType.State);
								state = State.InClassImplementationArguments;

								break;
							}

						case State.InClassImplementationArguments:
							{
								if (cur.Name == ",")
								{
									state = State.InClassImplementationArgument;
								}
								else if (cur.Name == ")")
								{
									ab.AddImplementation(implName, implArgs);
									// The list is cleared so the next implementation line starts
									// empty.
									implArgs.Clear();
									state = State.InClass;

									matched = true;
								}
								else
								{
									ThrowExpectedException(cur, "\",\"", "\")\"");
								}

								Highlight(TokenType.Symbol);
								break;
							}
					}

					// On retry, last is left alone so the replayed token is compared against the
					// same previous token.
					if (!retry)
					{
						last = cur;
					}
				}
			}

			// A state name at end of input is still held in last and in the highlight slot, so it
			// is added here.
			if (state == State.InClassState)
			{
				ab.AddState(last.Name, annotation.Name);
				HighlightPop(variables.Contains(last.Name) ? TokenType.Variable : TokenType.State);
			}

			// Stores the final definition, which no later header would flush.
			AddAutomaton(ab);
		}

		/// <summary>
		/// Reports the offending token's indentation number rather than its text.
		/// </summary>
		void ThrowIndentationException(Token t, params string[] expected)
		{
			throw new InvalidOperationException(String.Format("Expected {0}, got {1}.",
				String.Join(" or ", expected), t.Indent));
		}

		void ThrowExpectedException(Token t, params string[] expected)
		{
			throw new InvalidOperationException(String.Format("Expected {0}, got {1}.",
				String.Join(" or ", expected), t.Name));
		}

		/// <summary>
		/// Accepts a non-empty string that starts with a letter or underscore and continues with
		/// letters, digits or underscores, e.g. _a1 passes while 1a and quoted text fail.
		/// </summary>
		bool IsValidIdentifier(string str)
		{
			var enu = str.GetEnumerator();

			if (!enu.MoveNext())
			{
				return false;
			}

			if (!(Char.IsLetter(enu.Current) || enu.Current == '_'))
			{
				return false;
			}

			while (enu.MoveNext())
			{
				char c = enu.Current;

				if (!(Char.IsLetterOrDigit(c) || c == '_'))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Keyed by name. Each dictionary checks duplicates on its own, so one name may be both a
		/// class and an automaton.
		/// </summary>
		Dictionary<string, Automaton> _automatons = new Dictionary<string, Automaton>();
		Dictionary<string, AutomatonClass> _classes = new Dictionary<string, AutomatonClass>();

		/// <summary>
		/// Raw text consumed since the last highlight flush, written by NextToken and emptied by
		/// Highlight and HighlightPush.
		/// </summary>
		StringBuilder _sb = new StringBuilder();

		public IEnumerable<Automaton> Automatons
		{
			get
			{
				foreach (var pair in _automatons)
				{
					yield return pair.Value;
				}
			}
		}

		public IEnumerable<AutomatonClass> Classes
		{
			get
			{
				foreach (var pair in _classes)
				{
					yield return pair.Value;
				}
			}
		}

		/// <summary>
		/// Skips builders with no name. Both conversions receive the current collection of classes.
		/// </summary>
		void AddAutomaton(AutomatonBuilder ab)
		{
			if (String.IsNullOrEmpty(ab.Name))
			{
				return;
			}

			if (ab.HasVariables)
			{
				if (_classes.ContainsKey(ab.Name))
				{
					throw new InvalidOperationException(String.Format("Class {0} was already defined", ab.Name));
				}

				_classes[ab.Name] = ab.ToClass(_classes.Values);
			}
			else
			{
				if (_automatons.ContainsKey(ab.Name))
				{
					throw new InvalidOperationException(String.Format("Automaton {0} was already defined", ab.Name));
				}

				_automatons[ab.Name] = ab.ToAutomaton(_classes.Values);
			}
		}

	}
}
