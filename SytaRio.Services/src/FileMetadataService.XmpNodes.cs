using System.Xml.Linq;
using SytaRio.Core.Interfaces;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// The element that holds a property's fields: its single rdf:Description child when the
    /// property is written as a resource that way, else the property itself.
    /// </summary>
    private static XElement NodeHolder(XElement element)
    {
        var descriptions = element.Elements(RdfNamespace + "Description").ToList();
        return descriptions.Count == 1 && element.Elements().Count() == 1 ? descriptions[0] : element;
    }

    /// <summary>
    /// The node that carries a property's value: a qualified value's rdf:value (followed down to
    /// the depth this app resolves), else the property's holder.
    /// </summary>
    private static XElement ValueNodeOf(XElement element)
    {
        var node = element;
        for (var depth = 0; depth < MaxValueDepth; depth++)
        {
            var holder = NodeHolder(node);
            var value = holder.Element(RdfNamespace + "value");
            if (value is null)
            {
                return holder;
            }

            node = value;
        }

        return NodeHolder(node);
    }

    /// <summary>The rdf:li items of an rdf:Alt, rdf:Bag or rdf:Seq.</summary>
    private static IEnumerable<XElement> ListEntries(XElement container) => container.Elements(RdfListItemName);

    /// <summary>Whether a language alternative's item is the x-default one.</summary>
    private static bool IsDefaultAlternative(XElement item)
    {
        var language = item.Attribute(XmlLangName)?.Value
                       ?? NodeHolder(item).Attribute(XmlLangName)?.Value
                       ?? NodeHolder(item).Element(XmlLangName)?.Value;
        return string.Equals(language?.Trim(), "x-default", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a property is a structure: fields under a resource (rdf:parseType="Resource", an
    /// rdf:Description, or child property elements) with no rdf:value giving it one value.
    /// </summary>
    private static bool IsStructureForm(XElement element)
    {
        var holder = NodeHolder(element);
        if (holder.Element(RdfNamespace + "value") is not null || holder.Attribute(RdfNamespace + "value") is not null)
        {
            return false;
        }

        return string.Equals(element.Attribute(RdfNamespace + "parseType")?.Value, "Resource", StringComparison.Ordinal)
               || !ReferenceEquals(holder, element)
               || holder.Elements().Any(child => child.Name.Namespace != RdfNamespace);
    }

    /// <summary>
    /// Whether a property gives its value more than one way: text beside rdf:value, rdf:value both
    /// as attribute and element, or rdf:value repeated.
    /// </summary>
    private static bool AnyValueSaidTwice(XElement element)
    {
        var holder = NodeHolder(element);
        var valueElements = holder.Elements(RdfNamespace + "value").Count();
        var valueAttribute = holder.Attribute(RdfNamespace + "value") is not null
                             || element.Attribute(RdfNamespace + "value") is not null;
        var ways = valueElements + (valueAttribute ? 1 : 0);
        var ownText = element.Nodes().OfType<XText>().Any(text => !string.IsNullOrWhiteSpace(text.Value));
        return ways > 1 || (ways > 0 && ownText);
    }

    /// <summary>Whether a property holds an rdf:Bag, rdf:Seq or rdf:Alt with at least one item.</summary>
    private static bool HoldsPopulatedList(XElement element)
    {
        var node = ValueNodeOf(element);
        return node.Elements()
            .Where(child => child.Name == RdfBagName || child.Name == RdfSeqName || child.Name == RdfAltName)
            .Any(container => ListEntries(container).Any());
    }

    /// <summary>The non-blank items of an array property in list order; none for a missing or non-array property.</summary>
    private static IReadOnlyList<string> ReadXmpArrayElementValues(XElement? element)
    {
        if (element is null)
        {
            return [];
        }

        var node = ValueNodeOf(element);
        var container = node.Element(RdfBagName) ?? node.Element(RdfSeqName) ?? node.Element(RdfAltName);
        if (container is null)
        {
            return [];
        }

        return ListEntries(container)
            .Select(StrictElementValue)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Refuses to rewrite a property whose container carries what a plain rewrite would lose:
    /// qualifiers, an rdf:value, a resource form, or items with qualifiers (xml:lang on items
    /// is kept when the property is a language alternative).
    /// </summary>
    private static void RefuseQualifiedContainer(XElement? existing, XName propertyName, bool allowLangAltQualifiers)
    {
        if (existing is null)
        {
            return;
        }

        InvalidDataException Refusal() => new(
            $"The XMP property {propertyName.LocalName} is a qualified value in a form this writer cannot change without losing a qualifier; the metadata was not changed.");

        var holder = NodeHolder(existing);
        if (!ReferenceEquals(holder, existing)
            || holder.Element(RdfNamespace + "value") is not null
            || holder.Attribute(RdfNamespace + "value") is not null
            || existing.Attribute(RdfNamespace + "parseType") is not null
            || existing.Attributes().Any(IsValueQualifierAttribute))
        {
            throw Refusal();
        }

        foreach (var container in existing.Elements())
        {
            if (container.Name != RdfBagName && container.Name != RdfSeqName && container.Name != RdfAltName)
            {
                throw Refusal();
            }

            if (container.Attributes().Any(IsValueQualifierAttribute))
            {
                throw Refusal();
            }

            foreach (var item in ListEntries(container))
            {
                if (item.HasElements
                    || item.Attributes().Any(IsValueQualifierAttribute)
                    || (!allowLangAltQualifiers && item.Attributes().Any(attribute => attribute.Name == XmlLangName)))
                {
                    throw Refusal();
                }
            }
        }
    }
}
