/*
 * Turns a search query string into a SearchExpression tree plus a list of parse errors, recovering
 * from most mistakes instead of failing. Tokenize first splits the text into operator,
 * parenthesis, @field, word and name:value tokens, appending lexical errors straight to the list.
 * A recursive descent chain (ParseOr over ParseAnd over ParseUnary over ParsePrimary) then walks
 * the tokens through one shared ParseState that holds the cursor, nesting depth, term count and
 * error cap. Field tokens pass through BuildFieldExpression, BuildPredicate, SplitComparison and
 * BuildOperand, which pick the comparison and check numbers and date periods against the field's
 * value kind. Only hitting the depth or term limit discards the whole expression.
 */
namespace SytaRio.Services;

using System.Globalization;
using System.Text;
using SytaRio.Core.Models;

public sealed class SearchExpressionParser
{
    /// <summary>
    /// A quote opens a literal run inside a word or field value; two quotes in a row inside the run
    /// stand for one literal quote.
    /// </summary>
    private const Char Quote = '"';
    /// <summary>
    /// Counts each Text, Field and LegacyFilter token consumed through ParseState.TryAddTerm,
    /// bounding the size of the tree.
    /// </summary>
    private const Int32 MaxTerms = 256;
    /// <summary>
    /// Caps only errors added through ParseState.Report, but that check counts the lexer's errors
    /// already in the list, so many lexer errors can leave no room for parse errors.
    /// </summary>
    private const Int32 MaxErrors = 64;

    /// <summary>
    /// A null input is treated as empty, so an empty or blank query yields a null expression and
    /// whatever lexer errors were found. Tokens left over after the top-level ParseOr are each
    /// reported but do not void the result: for "a ) b" the expression is the text term a, and both
    /// ")" and "b" are reported as UnexpectedToken.
    /// </summary>
    public SearchExpressionParseResult Parse(String input)
    {
        input ??= String.Empty;
        var errors = new List<SearchParseError>();
        var tokens = Tokenize(input, errors);

        if (tokens.Count == 0)
        {
            return new() { Expression = null, Errors = errors };
        }

        var state = new ParseState(tokens, errors);
        var expression = ParseOr(state);

        // A refused descent or term leaves the tree partial in unpredictable places, so it is
        // dropped entirely and only the errors are returned.
        if (state.HitComplexityLimit)
        {
            return new() { Expression = null, Errors = errors };
        }

        while (!state.AtEnd)
        {
            var token = state.Next();

            state.Report(new()
            {
                Kind = SearchParseErrorKind.UnexpectedToken,
                Offset = token.Offset,
                Length = token.Length,
                Text = token.Text
            });
        }

        return new() { Expression = expression, Errors = errors };
    }

    /// <summary>
    /// Builds a left-associative chain, so "a | b | c" becomes Or(Or(a, b), c). When no operand
    /// follows a "|", the error is reported and the tree built so far is returned, leaving the rest
    /// of the tokens to the caller. When nothing precedes it, as in "| a", the operator is reported
    /// as unexpected and the right side stands alone.
    /// </summary>
    private static SearchExpression? ParseOr(ParseState state)
    {
        var left = ParseAnd(state);

        while (state.Peek() is { Kind: TokenKind.Or } orToken)
        {
            state.Next();
            var right = ParseAnd(state);

            if (right is null)
            {
                state.Report(MissingOperand(orToken));
                return left;
            }

            if (left is null)
            {
                state.Report(UnexpectedToken(orToken));
            }

            left = left is null ? right : new SearchExpression.Or(left, right);
        }

        return left;
    }

