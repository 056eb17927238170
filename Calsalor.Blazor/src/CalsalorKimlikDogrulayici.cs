using System.Net.Mail;

namespace Calsalor.Blazor;

/// <summary>
/// Türk kimlik ve hesap numarası biçim/sağlama doğrulayıcıları.
/// </summary>
/// <remarks>
/// <para>
/// Vergi numarası (VKN, 10), T.C. kimlik numarası (TCKN, 11), IBAN ve e-posta için bağımlılıksız,
/// tüm parçalarda kullanılabilen saf sağlama denetçileri.
/// </para>
/// <para>
/// Yalnızca biçimi ve sağlama basamaklarını denetler; hiçbir servis sorgulanmaz.
/// </para>
/// </remarks>
public static class CalsalorKimlikDogrulayici
{
    /// <summary>Vergi numarasının (VKN) biçimini ve sağlama basamağını doğrular.</summary>
    /// <remarks>
    /// <para>
    /// İlk dokuz basamak, konumlarına göre kaydırılıp ikinin kuvvetiyle çarpılarak 9'a göre indirgenir;
    /// sıfırdan farklı bir basamak için sıfır çıkan sonuç 9 sayılır. Son basamak toplamın 10'a tümleyenidir.
    /// </para>
    /// <para>
    /// Onlu olmayan giriş reddediliyor.
    /// </para>
    /// </remarks>
    /// <param name="vkn">Denetlenen numara (null ya da 10 basamak değilse geçersiz).</param>
    public static bool VknGecerli(string? vkn)
    {
        // The ASCII digit check matters because char.IsDigit would also accept other Unicode
        // digits, whose offset from '0' is not 0-9.
        if (vkn is null || vkn.Length != 10 || !vkn.All(char.IsAsciiDigit))
            return false;

        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            // Each digit is shifted by its position, mod 10: for the first digit 7 this gives (7 +
            // 9) % 10 = 6.
            var basamak = (vkn[i] - '0' + 9 - i) % 10;
            if (basamak == 0)
                continue;

            // The weight is 2^(9-i), so 512 for the first digit. 6 · 512 % 9 = 3; a nonzero
            // product that reduces to 0 counts as 9, so only a shifted zero adds nothing.
            var tablo = basamak * (1 << (9 - i)) % 9;
            toplam += tablo == 0 ? 9 : tablo;
        }

