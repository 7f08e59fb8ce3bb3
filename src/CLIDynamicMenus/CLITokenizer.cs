using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Panther.Server.CLIDynamicMenus
{
    /// <summary>
    /// Holds a span, so it must stay on the stack; tokens carry offsets into that span rather than
    /// copies of the text.
    /// </summary>
    public ref struct CLITokenizer
    {
        private const int MAX_LINEBUFFER_SIZE = 1100;

        public int Position { get; set; }
        public ReadOnlySpan<char> InputSpan { get; private set; }

        public CLITokenizer(ReadOnlySpan<char> inputSpan)
        {
            InputSpan = inputSpan;
        }

        /// <summary>
        /// Collects into a list rather than yielding, since an iterator cannot use this
        /// span-holding struct. The last token is always End, so even empty input gives one token.
        /// </summary>
        public IEnumerable<Token> EnumerateTokens(int startIndex = 0)
        {
            Position = startIndex;
            var tokens = new List<Token>();

            Token token;

            do
            {
                token = NextToken();
                tokens.Add(token);
            } while (token.TokenType is not CLITokenType.End);

            return tokens;
        }

        /// <summary>
        /// Skips past everything up to the next line break and returns that EOL token, or End if
        /// none is left. "\r\n" yields two EOL tokens, so one call consumes only the '\r'.
        /// </summary>
        public Token NextEOLToken()
        {
            Token tok;
            CLITokenType tt;

            do
            {
                tok  = NextToken();
                tt = tok.TokenType;
            } while(tt != CLITokenType.EOL && tt != CLITokenType.End);

            return tok;
        }

        public Token NextToken()
        {
            // Skip any whitespace
            int scan = Position;
            // Only spaces and tabs are skipped; line breaks become EOL tokens.
            while(scan < InputSpan.Length && (InputSpan[scan] == '\t' || InputSpan[scan] == ' '))
                scan++;

            Position = scan;

            // End starts at the input length with Length 1, so it has no text to slice with
            // GetValue.
            if (Position >= InputSpan.Length)
                return new Token(Position, 1, CLITokenType.End);

            // Search for identifier.
            scan = Position;
            // An identifier cannot start with a digit, but once started it takes '-', so "port-1"
            // is one Identifier rather than a name and a negative number.
            if (InputSpan[scan] is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '_')
            {
                scan++;

                // Identifiers may contain _, -, ~ and : as part of their name, so this search is a little different.
                while (scan < InputSpan.Length && (InputSpan[scan] is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '-' or '~' or ':'))
                    scan++;

                // At this point we may have some characters in Alpha
                return MatchFound(scan, CLITokenType.Identifier);
            }

            // Search for dot..
            if (InputSpan[scan] == '.')
                return MatchFound(scan + 1, CLITokenType.Dot);

            if (InputSpan[scan] == '=')
                return MatchFound(scan + 1, CLITokenType.Assignment);

            // Search for hex numbers first, because they start with '0x' which is a valid number too.
            if (scan + 1 < InputSpan.Length && InputSpan[scan] == '0' && (InputSpan[scan + 1] == 'X' || InputSpan[scan + 1] == 'x'))
            {
                scan += 2; // Skip 0x
                while (scan < InputSpan.Length && InputSpan[scan].IsHexDigit())
                    scan++;

                // "0xFF" gives a HexNumber of length 4. A bare "0x" falls through, giving Number
                // "0" followed by an Identifier starting at 'x'.
                if ((scan - Position) > 2) // Just checking that we have minimum 3 characters (so nothing like 0x)
                    return MatchFound(scan, CLITokenType.HexNumber);

                // If it did not play out reset position back to scan position.
                scan = Position;
            }

            // Search for number or floating point number or signed floating point.
            if (InputSpan[scan] == '-' && scan + 1 < InputSpan.Length && InputSpan[scan + 1] >= '0' && InputSpan[scan + 1] <= '9')
            {
                // "-3.5" becomes a Number of length 4. Dots are taken here but not counted, so the
                // type stays Number. A '-' not followed by a digit ends up as Other.
                scan += 2;
                while (scan < InputSpan.Length && (InputSpan[scan] >= '0' && InputSpan[scan] <= '9' || InputSpan[scan] == '.'))
                    scan++;

                return MatchFound(scan, CLITokenType.Number);
            }

            if (InputSpan[scan] >= '0' && InputSpan[scan] <= '9')
            {
                int hasPeriods = 0;
                while (scan < InputSpan.Length && (InputSpan[scan] >= '0' && InputSpan[scan] <= '9' || InputSpan[scan] == '.'))
                {
                    if (InputSpan[scan] == '.')
                        hasPeriods++;

                    scan++;
                }

                // If we found 0 it's a number, 1 and it's a floating point decimal,
                // 3 and we make it a quad (IP address). Anything else evaluates to
                // just a string.
                return MatchFound(scan, hasPeriods switch
                {
                    0 => CLITokenType.Number,
                    1 => CLITokenType.DecimalNumber,
                    3 => CLITokenType.QuadNumber,
                    _ => CLITokenType.String
                });
            }

            if (InputSpan[scan] == '(')
                return MatchFound(scan + 1, CLITokenType.OpenBracket);

            if (InputSpan[scan] == ')')
                return MatchFound(scan + 1, CLITokenType.CloseBracket);

            if (InputSpan[scan] == '\n' || InputSpan[scan] == '\r')
                return MatchFound(scan + 1, CLITokenType.EOL);

            if (InputSpan[scan] == '/')
			{
                if (scan + 1 < InputSpan.Length && InputSpan[scan + 1] == '/')
                {
                    // The comment stops before the line break, so an EOL token still follows it. A
                    // single '/' becomes Other.
                    scan += 2;
                    while (scan < InputSpan.Length && InputSpan[scan] != '\n' && InputSpan[scan] != '\r')
                        scan++;

                    return MatchFound(scan, CLITokenType.Comment);
                }
                
			}

            if (InputSpan[scan] == '"' || InputSpan[scan] == '\'')
            {
                var endChar = InputSpan[scan++];
                while (scan < InputSpan.Length)
                {
                    // A backslash skips the next character, so an escaped quote does not close the
                    // string. The token keeps its quotes and escapes as written, and may span
                    // lines.
                    if (InputSpan[scan] == '\\')
                        scan++;
                    else if(InputSpan[scan] == endChar)
                        break;

                    scan++;
                }

                // An unterminated string, or one ending in a backslash, would run past the input;
                // the clamp ends it at the input length.
                return MatchFound(Math.Min(scan + 1, InputSpan.Length), CLITokenType.QuotedString);
            }

            if(InputSpan[scan] == '!')
            {
                // The token includes the '!' and stops before the line break.
                while (scan < InputSpan.Length && InputSpan[scan] != '\n' && InputSpan[scan] != '\r')
                    scan++;

                return MatchFound(scan, CLITokenType.Alert);
            }

            return MatchFound(scan + 1, CLITokenType.Other);
        }

        /// <summary>
        /// Callers must pass an end at or beyond Position; the token covers Position up to
        /// endPosition, excluding it.
        /// </summary>
        public Token MatchFound(int endPosition, CLITokenType tokenType)
        {
            var token = new Token(Position, endPosition - Position, tokenType);
            Position = endPosition;
            return token;
        }
    }

    [System.Diagnostics.DebuggerDisplay("{TokenType} {Start} {Length}")]
    public struct Token
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public CLITokenType TokenType { get; set; }

        /// <summary>
        /// Exclusive: the index just past the token.
        /// </summary>
        public int End => Start + Length;

        public Token(int start, int length, CLITokenType tokenType)
        {
            Start = start;
            Length = length;
            TokenType = tokenType;
        }

        /// <summary>
        /// Must be given the same span the tokenizer read, since Start and Length are offsets into
        /// it.
        /// </summary>
        public string GetValue(ReadOnlySpan<char> span)
        {
            return span.Slice(Start, Length).ToString();
        }
    }

    public enum CLITokenType
    {
        Identifier,
        Dot,
        OpenBracket,
        CloseBracket,
        String,
        QuotedString, // Also has escape character support.
        Assignment,
        Comment,
        Alert, // Line token for warnings and errors.
        Number,
        DecimalNumber,
        HexNumber,
        QuadNumber, // like an floating but with 3 dots... as in 192.168.0.1 (no :0 port spec)
        Other,
        EOL,
        End,
        WhiteSpace // Never emitted: spaces and tabs are skipped.
    }

    public static class TokenExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsHexDigit(this char c)
        {
            // ASCII digits and letters only.
            return (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f') || (c >= '0' && c <= '9');
        }
    }
}