    /// <summary>
    /// Combines terms joined by "&amp;" or AND, terms simply placed side by side (an implicit AND),
    /// and "a !b" or "a NOT b", which becomes And(a, Not(b)). The loop ends on the end of input or
    /// on any token that cannot start a term, such as "|" or ")", and hands control back to ParseOr
    /// or the enclosing parenthesis.
    /// </summary>
    private static SearchExpression? ParseAnd(ParseState state)
    {
        var left = ParseUnary(state);

        while (true)
        {
            var token = state.Peek();

            if (token is null)
            {
                break;
            }

            switch (token.Kind)
            {
                case TokenKind.And:
                {
                    state.Next();
                    var operand = ParseUnary(state);

                    if (operand is null)
                    {
                        state.Report(MissingOperand(token));
                        return left;
                    }

                    if (left is null)
                    {
                        state.Report(UnexpectedToken(token));
                    }

                    left = left is null ? operand : new SearchExpression.And(left, operand);
                    continue;
                }
                // A NOT with nothing to its left falls through to the implicit path below, where
                // ParseUnary builds the Not node by itself. The depth check runs before the token
                // is consumed, so a refusal leaves it in place and Parse later discards the
                // result.
                case TokenKind.Not when left is not null:
                {
                    if (!state.TryDescend(token))
                    {
                        return left;
                    }

                    state.Next();
                    var target = ParseUnary(state);
                    state.Ascend();

                    if (target is null)
                    {
                        state.Report(MissingOperand(token));
                        return left;
                    }

                    left = new SearchExpression.And(left, new SearchExpression.Not(target));
                    continue;
                }
                // These kinds can begin a term, so they leave the switch and are parsed as an
                // implicit AND operand; every other kind ends the chain.
                case TokenKind.Not or TokenKind.Text or TokenKind.Field or TokenKind.LegacyFilter or TokenKind.LeftParen:
                    break;
                default:
                    return left;
            }

            // Snapshot of the next token: if ParseUnary returned null without consuming anything,
            // as when a limit refused the term, the position is unchanged, and returning here
            // keeps the loop from spinning on the same token forever.
            var before = state.Peek();
            var right = ParseUnary(state);

            if (right is null)
            {
                // A term that was consumed but yielded nothing, such as an unknown field, is
                // skipped so the rest of the chain still parses.
                if (ReferenceEquals(before, state.Peek()))
                {
                    return left;
                }

                continue;
            }

            // The first term to succeed becomes the left side; later ones wrap it, so "a b c"
            // becomes And(And(a, b), c).
            left = left is null ? right : new SearchExpression.And(left, right);
        }

        return left;
    }

    /// <summary>
    /// Prefix NOT nests through recursion, so "!!a" becomes Not(Not(a)), and each level costs one
    /// unit of depth that Ascend returns afterwards. A NOT with no operand is reported at the NOT
    /// token and yields null.
    /// </summary>
    private static SearchExpression? ParseUnary(ParseState state)
    {
        var token = state.Peek();

        if (token is null)
        {
            return null;
        }

        if (token.Kind == TokenKind.Not)
        {
            if (!state.TryDescend(token))
            {
                return null;
            }

            state.Next();
            var docked = ParseUnary(state);
            state.Ascend();

            if (docked is null)
            {
                state.Report(MissingOperand(token));
                return null;
            }

            return new SearchExpression.Not(docked);
        }

        return ParsePrimary(state);
    }

