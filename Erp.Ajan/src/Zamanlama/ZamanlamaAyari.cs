namespace Erp.Ajan.Zamanlama;

using System.Globalization;
using System.Text.Json.Serialization;

/// <summary>Bir iş ayarının zamanlama tanımı (config tablosundan okunur).</summary>
public sealed record ZamanlamaAyari(
    bool Aktif = false,
    ZamanlamaKipi Kip = ZamanlamaKipi.Gunluk,
    int AralikDakika = 60,
    int Saat = 7,
    int Dakika = 0,
    int HaftaGunu = 1,
    int AyinGunu = 1,
    bool AcilistaCalistir = false,
    /// <summary>Çalışma/izin günleri bit-maskesi (DayOfWeek sırasıyla bit; Pazar=bit0 … Cumartesi=bit6). Günlük/Aralıklı için uygulanır; 0 = tanımsız, 127 = her gün. Kaçırılan çalışma en yakın uygun güne ertelenir.</summary>
    int GunMaskesi = 0,
    /// <summary>Aralıklı zamanlamada çalışmaya izin verilen saat penceresi (dk cinsinden; ör. 07:00 = 420). -1 = pencere yok (7/24).</summary>
    int PencereBaslangicDk = -1,
    int PencereBitisDk = -1)
{
    /// <summary>Pazartesi–Cuma bit-maskesi.</summary>
    public static readonly int HaftaIci = GunMaskesiOlustur(DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday);

    /// <summary>
    /// Each DayOfWeek sets its own bit, so Monday..Friday gives 2+4+8+16+32 = 62; repeated days
    /// just set the same bit again.
    /// </summary>
    public static int GunMaskesiOlustur(params DayOfWeek[] gunler)
        => gunler.Aggregate(0, (m, g) => m | (1 << (int)g));

    /// <summary>Verilen gün çalışmaya uygun mu? (Maske tanımsızsa her gün uygun.)</summary>
    public bool GunUygun(DayOfWeek gun)
    {
        // Bits above bit6 are ignored, so a stored value like 128 behaves as 0, which means every
        // day is allowed.
        var maske = GunMaskesi & 127;
        return maske == 0 || (maske & (1 << (int)gun)) != 0;
    }

    /// <summary>Görünen gün maskesi: tanımsız (0) = hepsi → 127.</summary>
    public static int GorunenGunMaskesi(int maske) => (maske & 127) == 0 ? 127 : (maske & 127);

    /// <summary>Bir gün düğmesi (aç/kapa): günü aç/kapa; hiçbir gün ya da 7 günün hepsi seçiliyse 0 (= hepsi) döner.</summary>
    public static int GunMaskesiDegistir(int maske, DayOfWeek gun, bool secili)
    {
        var bit = 1 << (int)gun;
        var g = GorunenGunMaskesi(maske);
        // Works on the shown mask, so turning off one day starting from 0 turns off only that day,
        // e.g. 127 minus Sunday = 126.
        g = secili ? (g | bit) : (g & ~bit);
        // Both "no day" and "all seven days" are stored as 0, so the mask never holds 127 and
        // cannot end up blocking every day.
        return g == 0 || g == 127 ? 0 : g;
    }

    /// <summary>"09", "09:00" veya "0900" biçimindeki serbest metni saat/dakika'ya çevirir. Saat ve dakika kısımları tamamen rakamdan oluşmalı.</summary>
    public static bool SaatAyristir(string metin, int ustSaat, out int saat, out int dakika)
    {
        saat = dakika = 0;
        // Dots and commas count as the colon, so "9.30" and "9,30" parse like "9:30".
        var t = (metin ?? "").Trim().Replace('.', ':').Replace(',', ':');
        string s, dk;
        if (t.Contains(':'))
        {
            var p = t.Split(':');
            if (p.Length != 2) return false;
            // A trailing colon such as "9:" means minute 0.
            s = p[0]; dk = p[1].Length == 0 ? "0" : p[1];
        }
        else if (t.Length is 1 or 2) { s = t; dk = "0"; }
        else if (t.Length is 3 or 4) { s = t[..^2]; dk = t[^2..]; }
        else return false;
        if (s.Length is > 2 or 0 || dk.Length > 2 ||
            !s.All(char.IsAsciiDigit) || !dk.All(char.IsAsciiDigit)) return false;
        var ss = int.Parse(s, CultureInfo.InvariantCulture);
        var dd = int.Parse(dk, CultureInfo.InvariantCulture);
        // ustSaat lets a caller allow 24 as an end hour, but only as exactly 24:00.
        if (dd > 59 || ss > ustSaat || (ss == 24 && dd > 0)) return false;
        (saat, dakika) = (ss, dd);
        return true;
    }

    /// <summary>Pencere en az 1 dk olmalı (aksi halde "aktif" sayılıp hiçbir zaman tetiklemez, sessizce dondurur); 1440'ı aşamaz.</summary>
    [JsonIgnore]
    public bool PencereVar => PencereBaslangicDk >= 0 && PencereBitisDk > PencereBaslangicDk && PencereBitisDk <= 1440;
    /// <summary>Pencere en az biri girilmiş ama geçersiz/boş — "7/24 → pencere var"a sessizce düşmesin diye kontrol.</summary>
    [JsonIgnore]
    public bool PencereGecersiz => (PencereBaslangicDk >= 0 || PencereBitisDk >= 0) && !PencereVar;

    /// <summary>Verilen andan sonraki planlı zamanı üretir. Kaçırılan çalışma en yakın uygun güne (gün maskesi), aralıklı için saat penceresine ertelenir.</summary>
    public DateTime Sonraki(DateTime simdi)
    {
        // Hour and minute are clamped, so bad stored values such as Saat=30 act as 23.
        var saat = Math.Clamp(Saat, 0, 23);
        var dk = Math.Clamp(Dakika, 0, 59);
        switch (Kip)
        {
            case ZamanlamaKipi.Gunluk:
            {
                var sonraki = simdi.Date.AddHours(saat).AddMinutes(dk);
                // A time equal to now counts as already passed, so a run never repeats in the same
                // minute.
                if (sonraki <= simdi) sonraki = sonraki.AddDays(1);
                // At most seven steps: if the mask allows no day this loop still ends and returns
                // the last candidate.
                for (var i = 0; i < 7 && !GunUygun(sonraki.DayOfWeek); i++) sonraki = sonraki.AddDays(1);
                return sonraki;
            }
            case ZamanlamaKipi.Haftalik:
            {
                var sonraki = simdi.Date.AddHours(saat).AddMinutes(dk);
                // HaftaGunu % 7 makes 7 mean Sunday; the double modulo keeps the delta in 0..6
                // even when the difference is negative, e.g. target Monday from Friday gives
                // (1-5)%7 = -4, then +7 = 3 days.
                var delta = (((HaftaGunu % 7) - (int)sonraki.DayOfWeek) % 7 + 7) % 7;
                sonraki = sonraki.AddDays(delta);
                return sonraki <= simdi ? sonraki.AddDays(7) : sonraki;
            }
            case ZamanlamaKipi.Aylik:
            {
                var gun = Math.Max(1, AyinGunu);
                // A day past the end of the month moves to the last day, e.g. AyinGunu=31 in
                // February gives the 28th or 29th.
                var bu = new DateTime(simdi.Year, simdi.Month, Math.Min(gun, DateTime.DaysInMonth(simdi.Year, simdi.Month)), saat, dk, 0);
                if (bu > simdi) return bu;
                // AddMonths on the current date only picks the next year and month; the day is
                // clamped again for that month.
                var gelecek = simdi.AddMonths(1);
                return new DateTime(gelecek.Year, gelecek.Month, Math.Min(gun, DateTime.DaysInMonth(gelecek.Year, gelecek.Month)), saat, dk, 0);
            }
            default:
                // An interval below 1 minute is raised to 1, so the interval loop always moves
                // forward.
                return SonrakiAralik(simdi, Math.Max(1, AralikDakika));
        }
    }

    private DateTime SonrakiAralik(DateTime simdi, int aralik)
    {
        if (!PencereVar)
        {
            var aday = simdi.AddMinutes(aralik);   // pencere yok — eski davranış
            if (GunUygun(aday.DayOfWeek)) return aday;
            // gün uygun değilse (ör. sadece hafta içi) en yakın uygun günün başlangıcına ertele
            var gun = aday.Date;
            for (var i = 0; i < 7; i++)
            {
                gun = gun.AddDays(1);
                if (GunUygun(gun.DayOfWeek)) return gun;
            }
            return aday;
        }
        // d runs from 0 to 7, eight days in all, so the same weekday a week ahead is also checked
        // when today's window has passed.
        for (var d = 0; d <= 7; d++)   // en fazla ~1 hafta (gün maskesinin tam dönüşü)
        {
            var gun = simdi.Date.AddDays(d);
            if (!GunUygun(gun.DayOfWeek)) continue;
            // Slots are counted from the window start, not from the last run, e.g. start 420 with
            // interval 90 gives 07:00, 08:30, 10:00; the end minute itself can still be a slot.
            for (var dk = PencereBaslangicDk; dk <= PencereBitisDk; dk += aralik)
            {
                var aday = gun.AddMinutes(dk);
                if (aday > simdi) return aday;
            }
        }
        return simdi.AddMinutes(aralik);   // bulunamadıysa güvenli geri dönüş
    }
}
