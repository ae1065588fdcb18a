/*
 * Builds the search-syntax help window's content in code from localized strings: an intro, one
 * example table per section, a table of curated metadata field codes, and a tips table. Resource
 * keys are composed from section names and 1-based row numbers, and ResourceKeys yields the same
 * keys that Build resolves. Build runs once on construction and again whenever the language
 * changes while the window is open. Every text block binds its foreground to a theme resource, so
 * colours follow theme changes without a rebuild.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Views;

public partial class SearchSyntaxWindow : Window
{
    /// <summary>
    /// Tips is kept out of Sections because Build places it after the codes table; SectionRows
    /// appends it again so key enumeration still covers it.
    /// </summary>
    private const string TipsSection = "Tips";
    private const int TipRows = 5;

    /// <summary>
    /// Each row count must match the numbered resource pairs for that section; for example,
    /// ("Dates", 6) resolves SearchSyntax_Dates_1_Example and _Text up to
    /// SearchSyntax_Dates_6_Example and _Text.
    /// </summary>
    private static readonly (string Section, int Rows)[] Sections =
    {
        ("Words", 3),
        ("Logic", 5),
        ("Fields", 5),
        ("Numbers", 4),
        ("Dates", 6)
    };

    /// <summary>
    /// Comma-separated fallback list, so a monospace face is used on platforms that lack the first
    /// fonts.
    /// </summary>
    private static readonly FontFamily CodeFont = new("Consolas,Menlo,DejaVu Sans Mono,monospace");

    private static string TitleKey(string section) => "SearchSyntax_" + section + "_Title";
    private static string ExampleKey(string section, int row) => $"SearchSyntax_{section}_{row}_Example";
    private static string TextKey(string section, int row) => $"SearchSyntax_{section}_{row}_Text";
    private static string CoversKey(MetadataFieldCode code) => "SearchSyntax_Covers_" + code.Code;

    // Curated fields without tag sources: their coverage text comes from resources.
    private static IEnumerable<MetadataFieldCode> CodesWithoutTags =>
        MetadataFieldCodes.CuratedAll.Where(code => code.Sources.Count == 0);

    // Every resource key this window resolves.
    internal static IEnumerable<string> ResourceKeys()
    {
        yield return "SearchSyntaxWindow_Title";
        yield return "SearchSyntaxWindow_Intro";
        // SectionRows is used here instead of Sections so the Tips keys that Build resolves
        // separately are included.
        foreach (var (name, rows) in SectionRows)
        {
            yield return TitleKey(name);
            for (int row = 1; row <= rows; row++)
            {
                yield return ExampleKey(name, row);
                yield return TextKey(name, row);
            }
        }
        yield return "SearchSyntax_Codes_Title";
        yield return "SearchSyntax_Codes_Intro";
        yield return "SearchSyntax_Codes_Header_Code";
        yield return "SearchSyntax_Codes_Header_Covers";
        yield return "SearchSyntax_Codes_Header_Example";
        // Only fields without tag sources need a covers resource, because CodesTable lists the tag
        // keys of the other fields directly.
        foreach (var code in CodesWithoutTags)
        {
            yield return CoversKey(code);
        }
    }

    internal static IEnumerable<(string Section, int Rows)> SectionRows => Sections.Append((TipsSection, TipRows));

    public SearchSyntaxWindow()
    {
        InitializeComponent();
        Build();
        // The Localizer singleton's event holds a reference to this handler, so subscribing on
        // open and unsubscribing on close stops a closed window from being rebuilt or kept alive
        // by it.
        Opened += (_, _) => Localizer.Instance.LanguageChanged += Localizer_LanguageChanged;
        Closed += (_, _) => Localizer.Instance.LanguageChanged -= Localizer_LanguageChanged;
    }

    private void Localizer_LanguageChanged(object? sender, System.EventArgs e) => Build();

    private void Build()
    {
        // Clearing first makes a rebuild after a language change replace the content instead of
        // appending a second copy.
        Body.Children.Clear();
        Body.Children.Add(Paragraph(Localizer.Tr("SearchSyntaxWindow_Intro")));
        foreach (var (section, rows) in Sections)
        {
            Body.Children.Add(Heading(Localizer.Tr(TitleKey(section))));
            Body.Children.Add(ExampleTable(section, rows));
        }
        Body.Children.Add(Heading(Localizer.Tr("SearchSyntax_Codes_Title")));
        Body.Children.Add(Paragraph(Localizer.Tr("SearchSyntax_Codes_Intro")));
        Body.Children.Add(CodesTable());
        Body.Children.Add(Heading(Localizer.Tr(TitleKey(TipsSection))));
        Body.Children.Add(ExampleTable(TipsSection, TipRows));
    }

    // Two-column grid: example code (fixed width), wrapping description.
    private static Grid ExampleTable(string section, int rows)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 2, 0, 6) };
        // Grid rows are 0-based while resource keys are 1-based, so grid row 0 reads the _1_ keys.
        for (int row = 0; row < rows; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var example = Code(Localizer.Tr(ExampleKey(section, row + 1)));
            Grid.SetRow(example, row);
            Grid.SetColumn(example, 0);
            grid.Children.Add(example);
            var text = Paragraph(Localizer.Tr(TextKey(section, row + 1)));
            text.Margin = new Thickness(16, 3, 0, 3);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
        }
        return grid;
    }

    // Code | covered tag sources | typing hint, one row per curated field.
    private static Grid CodesTable()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 4, 0, 6) };
        // Row 0 holds the three captions, so field rows start at 1.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        AddCell(grid, 0, 0, Caption(Localizer.Tr("SearchSyntax_Codes_Header_Code")));
        AddCell(grid, 0, 1, Caption(Localizer.Tr("SearchSyntax_Codes_Header_Covers")));
        AddCell(grid, 0, 2, Caption(Localizer.Tr("SearchSyntax_Codes_Header_Example")));
        int row = 1;
        // Ordinal ordering keeps the row order the same under every UI culture.
        foreach (var code in MetadataFieldCodes.CuratedAll.OrderBy(code => code.Code, System.StringComparer.Ordinal))
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            AddCell(grid, row, 0, Code("@" + MetadataFieldCodes.Render(code)));
            // Distinct collapses sources that share a tag key, so two sources with the same TagKey
            // appear only once in the list.
            var covers = Paragraph(code.Sources.Count > 0
                ? string.Join(", ", code.Sources.Select(source => source.TagKey).Distinct(System.StringComparer.Ordinal))
                : Localizer.Tr(CoversKey(code)));
            covers.Margin = new Thickness(16, 3, 16, 3);
            AddCell(grid, row, 1, covers);
            AddCell(grid, row, 2, Code(code.ValueHint));
            row++;
        }
        return grid;
    }

    private static void AddCell(Grid grid, int row, int column, Control control)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    private static T Themed<T>(T control, string resourceKey) where T : TextBlock
    {
        // The resource observable pushes a new brush whenever the resource changes, for example on
        // a theme switch.
        control.Bind(TextBlock.ForegroundProperty, control.GetResourceObservable(resourceKey));
        return control;
    }

    private static TextBlock Heading(string text) => Themed(new TextBlock
    {
        Text = text,
        FontSize = 15,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 14, 0, 2)
    }, "AppControlForegroundBrush");

    private static TextBlock Caption(string text) => Themed(new TextBlock
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 0, 0, 4)
    }, "AppSecondaryForegroundBrush");

    private static TextBlock Paragraph(string text) => Themed(new TextBlock
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Top
    }, "AppControlForegroundBrush");

    /// <summary>
    /// SelectableTextBlock lets the user select and copy example queries and field codes.
    /// </summary>
    private static SelectableTextBlock Code(string text) => Themed(new SelectableTextBlock
    {
        Text = text,
        FontFamily = CodeFont,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 3, 0, 3)
    }, "AppSelectionBorderBrush");

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // Esc closes (standard dialog behaviour).
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking the event handled stops other handlers from processing the same Escape press
            // after the window closes.
            e.Handled = true;
        }
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag, so other buttons on the title bar do not
        // move the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
