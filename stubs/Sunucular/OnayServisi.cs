// Stand-in: 006 ErpOnayIstemcisi'nin konuştuğu dış onay servisi (LogoSurec). Yalnız istemcinin çağırdığı yolları
// yanıtlar (GET /api/bilgi, POST /api/surecler, GET /api/surecler/{id}, POST /api/surecler/{id}/iptal; başlıklar
// X-Erp-Onay-Urun ve X-Erp-Onay-Anahtar), süreçleri bellekte tutar. Bir deneme süreci
// POST /api/surecler/{id}/onayla ya da /reddet ile sonuçlandırır; servis de imzalı webhook'u uygulamanın
// {OnayServisi:UygulamaAdresi}/api/onay/webhook adresine gönderir.
// Ayarlar: OnayServisi:Urun (varsayılan "borctakip"), OnayServisi:Anahtar (boşsa boş olmayan her anahtar geçer),
// OnayServisi:WebhookSirri, OnayServisi:UygulamaAdresi (varsayılan http://127.0.0.1:5000).
namespace Sunucular;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Onay servisinin bellekte süreç tutan yerine geçeni.</summary>
public static class OnayServisi
{
    /// <summary>Servisin tanıdığı tek şablon: BorcTakip'in kapama onayı.</summary>
    public const string Sablon = "dis.borctakip.kapama";

    private static readonly HttpClient Webhook = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Bir onay süreci; JSON'u istemcinin SurecDurumu'yla aynı adlarla yazılır.</summary>
    private sealed record Surec
    {
        public int SurecId { get; init; }
        public string SablonKodu { get; init; } = "";
        public string Urun { get; init; } = "";
        [JsonIgnore] public string DisKayitTuru { get; init; } = "";
        public string DisKayitNo { get; init; } = "";
        public string Durum { get; set; } = "devam";
        public string? BekleyenAdim { get; set; } = "onay";
        public string? BekleyenAdimAd { get; set; } = "Yönetici onayı";
        public string[] Atananlar { get; init; } = [];
        public DateTime BaslamaUtc { get; init; } = DateTime.UtcNow;
        public DateTime? BitisUtc { get; set; }
        public string? SurecUrl { get; init; }
        public bool Yeni { get; init; }
        [JsonIgnore] public string? SonYorum { get; set; }
        [JsonIgnore] public string? SonIslemYapan { get; set; }
    }

