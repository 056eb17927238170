/*
 * Builds the Logo connection-mode setup screen from facts about the machine. Oner picks a
 * recommended mode and reason key from whether the Bridge agent and LObjects were found.
 * Onkosullar lists each mode's prerequisites with a status. Engel turns the first missing required
 * prerequisite into a blocker key. Gorunum calls these for both modes, applies the product's
 * Bridge support level, and resolves every key through Metin against the static Metinler table, so
 * the whole output is computed fresh on each call from its arguments alone.
 */
namespace Erp.Logo;

/// <summary>
/// Kurulum sihirbazının sunum/kural çekirdeği: kullanıcı "uygulamayı kur" (doğrudan) ya da
/// "Bridge ile kullan"ı seçer, rehber öneri + önkoşul + engel dahil ekranı üretir. Ürün Bridge
/// desteği bildirmiyorsa (<see cref="BridgeDestegi"/>) Bridge seçeneği devre dışı kartla gösterilir.
/// </summary>
public static class LogoKurulumRehberi
{
    /// <summary>Ortam bilgisine göre önerilen bağlantı modu, gerekçesi ve iki modun önkoşulları.</summary>
    public static LogoKurulumOnerisi Oner(LogoOrtamBilgisi t)
    {
        (string mod, string gerekce) = !t.BridgeAjaniKurulu
            ? (t.LobjectsBulundu ? (LogoKurulumModlari.Dogrudan, "Oner.LobjectsVar")
                                 : (LogoKurulumModlari.Bridge, "Oner.LobjectsYok"))
            : (LogoKurulumModlari.Bridge, "Oner.BridgeAjaniVar");
        // Both modes' prerequisite lists are returned, not just the recommended one's. The agent
        // check comes first, so an installed agent yields Bridge even when LObjects is also
        // present; without the agent, LObjects decides between direct and Bridge.
        return new LogoKurulumOnerisi(mod, gerekce, Onkosullar(LogoKurulumModlari.Dogrudan, t),
            Onkosullar(LogoKurulumModlari.Bridge, t));
    }

    /// <summary>Bir moda göre ÖNKOŞUL ADIMLARI (durumlarıyla). Buradan bilinemeyen durum
    /// Bilinmiyor'dur, yanlış Eksik değil.</summary>
    public static IReadOnlyList<LogoOnkosul> Onkosullar(string mod, LogoOrtamBilgisi t)
    {
        // Only a mode that normalizes to Bridge gets the Bridge list; any other value, including
        // an unrecognized one, falls through to the direct list.
        if (LogoKurulumModlari.Normal(mod) == LogoKurulumModlari.Bridge)
        {
            // A null reachability result means the check was not run and maps to Bilinmiyor; only
            // an explicit false becomes Eksik.
            OnkosulDurumu buluta = t.BridgeBulutaErisim is { } b
                ? (b ? OnkosulDurumu.Tamam : OnkosulDurumu.Eksik)
                : OnkosulDurumu.Bilinmiyor;
            // A missing agent is reported as Bilinmiyor rather than Eksik, so among Bridge
            // prerequisites only the outbound 443 entry can become Eksik and block progress.
            return new[]
            {
                new LogoOnkosul("Onk.BridgeAjani",
                    t.BridgeAjaniKurulu ? OnkosulDurumu.Tamam : OnkosulDurumu.Bilinmiyor, true),
                new LogoOnkosul("Onk.BridgeKiraci", OnkosulDurumu.Bilinmiyor, true),
                new LogoOnkosul("Onk.Giden443", buluta, true),
            };
        }
        // In the direct list only LObjects is detected here; user rights and SQL access are always
        // Bilinmiyor, so the missing-LObjects case is the only one that can produce Eksik.
        return new[]
        {
            new LogoOnkosul("Onk.Lobjects",
                t.LobjectsBulundu ? OnkosulDurumu.Tamam : OnkosulDurumu.Eksik, true),
            new LogoOnkosul("Onk.LogoKullanici", OnkosulDurumu.Bilinmiyor, true),
            new LogoOnkosul("Onk.SqlErisim", OnkosulDurumu.Bilinmiyor, true),
        };
    }

