using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.ViewModels;

/// <summary>
/// The search box's field completion (SearchCodeCompletion, which the main window asks on every
/// keystroke; MainWindowViewModel holds none of it).
/// </summary>
public sealed class SearchCompletionTests
{
    [Fact]
    public void A_partial_at_code_is_offered_the_fields_it_starts_then_those_it_contains()
    {
        var completion = SearchCodeCompletion.Suggest("beach @cr", caretOffset: 9);

        Assert.NotNull(completion);
        Assert.Equal((6, 3, "cr", false), (completion!.ReplaceStart, completion.ReplaceLength, completion.Token, completion.HasValue));
        Assert.Equal(["CREDIT", "CREATOR", "CREATEDDATE", "DESCRIPTION"], completion.Codes.Select(code => code.Code));
    }

    [Fact]
    public void A_caret_inside_a_code_with_a_value_replaces_the_whole_code_and_keeps_the_value()
    {
        var completion = SearchCodeCompletion.Suggest("@cam(canon)", caretOffset: 3);

        Assert.NotNull(completion);
        Assert.Equal((0, 4, "ca", true), (completion!.ReplaceStart, completion.ReplaceLength, completion.Token, completion.HasValue));
        Assert.Equal("CAMERA", completion.Codes[0].Code);
    }

    [Theory]
    // Inside a quoted value an '@' is text, not a field.
    [InlineData("@TITLE(\"@cr\")", 11)]
    // Inside a word (an e-mail address) neither.
    [InlineData("mail@cr", 7)]
    // No field contains the letters typed.
    [InlineData("@zzq", 4)]
    public void No_completion_opens_where_the_caret_is_not_in_a_field_code(string input, int caret)
    {
        Assert.Null(SearchCodeCompletion.Suggest(input, caret));
    }
}
