using SytaRio.Core.Models;

namespace SytaRio.App.Avalonia.Controls;

/// <summary>Folds the metadata of several files into one document for the multi-selection editor.</summary>
internal static class MetadataAggregationHelper
{
    /// <summary>
    /// Each field (by section and tag key, in first-seen order) keeps its value when every file
    /// holds the same one; otherwise it is marked as having multiple values and shows none. A
    /// field missing from some files counts as differing. It is editable only when it is in every
    /// file.
    /// </summary>
    public static FileMetadataDocument Aggregate(IReadOnlyList<string> paths, IReadOnlyList<FileMetadataDocument> documents)
    {
        return new FileMetadataDocument
        {
            FilePath = paths.Count > 0 ? paths[0] : string.Empty,
            CanWrite = documents.Count > 0 && documents.All(d => d.CanWrite),
            FileFields = AggregateSection(documents, d => d.FileFields),
            ExifFields = AggregateSection(documents, d => d.ExifFields),
            IptcFields = AggregateSection(documents, d => d.IptcFields)
        };
    }

    private static IReadOnlyList<FileMetadataField> AggregateSection(
        IReadOnlyList<FileMetadataDocument> documents,
        Func<FileMetadataDocument, IReadOnlyList<FileMetadataField>> section)
    {
        var order = new List<(string Section, string TagKey)>();
        var byKey = new Dictionary<(string Section, string TagKey), List<FileMetadataField>>();
        foreach (var document in documents)
        {
            foreach (var field in section(document))
            {
                var key = (field.Section, field.TagKey);
                if (!byKey.TryGetValue(key, out var list))
                {
                    byKey[key] = list = new List<FileMetadataField>();
                    order.Add(key);
                }
                list.Add(field);
            }
        }

        return order.Select(key =>
        {
            var fields = byKey[key];
            var first = fields[0];
            var inAll = fields.Count == documents.Count;
            var sameValue = inAll && !fields.Any(f => f.HasMultipleValues)
                            && fields.All(f => string.Equals(f.Value, first.Value, StringComparison.Ordinal));
            var sameStored = inAll && !fields.Any(f => f.StoredValuesDiffer)
                             && fields.All(f => string.Equals(f.StoredValue, first.StoredValue, StringComparison.Ordinal));
            return new FileMetadataField
            {
                Section = first.Section,
                GroupName = first.GroupName,
                TagKey = first.TagKey,
                DisplayName = first.DisplayName,
                Value = sameValue ? first.Value : string.Empty,
                StoredValue = sameStored ? first.StoredValue : null,
                StoredValuesDiffer = !sameStored,
                PlaceholderText = first.PlaceholderText,
                ValueTypeName = first.ValueTypeName,
                IsEditable = inAll && fields.All(f => f.IsEditable),
                HasMultipleValues = !sameValue
            };
        }).ToList();
    }
}
