using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Avalonia.Platform;

namespace SytaRio.App.Avalonia.Localization;

/// <summary>
/// Simple in-house localization: strings are embedded as resx resources
/// (Strings.en.resx and Strings.ru.resx referenced as AvaloniaResource), read
/// via AssetLoader and exposed through an indexer so XAML bindings and code
/// can use them. English is the default and the fallback for any missing key.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    private const string EnglishResourceUri = "avares://SytaRio.Avalonia/Localization/Strings.en.resx";
    private const string RussianResourceUri = "avares://SytaRio.Avalonia/Localization/Strings.ru.resx";

    private static IReadOnlyDictionary<string, string> EnglishStrings => English.Strings;

    /// <summary>
    /// The Russian table is only loaded the first time it is read while Russian is active, so an
    /// English-only session never parses the Russian resource.
    /// </summary>
    private IReadOnlyDictionary<string, string> ActiveStrings => this.russianActive
        ? Russian.Strings
        : EnglishStrings;

    private CultureInfo culture = EnglishCulture;
    private bool russianActive;

    private readonly System.Collections.Generic.List<KeySubscription> subscriptions = new();
    private readonly object subscriptionsLock = new();
    /// <summary>
    /// Compaction of dead weak subscriptions runs only when the list reaches this size, which keeps
    /// Add amortised cheap. The threshold never drops below 256.
    /// </summary>
    private int subscriptionCompactionThreshold = 256;

    private Localizer()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised after every language switch, after subscribers have been pushed fresh values. Needed for
    /// strings assigned *outside* the binding system — plain C# properties and internal caches that keep a
    /// snapshot string (enum descriptions, sort directions, completed-status text, window titles, ...).
    /// Their view-model re-assigns them in response, which is what makes them follow the language.
    /// </summary>
    public event System.EventHandler? LanguageChanged;

    public string CurrentLanguage => culture.TwoLetterISOLanguageName;

    public CultureInfo CurrentCulture => culture;

    /// <summary>Returns the localized string for <paramref name="key"/>, falling back to the key.</summary>
    public string this[string key]
    {
        get
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // Lookup order is the active language, then English, then the key itself. A missing
            // key shows up as its own name instead of throwing.
            if (this.ActiveStrings.TryGetValue(key, out var value))
            {
                return value;
            }

            if (EnglishStrings.TryGetValue(key, out var english))
            {
                return english;
            }

            return key;
        }
    }

    public string Get(string key) => this[key];

    /// <summary>Returns the localized string formatted with <paramref name="args"/>.</summary>
    public string Format(string key, params object?[] args)
    {
        var template = this[key];
        // Without args the template is returned as is, so literal braces in an unformatted string
        // are never parsed.
        if (args is null || args.Length == 0)
        {
            return template;
        }

        // A malformed template, or one that needs more args than were given, yields the raw
        // template instead of an exception in the UI.
        try
        {
            return string.Format(this.culture, template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    /// <summary>Static convenience lookup, equivalent to <c>Localizer.Instance[key]</c>.</summary>
    public static string Tr(string key) => Instance[key];

    /// <summary>Formats a localized template with the <b>active language's</b> culture.</summary>
    public static string TrFormat(string key, params object?[] args)
        => Instance.Format(key, args);

    /// <summary>Pushes a fresh value for every localized binding (indexer + named value bindings).</summary>
    public void NotifyRefresh()
    {
        // Indexer bindings re-read their value on an "Item[]" change notification.
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        this.PushToSubscriptions();
        // Also fan out to the strings the binding system can't reach — see LanguageChanged.
        this.LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public IObservable<string> GetObservable(string key, string? stringFormat = null)
        => new KeyObservable(this, key, stringFormat);

    private void AddSubscription(KeySubscription subscription)
    {
        lock (this.subscriptionsLock)
        {
            this.subscriptions.Add(subscription);
            if (this.subscriptions.Count < this.subscriptionCompactionThreshold)
            {
                return;
            }

            this.subscriptions.RemoveAll(static entry => !entry.IsAlive);
            // After compaction the threshold is twice the live count. For example, 300 live
            // entries set it to 600, while 100 live entries keep it at 256.
            this.subscriptionCompactionThreshold = Math.Max(256, this.subscriptions.Count * 2);
        }
    }

    private void RemoveSubscription(KeySubscription subscription)
    {
        lock (this.subscriptionsLock)
        {
            this.subscriptions.Remove(subscription);
        }
    }

    private void PushToSubscriptions()
    {
        // Observers are called outside the lock and on a copy. An observer that subscribes or
        // disposes from OnNext therefore cannot change the list being enumerated.
        KeySubscription[] snapshot;
        lock (this.subscriptionsLock)
        {
            snapshot = this.subscriptions.ToArray();
        }

        var dead = new System.Collections.Generic.List<KeySubscription>();
        foreach (var subscription in snapshot)
        {
            // Push returns false once the observer has been collected. Those entries are pruned
            // below instead of waiting for the next compaction.
            if (!subscription.Push())
            {
                dead.Add(subscription);
            }
        }

        if (dead.Count == 0)
        {
            return;
        }

        lock (this.subscriptionsLock)
        {
            foreach (var subscription in dead)
            {
                this.subscriptions.Remove(subscription);
            }
        }
    }

    /// <summary>Switches the active language. Codes starting with "ru" select Russian, everything else English.</summary>
    public void SetLanguage(string languageCode)
    {
        // Null, empty or whitespace codes select English.
        var russian = !string.IsNullOrWhiteSpace(languageCode)
            && languageCode.Trim().StartsWith("ru", StringComparison.OrdinalIgnoreCase);
        var next = russian ? RussianCulture : EnglishCulture;
        // Switching to the language already active raises no notifications at all.
        if (string.Equals(next.TwoLetterISOLanguageName, this.culture.TwoLetterISOLanguageName, StringComparison.Ordinal))
        {
            return;
        }

        this.culture = next;
        this.russianActive = russian;
        // The current thread and threads started later both get the new UI culture.
        CultureInfo.CurrentUICulture = next;
        CultureInfo.DefaultThreadCurrentUICulture = next;
        // The order is the same as in NotifyRefresh: indexer bindings, then key subscriptions,
        // then LanguageChanged. Handlers therefore run after bound text is already current.
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        this.PushToSubscriptions();
        this.LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en");
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru");

    private static readonly StringTable English = new(() => LoadResx(EnglishResourceUri));
    private static readonly StringTable Russian = new(() => LoadResx(RussianResourceUri));

    /// <summary>
    /// This must stay below EnglishCulture. Static initializers run in text order, and the
    /// constructor's culture field reads EnglishCulture.
    /// </summary>
    public static Localizer Instance { get; } = new();

    /// <summary>
    /// Only a complete load is cached. An incomplete one, where the asset could not be opened, is
    /// retried on every access.
    /// </summary>
    internal sealed class StringTable(Func<(IReadOnlyDictionary<string, string> Strings, bool Complete)> load)
    {
        private Func<(IReadOnlyDictionary<string, string> Strings, bool Complete)>? loader = load;
        private IReadOnlyDictionary<string, string>? loaded;

        public IReadOnlyDictionary<string, string> Strings
        {
            get
            {
                var entries = Volatile.Read(in this.loaded);
                if (entries is not null)
                {
                    return entries;
                }

                // Concurrent first reads may each run the loader. CompareExchange keeps the first
                // stored table, and every caller returns that one once it exists.
                var result = this.loader!();
                var candidate = result.Strings;
                if (result.Complete)
                {
                    Interlocked.CompareExchange(ref this.loaded, candidate, null);
                }

                return Volatile.Read(in this.loaded) ?? candidate;
            }
        }
    }

    /// <summary>
    /// Complete is false only when AssetLoader throws InvalidOperationException. A null stream, an
    /// empty document or a parse failure count as complete, so that result is cached for the
    /// process lifetime.
    /// </summary>
    private static (IReadOnlyDictionary<string, string> Strings, bool Complete) LoadResx(string resourceUri)
    {
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            Stream? stream;
            try
            {
                stream = AssetLoader.Open(new Uri(resourceUri));
            }
            catch (InvalidOperationException)
            {
                // The language is a valid application state even if a future custom build omitted a resource.
                // Keep English as fallback rather than failing startup or selecting it permanently.
                return (strings, false);
            }

            using (stream)
            {
                if (stream is null)
                {
                    return (strings, true);
                }

                var root = XDocument.Load(stream).Root;
                if (root is null)
                {
                    return (strings, true);
                }

                foreach (var data in root.Elements("data"))
                {
                    var name = data.Attribute("name")?.Value;
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    // Entries with a type attribute are non-string resources and are skipped.
                    var type = data.Attribute("type")?.Value;
                    if (!string.IsNullOrEmpty(type))
                    {
                        continue;
                    }

                    var value = data.Element("value");
                    if (value is not null)
                    {
                        // If a name appears twice, the later value wins.
                        strings[name] = value.Value;
                    }
                }
            }
        }
        catch (Exception)
        {
            // A malformed resource must not break startup; English remains the fallback.
        }

        return (strings, true);
    }

    private sealed class KeyObservable(Localizer owner, string key, string? stringFormat) : IObservable<string>
    {
        public IDisposable Subscribe(IObserver<string> observer)
        {
            var subscription = new KeySubscription(owner, key, stringFormat, observer);
            // The current value is sent before registration, so the binding has text immediately.
            subscription.Push();
            owner.AddSubscription(subscription);
            return subscription;
        }
    }

    private sealed class KeySubscription(Localizer owner, string key, string? stringFormat, IObserver<string> observer) : IDisposable
    {
        /// <summary>
        /// The observer is held weakly, so an undisposed binding does not keep its target alive
        /// through the singleton.
        /// </summary>
        private readonly WeakReference<IObserver<string>> observer = new(observer);

        public bool Push()
        {
            if (!this.observer.TryGetTarget(out var target))
            {
                return false;
            }

            var value = owner[key];
            if (!string.IsNullOrEmpty(stringFormat))
            {
                try
                {
                    // The stringFormat's {0} receives the localized value. An invalid format
                    // leaves the unformatted value.
                    value = string.Format(owner.culture, stringFormat, value);
                }
                catch (FormatException)
                {
                }
            }

            target.OnNext(value);
            return true;
        }

        public bool IsAlive => this.observer.TryGetTarget(out _);

        public void Dispose() => owner.RemoveSubscription(this);
    }
}
