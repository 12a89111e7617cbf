/*
 * Reads an indentation-based text description of automaton classes and builds a RunAutomaton from
 * it, optionally reporting each piece of source text with a category for syntax highlighting.
 * NextToken splits the reader's characters into identifier, number, symbol, quoted and newline
 * tokens, recording the whitespace width before each one and copying every consumed character into
 * _sb. Parse runs a state machine over those tokens: a class or automaton header, then state
 * names, indented event lines such as event "note" -> Target, and implementation lines such as
 * Name(a, b). Each finished class is folded into _run, and FinishProcessing then chooses a class
 * without variables as the running one and sets its start state and global events. Highlight text
 * is emitted in chunks that end at each Highlight call, while HighlightPush and HighlightPop hold
 * one chunk back until its category is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Quaneren.UI.State.Extensions;

namespace Quaneren.UI.State
{
    public class PersistentAutomatonParser
    {
        /// <summary>
        /// Yields raw token names until NextToken returns null at end of input, including the "\\n"
        /// name of every newline token; it also fills _sb, and that text is prepended to the first
        /// chunk of a later Parse on the same parser.
        /// </summary>
        public IEnumerable<string> GetTokens(TextReader tr)
        {
            while (true)
            {
                var t = NextToken(tr);
                if (t == null)
                    break;
                yield return t.Name;
            }
        }

        /// <summary>
        /// Token text plus the width of the whitespace just before it; that width is counted before
        /// every token, not only at line start, so a token after one space in mid-line has Indent
        /// 1.
        /// </summary>
        class Token
        {
            public Token(string name, int indent)
            {
                Name = name;
                Indent = indent;
            }

            public string Name { get; private set; }
            public int Indent { get; private set; }
            /// <summary>
            /// A single shared instance, so Parse recognises newline tokens by reference
            /// comparison.
            /// </summary>
            public static Token NewLine { get { return _nl; } }

            /// <summary>
            /// Strips double quotes at both ends, so a quoted token "go" becomes go; names without
            /// quotes come back unchanged.
            /// </summary>
            public string Unquoted { get { return Name.Trim('"'); } }

            static Token _nl = new Token("\\n", 0);
        }

        /// <summary>
        /// Raw characters consumed since the last highlight chunk, including whitespace and
        /// newlines; Highlight and HighlightPush hand it on and replace it with an empty builder.
        /// </summary>
        StringBuilder _sb = new StringBuilder();

        /// <summary>
        /// Peeks a character, decides on it and only then consumes it, so a token ending at a
        /// character that does not belong to it returns before reading that character and the next
        /// call starts there. A leading space adds 1 and a tab adds 4 to indent. Each '\n' or '\r'
        /// gives Token.NewLine, so "\r\n" yields two newline tokens, and null is returned once
        /// input is exhausted with no pending text.
        /// </summary>
        Token NextToken(TextReader tr)
        {
            var state = TokenState.None;
            int indent = 0;
            bool end = false;

            var t = new StringBuilder();

            while (true)
            {
                // End of input is treated as a newline with end set, so a pending token is closed
                // just as at a line break, and the None state returns null instead of NewLine.
                var c = tr.Peek();
                if (c < 0)
                {
                    c = '\n';
                    end = true;
                }

                char ch = (char)c;

                switch (state)
                {
                    case TokenState.InIdentifier:
                        // Letters, digits and '_' continue an identifier, so "abc12" is one token.
                        if (!char.IsWhiteSpace(ch) && ch == '_' || char.IsLetterOrDigit(ch))
                        {
                            t.Append(ch);
                        }
                        else
                        {
                            return new Token(t.ToString(), indent);
                        }
                        break;
                    case TokenState.InNumber:
                        // Only digits continue a number, so "12ab" splits into "12" and "ab".
                        if (!char.IsWhiteSpace(ch) && char.IsDigit(ch))
                        {
                            t.Append(ch);
                        }
                        else
                        {
                            return new Token(t.ToString(), indent);
                        }
                        break;
                    case TokenState.InSymbol:
                        // Adjacent non-space, non-alphanumeric characters form one symbol, which
                        // makes "->" a single token, and ")," as well.
                        if (!char.IsWhiteSpace(ch) && !char.IsLetterOrDigit(ch))
                        {
                            t.Append(ch);
                        }
                        else
                        {
                            return new Token(t.ToString(), indent);
                        }
                        break;
                    case TokenState.InQuote:
                        // A backslash moves to InEscape without being stored; the closing quote is
                        // stored and moves to FinishQuote, so the token keeps both quotes.
                        if (ch == '\\')
                            state = TokenState.InEscape;
                        else if (ch == '"')
                            state = TokenState.FinishQuote;
                        if (state != TokenState.InEscape)
                            t.Append(ch);
                        break;
                    // Returns on the character after the closing quote, leaving it unread for the
                    // next call.
                    case TokenState.FinishQuote:
                        return new Token(t.ToString(), indent);
                    // The escaped character goes through Escape and is stored, then quoting
                    // resumes; a backslash before a quote therefore stores the quote without
                    // ending the string.
                    case TokenState.InEscape:
                        state = TokenState.InQuote;
                        t.Append(Escape(ch));
                        break;
                    case TokenState.None:
                    default:
                        if (char.IsWhiteSpace(ch))
                        {
                            // The line break goes into _sb so highlighted chunks keep the source's
                            // line breaks.
                            if (ch == '\n' || ch == '\r')
                            {
                                _sb.Append(ch);
                                tr.Read();
                                if (end)
                                    return null;
                                else
                                    return Token.NewLine;
                            }
                            else if (ch == '\t')
                                indent += 4;
                            else
                                indent++;
                        }
                        else
                        {
                            t.Append(ch);
                            // The first character picks the token kind: letter or '_' for an
                            // identifier, a numeric character for a number, '"' for a quoted
                            // string, anything else a symbol.
                            if (char.IsLetter(ch) || ch == '_')
                                state = TokenState.InIdentifier;
                            else if (char.IsNumber(ch))
                                state = TokenState.InNumber;
                            else if (ch == '"')
                                state = TokenState.InQuote;
                            else
                                state = TokenState.InSymbol;
                        }
                        break;
                }

                // At end of input the loop stops without calling Read, and any collected text is
                // returned below as a final token.
                if (end)
                    break;

                _sb.Append(ch);
                tr.Read();
            }

            if (t.Length == 0)
                return null;

            return new Token(t.ToString(), indent);
        }

        /// <summary>
        /// Maps n, r and t after a backslash to their control characters; any other character
        /// stands for itself.
        /// </summary>
        static string Escape(char c)
        {
            switch (c)
            {
                case 'n': return "\n";
                case 'r': return "\r";
                case 't': return "\t";
                default: return c.ToString();
            }
        }

        enum TokenState { None, InIdentifier, InNumber, InSymbol, InQuote, FinishQuote, InEscape }

        /// <summary>
        /// Grammar positions for Parse; in InClassState the previous name's role (state without
        /// events, state with events, or implementation) is decided by the token that follows it.
        /// </summary>
        enum State
        {
            None,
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
            InClassImplementationArguments
        }

        /// <summary>
        /// Categories passed to SyntaxHighlighter with each chunk of source text.
        /// </summary>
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
            Annotation
        }

        /// <summary>
        /// Optional callback receiving each chunk of consumed source text, leading whitespace and
        /// newlines included, with its category; when null the chunks are still collected and
        /// dropped.
        /// </summary>
        public Action<string, TokenType> SyntaxHighlighter { get; set; }

        /// <summary>
        /// Emits everything consumed since the previous chunk under one type and starts a new
        /// chunk.
        /// </summary>
        void Highlight(TokenType type)
        {
            if (SyntaxHighlighter != null)
                SyntaxHighlighter(_sb.ToString(), type);
            _sb = new StringBuilder();
        }

        /// <summary>
        /// Holds only one deferred chunk; a second HighlightPush before HighlightPop overwrites it.
        /// </summary>
        string _highlightStack;
        /// <summary>
        /// Defers the current chunk, which holds a name whose category depends on the next token.
        /// </summary>
        void HighlightPush()
        {
            _highlightStack = _sb.ToString();
            _sb = new StringBuilder();
        }

        /// <summary>
        /// Emits the deferred chunk with the now known type; _sb is left alone, so text read since
        /// the push stays for the following Highlight.
        /// </summary>
        void HighlightPop(TokenType type)
        {
            if (SyntaxHighlighter != null)
                SyntaxHighlighter(_highlightStack, type);
            _highlightStack = "";
        }

        /// <summary>
        /// Builds one class at a time in ac and adds it to _run when the next header's name arrives
        /// or input ends. Nothing resets _run, so a second call adds to the classes already there.
        /// The first unexpected token throws InvalidOperationException.
        /// </summary>
        public void Parse(TextReader tr)
        {
            // The first header also passes this Empty class to WithClass.
            var ac = PersistentAutomatonClass<string, string>.Empty;

            // iName and args collect an implementation line: the name before "(" and its argument
            // names.
            string iName = null;
            IPersistentList<string> args = PersistentList<string>.Empty;

            // The state and event of the event line being parsed, used when its destination
            // arrives.
            string clState = null;
            string clEvent = null;
            // tLastToken is the previous processed token; InClassState reads the pending name and
            // its Indent from it.
            Token tLastToken = null;
            Token tCurrent = null;
            Token tBlank = new Token("", 0);
            // tAnnotation holds the latest quoted annotation until it is attached to a state or
            // event; tBlank means none and unquotes to an empty string.
            Token tAnnotation = tBlank;
            // Set after a header's or implementation's ")" and after an event destination; the
            // next token must then be a newline, which is consumed, and anything else throws.
            bool expectNewLine = false;
            State s = State.None;

            // initialState is the first state seen in the current class and is reset per class;
            // initialStates keeps one entry per class name for the whole input.
            var initialState = "";
            IPersistentMap<string, string> initialStates = ListMap<string, string>.Empty;

            // Indentation of the current block of event lines.
            int indent = -1;

            // Argument names of the current class, used to highlight references to them as
            // variables.
            var variables = new HashSet<string>();

            // When set, the next pass reprocesses tCurrent in the new state instead of reading a
            // token, and tLastToken is not updated for that pass.
            bool backup = false;
            while (true)
            {
                if (!backup)
                    tCurrent = NextToken(tr);
                else
                    backup = false;

                if (tCurrent == null)
                    break;

                // The required newline is checked before ordinary newlines are skipped; everywhere
                // else line breaks are simply ignored.
                if (expectNewLine)
                {
                    if (tCurrent != Token.NewLine)
                        ThrowExpectedException(tCurrent, "\\n");

                    expectNewLine = false;
                    continue;
                }

                if (tCurrent == Token.NewLine)
                    continue;

                switch (s)
                {
                    case State.None:
                    default:
                        variables.Clear();
                        if (tCurrent.Name == "class")
                            s = State.InClassName;
                        else if (tCurrent.Name == "automaton")
                            s = State.InAutomatonName;
                        else
                            ThrowExpectedException(tCurrent, "\"class\"", "\"automaton\"");

                        Highlight(TokenType.Keyword);
                        break;
                    case State.InAutomatonName:
                        // The class built so far is stored once the next header's name arrives; an
                        // automaton header then goes straight to InClass with no argument list and
                        // no required newline.
                        _run = _run.WithClass(ac);
                        ac = PersistentAutomatonClass<string, string>.Empty;

                        if (!IsValidIdentifier(tCurrent.Name))
                            ThrowExpectedException(tCurrent, "Identifier");
                        ac = ac.WithName(tCurrent.Name);
                        initialState = "";
                        s = State.InClass;
                        Highlight(TokenType.Name);
                        break;
                    case State.InClassName:
                        // As for automaton, but a class header continues with a parenthesised
                        // argument list.
                        _run = _run.WithClass(ac);
                        ac = PersistentAutomatonClass<string, string>.Empty;

                        if (!IsValidIdentifier(tCurrent.Name))
                            ThrowExpectedException(tCurrent, "Identifier");
                        ac = ac.WithName(tCurrent.Name);
                        initialState = "";
                        s = State.InClassArgumentsOpen;
                        Highlight(TokenType.Name);
                        break;
                    case State.InClassArgumentsOpen:
                        if (tCurrent.Name != "(")
                            ThrowExpectedException(tCurrent, "\"(\"");
                        s = State.InClassArgument;
                        Highlight(TokenType.Symbol);
                        break;
                    case State.InClassArgument:
                        if (!IsValidIdentifier(tCurrent.Name))
                            ThrowExpectedException(tCurrent, "Identifier");
                        // Each argument becomes a class variable and is remembered for
                        // highlighting; the HashSet ignores a repeated name.
                        ac = ac.WithVariable(tCurrent.Name);
                        variables.Add(tCurrent.Name);
                        s = State.InClassArguments;
                        Highlight(TokenType.Variable);
                        break;
                    case State.InClassArguments:
                        if (tCurrent.Name == ",")
                            s = State.InClassArgument;
                        else if (tCurrent.Name == ")")
                        {
                            s = State.InClass;
                            expectNewLine = true;
                        }
                        else
                            ThrowExpectedException(tCurrent, "\",\"", "\")\"");

                        Highlight(TokenType.Symbol);
                        break;
                    case State.InClass:
                        {
                            // A "class" or "automaton" keyword at indent 0 ends the class and is
                            // reprocessed in State.None; any other token must be an identifier and
                            // becomes the pending name.
                            if (tCurrent.Indent == 0)
                            if (tCurrent.Name == "class" || tCurrent.Name == "automaton")
                            {
                                s = State.None;
                                backup = true;
                                break;
                            }

                            if (!IsValidIdentifier(tCurrent.Name))
                                ThrowExpectedException(tCurrent, "Identifier");
                            s = State.InClassState;

                            // The name's chunk waits, since its category is known only after the
                            // next token.
                            HighlightPush();
                        }
                        break;
                    case State.InClassState:
                        {
                            // A "(" after the pending name makes it an implementation name.
                            if (tCurrent.Name == "(")
                            {
                                iName = tLastToken.Name;
                                HighlightPop(TokenType.Implementation);
                                s = State.InClassImplementationArgument;
                                Highlight(TokenType.Symbol);
                                break;
                            }

                            // A quoted token after the pending name is its annotation; putting
                            // tLastToken back into tCurrent keeps the name as tLastToken after
                            // this pass, so the indentation tests below still use the name's own
                            // Indent.
                            if (tCurrent.Name.StartsWith("\""))
                            {
                                tAnnotation = tCurrent;
                                tCurrent = tLastToken;
                                Highlight(TokenType.Annotation);
                                break;
                            }

                            // A keyword at indent 0 means the pending name was a state without
                            // events; it is stored, counted as initial if the class has none yet,
                            // and the keyword is reprocessed.
                            if (tCurrent.Indent == 0)
                                if (tCurrent.Name == "class" || tCurrent.Name == "automaton")
                                {
                                    ac = ac.WithState(tLastToken.Name.WithAnnotation(tAnnotation.Unquoted));
                                    if (initialState == "")
                                        initialStates = initialStates.Cons(ac.Name, tLastToken.Name);
                                    tAnnotation = tBlank;
                                    HighlightPop(TokenType.State);
                                    s = State.None;
                                    backup = true;
                                    break;
                                }

                            // Deeper indentation starts the pending name's event lines: with the
                            // name at Indent 4 and the event at Indent 8, the name is stored as a
                            // state, this token becomes the event name, and 8 becomes the block
                            // indent for later events.
                            if (tCurrent.Indent > tLastToken.Indent)
                            {
                                if (initialState == "")
                                {
                                    initialState = tLastToken.Name;
                                    initialStates = initialStates.Cons(ac.Name, tLastToken.Name);
                                }
                                ac = ac.WithState(tLastToken.Name.WithAnnotation(tAnnotation.Unquoted));
                                HighlightPop((variables.Contains(tLastToken.Name) ? TokenType.Variable : TokenType.State));

                                clState = tLastToken.Name;
                                clEvent = tCurrent.Name;
                                indent = tCurrent.Indent;
                                tAnnotation = tBlank;

                                s = State.InClassEventAnnotation;

                                Highlight(TokenType.Event);
                                break;
                            }
                            else if (tCurrent.Indent == tLastToken.Indent)
                            {
                                // Equal indentation means the pending name was a state without
                                // events; it is stored and the current token becomes the new
                                // pending name.
                                ac = ac.WithState(tLastToken.Name.WithAnnotation(tAnnotation.Unquoted));
                                if (initialState == "")
                                {
                                    initialState = tLastToken.Name;
                                    initialStates = initialStates.Cons(ac.Name, tLastToken.Name);
                                }
                                tAnnotation = tBlank;

                                HighlightPop((variables.Contains(tLastToken.Name) ? TokenType.Variable : TokenType.State));

                                if (!IsValidIdentifier(tCurrent.Name))
                                    ThrowExpectedException(tCurrent, "Identifier");
                                HighlightPush();
                                break;
                            }
                            else
                            {
                                // Less indentation ends the states without reprocessing this
                                // token, so the next token must be "class" or "automaton".
                                s = State.None;
                                break;
                            }
                        }
                    case State.InClassEventName:
                        {
                            // Same indentation as the block gives another event of the same state.
                            if (tCurrent.Indent == indent)
                            {
                                clEvent = tCurrent.Name;
                                indent = tCurrent.Indent;
                                s = State.InClassEventAnnotation;
                                Highlight(TokenType.Event);
                                break;
                            }
                            else if (tCurrent.Indent < indent)
                            {
                                // A token at indent 0 ends the class and is reprocessed in
                                // State.None.
                                if (tCurrent.Indent == 0)
                                {
                                    s = State.None;
                                    backup = true;
                                    break;
                                }
                                // Shallower but nonzero indentation returns to InClassState with
                                // this token as the next pending name; deeper indentation throws
                                // below.
                                s = State.InClassState;
                                HighlightPush();
                                break;
                            }
                            else
                                ThrowIndentationException(tCurrent, "matching or less indentation than " + indent);
                            break;
                        }
                    case State.InClassEventAnnotation:
                        // The annotation is optional; any non-quoted token is reprocessed as the
                        // arrow.
                        s = State.InClassEventArrow;
                        if (!tCurrent.Name.StartsWith("\""))
                        {
                            backup = true;
                            break;
                        }
                        tAnnotation = tCurrent;
                        Highlight(TokenType.Annotation);
                        break;
                    case State.InClassEventArrow:
                        if (tCurrent.Name != "->")
                            ThrowExpectedException(tCurrent, "->");
                        s = State.InClassEventDestination;
                        Highlight(TokenType.Symbol);
                        break;
                    case State.InClassEventDestination:
                        if (!IsValidIdentifier(tCurrent.Name))
                            ThrowExpectedException(tCurrent, "Identifier");
                        // A destination of "_" loops back to the event's own state: "tick -> _"
                        // under state Idle adds an Idle to Idle transition on tick.
                        ac = ac.WithEvent(clState, clEvent,
                            tCurrent.Name == "_" ? clState : tCurrent.Name,
                            tAnnotation.Unquoted);
                        tAnnotation = tBlank;
                        Highlight(variables.Contains(tCurrent.Name) ? TokenType.Variable : TokenType.State);
                        s = State.InClassEventName;
                        // The event line must end here; the next line is handled by
                        // InClassEventName.
                        expectNewLine = true;
                        break;

                    case State.InClassImplementationArgument:
                        if (!IsValidIdentifier(tCurrent.Name))
                            ThrowExpectedException(tCurrent, "Identifier");
                        args = args.Cons(tCurrent.Name);
                        Highlight(variables.Contains(tCurrent.Name) ? TokenType.Variable : TokenType.State);
                        s = State.InClassImplementationArguments;
                        break;
                    case State.InClassImplementationArguments:
                        if (tCurrent.Name == ",")
                            s = State.InClassImplementationArgument;
                        else if (tCurrent.Name == ")")
                        {
                            // The implementation name is attached as the annotation of its
                            // argument list, and args is emptied for the next implementation line.
                            ac = ac.WithInstance(args.AsEnumerable().WithAnnotation(iName));
                            args = PersistentList<string>.Empty;
                            s = State.InClass;
                            expectNewLine = true;
                        }
                        else
                            ThrowExpectedException(tCurrent, "\",\"", "\")\"");
                        Highlight(TokenType.Symbol);
                        break;
                }

                if (!backup)
                    tLastToken = tCurrent;
            }
            // Input ending on a pending name stores it as a state with any annotation it has.
            if (s == State.InClassState)
            {
                ac = ac.WithState(tLastToken.Name.WithAnnotation(tAnnotation.Unquoted));
                if (initialState == "")
                    initialStates = initialStates.Cons(ac.Name, tLastToken.Name);
                HighlightPop(TokenType.State);
            }
            // The last class is stored here, since no later header will do it.
            _run = _run.WithClass(ac);

            FinishProcessing(initialStates);
        }

        /// <summary>
        /// Takes the first class without variables, in the order _run.Classes yields them, as the
        /// running class; if there is none, _run is left unchanged. The start state comes from
        /// initialStates, and a state named "_" in that class has its events registered as global
        /// events.
        /// </summary>
        void FinishProcessing(IPersistentMap<string, string> initialStates)
        {
            var varless = _run.Classes.Where(p => !p.Value.HasVariables);

            if (varless.IsNonEmpty())
            {
                var first = varless.First().Value;
                _run = _run.WithCurrent(first);

                var start = initialStates.Lookup(first.Name);
                if (start != null)
                    _run = _run.WithState(start.Value.Value);

                var globalState = first.States.Lookup("_");
                if (globalState != null)
                    _run = _run.WithGlobalEvents(globalState.Value.Value.Value, "_");
            }
        }

        /// <summary>
        /// Reports the token's Indent number as what was found.
        /// </summary>
        void ThrowIndentationException(Token t, params string[] expected)
        {
            throw new InvalidOperationException(String.Format("Expected {0}, got {1}.",
                String.Join(" or ", expected), t.Indent.ToString()));
        }

        /// <summary>
        /// Joins the alternatives with " or " and names the token found, e.g. Expected "(", got x.
        /// </summary>
        void ThrowExpectedException(Token t, params string[] expected)
        {
            throw new InvalidOperationException(String.Format("Expected {0}, got {1}.",
                String.Join(" or ", expected), t.Name));
        }

        /// <summary>
        /// An identifier starts with a letter or '_' and continues with letters, digits or '_'; the
        /// empty string is rejected and "_" alone passes, which the "_" destination relies on.
        /// </summary>
        bool IsValidIdentifier(string str)
        {
            var etr = str.GetEnumerator();
            if (!etr.MoveNext())
                return false;

            if (!(char.IsLetter(etr.Current) || etr.Current == '_'))
                return false;

            while (etr.MoveNext())
                if (!(char.IsLetterOrDigit(etr.Current) || etr.Current == '_'))
                    return false;

            return true;
        }

        /// <summary>
        /// Accumulates parsed classes and the chosen start configuration; Run exposes it after
        /// Parse.
        /// </summary>
        RunAutomaton<string, string> _run = RunAutomaton<string, string>.Empty;

        public RunAutomaton<string, string> Run { get { return _run; } }
    }
}