        // The outer % 10 maps a total that already ends in 0 to the check digit 0 instead of 10.
        var kontrol = (10 - toplam % 10) % 10;
        return kontrol == vkn[9] - '0';
    }

    /// <summary>T.C. kimlik numarasının (TCKN) biçimini ve sağlama basamaklarını doğrular.</summary>
    public static bool TcknGecerli(string? tckn)
    {
        // A leading zero is rejected before any sum is computed.
        if (tckn is null || tckn.Length != 11 || !tckn.All(char.IsAsciiDigit) || tckn[0] == '0')
            return false;

        int D(int i) => tckn[i] - '0';

        // 10. basamak = (tek sıradaki basamakların toplamı · 7 - çift sıradaki basamakların toplamı) mod 10,
        // 11. basamak = ilk 10 basamağın toplamı mod 10.
        var tekToplam = D(0) + D(2) + D(4) + D(6) + D(8);
        var ciftToplam = D(1) + D(3) + D(5) + D(7);
        // Adding 10 before the second % 10 keeps the result in 0-9 when the even sum is larger.
        // With odd sum 1 and even sum 20, 7 - 20 = -13, and C# % gives -3, which becomes 7.
        var c1 = ((tekToplam * 7 - ciftToplam) % 10 + 10) % 10;
        if (c1 != D(9))
            return false;

        var toplam = 0;
        for (var i = 0; i < 10; i++)
            toplam += D(i);

        // This sum includes the tenth digit just checked, so the order of the two checks doesn't
        // change the result.
        return toplam % 10 == D(10);
    }

    /// <summary>
    /// Numarayı uzunluğuna göre 10 basamaklı vergi numarası (VKN) ya da 11 basamaklı T.C. kimlik numarası (TCKN)
    /// olarak doğrular; <see cref="VknGecerli"/> ya da <see cref="TcknGecerli"/>'ye yönlendirir. Diğer uzunluklar geçersizdir.
    /// </summary>
    public static bool VergiKimlikGecerli(string? no) => no?.Length switch
    {
        10 => VknGecerli(no),
        11 => TcknGecerli(no),
        _ => false,
    };

    /// <summary>
    /// Uluslararası hesap numarasının (IBAN) biçim/sağlama bütünlüğü. Mod-97 (ISO 13616) sağlaması yapılıyor.
    /// </summary>
    /// <remarks>
    /// Uzunluk 15-34 karakter olmalı; ilk iki karakter büyük ASCII harf, sonraki iki karakter rakam, tamamı büyük ASCII
    /// harf ya da rakam. Türkiye (<c>TR</c>) için ayrıca uzunluk 26 olmalı ve 5. karakterden sonrası yalnızca rakam olmalı.
    /// </remarks>
    public static bool IbanGecerli(string? iban)
    {
        // Lengths outside 15-34 are rejected before any per-character work; null and empty fail
        // here too.
        if (string.IsNullOrEmpty(iban) || iban.Length < 15 || iban.Length > 34)
            return false;

        if (!char.IsAsciiLetterUpper(iban[0]) || !char.IsAsciiLetterUpper(iban[1])
            || !char.IsAsciiDigit(iban[2]) || !char.IsAsciiDigit(iban[3]))
            return false;

        // Lowercase letters are rejected rather than upper-cased, so callers must normalize input
        // first.
        if (!iban.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c)))
            return false;

        if (iban.StartsWith("TR", StringComparison.Ordinal))
        {
            // Skip(4) leaves the TR prefix and check digits out, so the remaining 22 characters
            // must all be digits.
            if (iban.Length != 26 || !iban.Skip(4).All(char.IsAsciiDigit))
                return false;
        }

        var kalan = 0;
        // The country code and check digits move to the end, as the mod-97 rule requires.
        var yeniden = iban[4..] + iban[..4];
        foreach (var c in yeniden)
        {
            var deger = char.IsAsciiDigit(c) ? c - '0' : c - 'A' + 10;
            // A letter stands for a two-digit number (A = 10), so it shifts the remainder by 100.
            // Reducing at every step keeps the value below 97 · 100 + 35, so int never overflows.
            kalan = deger >= 10 ? (kalan * 100 + deger) % 97 : (kalan * 10 + deger) % 97;
        }

        return kalan == 1;
    }

    /// <summary>
    /// E-posta adresinin biçimini denetler. Adresin var olduğu ya da ulaşılabildiği denetlenmez.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Adres boş olmamalı, en çok 254 karakter olmalı ve boşluk içermemeli. Tek bir <c>@</c> bulunmalı; yerel kısım ve
    /// alan adı boş olmamalı. Alan adı nokta içermeli; noktayla başlayıp bitmemeli ve ardışık nokta içermemeli
    /// (<c>a@.com</c>, <c>a@com.</c>, <c>a@example..com</c> reddedilir).
    /// </para>
    /// <para>
    /// Son olarak <see cref="MailAddress"/> ile ayrıştırılan adresin girişle birebir aynı olması istenir; böylece tırnaklı
    /// ya da yorumlu biçimler kabul edilmez.
    /// </para>
    /// </remarks>
    public static bool EpostaGecerli(string? eposta)
    {
        if (string.IsNullOrEmpty(eposta) || eposta.Length > 254 || eposta.Any(char.IsWhiteSpace))
            return false;

        var at = eposta.IndexOf('@');
        // This rejects an @ at the start or end and more than one @.
        if (at <= 0 || at != eposta.LastIndexOf('@') || at == eposta.Length - 1)
            return false;

        var alan = eposta[(at + 1)..];
        if (!alan.Contains('.') || alan.StartsWith('.') || alan.EndsWith('.') || alan.Contains("..", StringComparison.Ordinal))
            return false;

        try
        {
            // Ayrıştırılan adres girişten farklıysa (tırnak, yorum vb.) adres reddedilir.
            return new MailAddress(eposta).Address == eposta;
        }
        catch (FormatException)
        {
            // Input MailAddress cannot parse counts as invalid instead of throwing to the caller.
            return false;
        }
    }
}
