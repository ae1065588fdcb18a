using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia.Headless;
using SytaRio.App.Avalonia.Localization;
using SytaRio.Tests.Settings;
using Xunit;

namespace SytaRio.Tests.Start;

/// <summary>
/// Every string key the desktop and its services name, in code or in markup, is in the English
/// table the program loads; a missing one would show on screen as its own name.
/// </summary>
// The desktop's view models and windows share Avalonia's dispatcher: one at a time.
[Collection("Desktop")]
public sealed class StringTableTests
{
    [Fact]
    public async Task Every_key_the_code_names_is_in_the_english_table()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SytaRio.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        // Code names a key as a string literal with one of the table's prefixes (not a prefix that
        // is concatenated on); markup names it through the Tr extension.
        var prefixes = XDocument.Load(Path.Combine(root, "SytaRio.Avalonia", "src", "Localization", "Strings.en.resx"))
            .Root!.Elements("data").Select(data => data.Attribute("name")!.Value.Split('_')[0]).ToHashSet();
        var named = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var folder in new[] { "SytaRio.Avalonia", "SytaRio.Services" })
        {
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, folder, "src"), "*.*", SearchOption.AllDirectories))
            {
                var text = File.ReadAllText(file);
                if (file.EndsWith(".cs", StringComparison.Ordinal))
                {
                    named.UnionWith(Regex.Matches(text, "\"([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]*[A-Za-z0-9])\"(?!\\s*\\+)")
                        .Select(match => match.Groups[1].Value).Where(key => prefixes.Contains(key.Split('_')[0])));
                }
                else if (file.EndsWith(".axaml", StringComparison.Ordinal))
                {
                    named.UnionWith(Regex.Matches(text, "\\{\\w+:Tr\\s+(?:Key=)?([A-Za-z0-9_]+)").Select(match => match.Groups[1].Value));
                }
            }
        }

        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopApp).Assembly);
        var missing = await session.Dispatch(
            () => named.Where(key => Localizer.Instance[key] == key).ToList(),
            CancellationToken.None);

        Assert.True(named.Count > 1000, $"only {named.Count} keys found");
        Assert.Empty(missing);
    }

    [Fact]
    public void The_russian_table_has_every_english_key_with_its_placeholders()
    {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "SytaRio.sln")))
        {
            folder = Path.GetDirectoryName(folder)!;
        }

        folder = Path.Combine(folder, "SytaRio.Avalonia", "src", "Localization");
        static Dictionary<string, string> Placeholders(string path) => XDocument.Load(path).Root!.Elements("data")
            .ToDictionary(data => data.Attribute("name")!.Value, data => string.Join(" ",
                Regex.Matches(data.Element("value")!.Value, @"\{\d+(?::[^}]*)?\}").Select(match => match.Value).Order(StringComparer.Ordinal)));
        var english = Placeholders(Path.Combine(folder, "Strings.en.resx"));
        var russian = Placeholders(Path.Combine(folder, "Strings.ru.resx"));

        Assert.Empty(english.Keys.Except(russian.Keys));
        Assert.Empty(english.Where(entry => russian[entry.Key] != entry.Value).Select(entry => entry.Key));
    }
}
