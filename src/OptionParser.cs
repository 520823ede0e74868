/*
 * A recursive-descent parser that turns an option expression into a tree of closures. The tree is
 * only evaluated later, when Matches is given a set of selected names. Next keeps one token of
 * lookahead in _token and _identifier and advances _position. ParseOr calls ParseAnd, ParseAnd
 * calls ParseNot, and ParseNot calls ParsePrimary, which sets the precedence. $(Key) matches the
 * literal string "$(Key)" in the set.
 */
namespace Keysight.SmartInstaller;

/// <summary>
/// Parses the option expression of an Install element, such as "Editor &amp; !(Examples | $(Edition))".
/// An identifier is an option name and $(Key) a key of the installer's embedded data; '!' binds tighter than '&amp;', and '&amp;' than '|'.
/// </summary>
public class OptionParser
{
    private readonly string _expression;
    private int _position;
    private OptionToken _token;
    private string _identifier = "";

    private OptionParser(string expression)
    {
        _expression = expression;
        // Reads the first token, because every parse method starts by looking at _token.
        Next();
    }

    public static Expression ParseString(string expression)
    {
        var parser = new OptionParser(expression);
        var result = parser.ParseOr();
        // Leftover tokens are rejected: in "A B", parsing stops after A with an Identifier still
        // pending, so this throws.
        if (parser._token != OptionToken.EOF)
            throw parser.Error();
        return result;
    }

    private Expression ParseOr() => ParseBinary(OptionToken.Or, ParseAnd, (left, right) => left || right);

    private Expression ParseAnd() => ParseBinary(OptionToken.And, ParseNot, (left, right) => left && right);

    // operand (operator operand)*, left to right
    private Expression ParseBinary(OptionToken op, Func<Expression> parseOperand, Func<bool, bool, bool> combine)
    {
        var left = parseOperand();
        while (_token == op)
        {
            Next();
            // Copies left so that each closure captures its own operand. If the closure captured
            // left itself, it would see the reassigned value and call itself. "A | B | C" builds
            // ((A|B)|C).
            var l = left;
            var r = parseOperand();
            left = new Expression(options => combine(l.Matches(options), r.Matches(options)));
        }
        return left;
    }

    private Expression ParseNot()
    {
        if (_token != OptionToken.Not)
            return ParsePrimary();
        Next();
        // Recursion lets negations stack, so "!!A" matches the same as A.
        var operand = ParseNot();
        return new Expression(options => !operand.Matches(options));
    }

    private Expression ParsePrimary()
    {
        Expression result;
        switch (_token)
        {
            case OptionToken.Identifier:
                var name = _identifier;
                result = new Expression(options => options.Contains(name));
                break;
            case OptionToken.Dollar:
                Next();
                Expect(OptionToken.LParan);
                Next();
                Expect(OptionToken.Identifier);
                // The key keeps "$(" and ")", so the set must contain "$(Edition)". Next skips
                // whitespace, so "$ ( Edition )" is read the same way.
                var key = $"$({_identifier})";
                Next();
                Expect(OptionToken.RParan);
                result = new Expression(options => options.Contains(key));
                break;
            case OptionToken.LParan:
                Next();
                result = ParseOr();
                Expect(OptionToken.RParan);
                break;
            default:
                throw Error();
        }
        // Each branch stops on its last token, either an identifier or ')', and this single call
        // moves past it.
        Next();
        return result;
    }

    private void Expect(OptionToken token)
    {
        if (_token != token)
            throw Error();
    }

    /// <summary>
    /// The reported position is where the tokenizer stopped, which is just past the current token
    /// rather than at its start.
    /// </summary>
    private FormatException Error() =>
        new($"Invalid option expression '{_expression}' at position {_position}.");

    private void Next()
    {
        while (_position < _expression.Length && char.IsWhiteSpace(_expression[_position]))
            _position++;

        if (_position >= _expression.Length)
        {
            _token = OptionToken.EOF;
            return;
        }

        var start = _position;
        // Identifiers may contain letters, digits, '_' and '.', so "1.2" is one identifier. Any
        // other character becomes a one-character token, and an unknown one becomes Error, which
        // no rule accepts.
        while (_position < _expression.Length && (char.IsLetterOrDigit(_expression[_position]) || _expression[_position] is '_' or '.'))
            _position++;
        if (_position > start)
        {
            _token = OptionToken.Identifier;
            _identifier = _expression[start.._position];
            return;
        }

        _token = _expression[_position++] switch
        {
            '(' => OptionToken.LParan,
            ')' => OptionToken.RParan,
            '$' => OptionToken.Dollar,
            '&' => OptionToken.And,
            '|' => OptionToken.Or,
            '!' => OptionToken.Not,
            _ => OptionToken.Error
        };
    }

    public class Expression(Func<ISet<string>, bool> matches)
    {
        public bool Matches(ISet<string> options) => matches(options);
    }
}
