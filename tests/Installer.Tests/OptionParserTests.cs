/*
 * Checks the option expression parser through one helper that parses an expression and tests it
 * against a set of chosen option names. The cases cover operator precedence, $(...) names kept
 * literally as keys, and a FormatException for malformed text.
 */
using Xunit;

namespace Keysight.SmartInstaller.Tests;

public class OptionParserTests
{
    /// <summary>
    /// The chosen names become a set, so their order and any repeats do not matter.
    /// </summary>
    private static bool Matches(string expression, params string[] options) =>
        OptionParser.ParseString(expression).Matches(new HashSet<string>(options));

    [Fact]
    public void NotBindsTighterThanAndAndAndThanOr()
    {
        // A | B & C reads as A | (B & C), so it holds with A alone but not with B alone, since C
        // is missing.
        Assert.True(Matches("A | B & C", "A"));
        Assert.False(Matches("A | B & C", "B"));
        Assert.True(Matches("!A & B", "B"));
        Assert.False(Matches("!(A & B)", "A", "B"));
        Assert.True(Matches("(A | B) & !C", "B"));
        Assert.False(Matches("(A | B) & !C", "B", "C"));
    }

    [Fact]
    public void DollarNamesAKeyOfTheEmbeddedData()
    {
        Assert.True(Matches("$(Edition) & Editor", "$(Edition)", "Editor"));
        Assert.False(Matches("$(Edition)", "Edition"));
    }

    [Theory]
    [InlineData("A &")]
    [InlineData("(A | B")]
    [InlineData("A B")]
    [InlineData("$Edition")]
    [InlineData("A # B")]
    [InlineData("")]
    public void MalformedExpressionRaisesAnErrorThatNamesIt(string expression)
    {
        var error = Assert.Throws<FormatException>(() => OptionParser.ParseString(expression));
        // The message quotes the whole expression in single quotes, so even the empty case must
        // appear as ''.
        Assert.Contains($"'{expression}'", error.Message);
    }
}
