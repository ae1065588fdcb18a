/*
 * Parses expressions with SearchExpressionParser and checks the resulting trees: adjacent words
 * joined by and, a trailing star as a prefix search, | binding looser than & with ! negating,
 * numeric comparisons and ranges, text field clauses, and the error kind reported for each
 * malformed input. The Parse helper fails the test on any error or missing expression.
 */
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.Search;

public class SearchExpressionParserTests
{
    private static SearchExpression Parse(string input)
    {
        var result = new SearchExpressionParser().Parse(input);
        Assert.Empty(result.Errors);
        Assert.NotNull(result.Expression);
        return result.Expression!;
    }

    [Fact]
    public void Words_side_by_side_are_anded_and_a_trailing_star_is_a_prefix()
    {
        // "beach*" gives the term "beach" with the star removed and IsPrefixSearch set.
        var and = Assert.IsType<SearchExpression.And>(Parse("sunset beach*"));
        var left = Assert.IsType<SearchExpression.Text>(and.Left);
        var right = Assert.IsType<SearchExpression.Text>(and.Right);
        Assert.Equal(("sunset", false), (left.Term, left.IsPrefixSearch));
        Assert.Equal(("beach", true), (right.Term, right.IsPrefixSearch));
    }

    [Fact]
    public void Or_binds_looser_than_and_and_bang_negates()
    {
        // "a & !b | c" must group as (a & !b) | c, with the negation on the and's right side.
        var or = Assert.IsType<SearchExpression.Or>(Parse("a & !b | c"));
        var and = Assert.IsType<SearchExpression.And>(or.Left);
        Assert.IsType<SearchExpression.Not>(and.Right);
        Assert.Equal("c", Assert.IsType<SearchExpression.Text>(or.Right).Term);
    }

    [Theory]
    [InlineData("@ISO(>=400)", SearchComparison.GreaterThanOrEqual, 400d, null)]
    [InlineData("@ISO(<200)", SearchComparison.LessThan, 200d, null)]
    [InlineData("@ISO(=100)", SearchComparison.Equals, 100d, null)]
    [InlineData("@ISO(100..800)", SearchComparison.Range, 100d, 800d)]
    public void Number_field_clauses_carry_their_comparison_and_operands(string input, SearchComparison comparison, double lower, double? upper)
    {
        var predicate = Assert.IsType<SearchExpression.Field>(Parse(input)).Predicate;
        Assert.Equal("ISO", predicate.Code.Code);
        Assert.Equal(comparison, predicate.Comparison);
        Assert.Equal(lower, predicate.Operand!.Number);
        Assert.Equal(upper, predicate.UpperOperand?.Number);
    }

    [Theory]
    [InlineData("@CAMERA", SearchComparison.Exists)]
    [InlineData("@CAMERA(canon)", SearchComparison.Contains)]
    [InlineData("@CAMERA(=Canon EOS R5)", SearchComparison.Equals)]
    public void Text_field_clauses_test_presence_substring_or_equality(string input, SearchComparison comparison)
    {
        var predicate = Assert.IsType<SearchExpression.Field>(Parse(input)).Predicate;
        Assert.Equal(comparison, predicate.Comparison);
    }

    [Theory]
    [InlineData("(sunset", SearchParseErrorKind.UnclosedParenthesis)]
    [InlineData("@FOO.bar(1)", SearchParseErrorKind.UnknownField)]
    [InlineData("@ISO(lots)", SearchParseErrorKind.TypeMismatch)]
    [InlineData("@CAMERA(>5)", SearchParseErrorKind.OperatorNotApplicable)]
    [InlineData("@ISO(100..)", SearchParseErrorKind.InvalidRange)]
    [InlineData("@CAMERA(canon", SearchParseErrorKind.UnclosedFieldValue)]
    public void Malformed_clauses_are_reported_with_their_kind(string input, SearchParseErrorKind kind)
    {
        var result = new SearchExpressionParser().Parse(input);
        // Contains rather than Single, so other errors reported alongside do not fail the test.
        Assert.Contains(result.Errors, error => error.Kind == kind);
    }
}
