/*
 * Delivers an EpostaMesaji according to a SmtpProfili. Olustur always builds the MimeKit message
 * first. In folder mode the message is written as a .eml file, to the profile's folder or to
 * "giden-eposta" under the data folder. Otherwise it connects with the MailKit SmtpClient,
 * authenticates only when a user name is set, sends and disconnects.
 */
using System.Globalization;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Erp.Ajan.Eposta;

/// <summary>E-postayı profile göre gönderir: SMTP kipinde sunucuya, klasör kipinde klasöre <c>.eml</c> dosyası olarak yazar.</summary>
public sealed class EpostaGonderici(AjanSecenekleri secenekler) : IEpostaGonderici
{
    public async Task GonderAsync(EpostaMesaji m, SmtpProfili p, CancellationToken ct = default)
    {
        // Checked before anything is built, so neither mode produces a message with no recipient.
        if (m.Alicilar.Count == 0) throw new InvalidOperationException("Alıcı yok.");
        var mime = Olustur(m, p);
        if (p.Kip == GonderimKipi.Klasor)
        {
            var klasor = string.IsNullOrWhiteSpace(p.KlasorYolu)
                ? Path.Combine(secenekler.VeriKlasoruYolu(), "giden-eposta") : p.KlasorYolu;
            Directory.CreateDirectory(klasor);
            // The name is the local time as yyyyMMdd-HHmmss plus the first 8 hex digits of a new
            // GUID; the GUID part keeps two files written in the same second apart.
            var ad = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8] + ".eml";
            await mime.WriteToAsync(Path.Combine(klasor, ad), ct);
            return;
        }

        // These checks apply only in SMTP mode; folder mode accepts an empty sender, and Olustur
        // then uses ajan@localhost.
        if (string.IsNullOrWhiteSpace(p.Sunucu)) throw new InvalidOperationException("SMTP sunucusu boş.");
        if (string.IsNullOrWhiteSpace(p.GonderenAdres)) throw new InvalidOperationException("Gönderen adresi boş.");
        using var smtp = new SmtpClient { Timeout = 30_000 };
        // Any Guvenlik value other than the three named maps to Auto.
        await smtp.ConnectAsync(p.Sunucu, p.Port, p.Guvenlik switch
        {
            SmtpGuvenligi.StartTls => SecureSocketOptions.StartTls,
            SmtpGuvenligi.SslTls => SecureSocketOptions.SslOnConnect,
            SmtpGuvenligi.Yok => SecureSocketOptions.None,
            _ => SecureSocketOptions.Auto,
        }, ct);
        // An empty user name skips authentication; a null password is sent as an empty string.
        if (!string.IsNullOrEmpty(p.KullaniciAdi)) await smtp.AuthenticateAsync(p.KullaniciAdi, p.Parola ?? "", ct);
        await smtp.SendAsync(mime, ct);
        await smtp.DisconnectAsync(true, ct);
    }

    /// <summary>Ayarlar ekranındaki "test gönder" iletisi.</summary>
    public static EpostaMesaji TestMesaji(string urunAdi, IReadOnlyList<string> alicilar) => new(alicilar,
        $"[{urunAdi}] Test e-postası",
        $"<p>Bu ileti <b>{Kontrol.AjanHtml.E(urunAdi)}</b> e-posta ayarlarını denemek için gönderildi.</p>" +
        $"<p style=\"color:#64748b\">{DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)}</p>");

    private static MimeMessage Olustur(EpostaMesaji m, SmtpProfili p)
    {
        var mime = new MimeMessage();
        mime.From.Add(new MailboxAddress(p.GonderenAd ?? "", string.IsNullOrWhiteSpace(p.GonderenAdres) ? "ajan@localhost" : p.GonderenAdres));
        // MailboxAddress.Parse throws on a malformed address, so one bad recipient stops the whole
        // message.
        foreach (var a in m.Alicilar) mime.To.Add(MailboxAddress.Parse(a));
        mime.Subject = m.Konu;
        var govde = new BodyBuilder { HtmlBody = m.Html };
        foreach (var e in m.EklerVeyaBos) govde.Attachments.Add(e.DosyaAdi, e.Icerik, ContentType.Parse(e.IcerikTuru));
        mime.Body = govde.ToMessageBody();
        return mime;
    }
}
