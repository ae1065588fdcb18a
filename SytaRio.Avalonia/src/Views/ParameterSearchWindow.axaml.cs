/*
 * Turns a metadata field code into one autocomplete row. Code is the rendered field with a leading
 * @, and Detail is the field's value hint or, if that is empty, its source tag keys joined by
 * commas.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Models;
using SytaRio.Services;
using System.Linq;

namespace SytaRio.App.Avalonia.Views;

public sealed class SearchCompletionRow
{
    public SearchCompletionRow(MetadataFieldCode field)
    {
        Field = field;
        Code = "@" + MetadataFieldCodes.Render(field);
        Detail = field.ValueHint.Length > 0
            ? field.ValueHint
            : string.Join(", ", field.Sources.Select(source => source.TagKey));
    }

    public MetadataFieldCode Field { get; }

    public string Code { get; }

    public string Detail { get; }

    /// <summary>
    /// Shows "Code - Detail", or just Code when the field has neither a hint nor sources.
    /// </summary>
    public override string ToString() => Detail.Length > 0 ? $"{Code} - {Detail}" : Code;
}