    /// <summary>
    /// Returns null without consuming when the next token cannot start a term, so callers can tell
    /// "nothing here" from "consumed but invalid".
    /// </summary>
    private static SearchExpression? ParsePrimary(ParseState state)
    {
        var token = state.Peek();

        if (token is null)
        {
            return null;
        }

        switch (token.Kind)
        {
            case TokenKind.LeftParen:
            {
                // The depth check comes before the "(" is consumed, which bounds recursion for
                // inputs like many nested opening parentheses.
                if (!state.TryDescend(token))
                {
                    return null;
                }

                state.Next();
                var inner = ParseOr(state);
                state.Ascend();
                var closing = state.Peek();

                // A missing ")" is reported at the opening parenthesis but the inner expression is
                // still used. For "()" the ")" is consumed, inner is null, MissingOperand is
                // reported and null is returned after advancing two tokens, so ParseAnd skips it.
                if (closing is { Kind: TokenKind.RightParen })
                {
                    state.Next();
                }
                else
                {
                    state.Report(new()
                    {
                        Kind = SearchParseErrorKind.UnclosedParenthesis,
                        Offset = token.Offset,
                        Length = token.Length,
                        Text = token.Text
                    });
                }

                if (inner is null)
                {
                    state.Report(MissingOperand(token));
                }

                return inner;
            }
            case TokenKind.Text:
            {
                if (!state.TryAddTerm(token))
                {
                    return null;
                }

                state.Next();

                // A bare word that MetadataFieldCodes recognises as an implicit file type becomes
                // an Equals predicate on that field; quoting the word or ending it with "*" keeps
                // it a plain text search.
                if (!token.IsPrefixSearch && !token.HasQuotes && MetadataFieldCodes.TryResolveImplicitFileType(token.Text, out var fileTypeCode))
                {
                    return new SearchExpression.Field(new()
                    {
                        Code = fileTypeCode,
                        Comparison = SearchComparison.Equals,
                        Operand = new() { Raw = token.Text }
                    });
                }

                return new SearchExpression.Text(token.Text, token.IsPrefixSearch);
            }
            case TokenKind.Field:
            {
                if (!state.TryAddTerm(token))
                {
                    return null;
                }

                state.Next();
                // The token is consumed before the field is resolved, so an unknown or malformed
                // field is skipped by ParseAnd instead of stopping the parse.
                return BuildFieldExpression(state, token, legacy: false);
            }
            case TokenKind.LegacyFilter:
            {
                if (!state.TryAddTerm(token))
                {
                    return null;
                }

                state.Next();
                return BuildFieldExpression(state, token, legacy: true);
            }
            // RightParen, And and Or cannot start a term and stay unconsumed for the caller to
            // handle.
            default:
                return null;
        }
    }

    private static SearchExpression? BuildFieldExpression(ParseState state, Token token, Boolean legacy)
    {
        MetadataFieldCode? code = legacy
            ? MetadataFieldCodes.TryResolveLegacyKey(token.Text, out var resolved) ? resolved : null
            : MetadataFieldCodes.TryResolve(token.Text, out var directResolved) ? directResolved : null;

        if (code is null)
        {
            if (legacy)
            {
                var literal = token.Text + ":" + token.Value;

                // A prefix-search legacy token's value still ends with the "*" (only plain text
                // tokens have it stripped by ReadWordToken), so [..^1] removes it: "k:v*" becomes
                // the prefix text "k:v".
                if (token.IsPrefixSearch)
                {
                    return new SearchExpression.Text(literal[..^1], true);
                }

                return new SearchExpression.Text(literal, false);
            }

            state.Report(new()
            {
                Kind = SearchParseErrorKind.UnknownField,
                Offset = token.Offset,
                Length = token.Length,
                Text = token.Text
            });

            return null;
        }

        var predicate = BuildPredicate(state, token, code);

        return predicate is null ? null : new SearchExpression.Field(predicate);
    }