    /// <summary>İlerlemeyi durduran ilk eksik ZORUNLU önkoşul: doğrudan → LObjects yok;
    /// Bridge → buluta giden 443 yok. Tanınmayan mod "Engel.ModSecilmedi" verir.</summary>
    public static string? Engel(string mod, LogoOrtamBilgisi t)
    {
        // The mode is normalized once and reused, so Onkosullar receives the canonical value
        // rather than the caller's raw string.
        string? normal = LogoKurulumModlari.Normal(mod);
        // Null from normalization is treated as no mode chosen; this is checked before any
        // prerequisite is built.
        if (normal is null) return "Engel.ModSecilmedi";
        // The first Eksik required entry is taken in list order. Bilinmiyor never blocks, so an
        // unchecked cloud connection (null) lets Bridge proceed while an explicit false stops it.
        string? eksik = Onkosullar(normal, t).FirstOrDefault(o => o.Zorunlu && o.Durum == OnkosulDurumu.Eksik)?.Anahtar;
        // Known prerequisite keys map to dedicated blocker texts; for example direct mode without
        // LObjects gives "Onk.Lobjects" and then "Engel.LobjectsYok". Any other key just gets an
        // "Engel." prefix, and if that key has no Metinler entry, Metin shows it as is.
        return eksik is null ? null : eksik switch
        {
            "Onk.Lobjects" => "Engel.LobjectsYok",
            "Onk.Giden443" => "Engel.BulutYok",
            _ => "Engel." + eksik,
        };
    }

    /// <summary>Dil → metin; anahtar yoksa anahtar döner. Varsayılan dil Türkçe.</summary>
    public static string Metin(string anahtar, string? dil = null) =>
        Metinler.TryGetValue(anahtar, out (string Tr, string En) m)
            ? (dil != null && dil.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? m.En : m.Tr)
            : anahtar;

    /// <summary>Önkoşul durumu → etiket anahtarı.</summary>
    public static string DurumAnahtari(OnkosulDurumu d) => "Durum." + d.ToString();

    /// <summary>Seçim ekranının düz modeli: iki bağlantı modu + rehber önerisi + önkoşullar; dil
    /// seçilirse yerelleştirilmiş metinle.</summary>
    public static LogoModGorunumu Gorunum(LogoOrtamBilgisi t, string? dil = null,
        BridgeDestegi bridge = BridgeDestegi.Tam)
    {
        // Bridge bu üründe yoksa her zaman doğrudan mod önerilir.
        LogoKurulumOnerisi oneri = Oner(t);
        // Oner is still called in every case, because its recommendation is used whenever Bridge
        // is supported, fully or read-only.
        string onerilen, gerekce;
        // With YalnizOkuma, Oner's choice is kept and may still be Bridge. With Yok, the reason
        // depends on LObjects: found gives "Oner.LobjectsVar", otherwise "Oner.YalnizDogrudan".
        if (bridge != BridgeDestegi.Yok) (onerilen, gerekce) = (oneri.OnerilenMod, oneri.GerekceAnahtari);
        else (onerilen, gerekce) = (LogoKurulumModlari.Dogrudan, t.LobjectsBulundu ? "Oner.LobjectsVar" : "Oner.YalnizDogrudan");
        // OnerilenMod is passed as the raw mode value, not a localized text. The arguments follow
        // the record's positional order. The cards are always the direct card first and then the
        // Bridge card.
        return new LogoModGorunumu(
            x("Adim.Baslik"), x("Adim.Aciklama"), onerilen, x(gerekce), x("Mod.Onerilen"), x("Mod.Yakinda"),
            x("Onkosul.Baslik"), x("Mod.Fiyat"),
            new[] { Kart(LogoKurulumModlari.Dogrudan), Kart(LogoKurulumModlari.Bridge) });

        // The local helpers capture dil, bridge and t from the enclosing call. Metin picks English
        // for any language code starting with "en", case-insensitively (e.g. "en-US"), and Turkish
        // for null or anything else.
        string x(string k) => Metin(k, dil);
        // Each card builds its own prerequisite list again through Onkosullar, so its statuses
        // match the ones Engel checks for the same mode.
        LogoModKarti Kart(string mod)
        {
            // Bridge hiç desteklenmiyorsa seçenek yine görünür AMA devre dışıdır.
            bool disabled = mod == LogoKurulumModlari.Bridge && bridge == BridgeDestegi.Yok;
            // Bridge kartı için kısıt notu: desteği yoksa "yakında", yalnız okuma varsa o not.
            string? kisitNedeni = mod != LogoKurulumModlari.Bridge ? null : bridge switch
            {
                BridgeDestegi.YalnizOkuma => x("Mod.Bridge.YalnizOkuma"),
                BridgeDestegi.Yok => x("Mod.Bridge.Yakinda"),
                _ => null,
            };
            // A disabled Bridge card gets the fixed "not yet available" blocker instead of the
            // computed one. A read-only Bridge card is not disabled and still gets its normal
            // Engel result, next to its restriction note.
            string? engelAnahtari = disabled ? "Engel.BridgeYakinda" : LogoKurulumRehberi.Engel(mod, t);
            // Text keys are built from the mode string, so the "Mod.Dogrudan.*" and "Mod.Bridge.*"
            // entries resolve only when the mode values match those key parts; otherwise the raw
            // key is shown. Each prerequisite view carries the localized label, the enum name
            // (e.g. "Tamam"), and the localized status label from DurumAnahtari.
            return new LogoModKarti(mod, x("Mod." + mod + ".Baslik"), x("Mod." + mod + ".Aciklama"), x("Mod." + mod + ".NeZaman"),
                Onkosullar(mod, t).Select(k => new LogoOnkosulGorunumu(x(k.Anahtar), k.Durum.ToString(), x(DurumAnahtari(k.Durum)))).ToList(),
                disabled, engelAnahtari is null ? null : x(engelAnahtari), kisitNedeni);
        }
    }

