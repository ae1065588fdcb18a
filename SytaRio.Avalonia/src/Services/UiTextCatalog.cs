/*
 * Gives the views' markup static read-only properties that return localized text, one property per
 * string-table entry, reachable through x:Static. Every property calls Localizer.Tr with nameof of
 * itself, so the key it looks up is always exactly its own name and the class holds no state of
 * its own. Each read asks the localizer again. The properties are grouped by name prefix, and
 * within a group the numeric suffixes skip values. A suffix therefore says nothing about how many
 * entries a group has or where one sits.
 */
using SytaRio.App.Avalonia.Localization;

namespace SytaRio.App.Avalonia.Services;

/// <summary>
/// Texts the markup reads through x:Static. Each one is the string table's entry of the same name,
/// in the language active when the view is built (a missing entry shows as its name).
/// </summary>
public static class UiTextCatalog
{
    /// <summary>
    /// The key comes from nameof, so renaming this property also renames the key it asks for. After
    /// a rename, the table entry under the old name is no longer found, and the view shows the new
    /// property name in place of the text. Keep the property name, the string-table entry and the
    /// markup reference identical.
    /// </summary>
    public static string AiAttributionWindow_Text_CAT0001 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0001));
    /// <summary>
    /// The properties are static and raise no change notification. A control that read one of them
    /// keeps that text until the view is built again, even if the active language changes
    /// meanwhile.
    /// </summary>
    public static string AiAttributionWindow_Text_CAT0002 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0002));
    public static string AiAttributionWindow_Text_CAT0003 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0003));
    public static string AiAttributionWindow_Text_CAT0004 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0004));
    public static string AiAttributionWindow_Text_CAT0005 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0005));
    public static string AiAttributionWindow_Text_CAT0006 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0006));
    public static string AiAttributionWindow_Text_CAT0007 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0007));
    public static string AiAttributionWindow_Text_CAT0008 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0008));
    /// <summary>
    /// Each property is expression-bodied with no backing field, so nothing here stores a
    /// translated value; whether the localizer caches results is its own concern.
    /// </summary>
    public static string AiAttributionWindow_Text_CAT0009 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0009));
    public static string AiAttributionWindow_Text_CAT0010 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0010));
    public static string AiAttributionWindow_Text_CAT0011 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0011));
    public static string AiAttributionWindow_Text_CAT0012 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0012));
    public static string AiAttributionWindow_Text_CAT0013 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0013));
    public static string AiAttributionWindow_Text_CAT0014 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0014));
    public static string AiAttributionWindow_Text_CAT0015 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0015));
    public static string AiAttributionWindow_Text_CAT0016 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0016));
    public static string AiAttributionWindow_Text_CAT0017 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0017));
    public static string AiAttributionWindow_Text_CAT0018 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0018));
    public static string AiAttributionWindow_Text_CAT0019 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0019));
    public static string AiAttributionWindow_Text_CAT0020 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0020));
    public static string AiAttributionWindow_Text_CAT0021 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0021));
    public static string AiAttributionWindow_Text_CAT0022 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0022));
    public static string AiAttributionWindow_Text_CAT0023 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0023));
    public static string AiAttributionWindow_Text_CAT0024 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0024));
    public static string AiAttributionWindow_Text_CAT0025 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0025));
    public static string AiAttributionWindow_Text_CAT0026 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0026));
    public static string AiAttributionWindow_Text_CAT0027 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0027));
    public static string AiAttributionWindow_Text_CAT0028 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0028));
    public static string AiAttributionWindow_Text_CAT0029 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0029));
    public static string AiAttributionWindow_Text_CAT0030 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0030));
    public static string AiAttributionWindow_Text_CAT0031 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0031));
    public static string AiAttributionWindow_Text_CAT0032 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0032));
    public static string AiAttributionWindow_Text_CAT0033 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0033));
    public static string AiAttributionWindow_Text_CAT0034 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0034));
    public static string AiAttributionWindow_Text_CAT0035 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0035));
    public static string AiAttributionWindow_Text_CAT0036 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0036));
    /// <summary>
    /// The suffix goes from 0036 straight to 0038 here. Any unused suffix can be taken by a new
    /// entry, provided the same full name is added to the string table.
    /// </summary>
    public static string AiAttributionWindow_Text_CAT0038 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0038));
    public static string AiAttributionWindow_Text_CAT0039 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0039));
    public static string AiAttributionWindow_Text_CAT0040 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0040));
    public static string AiAttributionWindow_Text_CAT0041 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0041));
    public static string AiAttributionWindow_Text_CAT0042 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0042));
    public static string AiAttributionWindow_Text_CAT0043 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0043));
    public static string AiAttributionWindow_Text_CAT0044 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0044));
    public static string AiAttributionWindow_Text_CAT0045 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0045));
    public static string AiAttributionWindow_Text_CAT0046 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0046));
    public static string AiAttributionWindow_Text_CAT0047 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0047));
    public static string AiAttributionWindow_Text_CAT0048 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0048));
    public static string AiAttributionWindow_Text_CAT0049 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0049));
    public static string AiAttributionWindow_Text_CAT0050 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0050));
    public static string AiAttributionWindow_Text_CAT0051 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0051));
    public static string AiAttributionWindow_Text_CAT0052 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0052));
    public static string AiAttributionWindow_Text_CAT0053 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0053));
    public static string AiAttributionWindow_Text_CAT0054 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0054));
    public static string AiAttributionWindow_Text_CAT0055 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0055));
    public static string AiAttributionWindow_Text_CAT0056 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0056));
    public static string AiAttributionWindow_Text_CAT0057 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0057));
    public static string AiAttributionWindow_Text_CAT0058 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0058));
    public static string AiAttributionWindow_Text_CAT0059 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0059));
    public static string AiAttributionWindow_Text_CAT0060 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0060));
    /// <summary>
    /// The group continues with 0076 and 0085 after 0060. Ordering by suffix is only a convention
    /// for reading; lookups go by full name, so the order of the lines has no effect.
    /// </summary>
    public static string AiAttributionWindow_Text_CAT0076 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0076));
    public static string AiAttributionWindow_Text_CAT0085 => Localizer.Tr(nameof(AiAttributionWindow_Text_CAT0085));
    /// <summary>
    /// A second prefix starts here. Equal suffixes under different prefixes never clash, because
    /// the whole property name is the key. For example, AiMetadataTabs_Text_CAT0001 and
    /// AiAttributionWindow_Text_CAT0001 look up two separate entries.
    /// </summary>
    public static string AiMetadataTabs_Text_CAT0001 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0001));
    public static string AiMetadataTabs_Text_CAT0002 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0002));
    public static string AiMetadataTabs_Text_CAT0004 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0004));
    public static string AiMetadataTabs_Text_CAT0005 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0005));
    public static string AiMetadataTabs_Text_CAT0006 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0006));
    public static string AiMetadataTabs_Text_CAT0007 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0007));
    public static string AiMetadataTabs_Text_CAT0008 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0008));
    public static string AiMetadataTabs_Text_CAT0009 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0009));
    public static string AiMetadataTabs_Text_CAT0010 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0010));
    public static string AiMetadataTabs_Text_CAT0011 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0011));
    public static string AiMetadataTabs_Text_CAT0012 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0012));
    /// <summary>
    /// The suffix skips 0013 in this group, and later jumps from 0019 to 0037, 0069 and 0075; each
    /// remains an independent key.
    /// </summary>
    public static string AiMetadataTabs_Text_CAT0014 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0014));
    public static string AiMetadataTabs_Text_CAT0015 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0015));
    public static string AiMetadataTabs_Text_CAT0016 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0016));
    public static string AiMetadataTabs_Text_CAT0017 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0017));
    public static string AiMetadataTabs_Text_CAT0018 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0018));
    public static string AiMetadataTabs_Text_CAT0019 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0019));
    /// <summary>
    /// Two groups may both use a suffix such as 0037 or 0076 without sharing text. Give each group
    /// its own table entry even when the wording matches.
    /// </summary>
    public static string AiMetadataTabs_Text_CAT0037 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0037));
    public static string AiMetadataTabs_Text_CAT0069 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0069));
    public static string AiMetadataTabs_Text_CAT0075 => Localizer.Tr(nameof(AiMetadataTabs_Text_CAT0075));
    /// <summary>
    /// The third and last prefix starts here, with suffixes 0001 to 0007 in unbroken order.
    /// </summary>
    public static string AttributionPreviousMetadata_Text_CAT0001 => Localizer.Tr(nameof(AttributionPreviousMetadata_Text_CAT0001));
    public static string AttributionPreviousMetadata_Text_CAT0002 => Localizer.Tr(nameof(AttributionPreviousMetadata_Text_CAT0002));
    public static string AttributionPreviousMetadata_Text_CAT0003 => Localizer.Tr(nameof(AttributionPreviousMetadata_Text_CAT0003));
    public static string AttributionPreviousMetadata_Text_CAT0004 => Localizer.Tr(nameof(AttributionPreviousMetadata_Text_CAT0004));
    public static string AttributionPreviousMetadata_Text_CAT0005 => Localizer.Tr(nameof(AttributionPreviousMetadata_Text_CAT0005));
    public static string AttributionPreviousMetadata_Text_CAT0006 => Localizer.Tr(nameof(AttributionPreviousMetadata_Text_CAT0006));
    /// <summary>
    /// A new entry should copy this pattern of passing nameof of the property itself. A literal
    /// string key would let the property name and the looked-up key drift apart without any
    /// compile-time error.
    /// </summary>
    public static string AttributionPreviousMetadata_Text_CAT0007 => Localizer.Tr(nameof(AttributionPreviousMetadata_Text_CAT0007));
}