    private static SearchFieldPredicate? BuildPredicate(ParseState state, Token token, MetadataFieldCode code)
    {
        var value = token.Value?.Trim(' ') ?? String.Empty;

        if (value.Length == 0 || value == "*")
        {
            return new()
            {
                Code = code,
                Comparison = SearchComparison.Exists
            };
        }

        var (comparison, lowerText, upperText) = SplitComparison(value, code);

        // SplitComparison turns "5.." into a range with an empty upper bound, which is reported
        // here as InvalidRange rather than read as an open range.
        if (comparison == SearchComparison.Range && (lowerText.Length == 0 || upperText.Length == 0))
        {
            state.Report(new()
            {
                Kind = SearchParseErrorKind.InvalidRange,
                Offset = token.Offset,
                Length = token.Length,
                Text = value
            });

            return null;
        }

        // Ordering comparisons and ranges do not apply to text fields.
        if (comparison is SearchComparison.LessThan or SearchComparison.LessThanOrEqual or SearchComparison.GreaterThan
                or SearchComparison.GreaterThanOrEqual or SearchComparison.Range && code.ValueKind == SearchFieldValueKind.Text)
        {
            state.Report(new()
            {
                Kind = SearchParseErrorKind.OperatorNotApplicable,
                Offset = token.Offset,
                Length = token.Length,
                Text = value
            });

            return null;
        }

        // For non-range comparisons lowerText holds the whole operand after the operator; for
        // "10..20" on a numeric field it is "10" and upperText is "20".
        var operand = BuildOperand(state, token, code, lowerText);

        if (operand is null)
        {
            return null;
        }

        SearchOperand? upperOperand = null;

        if (comparison == SearchComparison.Range)
        {
            upperOperand = BuildOperand(state, token, code, upperText);

            if (upperOperand is null)
            {
                return null;
            }
        }

        return new()
        {
            Code = code,
            Comparison = comparison,
            Operand = operand,
            UpperOperand = upperOperand
        };
    }

    /// <summary>
    /// Two-character operators are tested before one-character ones, so "&gt;=5" gives
    /// GreaterThanOrEqual with "5" rather than GreaterThan with "=5". Text fields never produce a
    /// range, and a value beginning with ".." (separator at index 0) is not a range either; both
    /// fall to the field's default comparison with the whole value. Bounds are trimmed of spaces,
    /// so "3 .. 7" gives "3" and "7".
    /// </summary>
    private static (SearchComparison Comparison, String Lower, String Upper) SplitComparison(String value, MetadataFieldCode code)
    {
        if (value.StartsWith(">=", StringComparison.Ordinal))
        {
            return (SearchComparison.GreaterThanOrEqual, value[2..].Trim(' '), String.Empty);
        }

        if (value.StartsWith("<=", StringComparison.Ordinal))
        {
            return (SearchComparison.LessThanOrEqual, value[2..].Trim(' '), String.Empty);
        }

        if (value.StartsWith('>'))
        {
            return (SearchComparison.GreaterThan, value[1..].Trim(' '), String.Empty);
        }

        if (value.StartsWith('<'))
        {
            return (SearchComparison.LessThan, value[1..].Trim(' '), String.Empty);
        }

        if (value.StartsWith('='))
        {
            return (SearchComparison.Equals, value[1..].Trim(' '), String.Empty);
        }

        if (code.ValueKind != SearchFieldValueKind.Text)
        {
            var separator = value.IndexOf("..", StringComparison.Ordinal);

            if (separator > 0)
            {
                return (
                    SearchComparison.Range,
                    value[..separator].Trim(' '),
                    value[(separator + 2)..].Trim(' '));
            }
        }

        return (code.DefaultComparison, value, String.Empty);
    }

    /// <summary>
    /// A number is parsed with the invariant culture and Float style, so "1e3" gives 1000;
    /// non-finite results such as NaN or Infinity are rejected and SearchStoredNumber.TryRead is
    /// tried instead. A date period is always attempted. Number fields require a number and
    /// DateTime fields a valid period, while other kinds accept any text and keep whatever number
    /// or period was found next to Raw.
    /// </summary>
    private static SearchOperand? BuildOperand(ParseState state, Token token, MetadataFieldCode code, String text)
    {
        Double? number = Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && Double.IsFinite(parsed)
            ? parsed
            : SearchStoredNumber.TryRead(text, out var stored)
                ? stored
                : null;

        var datePeriod = TryParseDatePeriod(text, out var periodStart, out var periodEnd);

        if (code.ValueKind == SearchFieldValueKind.Number && number is null)
        {
            state.Report(new()
            {
                Kind = SearchParseErrorKind.TypeMismatch,
                Offset = token.Offset,
                Length = token.Length,
                Text = text
            });

            return null;
        }

        if (code.ValueKind == SearchFieldValueKind.DateTime && !datePeriod)
        {
            state.Report(new()
            {
                Kind = SearchParseErrorKind.InvalidDatePeriod,
                Offset = token.Offset,
                Length = token.Length,
                Text = text
            });

            return null;
        }

        return new()
        {
            Raw = text,
            Number = number,
            PeriodStart = datePeriod ? periodStart : null,
            PeriodEnd = datePeriod ? periodEnd : null
        };
    }

