using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ERP.Shared.Contracts;

namespace ERP.Providers.Lobjects.Discovery;

/// <summary>
/// Computes a stable fingerprint of the Logo schema the provider discovered: the set of data types,
/// their tables and every field. Form layouts (<c>SPECIAL_CODE</c> blobs) are deliberately excluded — a
/// form redesign is not a field change.
/// </summary>
public static class SchemaFingerprint
{
    /// <param name="providerName">The provider id (e.g. "lobjects") — part of the hash.</param>
    /// <param name="backendVersion">The Logo data version (LG_XXX_BUILD) — part of the hash.</param>
    /// <param name="dataTypes">All discovered data types.</param>
    public static string Compute(string providerName, string backendVersion, IReadOnlyList<LogoDataTypeSchema> dataTypes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);
        ArgumentException.ThrowIfNullOrWhiteSpace(backendVersion);
        ArgumentNullException.ThrowIfNull(dataTypes);

        var canonicalJson = ToCanonicalJson(providerName, backendVersion, dataTypes);
        // Any difference in the canonical text, including provider or version, gives a different
        // 64-character uppercase hex digest.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson));
        return Convert.ToHexString(hash);
    }

    /// <summary>Builds the canonical JSON the hash is computed over (exposed for testing/debugging).</summary>
    internal static string ToCanonicalJson(string providerName, string backendVersion, IReadOnlyList<LogoDataTypeSchema> dataTypes)
    {
        using var stream = new MemoryStream();
        // Compact output, because whitespace would be part of the hashed bytes.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false, SkipValidation = true });

        writer.WriteStartObject();
        writer.WriteString("provider", providerName);
        writer.WriteString("backend_version", backendVersion);

        writer.WritePropertyName("datatypes");
        writer.WriteStartArray();
        // Data types are sorted by number so that discovery order never changes the hash; equal
        // numbers keep their input order.
        foreach (var dt in dataTypes.OrderBy(d => d.DataTypeNumber))
        {
            writer.WriteStartObject();
            writer.WriteNumber("nr", dt.DataTypeNumber);
            // A null table name is written as an empty string, so null and empty hash the same.
            writer.WriteString("table", dt.TableName ?? string.Empty);
            writer.WriteBoolean("ok", dt.DiscoverySucceeded);
            writer.WritePropertyName("fields");
            writer.WriteStartArray();
            WriteFields(writer, dt.Fields);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteFields(Utf8JsonWriter writer, IReadOnlyList<LogoFieldDef> fields)
    {
        // Ordinal ordering keeps field order independent of culture, so the same schema yields the
        // same JSON on every machine.
        foreach (var f in fields.OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("name", f.Name);
            writer.WriteString("kind", f.Kind.ToString());
            // Length is written only when it has a value, so a null length and a missing length
            // hash the same.
            if (f.Length is int len) writer.WriteNumber("len", len);
            writer.WriteBoolean("mand", f.IsMandatory);
            writer.WriteBoolean("coll", f.IsCollection);
            // Children are written only when present; an empty list and a leaf give identical
            // output.
            if (f.Children.Count > 0)
            {
                writer.WritePropertyName("children");
                writer.WriteStartArray();
                WriteFields(writer, f.Children);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
    }
}
