/*
 * Reads and writes length-prefixed frames on a stream. Each frame is a Content-Length header, a
 * blank line, then a UTF-8 body. YazAsync writes the header and body and then flushes. OkuAsync
 * reads the header up to the blank line, takes the length from it, and then reads exactly that
 * many body bytes.
 */
using System.Text;

namespace Erp.Logo.Lobjects;

/// <summary>LSP temelli taşıma çerçevesi: <c>Content-Length: N␍␊␍␊</c> + gövde (UTF-8). Satır sonu bir JSON içinde
/// de geçebildiğinden çerçeve sınırı gövde uzunluğudur.</summary>
public static class LobjectsCerceve
{
    /// <summary>
    /// A stream that never sends the blank line fails once the header passes 1024 bytes, instead of
    /// growing the buffer without limit.
    /// </summary>
    private const int BaslikSiniri = 1024;

    public static async Task YazAsync(Stream s, string json, CancellationToken ct)
    {
        var govde = Encoding.UTF8.GetBytes(json);
        // The length is the UTF-8 byte count, not the character count. For example, "ş" counts as
        // 2.
        var baslik = Encoding.ASCII.GetBytes(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Content-Length: {govde.Length}\r\n\r\n"));
        await s.WriteAsync(baslik, ct);
        await s.WriteAsync(govde, ct);
        await s.FlushAsync(ct);
    }

    /// <summary>Bir çerçeve okur; akış kapandıysa null.</summary>
    public static async Task<string?> OkuAsync(Stream s, CancellationToken ct)
    {
        var baslik = new List<byte>(64);
        var tek = new byte[1];
        while (true)
        {
            // Reading one byte at a time means no body bytes are taken while looking for the
            // header end. If the stream ends before the header is complete, the result is null.
            if (await s.ReadAsync(tek, ct) == 0) return null;
            baslik.Add(tek[0]);
            if (baslik.Count > BaslikSiniri) throw new InvalidDataException("LObjects çerçeve başlığı çok uzun.");
            if (baslik.Count >= 4 && baslik[^4] == '\r' && baslik[^3] == '\n' && baslik[^2] == '\r' && baslik[^1] == '\n') break;
        }
        int uzunluk = -1;
        foreach (var h in Encoding.ASCII.GetString([.. baslik]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            int i = h.IndexOf(':');
            // NumberStyles.None rejects signs, so "-5" leaves uzunluk at -1. If there are several
            // Content-Length lines, the last valid one is used.
            if (i > 0 && h[..i].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                      && int.TryParse(h[(i + 1)..].Trim(), System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out var n))
                uzunluk = n;
        }
        if (uzunluk < 0) throw new InvalidDataException("LObjects çerçevesinde Content-Length yok.");
        // An empty body is treated the same as a closed stream.
        if (uzunluk == 0) return null;
        var govde = new byte[uzunluk];
        // This throws if the stream ends partway through the body.
        await s.ReadExactlyAsync(govde, ct);
        return Encoding.UTF8.GetString(govde);
    }
}
