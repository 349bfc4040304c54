/*
 * Turns catalogue XML, from a stream or a string, into a CatalogueDocument without keeping any
 * state. Both public overloads load an XDocument, turn an XmlException into a
 * CatalogueParseException, and pass the document to the private Parse. That method checks for a
 * <Software> root, reads the product from the root's attributes, and reads each direct <Plugin>
 * child together with its <Settings> children. Required attributes go through RequireAttr and
 * RequireVersion, which throw when a value is missing or bad. Optional attributes fall back to
 * null, an empty list or a default value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Melmevo.AutoUpdate.Catalogue;

/// <summary>
/// Pure-function &lt;Software&gt; XML reader. Tolerates missing optional sub-attributes, fails loudly on
/// missing required ones. Empty plugin lists are degenerate but legal.
/// </summary>
public static class XmlCatalogueParser
{
    /// <summary>Parse the catalogue stream into a <see cref="CatalogueDocument"/>.</summary>
    /// <param name="xml">Stream containing the catalogue XML.</param>
    /// <param name="source">Where the catalogue came from (recorded on the returned document).</param>
    /// <exception cref="CatalogueParseException">Catalogue is malformed or has a missing required attribute.</exception>
    public static CatalogueDocument Parse(Stream xml, Uri source)
    {
        if (xml is null) throw new ArgumentNullException(nameof(xml));
        if (source is null) throw new ArgumentNullException(nameof(source));

        XDocument doc;
        // Only XmlException is wrapped, so other errors from reading the stream, such as
        // IOException, reach the caller unchanged.
        try { doc = XDocument.Load(xml, LoadOptions.None); }
        catch (XmlException ex) { throw new CatalogueParseException("Catalogue XML is malformed.", ex); }

        return Parse(doc, source);
    }

    /// <summary>Convenience overload for callers that already have the XML as a string.</summary>
    public static CatalogueDocument Parse(string xml, Uri source)
    {
        if (xml is null) throw new ArgumentNullException(nameof(xml));
        if (source is null) throw new ArgumentNullException(nameof(source));

        XDocument doc;
        try { doc = XDocument.Parse(xml, LoadOptions.None); }
        catch (XmlException ex) { throw new CatalogueParseException("Catalogue XML is malformed.", ex); }

        return Parse(doc, source);
    }

    private static CatalogueDocument Parse(XDocument doc, Uri source)
    {
        var root = doc.Root ?? throw new CatalogueParseException("Catalogue XML has no root element.");
        // The check uses the local name with ordinal case, so <software> is rejected and any
        // namespace on the root is ignored.
        if (!root.Name.LocalName.Equals("Software", StringComparison.Ordinal))
        {
            throw new CatalogueParseException($"Catalogue root must be <Software>, was <{root.Name.LocalName}>.");
        }

        var software = ParseSoftware(root);
        // Only direct children named Plugin with no namespace are read, in document order. A
        // catalogue without plugins gives an empty list and is still accepted.
        var plugins = root.Elements("Plugin").Select(ParsePlugin).ToList();

        return new CatalogueDocument(source, software, plugins);
    }

    /// <summary>
    /// An empty release-notes attribute becomes null, so callers only need to test for null.
    /// </summary>
    private static SoftwareEntry ParseSoftware(XElement el) => new(
        Id: RequireAttr(el, "id"),
        LatestVersion: RequireVersion(el, "LatestVersion"),
        DownloadUrl: RequireAttr(el, "DownloadUrl"),
        PdfHelpPageIds: ParseIdList(OptionalAttr(el, "PdfHelpPageId")),
        OnlineReleaseNotesUrl: EmptyToNull(OptionalAttr(el, "OnlineReleaseNotesUrl")),
        OfflineReleaseNotesFilename: EmptyToNull(OptionalAttr(el, "OfflineReleaseNotesFilename")));

    /// <summary>
    /// PluginNotInInstaller is false when it is absent or cannot be parsed. Each direct
    /// &lt;Settings&gt; child becomes one SettingsEntry, in document order.
    /// </summary>
    private static PluginEntry ParsePlugin(XElement el) => new(
        Id: RequireAttr(el, "id"),
        LatestVersion: RequireVersion(el, "LatestVersion"),
        DownloadUrl: RequireAttr(el, "DownloadUrl"),
        PdfHelpPageIds: ParseIdList(OptionalAttr(el, "PdfHelpPageId")),
        PluginNotInInstaller: ParseBool(OptionalAttr(el, "PluginNotInInstaller"), defaultValue: false),
        Settings: el.Elements("Settings").Select(ParseSettings).ToList());

    /// <summary>
    /// Attribute names are case-sensitive, and here the identifier is 'Id' with a capital I, unlike
    /// 'id' on the product and plugin elements. OrderBy is 0 when it is absent or not an integer.
    /// </summary>
    private static SettingsEntry ParseSettings(XElement el) => new(
        Id: RequireAttr(el, "Id"),
        LatestVersion: RequireVersion(el, "LatestVersion"),
        Title: RequireAttr(el, "Title"),
        DownloadUrl: RequireAttr(el, "DownloadUrl"),
        DoNotOverwrite: ParseBool(OptionalAttr(el, "DoNotOverwrite"), defaultValue: false),
        OrderBy: ParseInt(OptionalAttr(el, "OrderBy"), defaultValue: 0));

    /// <summary>
    /// An attribute present with an empty value counts as missing, but a whitespace-only value is
    /// returned as it is.
    /// </summary>
    private static string RequireAttr(XElement el, string name)
    {
        var value = el.Attribute(name)?.Value;
        if (string.IsNullOrEmpty(value))
        {
            throw new CatalogueParseException($"<{el.Name.LocalName}> is missing required attribute '{name}'.");
        }
        return value;
    }

    private static string? OptionalAttr(XElement el, string name) => el.Attribute(name)?.Value;

    /// <summary>
    /// Version.TryParse needs two to four numeric parts: '2.1.0' parses, while '2' fails and
    /// throws.
    /// </summary>
    private static Version RequireVersion(XElement el, string name)
    {
        var raw = RequireAttr(el, name);
        if (!Version.TryParse(raw, out var version))
        {
            throw new CatalogueParseException($"<{el.Name.LocalName}> attribute '{name}' is not a valid version: '{raw}'.");
        }
        return version;
    }

    /// <summary>
    /// For example ' a, ,b,a ' gives ["a", "b", "a"]: each part is trimmed, empty parts are
    /// dropped, and duplicates and their order are kept.
    /// </summary>
    private static IReadOnlyList<string> ParseIdList(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return Array.Empty<string>();
        }
        return csv.Split(',')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Text such as '1' or 'yes' falls back to defaultValue rather than to true.
    /// </summary>
    private static bool ParseBool(string? raw, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
        // bool.TryParse accepts only "true"/"false" (case-insensitive). Surface a parse failure as a default.
        return bool.TryParse(raw, out var b) ? b : defaultValue;
    }

    private static int ParseInt(string? raw, int defaultValue)
    {
        if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
        // With the invariant culture and NumberStyles.Integer, '-3' parses, but '1,000', '2.5' or
        // a number beyond the int range gives defaultValue.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : defaultValue;
    }

    /// <summary>
    /// Unlike RequireAttr, this keeps a whitespace-only value.
    /// </summary>
    private static string? EmptyToNull(string? s) => string.IsNullOrEmpty(s) ? null : s;
}

/// <summary>Thrown by <see cref="XmlCatalogueParser"/> on any structural failure of the catalogue XML.</summary>
public sealed class CatalogueParseException : Exception
{
    /// <summary>Initialises a <see cref="CatalogueParseException"/>.</summary>
    public CatalogueParseException(string message) : base(message) { }
    /// <summary>Initialises a <see cref="CatalogueParseException"/> wrapping an inner cause.</summary>
    public CatalogueParseException(string message, Exception inner) : base(message, inner) { }
}
