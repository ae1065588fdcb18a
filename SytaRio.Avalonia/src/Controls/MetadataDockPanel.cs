/*
 * Provides the binding models for a metadata panel. MetadataDisplayItem wraps either a group
 * header or a MetadataFieldItem so that one list can hold both kinds of row. MetadataFieldItem
 * keeps a field's normalized original text next to the user's edited text, derives dirty,
 * placeholder and search state from the two, and raises PropertyChanged for each derived property
 * an edit affects. ApplySavedValue resets a row after a save, and ToField turns the edited row
 * back into a FileMetadataField. AiMetadataRow is a labelled value that announces changes, and the
 * event args report per-file draft state.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using SytaRio.Core.Models;
using static SytaRio.App.Avalonia.Localization.Localizer;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>
/// Lightweight display item for virtualized metadata list.
/// </summary>
public sealed class MetadataDisplayItem
{
    /// <summary>
    /// The private constructor means instances come only from ForHeader or ForField, and each of
    /// these sets just one of GroupHeader and Field.
    /// </summary>
    private MetadataDisplayItem() { }

    public static MetadataDisplayItem ForHeader(string groupName) => new() { GroupHeader = groupName };
    public static MetadataDisplayItem ForField(MetadataFieldItem field) => new() { Field = field };

    public string? GroupHeader { get; private init; }
    public MetadataFieldItem? Field { get; private init; }

    public bool IsGroupHeader => GroupHeader is not null;
    public bool IsField => Field is not null;

    /// <summary>
    /// Editable field rows get a border one unit wide. Read-only rows and headers get none, because
    /// the property pattern fails when Field is null.
    /// </summary>
    public global::Avalonia.Thickness FieldBorderThickness =>
        Field is { IsReadOnly: false } ? new global::Avalonia.Thickness(1d) : new global::Avalonia.Thickness(0);
}

/// <summary>
/// Describes one metadata field in the editable list.
/// </summary>
public sealed class MetadataFieldItem : INotifyPropertyChanged
{
    private const string MultipleValuesText = "multiple values";
    private string _editableValue;
    private bool _hasUserEdited;
    private bool _hasValidationError;
    private readonly string _displayName;
    private readonly string? _placeholderText;

    private const string DateTimeEditFormat = "dd.MM.yyyy HH:mm:ss";

    public MetadataFieldItem(FileMetadataField field)
    {
        Section = field.Section;
        GroupName = field.GroupName;
        TagKey = field.TagKey;
        _displayName = field.DisplayName;
        ValueTypeName = field.ValueTypeName;
        IsReadOnly = !field.IsEditable;
        _placeholderText = field.PlaceholderText;
        // NormalizeInitialValue trims the text and maps null to empty, so "  Canon " becomes
        // "Canon". An untrimmed value would make IsDirty true before any edit.
        OriginalValue = NormalizeInitialValue(field.Value, field.ValueTypeName);
        StoredValue = field.StoredValue;
        StoredValuesDiffer = field.StoredValuesDiffer;
        IsMultipleValues = field.HasMultipleValues;
        // When the selected files disagree, the editor starts empty so the localized
        // multiple-values placeholder shows, while OriginalValue still holds the normalized value.
        _editableValue = field.HasMultipleValues ? string.Empty : OriginalValue;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Section { get; }
    public string GroupName { get; }
    public string TagKey { get; }
    public string DisplayName
        => IsColorProfile
            ? Tr("MetadataDockPanel_Field_ColorProfile")
            : _displayName;

    public string ValueTypeName { get; }
    public bool IsReadOnly { get; }
    internal bool IsColorProfile
        => MetadataDisplayFilter.IsColorProfileField(Section, TagKey);
    /// <summary>
    /// This uses an exact ordinal match, so "icc profile" or a padded value does not count as
    /// unnamed.
    /// </summary>
    private bool IsUnnamedColorProfile
        => IsColorProfile &&
           string.Equals(_editableValue, "ICC profile", StringComparison.Ordinal);
    public bool IsMultipleValues { get; private set; }
    public string OriginalValue { get; private set; }

    /// <summary>The field's stored value.</summary>
    public string? StoredValue { get; private set; }
    /// <summary>True when the selected files have different stored values for this field.</summary>
    public bool StoredValuesDiffer { get; private set; }
    /// <summary>True when StoredValue/StoredValuesDiffer contain an actual read result, including an empty string.</summary>
    public bool StoredValueKnown { get; private set; }
    /// <summary>Text used by search.</summary>
    public string SearchValue => IsDirty ? _editableValue
        : (StoredValuesDiffer ? string.Empty
            : (!StoredValueKnown
                ? (string.IsNullOrEmpty(StoredValue) ? _editableValue : (StoredValue ?? _editableValue))
                : (StoredValue ?? string.Empty)));
    public string PlaceholderText => IsMultipleValues
        ? Tr("MetadataDockPanel_Common_MultipleValues")
        : _placeholderText ?? string.Empty;

    /// <summary>
    /// Once the user has typed, the placeholder stays hidden even after the text is cleared,
    /// because _hasUserEdited is only reset by ApplySavedValue.
    /// </summary>
    public bool ShowPlaceholderText =>
        !_hasUserEdited
        && string.IsNullOrEmpty(_editableValue)
        && !string.IsNullOrEmpty(PlaceholderText);

    /// <summary>
    /// The `or` pattern binds to TagKey before `&amp;&amp;` is applied, so this is true only for
    /// the IPTC section combined with one of the four tags.
    /// </summary>
    public bool SupportsMinorityScriptHighlight
        => Section == "IPTC" && TagKey is "Name" or "Headline" or "Caption" or "Keywords";

    /// <summary>
    /// Only TagKey is checked, so a matching tag in any section counts as a date/time field.
    /// </summary>
    public bool IsDateTimeField
        => TagKey is "DateTime" or "DateTimeOriginal" or "DateTimeDigitized"
            or "OffsetTime" or "OffsetTimeOriginal" or "OffsetTimeDigitized"
            or "CreatedDateTime" or "ReleaseDateTime";

    /// <summary>True when this is a writable date/time row.</summary>
    public bool IsEditableDateTimeField => IsDateTimeField && !IsReadOnly;

    public string EditableValue
    {
        // Only the displayed text is swapped for the localized label. _editableValue keeps the
        // literal value, so ToField and IsDirty see the raw text.
        get =>
            IsUnnamedColorProfile
                ? Tr("MetadataDockPanel_Value_UnnamedColorProfile")
                : _editableValue;
        set
        {
            if (_editableValue == value) return;
            // IsReadOnly by itself does not block assignment here; only color-profile rows that
            // are read-only are refused.
            if (IsColorProfile && IsReadOnly) return;
            _editableValue = value;
            _hasUserEdited = true;
            // IsDirty and ShowPlaceholderText are derived from _editableValue and _hasUserEdited,
            // so they are announced alongside the value to keep bindings in step.
            PropertyChanged?.Invoke(this, new(nameof(EditableValue)));
            PropertyChanged?.Invoke(this, new(nameof(IsDirty)));
            PropertyChanged?.Invoke(this, new(nameof(ShowPlaceholderText)));
        }
    }

    /// <summary>
    /// In multiple-values mode any edit counts as dirty, even one that is typed and then deleted.
    /// Otherwise the check is case-sensitive, so "a" against "A" is dirty.
    /// </summary>
    public bool IsDirty =>
        IsMultipleValues
            ? _hasUserEdited
            : !string.Equals(OriginalValue, _editableValue, StringComparison.Ordinal);

    internal void RefreshLocalizedText()
    {
        // Only color-profile rows show localized text, so other rows have nothing to re-announce.
        if (!IsColorProfile)
            return;

        PropertyChanged?.Invoke(this, new(nameof(DisplayName)));
        if (IsUnnamedColorProfile)
            PropertyChanged?.Invoke(this, new(nameof(EditableValue)));
    }

    public bool HasValidationError
    {
        get => _hasValidationError;
        private set
        {
            if (_hasValidationError == value)
            {
                return;
            }

            _hasValidationError = value;
            PropertyChanged?.Invoke(this, new(nameof(HasValidationError)));
        }
    }

    public FileMetadataField ToField()
    {
        // The raw display name and raw edited text are written out, not the localized forms.
        // Stored-value and multiple-values state are not carried over.
        return new FileMetadataField
        {
            Section = Section,
            GroupName = GroupName,
            TagKey = TagKey,
            DisplayName = _displayName,
            Value = _editableValue,
            ValueTypeName = ValueTypeName,
            IsEditable = !IsReadOnly
        };
    }

    public void ApplySavedValue(
        string? value,
        string? storedValue = null,
        bool storedValuesDiffer = false,
        bool storedValueKnown = false)
    {
        OriginalValue = NormalizeInitialValue(value, ValueTypeName);
        // After a save the field holds one committed value (never an ambiguous set).
        IsMultipleValues = false;
        StoredValue = storedValue;
        StoredValuesDiffer = storedValuesDiffer;
        StoredValueKnown = storedValueKnown;
        _hasUserEdited = false;
        // Resetting the edit text to the new original makes IsDirty false and lets the placeholder
        // show again if the saved value is empty.
        _editableValue = OriginalValue;
        PropertyChanged?.Invoke(this, new(nameof(EditableValue)));
        PropertyChanged?.Invoke(this, new(nameof(IsDirty)));
        PropertyChanged?.Invoke(this, new(nameof(ShowPlaceholderText)));
    }



    /// <summary>
    /// A blank edit or a multiple-values row falls back to OriginalValue. For example, a
    /// multiple-values row that has no typed text parses the value the row was built with.
    /// </summary>
    public bool TryGetCurrentDateTime(out DateTime value)
        => TryParseDateTimeValue(string.IsNullOrWhiteSpace(_editableValue) || IsMultipleValues ? OriginalValue : _editableValue, out value);

    /// <summary>
    /// The value goes through the EditableValue setter so the change notifications fire, and the
    /// invariant culture keeps the day.month.year layout fixed whatever the UI culture.
    /// </summary>
    public void SetDateValue(DateTime value)
        => EditableValue = value.ToString(DateTimeEditFormat, CultureInfo.InvariantCulture);

    public void ClearDateValue()
        => EditableValue = string.Empty;

    /// <summary>
    /// For single-value rows this makes IsDirty false again, but _hasUserEdited stays true, so the
    /// placeholder stays hidden.
    /// </summary>
    public void RevertDateValue()
        => EditableValue = OriginalValue;

    private static bool TryParseDateTimeValue(string? value, out DateTime result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = default;
            return false;
        }

        // The exact formats, including the EXIF colon form, are tried first on the trimmed text.
        // If none match, a current-culture parse of the untrimmed text with AllowWhiteSpaces runs
        // as a fallback.
        return DateTime.TryParseExact(value.Trim(), new[]
            {
                DateTimeEditFormat,
                "yyyy:MM:dd HH:mm:ss",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss"
            }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
            || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out result);
    }

    private static string NormalizeInitialValue(string? raw, string typeName) =>
        raw?.Trim() ?? string.Empty;
}

/// <summary>
/// Read-only display row for generation metadata in the AI Data tab.
/// </summary>
public sealed class AiMetadataRow : INotifyPropertyChanged
{
    private string _value;

    public AiMetadataRow(string key, string label, string value, bool isMultiline = false)
    {
        Key = key;
        Label = label;
        IsMultiline = isMultiline;
        // A null value is stored as empty, so Value never returns null.
        _value = value ?? string.Empty;
    }

    public string Key { get; }
    public string Label { get; }
    public bool IsMultiline { get; }

    public string Value
    {
        get => _value;
        set
        {
            var v = value ?? string.Empty;
            // Equal values raise no notification, and a null assignment compares as empty, so
            // setting null on an empty row is a no-op.
            if (_value == v) return;
            _value = v;
            PropertyChanged?.Invoke(this, new(nameof(Value)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Provides information about metadata draft state changes.</summary>
public sealed class MetadataDraftStateChangedEventArgs : EventArgs
{
    /// <summary>Gets the path of the affected file.</summary>
    public required string FilePath { get; init; }
    
    /// <summary>Gets a value indicating whether this file contains an unsaved metadata draft.</summary>
    public required bool HasMetadataDraft { get; init; }

    public bool? HasAiDraft { get; init; }

    public bool? HasAiError { get; init; }
}
