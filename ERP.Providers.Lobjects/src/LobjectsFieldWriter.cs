using ERP.Core.Exceptions;

namespace ERP.Providers.Lobjects;

/// <summary>
/// Bir veri nesnesinin (ya da satırının) alanlarına ad adaylarıyla yazar: önce SQL kolon adı
/// (<c>DBFieldByName</c>), sonra XML adları (<c>FieldByName</c>); <c>preferXml</c> sırayı çevirir.
/// Yazılan alan <c>written</c>'a, yazılamayan isteğe bağlı alan <c>skipped</c>'a eklenir; zorunlu
/// (kimlik) alan yazılamazsa hata fırlatılır.
/// </summary>
internal sealed class LobjectsFieldWriter
{
    private readonly dynamic _fields;
    private readonly List<string> _written;
    private readonly List<string> _skipped;
    private readonly bool _preferXml;

    public LobjectsFieldWriter(object fields, List<string> written, List<string> skipped, bool preferXml = false)
    {
        ArgumentNullException.ThrowIfNull(fields);
        _fields = fields;
        _written = written;
        _skipped = skipped;
        _preferXml = preferXml;
    }

    /// <summary>Alanı yazar; <paramref name="identity"/> true ise yazılamaması hatadır.</summary>
    public void Write(string label, object? value, bool identity, string? sqlName, string[] resolveTable, bool? preferXml = null)
    {
        var tried = new List<string>();
        Exception? last = null;
        foreach (var (name, xml) in Candidates(sqlName, resolveTable, preferXml ?? _preferXml))
        {
            tried.Add(name);
            try
            {
                dynamic field = xml ? _fields.FieldByName(name) : _fields.DBFieldByName(name);
                field.Value = value;
                _written.Add($"{label} = {value} ({name})");
                return;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        if (identity)
            throw new ErpProviderException($"{label} yazilamadi (denenen: {string.Join(", ", tried)}): {last?.Message}", last);
        _skipped.Add($"{label} ({string.Join("/", tried)})");
    }

    /// <summary>SQL kolon adı verilmeyen alan için kısa biçim.</summary>
    public void Write(string label, object? value, bool required, string[] resolveTable, bool? preferXml = null)
        => Write(label, value, required, null, resolveTable, preferXml);

    private static IEnumerable<(string Name, bool Xml)> Candidates(string? sqlName, string[] xmlNames, bool preferXml)
    {
        var sql = string.IsNullOrWhiteSpace(sqlName) ? [] : new[] { (sqlName, false) };
        var xml = xmlNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => (n, true));
        return preferXml ? xml.Concat(sql) : sql.Concat(xml);
    }
}