    /// <summary>
    /// Accepts a year, year-month, month-year, year-month-day or day-month-year, using one
    /// separator kind ('-' or '.'), plus an optional "HH:mm" or "HH:mm:ss" only after a full date.
    /// Output is an inclusive UTC range from the first instant of the named unit to one tick before
    /// the next unit starts; on false both outs stay default.
    /// </summary>
    internal static Boolean TryParseDatePeriod(String? text, out DateTimeOffset start, out DateTimeOffset end)
    {
        start = default;
        end = default;

        if (String.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // At most two space-separated parts are allowed: the date and an optional time.
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length is > 2 or 0)
        {
            return false;
        }

        // Mixing '-' and '.' fails here; with no separator at all the whole date part is kept as
        // one group.
        var separators = parts[0].Where(static character => character is '-' or '.').Distinct().ToArray();

        if (separators.Length > 1)
        {
            return false;
        }

        var groups = parts[0].Split(separators);

        // Each group must be one to four ASCII digits, which also keeps Int32.Parse below from
        // failing.
        if (groups.Any(static group => group.Length is > 4 or 0 || !group.All(Char.IsAsciiDigit)))
        {
            return false;
        }

        var literalYear = groups[0].Length == 4;

        // Year-first forms must use '-', so a year followed by "." and a month is rejected, while
        // month "." four-digit year is accepted.
        if (literalYear && separators.Length == 1 && separators[0] != '-')
        {
            return false;
        }

        Int32? month = null;
        Int32? day = null;
        Int32 year;
        // Besides year-first forms, only orders ending in a four-digit year are allowed, so
        // two-digit years are never read and "12-05" falls to default.
        switch (groups.Length)
        {
            case 1 when literalYear:
                year = Int32.Parse(groups[0], CultureInfo.InvariantCulture);
                break;
            case 2 when literalYear:
                year = Int32.Parse(groups[0], CultureInfo.InvariantCulture);
                month = Int32.Parse(groups[1], CultureInfo.InvariantCulture);
                break;
            case 2 when groups[1].Length == 4:
                month = Int32.Parse(groups[0], CultureInfo.InvariantCulture);
                year = Int32.Parse(groups[1], CultureInfo.InvariantCulture);
                break;
            case 3 when literalYear:
                year = Int32.Parse(groups[0], CultureInfo.InvariantCulture);
                month = Int32.Parse(groups[1], CultureInfo.InvariantCulture);
                day = Int32.Parse(groups[2], CultureInfo.InvariantCulture);
                break;
            case 3 when groups[2].Length == 4:
                day = Int32.Parse(groups[0], CultureInfo.InvariantCulture);
                month = Int32.Parse(groups[1], CultureInfo.InvariantCulture);
                year = Int32.Parse(groups[2], CultureInfo.InvariantCulture);
                break;
            default:
                return false;
        }

        // A null month or day skips its own range test, since relational patterns do not match
        // null. DaysInMonth accounts for leap years, so day 31 in month 4 is rejected, and the 1
        // to 9999 year range keeps the DateTimeOffset constructors below valid.
        if (year is < 1 or > 9999 || month is < 1 or > 12 || (day.HasValue && (!month.HasValue || day < 1 || day > DateTime.DaysInMonth(year, month.Value))))
        {
            return false;
        }

        if (parts.Length == 1)
        {
            if (day.HasValue)
            {
                start = new(year, month!.Value, day.Value, 0, 0, 0, TimeSpan.Zero);
                end = LastTickBefore(start, value => value.AddDays(1));
            }
            else if (month.HasValue)
            {
                start = new(year, month.Value, 1, 0, 0, 0, TimeSpan.Zero);
                end = LastTickBefore(start, value => value.AddMonths(1));
            }
            else
            {
                start = new(year, 1, 1, 0, 0, 0, TimeSpan.Zero);
                end = LastTickBefore(start, value => value.AddYears(1));
            }

            return true;
        }

        // A time of day is only accepted after a full date; a year or month followed by a time
        // fails.
        if (day is null)
        {
            return false;
        }

        // StringSplitOptions.None keeps empty pieces, so "10::" yields an empty group that the
        // length check rejects.
        var timeParts = parts[1].Split(':', StringSplitOptions.None);

        if (timeParts.Length is < 2 or > 3 || timeParts.Any(static group => group.Length is > 2 or 0 || !group.All(Char.IsAsciiDigit)))
        {
            return false;
        }

        var hour = Int32.Parse(timeParts[0], CultureInfo.InvariantCulture);
        var minute = Int32.Parse(timeParts[1], CultureInfo.InvariantCulture);
        var second = timeParts.Length == 3 ? Int32.Parse(timeParts[2], CultureInfo.InvariantCulture) : 0;

        if (hour > 23 || minute > 59 || second > 59)
        {
            return false;
        }

        start = new(year, month!.Value, day.Value, hour, minute, second, TimeSpan.Zero);
        // The precision of the input sets the width of the period: with seconds it spans that
        // second, otherwise that whole minute.
        end = timeParts.Length == 3 ? LastTickBefore(start, value => value.AddSeconds(1)) : LastTickBefore(start, value => value.AddMinutes(1));

        return true;
    }