    /// <summary>Metin anahtarı → (Türkçe, İngilizce) metin.</summary>
    public static readonly IReadOnlyDictionary<string, (string Tr, string En)> Metinler =
        new Dictionary<string, (string, string)>
        {
            // Every key produced by Oner, Onkosullar, Engel, DurumAnahtari and Gorunum needs an
            // entry here, or the key itself appears on screen. The indexer-style initializer means
            // a repeated key silently replaces the earlier pair instead of throwing.
            ["Adim.Baslik"] = ("Logo bağlantı modu", "Logo connection mode"),
            ["Adim.Aciklama"] = ("Bu uygulama Logo'ya kayıt yazar. Bu kurulumun Logo'ya nasıl bağlanacağını seçin. Seçim yalnız bu kurulum (bu Logo) içindir: başka bir makinedeki Logo için ayrı bir kurulumda farklı mod seçebilirsiniz. Daha sonra Ayarlar'dan değiştirilebilir.",
                "This app writes records to Logo. Choose how this installation connects to Logo. The choice applies only to this installation (this Logo): another installation for a Logo on a different machine can use a different mode. You can change it later in Settings."),
            ["Mod.Dogrudan.Baslik"] = ("Uygulamayı kur (doğrudan)", "Install the app (direct)"),
            ["Mod.Dogrudan.Aciklama"] = ("Uygulama Logo istemcisinin kurulu olduğu bu makinede çalışır ve kayıtları Logo LObjects ile doğrudan yazar. Bulut ya da Bridge gerekmez; veri ağınızdan çıkmaz.",
                "The app runs on this machine, where the Logo client is installed, and writes records directly through Logo LObjects. No cloud or Bridge is needed; data stays on your network."),
            ["Mod.Dogrudan.NeZaman"] = ("Logo bu makinede kuruluysa ve tek bir Logo'ya yazacaksanız seçin.", "Choose this if Logo is installed on this machine and you write to a single Logo."),
            ["Mod.Bridge.Baslik"] = ("Bridge ile kullan", "Use with Bridge"),
            ["Mod.Bridge.Aciklama"] = ("Uygulama Logo'ya ERP Bridge üzerinden yazar. Logo makinesine yalnız Bridge ajanı kurulur; bu makinede Logo gerekmez. Ajan buluta yalnız giden HTTPS (443) ile bağlanır, gelen port açılmaz.",
                "The app writes to Logo through ERP Bridge. Only the Bridge agent is installed on the Logo machine; Logo is not needed here. The agent connects to the cloud with outbound HTTPS (443) only; no inbound port is opened."),
            ["Mod.Bridge.NeZaman"] = ("Logo başka bir makinede ya da şubedeyse, birden çok Logo'yu tek yerden yönetiyorsanız veya Logo sunucusuna uygulama kurmak istemiyorsanız seçin.",
                "Choose this if Logo runs on another machine or branch, you manage several Logo installations from one place, or you do not want to install apps on the Logo server."),
            ["Mod.Fiyat"] = ("Doğrudan ve Bridge modları ayrı lisanslanır; seçtiğiniz mod lisansınızda bulunmalıdır.",
                "Direct and Bridge modes are licensed separately; the selected mode must be included in your license."),
            ["Mod.Onerilen"] = ("Önerilen", "Recommended"),
            ["Oner.LobjectsVar"] = ("Bu makinede Logo LObjects bulundu: doğrudan kurulum önerilir.", "Logo LObjects was found on this machine: direct installation is recommended."),
            ["Oner.LobjectsYok"] = ("Bu makinede Logo bulunamadı: Bridge ile kullanın ya da uygulamayı Logo'nun kurulu olduğu makineye kurun.", "Logo was not found on this machine: use Bridge, or install the app on the machine where Logo is installed."),
            ["Oner.BridgeAjaniVar"] = ("Bu makinede ERP Bridge ajanı kurulu: Logo yazımlarının Bridge üzerinden yapılması önerilir (tek kanal, merkezi denetim).", "The ERP Bridge agent is installed on this machine: writing to Logo through Bridge is recommended (single channel, central audit)."),
            ["Onkosul.Baslik"] = ("Önkoşullar", "Prerequisites"),
            ["Onk.Lobjects"] = ("Bu makinede Logo LObjects (LOBJECTS.EXE) kurulu", "Logo LObjects (LOBJECTS.EXE) installed on this machine"),
            ["Onk.LogoKullanici"] = ("Yazma yetkili Logo kullanıcısı, firma ve dönem", "A Logo user with write permission, firm and period"),
            ["Onk.SqlErisim"] = ("Logo veritabanına SQL erişimi (doğrulama ve okuma için)", "SQL access to the Logo database (for validation and reads)"),
            ["Onk.BridgeAjani"] = ("Logo makinesinde ERP Bridge ajanı (ERP Gateway + ERP Logo Host) kurulu ve çevrimiçi", "ERP Bridge agent (ERP Gateway + ERP Logo Host) installed and online on the Logo machine"),
            ["Onk.BridgeKiraci"] = ("Bridge kiracı kodu ve uygulama erişim anahtarı", "Bridge tenant code and application access key"),
            ["Onk.Giden443"] = ("Logo makinesinden buluta giden HTTPS (443) izni", "Outbound HTTPS (443) from the Logo machine to the cloud"),
            ["Durum.Tamam"] = ("Hazır", "Ready"),
            ["Durum.Eksik"] = ("Eksik", "Missing"),
            ["Durum.Bilinmiyor"] = ("Sonraki adımda denetlenecek", "Checked in the next step"),
            ["Engel.ModSecilmedi"] = ("Devam etmek için bir bağlantı modu seçin.", "Select a connection mode to continue."),
            ["Engel.LobjectsYok"] = ("Doğrudan mod için bu makinede Logo LObjects gerekli. Logo istemcisini bu makineye kurun ya da «Bridge ile kullan»ı seçin.",
                "Direct mode requires Logo LObjects on this machine. Install the Logo client here, or choose \"Use with Bridge\"."),
            ["Engel.BulutYok"] = ("Bridge bulutuna erişilemedi. Logo makinesinden giden HTTPS (443) iznini denetleyin.", "The Bridge cloud could not be reached. Check outbound HTTPS (443) from the Logo machine."),
            ["Mod.Yakinda"] = ("Yakında", "Coming soon"),
            ["Mod.Bridge.Yakinda"] = ("Bu üründe Bridge desteği yakında geliyor. Şimdilik uygulamayı Logo'nun kurulu olduğu makineye kurun; Bridge geldiğinde Ayarlar'dan geçebilirsiniz.",
                "Bridge support for this product is coming soon. For now, install the app on the machine where Logo is installed; you can switch in Settings once Bridge is available."),
            ["Mod.Bridge.YalnizOkuma"] = ("Bu sürümde Bridge ile Logo'dan okunur; Logo'ya kayıt yazımı yalnız doğrudan modda yapılır (Bridge ile yazım planlandı).",
                "In this version Bridge is used to read from Logo; writing records to Logo works only in direct mode (writing through Bridge is planned)."),
            ["Oner.YalnizDogrudan"] = ("Bu makinede Logo bulunamadı. Bu ürün şimdilik yalnız doğrudan kurulumu destekler: uygulamayı Logo'nun kurulu olduğu makineye kurun.",
                "Logo was not found on this machine. This product currently supports direct installation only: install the app on the machine where Logo is installed."),
            ["Engel.BridgeYakinda"] = ("Bridge ile kullanım bu üründe henüz yok; «Uygulamayı kur»u seçin.", "Use with Bridge is not available for this product yet; choose \"Install the app\"."),
        };
}
