/*
 * Stores run records in a SQL Server table named from the prefix. BaslatAsync inserts a row with
 * the start fields. BitirAsync later updates that same Id with the end time, status, texts, e-mail
 * outcome and values as JSON, so it affects no row unless BaslatAsync ran first. Every read uses
 * the shared column list and maps rows through Esle.
 */
using System.Data;
using System.Text.Json;
using Erp.Ajan.Isler;
using Erp.Ajan.Veri;
using Microsoft.Data.SqlClient;

namespace Erp.Ajan.Calisma;

/// <summary>SQL Server üzerinde çalışma kaydı.</summary>
public sealed class SqlCalismaDeposu : ICalismaDeposu
{
    private readonly AjanSql _sql;
    private readonly AjanSecenekleri _s;

    public SqlCalismaDeposu(AjanSql sql, AjanSecenekleri s)
    {
        _sql = sql;
        _s = s;
    }

    private string T => $"dbo.{_s.TabloOneki}_Calisma";

    public Task BaslatAsync(CalismaKaydi k, CancellationToken ct = default) => _sql.CalistirAsync(
        $"INSERT INTO {T} (Id, IsKodu, Tetik, Kullanici, Baslangic, Durum, ArsivKlasoru) VALUES (@id, @is, @t, @u, @b, @d, @a)",
        ct, ("@id", k.Id), ("@is", k.IsKodu), ("@t", k.Tetik.ToString()), ("@u", k.Kullanici),
        ("@b", k.Baslangic), ("@d", k.Durum), ("@a", k.ArsivKlasoru));

    public Task BitirAsync(CalismaKaydi k, CancellationToken ct = default) => _sql.CalistirAsync(
        $"UPDATE {T} SET Bitis = @bt, Durum = @d, Ozet = @o, Hata = @h, EpostaDurumu = @ed, EpostaHata = @eh, Degerler = @dg WHERE Id = @id",
        ct, ("@id", k.Id), ("@bt", k.Bitis), ("@d", k.Durum), ("@o", Kes(k.Ozet, 2000)), ("@h", Kes(k.Hata, 4000)),
        ("@ed", k.EpostaDurumu), ("@eh", Kes(k.EpostaHata, 2000)),
        ("@dg", k.Degerler is null ? null : JsonSerializer.Serialize(k.Degerler)));

    /// <summary>
    /// This column order must match the ordinals Esle reads: Id at 0, IsKodu at 1, Tetik at 2,
    /// Baslangic at 4 and Durum at 6.
    /// </summary>
    private const string Kolonlar = "Id, IsKodu, Tetik, Kullanici, Baslangic, Bitis, Durum, Ozet, Hata, EpostaDurumu, EpostaHata, ArsivKlasoru, Degerler";

    public async Task<IReadOnlyList<CalismaKaydi>> SonAsync(string? isKodu, int adet, CancellationToken ct = default) =>
        await _sql.SorguAsync($@"SELECT TOP (@n) {Kolonlar} FROM {T} WHERE (@is IS NULL OR IsKodu = @is) ORDER BY Baslangic DESC",
            Esle, ct, ("@n", Math.Clamp(adet, 1, 100_000)), ("@is", isKodu));

    public async Task<CalismaKaydi?> GetirAsync(Guid id, CancellationToken ct = default) =>
        (await _sql.SorguAsync($"SELECT {Kolonlar} FROM {T} WHERE Id = @id", Esle, ct, ("@id", id))).FirstOrDefault();

    public async Task<CalismaKaydi?> OncekiAsync(string isKodu, DateTimeOffset once, CancellationToken ct = default) =>
        (await _sql.SorguAsync($@"SELECT TOP (1) {Kolonlar} FROM {T}
WHERE IsKodu = @is AND Baslangic < @o AND Durum IN (N'Basarili', N'Uyari') ORDER BY Baslangic DESC",
            Esle, ct, ("@is", isKodu), ("@o", once))).FirstOrDefault();

    /// <summary>
    /// Unknown Tetik text maps to the enum's default value. Baslangic is cast directly, so it must
    /// be a non-null DATETIMEOFFSET. Nullable columns are read by name through the AjanSql helpers,
    /// and Degerler is deserialized from JSON when present.
    /// </summary>
    private static CalismaKaydi Esle(IDataRecord r) => new(
        r.GetGuid(0), r.GetString(1), Enum.TryParse<Tetik>(r.GetString(2), out var tt) ? tt : default,
        AjanSql.Metin(r, "Kullanici"), (DateTimeOffset)r.GetValue(4), AjanSql.Zaman(r, "Bitis"), r.GetString(6),
        AjanSql.Metin(r, "Ozet"), AjanSql.Metin(r, "Hata"), AjanSql.Metin(r, "EpostaDurumu"), AjanSql.Metin(r, "EpostaHata"),
        AjanSql.Metin(r, "ArsivKlasoru"),
        AjanSql.Metin(r, "Degerler") is { } dg ? JsonSerializer.Deserialize<Dictionary<string, string>>(dg) : null);

    /// <summary>
    /// For example, Kes("abcdef", 4) gives "abcd". Null, empty or short strings come back
    /// unchanged.
    /// </summary>
    private static string? Kes(string? s, int n) => s is { Length: > 0 } && s.Length > n ? s[..n] : s;
}