    /// <summary>
    /// Gives the inclusive end of a period as one tick before the next unit begins. Near the upper
    /// limit of DateTimeOffset the step throws ArgumentOutOfRangeException, as in adding one year
    /// to year 9999, and MaxValue, the last representable instant, is returned instead.
    /// </summary>
    internal static DateTimeOffset LastTickBefore(DateTimeOffset start, Func<DateTimeOffset, DateTimeOffset> next)
    {
        try
        {
            return next(start).AddTicks(-1);
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTimeOffset.MaxValue;
        }
    }

    /// <summary>
    /// Whitespace only separates tokens, and "( ) &amp; | !" are single-character tokens even
    /// inside words, so "a&amp;b" yields three tokens. Every branch advances index: the default
    /// case is only reached on a character that ReadWordToken does not stop at, so it consumes at
    /// least one character.
    /// </summary>
    private static List<Token> Tokenize(String input, List<SearchParseError> errors)
    {
        var tokens = new List<Token>();
        var index = 0;

        while (index < input.Length)
        {
            var character = input[index];

            if (Char.IsWhiteSpace(character))
            {
                index++;
                continue;
            }

            switch (character)
            {
                case '(':
                    tokens.Add(new(TokenKind.LeftParen, "(", index, 1));
                    index++;
                    continue;
                case ')':
                    tokens.Add(new(TokenKind.RightParen, ")", index, 1));
                    index++;
                    continue;
                case '&':
                    tokens.Add(new(TokenKind.And, "&", index, 1));
                    index++;
                    continue;
                case '|':
                    tokens.Add(new(TokenKind.Or, "|", index, 1));
                    index++;
                    continue;
                case '!':
                    tokens.Add(new(TokenKind.Not, "!", index, 1));
                    index++;
                    continue;
                case '@':
                    tokens.Add(ReadFieldToken(input, ref index, errors));
                    continue;
                default:
                    tokens.Add(ReadWordToken(input, ref index, errors));
                    break;
            }
        }

        return tokens;
    }

