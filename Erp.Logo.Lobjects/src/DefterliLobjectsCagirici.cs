using Microsoft.Extensions.Logging;

namespace Erp.Logo.Lobjects;

/// <summary>
/// <see cref="ILobjectsCagirici"/> dekoratörü — yazmalar için <b>yazma defteri</b>.
/// </summary>
/// <remarks>
/// <para>
/// Her yazma çağrılmadan <b>önce</b> deftere kaydedilir; dönüşte sonucuyla kapatılır.
/// Yanıt kaybolursa işlem Logo'da olmuş olabilir; kör yeniden deneme çift kayıt demektir.
/// </para>
/// <para>
/// Çağıran bir anahtar verdiyse (<see cref="LogoYazmaKapsami.Anahtar"/>) defter anahtarı istek
/// gövdesinden türetilir; defterde aynı anahtarla bir kayıt varsa Logo'ya hiç gidilmeden
/// <see cref="LogoYazmaTekrari"/> fırlatılır. Anahtar yoksa ve defter açılamazsa yazma
/// kayıtsız sürer (uyarı günlüğüne yazılır).
/// </para>
/// <para>
/// Okumalar defterlenmez (<see cref="LobjectsOturumYoneticisi.YazmaMi"/>).
/// </para>
/// </remarks>
public sealed class DefterliLobjectsCagirici : ILobjectsCagirici, System.IAsyncDisposable
{
    /// <summary>
    /// Inner caller that does the real work. Reads pass straight to it, and writes are journaled
    /// around it.
    /// </summary>
    private readonly ILobjectsCagirici _ic;
    private readonly ILogoYazmaDefteri _defter;
    private readonly string _kaynak;
    private readonly ILogger<DefterliLobjectsCagirici> _log;
    private readonly Func<string?>? _kullanici;

    public DefterliLobjectsCagirici(ILobjectsCagirici ic, ILogoYazmaDefteri defter, string kaynak,
        ILogger<DefterliLobjectsCagirici> log, Func<string?>? kullanici = null) =>
        (_ic, _defter, _kaynak, _log, _kullanici) = (ic, defter, kaynak, log, kullanici);

