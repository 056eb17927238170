/*
 * Adds one row per e-mail attempt to the prefixed _Eposta table. The run id may be null.
 * Recipients and error text are cut to 2000 characters, while subject and status are passed
 * unchanged.
 */
using Erp.Ajan.Veri;

namespace Erp.Ajan.Calisma;

/// <summary>Gönderilen e-postaların SQL defteri.</summary>
public sealed class SqlEpostaDefteri : IEpostaDefteri
{
    private readonly AjanSql _sql;
    private readonly AjanSecenekleri _s;

    public SqlEpostaDefteri(AjanSql sql, AjanSecenekleri s)
    {
        _sql = sql;
        _s = s;
    }

    public Task YazAsync(Guid? calismaId, string alicilar, string konu, string durum, string? hata, CancellationToken ct = default) =>
        _sql.CalistirAsync(
            $@"INSERT INTO dbo.{_s.TabloOneki}_Eposta (CalismaId, Alicilar, Konu, Durum, Hata) VALUES (@c, @a, @k, @d, @h)",
            ct, ("@c", calismaId), ("@a", alicilar.Length <= 2000 ? alicilar : alicilar[..2000]), ("@k", konu),
            ("@d", durum), ("@h", hata is { Length: > 2000 } ? hata[..2000] : hata));
}