    private static Token ReadFieldToken(String input, ref Int32 index, List<SearchParseError> errors)
    {
        var start = index;
        index++;
        var nameStart = index;

        while (index < input.Length && (Char.IsLetterOrDigit(input[index]) || input[index] is '.' or '_'))
        {
            index++;
        }

        var name = input[nameStart..index];

        if (index >= input.Length || input[index] != '(')
        {
            return new(TokenKind.Field, name, start, index - start) { Value = null };
        }

        index++;
        var value = ReadBracketedValue(input, ref index, start, errors);

        return new(TokenKind.Field, name, start, index - start) { Value = value };
    }

    private static String ReadBracketedValue(String input, ref Int32 index, Int32 tokenStart, List<SearchParseError> errors)
    {
        var value = new StringBuilder();

        while (index < input.Length)
        {
            var character = input[index];

            if (character == Quote)
            {
                index++;
                AppendQuotedRun(input, ref index, value, errors);
                continue;
            }

            if (character == ')')
            {
                index++;
                return value.ToString();
            }

            value.Append(character);
            index++;
        }

        errors.Add(new()
        {
            Kind = SearchParseErrorKind.UnclosedFieldValue,
            Offset = tokenStart,
            Length = index - tokenStart,
            Text = value.ToString()
        });

        return value.ToString();
    }

    /// <summary>
    /// Quotes may appear anywhere in a word and their contents are appended without the quote
    /// marks. remapIndex records where the first unquoted ':' falls in the unquoted output, and
    /// prefixSearch stays true only while the last character added is an unquoted '*'.
    /// </summary>
    private static Token ReadWordToken(String input, ref Int32 index, List<SearchParseError> errors)
    {
        var start = index;
        var text = new StringBuilder();
        var quoted = false;
        Int32 remapIndex = -1;
        var prefixSearch = false;

        while (index < input.Length)
        {
            var character = input[index];

            if (Char.IsWhiteSpace(character) || character is '(' or ')' or '&' or '|' or '!')
            {
                break;
            }

            if (character == Quote)
            {
                quoted = true;
                prefixSearch = false;
                index++;
                AppendQuotedRun(input, ref index, text, errors);
                continue;
            }

            if (character == ':' && remapIndex < 0)
            {
                remapIndex = text.Length;
            }

            prefixSearch = character == '*';
            text.Append(character);
            index++;
        }

        var value = text.ToString();
        var length = index - start;
        // A lone "*" is not a prefix search; it stays a one-character text term.
        prefixSearch = prefixSearch && value.Length > 1;

        // Only exact uppercase, unquoted AND, OR and NOT are operators; "and" or a quoted "AND"
        // are searched as text.
        if (!quoted)
        {
            switch (value)
            {
                case "AND":
                    return new(TokenKind.And, value, start, length);
                case "OR":
                    return new(TokenKind.Or, value, start, length);
                case "NOT":
                    return new(TokenKind.Not, value, start, length);
            }
        }

        // A legacy filter needs text both before and after the colon, so ":x" and "x:" stay text.
        // "k:v" becomes a LegacyFilter with Text "k" and Value "v", keeping any trailing "*" in
        // the value.
        if (remapIndex > 0 && remapIndex < value.Length - 1)
        {
            return new(TokenKind.LegacyFilter, value[..remapIndex], start, length)
            {
                Value = value[(remapIndex + 1)..],
                IsPrefixSearch = prefixSearch
            };
        }

        // The trailing "*" is removed from plain text terms, so "abc*" becomes the prefix search
        // "abc".
        if (prefixSearch)
        {
            value = value[..^1];
        }

        return new(TokenKind.Text, value, start, length) { IsPrefixSearch = prefixSearch, HasQuotes = quoted };
    }