    /// <summary>
    /// Only writes are journaled. A caller-supplied key makes a retried write with the same body
    /// find the existing record instead of posting again.
    /// </summary>
    public async Task<System.Text.Json.JsonElement> CagirAsync(
        LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(a);

        // Okumalar: defter yok.
        if (!LobjectsOturumYoneticisi.YazmaMi(metod))
            return await _ic.CagirAsync(a, metod, prm, ct);

        // Çağıran anahtar verdiyse defter anahtarı gövdeden türer; yoksa her çağrı benzersizdir.
        string? acarAnahtar = LogoYazmaKapsami.Anahtar;
        bool acar = acarAnahtar is not null;
        // Same key, method, company and body give the same journal key. Without a caller key a
        // fresh GUID makes every call distinct, so nothing is deduplicated.
        string anahtar = LogoYazmaAnahtari.Uret(_kaynak, acarAnahtar ?? "", metod,
            acar ? LogoYazmaAnahtari.GovdeHash(metod, a.Firma, prm) : System.Guid.NewGuid().ToString("N"));
        var istek = new LogoYazmaIstegi(anahtar, _kaynak, acarAnahtar ?? "", metod,
            LogoKanallari.Normal(a.Kanal), a.Firma, _kullanici?.Invoke());

        // Stays null when the journal could not be opened for a keyless write. Then the call runs
        // without a record and is never closed.
        long? id = null;
        if (acar)
        {
            // Bu anahtarla kayıtlı bir yazma varken ikinci yazma yapılmaz:
            // çağıran "bu yazma kayıtlı, kayda bakın" hatasını alır.
            LogoYazmaKaydi? mevcut = await _defter.BulAsync(anahtar, ct);
            if (mevcut is not null)
                throw new LogoYazmaTekrari(mevcut);

            // With a caller key, a failure to open the journal propagates. Writing without a
            // record would lose the duplicate guard.
            id = await _defter.BaslatAsync(istek, ct);
        }
        else
        {
            // Keyless writes tolerate a journal failure, but cancellation still propagates so a
            // cancelled call never reaches the server.
            try { id = await _defter.BaslatAsync(istek, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Logo yazma defteri açılamadı ({Metod}) — yazma kayıtsız sürüyor.", metod);
            }
        }

        System.Text.Json.JsonElement sonuc;
        try
        {
            sonuc = await _ic.CagirAsync(a, metod, prm, ct);
        }
        catch (Exception ex)
        {
            // The failure is recorded as rejected or uncertain before rethrowing, so the journal
            // never stays pending after a failed call.
            if (id is { } i)
                await KapatAsync(i, Siniflandir(ex), null, ex.Message);
            throw;
        }

        // The final state is derived from the method name, and the record number is taken from the
        // response when one is found.
        if (id is { } j)
            await KapatAsync(j, LogoYazmaDurumlari.Metottan(metod), KayitNo(sonuc), null);
        return sonuc;
    }

    /// <summary>
    /// Hatanın anlamı → defter durumu. Ağ/süre aşımı/iptal/G-Ç hataları ve worker'ın
    /// yenilenmesini gerektiren hatalar <b>belirsiz</b>dir (işlem olmuş olabilir —
    /// yeniden basmak çift kayıt üretir); geri kalanlar reddedilmiş sayılır.
    /// </summary>
    public static LogoYazmaDurumu Siniflandir(Exception ex) => ex switch
    {
        LogoYazmaReddi => LogoYazmaDurumu.KaliciHata,
        LobjectsHatasi h when h.WorkerYenilenmeli => LogoYazmaDurumu.GeciciHata,
        LobjectsHatasi => LogoYazmaDurumu.KaliciHata,
        System.Net.Http.HttpRequestException or System.TimeoutException
            or OperationCanceledException or System.IO.IOException => LogoYazmaDurumu.GeciciHata,
        _ => LogoYazmaDurumu.KaliciHata,      // geri kalan mutlak hatadır
    };

    /// <summary>
    /// Dönüşten kayıt numarası türet: sırayla <c>Number</c>/<c>ficheNo</c>/<c>code</c>/
    /// <c>LogicalRef</c>/<c>ref</c>/<c>id</c> adaylarından ilk boş olmayan metin ya da sayı.
    /// </summary>
    public static string? KayitNo(System.Text.Json.JsonElement sonuc)
    {
        // A non-object response, such as an array or a scalar, yields no record number.
        if (sonuc.ValueKind != System.Text.Json.JsonValueKind.Object)
            return null;
        // Order sets priority: for a response with both "Number" and "id", "Number" wins. Case
        // variants are listed because the property lookup is case-sensitive.
        foreach (var aday in new[] { "Number", "ficheNo", "ficheno", "code", "LogicalRef", "logicalref", "LOGICALREF", "ref", "id" })
        {
            if (!sonuc.TryGetProperty(aday, out var v))
                continue;
            string? s = v.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => v.GetString(),
                System.Text.Json.JsonValueKind.Number => v.GetRawText(),
                _ => null,
            };
            // A blank string or a property of another type falls through to the next candidate.
            if (!string.IsNullOrWhiteSpace(s))
                return s;
        }
        return null;
    }

    private async Task KapatAsync(long id, LogoYazmaDurumu durum, string? no, string? hata)
    {
        // Kapatma CancellationToken.None ile yapılır: iptal edilmiş bir CT ile kapanmayan
        // kayıt Beklemede kalır ve Logo'da belki olmuş bir yazma gibi görünür.
        try { await _defter.TamamlaAsync(id, durum, no, hata, CancellationToken.None); }
        catch (Exception ex)
        {
            // A failed close is only logged. The write itself already succeeded or failed, and
            // that outcome must reach the caller unchanged.
            _log.LogWarning(ex, "Logo yazma defteri kapatılamadı (#{Id}, {Durum}).", id, durum);
        }
    }

    /// <summary>
    /// Disposes the inner caller only if it is async-disposable. Otherwise this is a no-op.
    /// </summary>
    public System.Threading.Tasks.ValueTask DisposeAsync() =>
        _ic is System.IAsyncDisposable iad ? iad.DisposeAsync() : default;
}
