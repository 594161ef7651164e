/*
 * Converts between legacy XML text data and key-value pairs for timeline entities. Reading parses
 * the XML root, skips empty and IsOvernightActivity elements, turns a numeric RelatedActivityId
 * into an int and camel-cases element names. Writing goes the other way: it Pascal-cases keys into
 * child elements under a root named from a schema prefix plus the entity type. The two public
 * writers share one private builder, and the schema-to-prefix table decides whether that builder
 * produces anything.
 */
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// This is an iterator, so parsing happens on the first enumeration, and malformed XML throws
    /// at that point rather than at the call.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string? textData)
    {
        // Strip UTF8 BOM.
        if (!string.IsNullOrEmpty(textData) && textData[0] == 0xFEFF)
        {
            textData = textData.Substring(1);
        }

        // Null or empty text, including text that held only a BOM, yields no values.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
        {
            yield break;
        }

        foreach (var element in root.Elements())
        {
            // IsEmpty is true only for elements written without content, such as <Notes />, so
            // <Notes></Notes> still yields an empty string.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }

            // For example, RelatedActivityId with text 42 yields the int 42, while text abc stays
            // the string "abc"; every other element yields its text as a string.
            var value = element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out int id)
                ? (object) id
                : element.Value;

            yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject other) =>
        GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject other) =>
        GetTextData(schemaName, entityTypeName, null, null, other);

    private static string? GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string? notes, ExpandoObject? other)
    {
        // Nothing is written when there are no other entries, no related id and null notes;
        // empty-string notes still produce an element.
        if (!(other?.Any() ?? false) && !relatedActivityId.HasValue && notes == null)
        {
            return null;
        }

        // We don't expect other known or unknown schema names, thus if this fails we need to make code changes.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            // An unknown schema gives null here instead of reaching the exception in
            // GetTextDataRootName.
            return null;
        }

        var entries = other ?? Enumerable.Empty<KeyValuePair<string, object>>();
        if (relatedActivityId.HasValue)
        {
            // Entries keep this order: the other values first, then RelatedActivityId, then Notes.
            entries = entries.Append(new KeyValuePair<string, object>("RelatedActivityId", relatedActivityId.Value));
        }

        if (notes != null)
        {
            entries = entries.Append(new KeyValuePair<string, object>("Notes", notes));
        }

        // Each key becomes an XML element name, so a key that is not a valid XML name throws here.
        var children = entries.Select(a => new XElement(a.Key.ToPascalCase(), a.Value)).ToArray();
        if (!children.Any())
        {
            return null;
        }

        var name = GetTextDataRootName(schemaName, entityTypeName);

        // For example, a Tag schema with entity type Group gives
        // <TagGroupTextData>…</TagGroupTextData> on one line without indentation.
        return new XElement(name, children).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        string? prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);

        if (prefix == null)
        {
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        }

        return prefix + entityTypeName + "TextData";
    }

    /// <summary>
    /// This table maps each supported change-log schema type name to the prefix used in text data
    /// root element names.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" },
    };
}
