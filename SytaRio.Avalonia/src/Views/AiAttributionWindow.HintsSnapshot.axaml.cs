/*
 * Declares, inside the partial AiAttributionWindow, a private value type that groups a list of
 * attribution source files with place, object and prompt hint strings, each paired with a preserve
 * flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Collections.Generic;
using SytaRio.App.Avalonia.Services;
using SytaRio.Core.Models;
using System.ComponentModel;
using Microsoft.Data.Sqlite;
using SytaRio.Services;
using SytaRio.Data;
using System.Text.Json;

namespace SytaRio.App.Avalonia.Views;

public partial class AiAttributionWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Being a readonly record struct, two snapshots are equal only when every field matches, and
    /// Selection is compared through the list's own Equals rather than item by item.
    /// </summary>
    private readonly record struct SelectionPromptHintsSnapshot(
        IReadOnlyList<AttributionSourceFile> Selection,
        string PlaceHint,
        bool PreservePlaceHint,
        string ObjectHint,
        bool PreserveObjectHint,
        string PromptHint,
        bool PreservePromptHint);
}