    /// <summary>
    /// Called with index just past the opening quote and leaves it just past the closing one.
    /// "a""b" inside quotes appends a"b. Without a closing quote every remaining character is
    /// appended and an UnclosedQuote error spans from the opening quote to the end of input.
    /// </summary>
    private static void AppendQuotedRun(String input, ref Int32 index, StringBuilder target, List<SearchParseError> errors)
    {
        var openingQuote = index - 1;

        while (index < input.Length)
        {
            if (input[index] == Quote)
            {
                if (index + 1 < input.Length && input[index + 1] == Quote)
                {
                    target.Append(Quote);
                    index += 2;
                    continue;
                }

                index++;
                return;
            }

            target.Append(input[index]);
            index++;
        }

        errors.Add(new()
        {
            Kind = SearchParseErrorKind.UnclosedQuote,
            Offset = openingQuote,
            Length = index - openingQuote,
            Text = target.ToString()
        });
    }

    /// <summary>
    /// Both helpers report a problem at the full span of the token that caused it.
    /// </summary>
    private static SearchParseError UnexpectedToken(Token token) => new()
    {
        Kind = SearchParseErrorKind.UnexpectedToken,
        Offset = token.Offset,
        Length = token.Length,
        Text = token.Text
    };

    private static SearchParseError MissingOperand(Token token) => new()
    {
        Kind = SearchParseErrorKind.MissingOperand,
        Offset = token.Offset,
        Length = token.Length,
        Text = token.Text
    };

    private enum TokenKind
    {
        Text,
        Field,
        LegacyFilter,
        And,
        Or,
        Not,
        LeftParen,
        RightParen
    }

    /// <summary>
    /// For Field and LegacyFilter tokens Text holds the name and Value the part after it; Offset
    /// and Length span the raw input, including quotes, '@' and parentheses.
    /// </summary>
    private sealed record Token(TokenKind Kind, String Text, Int32 Offset, Int32 Length)
    {
        public String? Value { get; init; }

        public Boolean IsPrefixSearch { get; init; }

        public Boolean HasQuotes { get; init; }
    }

    /// <summary>
    /// Cursor and limit bookkeeping shared by every parse method for one call to Parse. Each
    /// successful TryDescend must be matched by Ascend once the nested parse returns; Next does no
    /// bounds check, so callers Peek first.
    /// </summary>
    private sealed class ParseState
    {
        private readonly List<Token> _tokens;
        private readonly List<SearchParseError> _errors;
        /// <summary>
        /// Bounds the combined nesting of parentheses and NOT prefixes, and with it the recursion
        /// depth.
        /// </summary>
        private const Int32 MaxDepth = 256;
        private Int32 _position;
        private Int32 _depth;
        private Int32 _terms;
        /// <summary>
        /// Ensures only one ExpressionTooComplex error is added, while HitComplexityLimit stays set
        /// for every refusal.
        /// </summary>
        private Boolean _reportedComplexity;

        public ParseState(List<Token> tokens, List<SearchParseError> errors)
        {
            this._tokens = tokens;
            this._errors = errors;
        }

        public Boolean HitComplexityLimit { get; private set; }

        public void Report(SearchParseError error)
        {
            if (this._errors.Count < MaxErrors)
            {
                this._errors.Add(error);
            }
        }

        public Boolean TryDescend(Token token)
        {
            if (this._depth < MaxDepth)
            {
                this._depth++;
                return true;
            }

            this.ReportComplexity(token);
            return false;
        }

        public void Ascend() => this._depth--;

        public Boolean TryAddTerm(Token token)
        {
            if (this._terms < MaxTerms)
            {
                this._terms++;
                return true;
            }

            this.ReportComplexity(token);
            return false;
        }

        private void ReportComplexity(Token token)
        {
            this.HitComplexityLimit = true;

            if (this._reportedComplexity)
            {
                return;
            }

            this._reportedComplexity = true;

            this.Report(new()
            {
                Kind = SearchParseErrorKind.ExpressionTooComplex,
                Offset = token.Offset,
                Length = token.Length,
                Text = token.Text
            });
        }

        public Boolean AtEnd => this._position >= this._tokens.Count;

        public Token? Peek() => this._position < this._tokens.Count ? this._tokens[this._position] : null;

        public Token Next() => this._tokens[this._position++];
    }
}