    public static void MapOnayServisi(this WebApplication app)
    {
        var ayar = app.Configuration.GetSection("OnayServisi");
        string urun = ayar["Urun"] ?? "borctakip";
        string? anahtar = ayar["Anahtar"];
        string webhookSirri = ayar["WebhookSirri"] ?? "";
        string webhookAdresi = (ayar["UygulamaAdresi"] ?? "http://127.0.0.1:5000").TrimEnd('/') + "/api/onay/webhook";
        var surecler = new Dictionary<int, Surec>();
        int sonId = 0, sonTeslim = 0;

        IResult Hata(int kod, string hata) => Results.Json(new { hata }, statusCode: kod);
        bool Yetkili(HttpRequest r) => r.Headers["X-Erp-Onay-Urun"] == urun
            && r.Headers["X-Erp-Onay-Anahtar"].ToString() is { Length: > 0 } a && (string.IsNullOrEmpty(anahtar) || a == anahtar);

        app.MapGet("/api/bilgi", (HttpRequest r) =>
            Yetkili(r) ? Results.Json(new { urun, sablonlar = new[] { Sablon } }) : Hata(401, "ürün ya da anahtar geçersiz"));

        app.MapPost("/api/surecler", async (HttpRequest r) =>
        {
            if (!Yetkili(r)) return Hata(401, "ürün ya da anahtar geçersiz");
            JsonElement g;
            try { g = (await JsonDocument.ParseAsync(r.Body)).RootElement; }
            catch (JsonException) { return Hata(400, "gövde JSON değil"); }
            string Oku(string ad) => g.ValueKind == JsonValueKind.Object && g.TryGetProperty(ad, out var d)
                && d.ValueKind == JsonValueKind.String ? d.GetString()! : "";
            var (tur, no, tip) = (Oku("disKayitTuru"), Oku("disKayitNo"), Oku("surecTipi"));
            if (tip != Sablon) return Hata(400, $"şablon bulunamadı: {tip}");
            if (no.Length == 0) return Hata(400, "disKayitNo zorunlu");
            lock (surecler)
            {
                // Aynı dış kayıt için sürmekte olan süreç varsa yenisi açılmaz, o döner.
                var suren = surecler.Values.FirstOrDefault(s => s.Durum == "devam" && s.DisKayitTuru == tur && s.DisKayitNo == no);
                if (suren is not null) return Results.Json(suren);
                var s = new Surec { SurecId = ++sonId, SablonKodu = tip, Urun = urun, DisKayitTuru = tur, DisKayitNo = no };
                surecler[s.SurecId] = s;
                return Results.Json(s with { Yeni = true }, statusCode: 201);
            }
        });

        app.MapGet("/api/surecler/{id:int}", (int id, HttpRequest r) =>
        {
            if (!Yetkili(r)) return Hata(401, "ürün ya da anahtar geçersiz");
            lock (surecler) return surecler.TryGetValue(id, out var s) ? Results.Json(s) : Hata(404, $"süreç #{id} yok");
        });

        app.MapPost("/api/surecler/{id:int}/iptal", async (int id, HttpRequest r) =>
        {
            if (!Yetkili(r)) return Hata(401, "ürün ya da anahtar geçersiz");
            string? gerekce = null;
            try { gerekce = (await JsonDocument.ParseAsync(r.Body)).RootElement.GetProperty("gerekce").GetString(); }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
            lock (surecler)
            {
                if (!surecler.TryGetValue(id, out var s)) return Hata(404, $"süreç #{id} yok");
                if (s.Durum != "devam") return Hata(409, $"süreç #{id} sonuçlanmış ({s.Durum})");
                Bitir(s, "iptal", null, gerekce);
                return Results.Json(s);
            }
        });

        // Denemenin karar yolu: servisin arayüzünde onaylayan/reddeden kişinin yerine geçer. Gövde isteğe bağlı: {kim, yorum}.
        app.MapPost("/api/surecler/{id:int}/{karar:regex(^(onayla|reddet)$)}", async (int id, string karar, HttpRequest r) =>
        {
            string? kim = null, yorum = null;
            try
            {
                var g = (await JsonDocument.ParseAsync(r.Body)).RootElement;
                if (g.TryGetProperty("kim", out var k)) kim = k.GetString();
                if (g.TryGetProperty("yorum", out var y)) yorum = y.GetString();
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { }
            string govde;
            lock (surecler)
            {
                if (!surecler.TryGetValue(id, out var s)) return Hata(404, $"süreç #{id} yok");
                if (s.Durum != "devam") return Hata(409, $"süreç #{id} sonuçlanmış ({s.Durum})");
                var durum = karar == "onayla" ? "onaylandi" : "reddedildi";
                Bitir(s, durum, kim ?? "deneme", yorum);
                govde = JsonSerializer.Serialize(new
                {
                    teslimId = ++sonTeslim, olay = durum, s.SurecId, s.SablonKodu, s.Urun, s.DisKayitNo, s.Durum,
                    s.BekleyenAdim, s.BekleyenAdimAd, s.Atananlar, s.SonYorum, s.SonIslemYapan, zamanUtc = s.BitisUtc
                }, JsonSerializerOptions.Web);
            }

            // İmza: webhook sırrıyla "{unix saniye}.{gövde}" üzerinde HMAC-SHA256, onaltılık.
            var zaman = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var imza = Convert.ToHexStringLower(HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(webhookSirri), Encoding.UTF8.GetBytes(zaman + "." + govde)));
            using var istek = new HttpRequestMessage(HttpMethod.Post, webhookAdresi)
            { Content = new StringContent(govde, Encoding.UTF8, "application/json") };
            istek.Headers.Add("X-Erp-Onay-Zaman", zaman);
            istek.Headers.Add("X-Erp-Onay-Imza", imza);
            try
            {
                using var yanit = await Webhook.SendAsync(istek);
                var metin = await yanit.Content.ReadAsStringAsync();
                return Results.Json(new { olay = JsonDocument.Parse(govde).RootElement, webhook = new { kod = (int)yanit.StatusCode, yanit = metin } },
                    statusCode: yanit.IsSuccessStatusCode ? 200 : 502);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return Results.Json(new { olay = JsonDocument.Parse(govde).RootElement, webhook = new { hata = e.Message } }, statusCode: 502);
            }
        });
    }

    private static void Bitir(Surec s, string durum, string? kim, string? yorum)
    {
        s.Durum = durum;
        s.BitisUtc = DateTime.UtcNow;
        s.BekleyenAdim = s.BekleyenAdimAd = null;
        s.SonIslemYapan = kim;
        s.SonYorum = yorum;
    }
}
