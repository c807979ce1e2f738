/*
 * Collects the layout settings that decide how a book paginates and turns them into a cache key.
 * ToStableJson serialises the properties in ordinal name order, and ComputeHash takes the
 * lowercase hex SHA-256 of that JSON. Equal settings give equal keys whatever the declaration
 * order of the properties.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace NxReader.Core.Models;

/// <summary>Everything that decides how a book paginates; its hash keys the pagination cache.</summary>
public sealed class PaginationSignature
{
    /// <summary>
    /// The modifier runs for each type contract, but only object contracts are touched. Their
    /// properties are cleared and re-added sorted by ordinal name, so the output order does not
    /// depend on declaration order or culture.
    /// </summary>
    private static readonly JsonSerializerOptions StableJsonOptions = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    if (info.Kind != JsonTypeInfoKind.Object)
                        return;
                    var sorted = info.Properties.OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
                    info.Properties.Clear();
                    foreach (var property in sorted)
                        info.Properties.Add(property);
                }
            }
        }
    };

    /// <summary>
    /// Strings default to empty rather than null, so an unset one serialises as "" and hashes the
    /// same as an explicit empty value.
    /// </summary>
    public string ReaderMode { get; init; } = "";
    public int IframeWidth { get; init; }
    public int IframeHeight { get; init; }
    public int FontSize { get; init; }
    public string FontFamily { get; init; } = "";
    public double LineHeight { get; init; }
    public int Padding { get; init; }
    public int Columns { get; init; }
    public int ColumnGap { get; init; }
    public double MinColumnWidth { get; init; }
    public string ScrollMode { get; init; } = "";
    public string FontWeight { get; init; } = "";
    public string TextAlign { get; init; } = "";
    public string LetterSpacing { get; init; } = "";
    public string WordSpacing { get; init; } = "";
    public string AnnotationMode { get; init; } = "";
    public string ContentCssHash { get; init; } = "";
    public string ContentVersion { get; init; } = "";

    /// <summary>The signature as JSON with its properties in ordinal order and numbers in invariant form.</summary>
    public string ToStableJson() => JsonSerializer.Serialize(this, StableJsonOptions);

    /// <summary>
    /// Adding, removing or renaming a property, or changing any value, changes the JSON and so the
    /// hash. Pagination cached under an earlier key is then no longer found.
    /// </summary>
    public string ComputeHash() => HashContent(ToStableJson());

    /// <summary>SHA-256 hex of the text; null counts as empty.</summary>
    public static string HashContent(string? content)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content ?? "")));
}
