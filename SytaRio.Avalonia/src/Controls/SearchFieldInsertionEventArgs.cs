using SytaRio.Services;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>Asks the search box to insert a field query the metadata panel built.</summary>
public sealed class SearchFieldInsertionEventArgs(SearchFieldInsertion insertion) : EventArgs
{
    public SearchFieldInsertion Insertion { get; } = insertion;
}
