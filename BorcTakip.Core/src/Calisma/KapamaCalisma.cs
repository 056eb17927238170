/*
 * Keeps debt-closing runs (KapamaCalismasi) in one of two stores behind the same interface: a SQL
 * table or an in-memory dictionary. It also defines the environment that supplies Logo settings,
 * candidate rows, a closer, an account reader and a cross-process lock. Each run is stored as a
 * JSON header plus optional JSON data made of the plan, the result and the undo list. Saving with
 * null data keeps whatever data was stored before. GecisAsync changes a run's state only while the
 * stored state still equals the expected one. Both stores serialize with the shared KapamaJson
 * options.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Erp.BorcKapama;
using Erp.Logo.Lobjects;
using BorcTakip.Core.Logo;
using BorcTakip.Core.Tanimlar;


namespace BorcTakip.Core.Calisma;

/// <summary>Bir çalışmanın sonucuna eşlik eden ara değerler.</summary>
public sealed record KapamaCalismaVerisi(
    KapamaPlani Plan,
    SaklanacakSonuc? Sonuc,
    IReadOnlyList<GeriAlmaSonucu>? GeriAlmalar)
{
  /// <summary>
  /// Resolves the stored result against the plan, or returns null when no result has been stored
  /// yet.
  /// </summary>
  public UygulamaSonucu? UygulamaSonucu()
    => Sonuc?.Coz(Plan);
  /// <summary>
  /// Gives the most recent undo entry, or null when the undo list is null or empty.
  /// </summary>
  public GeriAlmaSonucu? SonGeriAlma
    => GeriAlmalar is { Count: > 0 } ? GeriAlmalar[^1] : null;
}

public static class KapamaJson
{
  /// <summary>
  /// Points at the shared definition options, so runs written by either store read back with the
  /// same settings.
  /// </summary>
  public static readonly JsonSerializerOptions Secenek = TanimDeposu.Json;
}

public sealed class SqlKapamaCalismaDeposu(Erp.Ajan.Veri.AjanSql sql) : IKapamaCalismaDeposu
{
  Erp.Ajan.Veri.AjanSql sql = sql;
  /// <summary>
  /// Every query targets the BT-prefixed table, while Semasi creates dbo.{onek}_KapamaCalisma, so
  /// the two refer to the same table when onek is "BT".
  /// </summary>
  static string Tablo => "dbo.BT_KapamaCalisma";

  /// <summary>
  /// Idempotent DDL: the table and both indexes are created only if absent, so repeated calls are
  /// harmless. The (TanimId, Olusturma DESC) index serves the newest-per-definition queries, and
  /// the (Durum, OnaySonTarih) index serves lookups by state.
  /// </summary>
  public static string Semasi(string onek) => $"""
    IF OBJECT_ID(N'dbo.{onek}_KapamaCalisma', N'U') IS NULL
    CREATE TABLE dbo.{onek}_KapamaCalisma (
        Id UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_{onek}_KapamaCalisma PRIMARY KEY,
        TanimId UNIQUEIDENTIFIER NOT NULL,
        Durum TINYINT NOT NULL,
        Olusturma DATETIMEOFFSET NOT NULL,
        OnaySonTarih DATETIMEOFFSET NULL,
        UstBilgi NVARCHAR(MAX) NOT NULL,
        PlanVeri NVARCHAR(MAX) NULL,
        Sonuc NVARCHAR(MAX) NULL,
        GeriAlma NVARCHAR(MAX) NULL);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_{onek}_KapamaCalisma_Tanim')
        CREATE INDEX IX_{onek}_KapamaCalisma_Tanim ON dbo.{onek}_KapamaCalisma (TanimId, Olusturma DESC);
    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_{onek}_KapamaCalisma_Durum')
        CREATE INDEX IX_{onek}_KapamaCalisma_Durum ON dbo.{onek}_KapamaCalisma (Durum, OnaySonTarih);
    """;

  public Task KaydetAsync(KapamaCalismasi c, KapamaCalismaVerisi? veri, CancellationToken ct = default)
  {
    // The whole run goes into UstBilgi as JSON; Durum and OnaySonTarih are also written to their
    // own columns so SQL can filter on them.
    var ust = JsonSerializer.Serialize(c, KapamaJson.Secenek);
    // Upsert: @veri is 1 only when data was passed. On update with null data, the CASE expressions
    // keep the existing PlanVeri, Sonuc and GeriAlma. On insert with null data, those three
    // columns get NULL from JsonYaz.
    return sql.CalistirAsync($"""
      IF EXISTS (SELECT 1 FROM {Tablo} WHERE Id = @id)
          UPDATE {Tablo} SET Durum = @d, OnaySonTarih = @son, UstBilgi = @ust,
              PlanVeri = CASE WHEN @veri = 1 THEN @plan ELSE PlanVeri END,
              Sonuc = CASE WHEN @veri = 1 THEN @sonuc ELSE Sonuc END,
              GeriAlma = CASE WHEN @veri = 1 THEN @geri ELSE GeriAlma END
          WHERE Id = @id
      ELSE
          INSERT {Tablo} (Id, TanimId, Durum, Olusturma, OnaySonTarih, UstBilgi, PlanVeri, Sonuc, GeriAlma)
          VALUES (@id, @tanim, @d, @olus, @son, @ust, @plan, @sonuc, @geri)
      """, ct, [
      ("@id", c.Id), ("@tanim", c.TanimId), ("@d", (byte)c.Durum), ("@olus", c.Olusturma),
      ("@son", c.OnaySonTarih), ("@ust", ust), ("@veri", veri is not null),
      ("@plan", JsonYaz(veri?.Plan)), ("@sonuc", JsonYaz(veri?.Sonuc)), ("@geri", JsonYaz(veri?.GeriAlmalar))]);
  }

  /// <summary>
  /// Returns the deserialized header, or null when no row has this id.
  /// </summary>
  public async Task<KapamaCalismasi?> GetirAsync(Guid id, CancellationToken ct = default)
    => (await sql.SorguAsync($"SELECT UstBilgi FROM {Tablo} WHERE Id = @id", Ust, ct,
        [("@id", id)])).FirstOrDefault();
  /// <summary>
  /// Rows with a NULL PlanVeri are filtered out, so a run saved without data yields null rather
  /// than a record with a null plan; Sonuc and GeriAlma can each be null on their own.
  /// </summary>
  public async Task<KapamaCalismaVerisi?> VeriAsync(Guid id, CancellationToken ct = default)
    => (await sql.SorguAsync($"SELECT PlanVeri, Sonuc, GeriAlma FROM {Tablo} WHERE Id = @id AND PlanVeri IS NOT NULL",
        r => new KapamaCalismaVerisi(
          JsonSerializer.Deserialize<KapamaPlani>(r.GetString(0), KapamaJson.Secenek)!,
          r.IsDBNull(1) ? null : JsonSerializer.Deserialize<SaklanacakSonuc>(r.GetString(1), KapamaJson.Secenek),
          r.IsDBNull(2) ? null : JsonSerializer.Deserialize<List<GeriAlmaSonucu>>(r.GetString(2), KapamaJson.Secenek)),
        ct, [("@id", id)])).FirstOrDefault();

  /// <summary>
  /// adet is clamped to 1..5000, so 0 becomes 1 and 10000 becomes 5000. A null tanimId lists runs
  /// of every definition, newest first.
  /// </summary>
  public async Task<IReadOnlyList<KapamaCalismasi>> ListeAsync(Guid? tanimId, int adet, CancellationToken ct = default)
    => await sql.SorguAsync(
      $"SELECT TOP (@n) UstBilgi FROM {Tablo} WHERE @t IS NULL OR TanimId = @t ORDER BY Olusturma DESC", Ust, ct,
      ("@n", Math.Clamp(adet, 1, 5000)), ("@t", tanimId));

  /// <summary>
  /// Returns runs in the given state oldest first, so callers handle them in creation order.
  /// </summary>
  public async Task<IReadOnlyList<KapamaCalismasi>> DurumdakilerAsync(CalismaDurumu durum, CancellationToken ct = default)
    => await sql.SorguAsync($"SELECT UstBilgi FROM {Tablo} WHERE Durum = @d ORDER BY Olusturma", Ust, ct,
        ("@d", (byte)durum));

  /// <summary>
  /// Newest run of the definition, whatever its state.
  /// </summary>
  public async Task<KapamaCalismasi?>               SonAsync(Guid tanimId, CancellationToken ct = default)
    => (await sql.SorguAsync($"SELECT TOP 1 UstBilgi FROM {Tablo} WHERE TanimId = @t ORDER BY Olusturma DESC",
        Ust, ct, ("@t", tanimId))).FirstOrDefault();

  public async Task<KapamaCalismasi?> SonAsync(Guid tanimId, IReadOnlyCollection<CalismaDurumu> durumlar,
                                               CancellationToken ct = default)
  {
    // An empty collection returns null early, because it would otherwise produce IN (), which is
    // invalid SQL.
    if (durumlar.Count is 0) return null;
    var prm = durumlar.Select((d, i) => ($"@d{i}", (object?)(byte)d)).ToList();
    prm.Add(("@t", tanimId));
    return (await sql.SorguAsync(
      $"SELECT TOP 1 UstBilgi FROM {Tablo} WHERE TanimId = @t AND Durum IN ({string.Join(", ", prm.SkipLast(1).Select(x => x.Item1))}) ORDER BY Olusturma DESC",
      Ust, ct, [.. prm])).FirstOrDefault();
  }

  /// <summary>
  /// Compare-and-set: the WHERE on the old state updates the row only while it is still in
  /// beklenen. A concurrent change or an unknown id affects 0 rows and gives false. The data
  /// columns are left untouched.
  /// </summary>
  public async Task<bool> GecisAsync(KapamaCalismasi yeni, CalismaDurumu beklenen, CancellationToken ct = default)
    => await sql.CalistirAsync($"UPDATE {Tablo} SET Durum = @d, OnaySonTarih = @son, UstBilgi = @ust WHERE Id = @id AND Durum = @eski", ct,
        [("@id", yeni.Id), ("@d", (byte)yeni.Durum), ("@son", yeni.OnaySonTarih),
         ("@ust", JsonSerializer.Serialize(yeni, KapamaJson.Secenek)), ("@eski", (byte)beklenen)]) == 1;

  /// <summary>
  /// Row reader shared by the header queries; it expects UstBilgi in column 0.
  /// </summary>
  static KapamaCalismasi Ust(System.Data.IDataRecord r)
    => JsonSerializer.Deserialize<KapamaCalismasi>(r.GetString(0), KapamaJson.Secenek)!;

  /// <summary>
  /// A null value stays null, so the matching SQL column receives NULL instead of the JSON text
  /// "null".
  /// </summary>
  internal static string? JsonYaz<T>(T? x) where T : class
    => x is null ? null : JsonSerializer.Serialize(x, KapamaJson.Secenek);
}

/// <summary>Kalıcı olmayan, bellekte tutan sürüm.</summary>
public sealed class BellekKapamaCalismaDeposu : IKapamaCalismaDeposu
{
  /// <summary>
  /// Keyed by run id. Each entry holds a header copy and the run's data as a JSON string.
  /// </summary>
  readonly Dictionary<Guid, (KapamaCalismasi Ust, string? Veri)> _d = [];
  readonly Lock _kilit = new();

  public Task KaydetAsync(KapamaCalismasi c, KapamaCalismaVerisi? veri, CancellationToken ct = default)
  {
    lock (_kilit)
    {
      // When no data is passed, the existing data for this id is carried forward, matching the SQL
      // CASE behaviour.
      var es = veri is null && _d.TryGetValue(c.Id, out var v) ? v.Veri : null;
      // The header is round-tripped through JSON so later changes to the caller's object do not
      // alter the stored copy. Data is kept as a string, so each VeriAsync call deserializes a
      // fresh instance.
      _d[c.Id] = (JsonSerializer.Deserialize<KapamaCalismasi>(JsonSerializer.Serialize(c, KapamaJson.Secenek), KapamaJson.Secenek)!,
        veri is null ? es : JsonSerializer.Serialize(veri, KapamaJson.Secenek));
    }
    return Task.CompletedTask;
  }
  public Task<KapamaCalismasi?> GetirAsync(Guid id, CancellationToken ct = default)
  {
    lock (_kilit) return Task.FromResult(_d.TryGetValue(id, out var v) ? v.Ust : null);
  }
  public Task<KapamaCalismaVerisi?> VeriAsync(Guid id, CancellationToken ct = default)
  {
    // Returns null when the id is unknown or the run was only ever saved without data.
    lock (_kilit) return Task.FromResult(_d.TryGetValue(id, out var v) && v.Veri is { } e
      ? JsonSerializer.Deserialize<KapamaCalismaVerisi>(e, KapamaJson.Secenek) : null);
  }
  /// <summary>
  /// Unlike the SQL store, adet is not clamped here; Take with zero or a negative count returns an
  /// empty list.
  /// </summary>
  public Task<IReadOnlyList<KapamaCalismasi>> ListeAsync(Guid? tanimId, int adet, CancellationToken ct = default)
  {
    lock (_kilit) return Task.FromResult<IReadOnlyList<KapamaCalismasi>>(
      _d.Values.Select(x => x.Ust).Where(c => tanimId is null || c.TanimId == tanimId)
        .OrderByDescending(c => c.Olusturma).Take(adet).ToList());
  }
  public Task<IReadOnlyList<KapamaCalismasi>> DurumdakilerAsync(CalismaDurumu durum, CancellationToken ct = default)
  {
    lock (_kilit) return Task.FromResult<IReadOnlyList<KapamaCalismasi>>(
      _d.Values.Select(x => x.Ust).Where(c => c.Durum == durum).OrderBy(c => c.Olusturma).ToList());
  }
  public Task<KapamaCalismasi?> SonAsync(Guid tanimId, CancellationToken ct = default)
  {
    lock (_kilit) return Task.FromResult(_d.Values.Select(x => x.Ust).Where(c => c.TanimId == tanimId)
      .MaxBy(c => c.Olusturma));
  }
  public Task<KapamaCalismasi?> SonAsync(Guid tanimId, IReadOnlyCollection<CalismaDurumu> durumlar,
                                         CancellationToken ct = default)
  {
    lock (_kilit) return Task.FromResult(
      _d.Values.Select(x => x.Ust).Where(c => c.TanimId == tanimId && durumlar.Contains(c.Durum))
       .MaxBy(c => c.Olusturma));
  }

  /// <summary>
  /// Same compare-and-set as the SQL store, done under the lock; the existing data is kept. Here
  /// yeni itself is stored, not a JSON copy as in KaydetAsync.
  /// </summary>
  public Task<bool> GecisAsync(KapamaCalismasi yeni, CalismaDurumu beklenen, CancellationToken ct = default)
  {
    lock (_kilit)
    {
      if (!_d.TryGetValue(yeni.Id, out var o) || o.Ust.Durum != beklenen) return Task.FromResult(false);
      _d[yeni.Id] = (yeni, o.Veri);
      return Task.FromResult(true);
    }
  }
}

/// <summary>
/// Everything a run needs from the Logo side, gathered behind one interface so the in-memory store
/// and a demo environment can stand in for it.
/// </summary>
public interface IKapamaOrtami
{
  Task<LogoAyarlari> LogoAsync(CancellationToken ct);
  Task<IReadOnlyList<PaytransSatiri>> AdaylarAsync(LogoAyarlari logo, KapamaTanimi t, CancellationToken ct);
  IBorcKapatici Kapatici(LogoAyarlari logo, KapamaTanimi t);
  ICariGoruntuOkuyucu Goruntu(LogoAyarlari logo, KapamaTanimi t);
  Task<IAsyncDisposable> KilitAsync(LogoAyarlari logo, KapamaTanimi t, CancellationToken ct);
  /// <summary>
  /// Default implementation lists firms through LogoKesif using the plain SQL connection string.
  /// </summary>
  Task<IReadOnlyList<LogoKesif.Firma>> FirmalarAsync(LogoAyarlari logo, CancellationToken ct)
    => LogoKesif.FirmalarAsync(logo.SqlBaglanti, ct);
  /// <summary>
  /// Defaults to false; an implementation can override it to mark itself as a demo environment.
  /// </summary>
  bool Demo => false;
}

/// <summary>
/// Production environment: settings come from the agent settings, and closing goes through lobjects
/// with a connection built for the definition.
/// </summary>
public sealed class LogoKapamaOrtami(Erp.Ajan.Ayarlar.AjanAyarlari ayarlar, ILobjectsCagirici lobjects) : IKapamaOrtami
{
  Erp.Ajan.Ayarlar.AjanAyarlari ayarlar = ayarlar;
  ILobjectsCagirici lobjects = lobjects;

  public Task<LogoAyarlari> LogoAsync(CancellationToken ct) => LogoAyarlari.OkuAsync(ayarlar, ct);
  /// <summary>
  /// Candidates are read over the read-only connection, filtered by the definition's firm, period
  /// and filter.
  /// </summary>
  public Task<IReadOnlyList<PaytransSatiri>> AdaylarAsync(LogoAyarlari logo, KapamaTanimi t, CancellationToken ct)
    => SqlAdayOkuyucu.OkuAsync(logo.SaltOkurBaglanti(), t.Firma, t.Donem, t.Suzgec(), ct);
  public IBorcKapatici Kapatici(LogoAyarlari logo, KapamaTanimi t)
    => new LobjectsBorcKapatici(lobjects, logo.Baglanti(t));
  public ICariGoruntuOkuyucu Goruntu(LogoAyarlari logo, KapamaTanimi t)
    => new SqlCariGoruntuOkuyucu(logo.SaltOkurBaglanti(), t.Firma, t.Donem);
  /// <summary>
  /// The lock is scoped to firm and period, so two definitions on the same firm and period wait for
  /// each other.
  /// </summary>
  public Task<IAsyncDisposable> KilitAsync(LogoAyarlari logo, KapamaTanimi t, CancellationToken ct)
    => Kilit(logo.SqlBaglanti, t.Firma, t.Donem, ct);

  public static async Task<IAsyncDisposable> Kilit(string baglanti, int firma, int donem, CancellationToken ct)
  {
    return await SurecArasiKilit.AlAsync(baglanti, firma, donem, ct);
  }

  /// <summary>
  /// Exposes the lock name for a given firm and period, the same one SurecArasiKilit uses when
  /// taking the lock.
  /// </summary>
  public static string KilitAdi(int firma, int donem) => SurecArasiKilit.Ad(firma, donem);
}
