/*
 * Holds the sign-in and reset limits as constants and serves the authentication pages' text from
 * two in-memory tables, one Turkish and one English. The language is chosen on every call from
 * CurrentUICulture: only the two-letter code "tr" selects Turkish, and any other culture,
 * including the invariant one, selects English. Al resolves a key through the chosen table, then
 * the Turkish table, then the key itself. Bicim then passes that template to string.Format. The
 * tables are filled once by static initialisation and the code here never changes them, so lookups
 * share no mutable state.
 */
namespace Calsalor.Blazor.Auth;

/// <summary>Authentication sayfalarının Türkçe / İngilizce metinleri. Dil, geçerli UI kültüründen çözülür.</summary>
public static class CalsalorKimlikMetinleri
{
    /// <summary>Yönetici rolünün adı; uygulamanın "Admin" politikası bu rolü ister.</summary>
    public const string YONETICI = "Admin";

    /// <summary>Hesabı kilitleyen üst üste hatalı deneme sayısı.</summary>
    public const int KILIT_ESIGI = 5;

    /// <summary>Kilidin süresi.</summary>
    public static readonly TimeSpan KILIT_SURESI = TimeSpan.FromMinutes(15);

    /// <summary>Parola sıfırlama bağlantısının ömrü.</summary>
    public static readonly TimeSpan SIFIRLAMA_JETONU = TimeSpan.FromMinutes(30);

    /// <summary>Pencere başına en çok sıfırlama isteği.</summary>
    public const int SIFIRLAMA_HIZ_SAYISI = 3;

    /// <summary>Sıfırlama isteklerinin sayıldığı pencere.</summary>
    public static readonly TimeSpan SIFIRLAMA_HIZ_PENCERESI = TimeSpan.FromHours(1);

    /// <summary>Yeni parolanın en az uzunluğu.</summary>
    public const int MIN_PAROLA_UZUNLUK = 8;

    /// <summary>Aktif dil İngilizce ise <c>true</c>; aksi halde Türkçe.</summary>
    public static bool Ingilizce =>
        !System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            .Equals("tr", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves a key in three steps and never throws for an unknown key. Under an English UI the
    /// En table is tried first. A key missing there falls back to its Turkish text, so an
    /// untranslated entry shows in Turkish rather than failing. A key missing from both tables
    /// comes back unchanged, e.g. Al("h_Yok") returns "h_Yok". Under a Turkish UI the first two
    /// lookups use the same table, so the result is the Turkish text or the key. Keys use the
    /// dictionaries' default ordinal, case-sensitive comparison, so "h_kilitli" does not match
    /// "h_Kilitli".
    /// </summary>
    public static string Al(string anahtar) =>
        (Ingilizce ? En : Tr).TryGetValue(anahtar, out var deger)
            ? deger
            : Tr.GetValueOrDefault(anahtar, anahtar);

    /// <summary>
    /// Formats the template from Al with the given values. The text language follows
    /// CurrentUICulture, while numbers and dates inside it follow CurrentCulture, so the two can
    /// differ. Example under an English UI: Bicim("h_KilitliSure", "14:30", 12) yields "...until
    /// 14:30 (about 12 min)." Placeholders are indices into degerler. Passing fewer values than the
    /// template references, such as y_Kaydedildi with none, makes string.Format throw
    /// FormatException; extra values are ignored. An unknown key without braces comes back
    /// unchanged.
    /// </summary>
    public static string Bicim(string anahtar, params object[] degerler) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Al(anahtar), degerler);

    /// <summary>
    /// Exposes the key sets of both tables as a pair for code inside this assembly. Dictionary.Keys
    /// returns a view over the dictionary, not a copy, so the collections reflect the tables
    /// directly. Comparing the two sets shows keys that exist in only one table. Through Al's
    /// fallback, a key only in Tr is shown in Turkish under an English UI. A key only in En is
    /// never shown in English to a Turkish UI, which gets the key name instead.
    /// </summary>
    internal static (IReadOnlyCollection<string> Tr, IReadOnlyCollection<string> En) Anahtarlar =>
        (Tr.Keys, En.Keys);

    /// <summary>
    /// Turkish texts, which also serve as the fallback when the English table lacks a key, so a key
    /// added only here still renders under an English UI. The section comments group keys by
    /// prefix: b_ for info banners, h_ for errors, y_ for user management, and no prefix for page
    /// labels. The index initialiser assigns through the indexer, so a repeated key silently keeps
    /// the later value instead of throwing at start-up. Templates with {0} or {1} need that many
    /// values when passed to Bicim. Any literal brace would have to be doubled, since every
    /// template may pass through string.Format.
    /// </summary>
    private static readonly Dictionary<string, string> Tr = new()
    {
        // Giriş
        ["GirisBaslik"] = "Oturum açın",
        ["GirisAciklama"] = "Devam etmek için hesabınızla giriş yapın.",
        ["KullaniciAdi"] = "Kullanıcı adı",
        ["Parola"] = "Parola",
        ["ParolaGoster"] = "Parolayı göster",
        ["BeniHatirla"] = "Beni hatırla",
        ["GirisYap"] = "Giriş yap",
        ["SifremiUnuttum"] = "Şifremi unuttum",
        ["YoneticiyeBasvurun"] = "Parolanızı unuttuysanız sistem yöneticinize başvurun.",
        ["HesabinizYokMu"] = "Hesabınız yok mu?",
        ["KayitOl"] = "Kayıt olun",
        ["GeriGiris"] = "Giriş ekranına dön",
        // İki adım doğrulama (ikinci faktör)
        ["IkinciAdimBaslik"] = "Doğrulama kodu",
        ["IkinciAdimAciklama"] =
            "Hesabınızda iki adımlı doğrulama açık. Doğrulayıcı uygulamanızdaki 6 haneli kodu "
            + "ya da bir yedek kodu girin.",
        ["DogrulamaKodu"] = "Kod",
        ["Dogrula"] = "Doğrula",
        // Parola unuttum
        ["UnuttumBaslik"] = "Parolanızı mı unuttunuz?",
        ["UnuttumAciklama"] =
            "Kullanıcı adınızı ya da e-posta adresinizi girin, ardından bağlantının nereye "
            + "gönderileceğini seçin.",
        ["KullaniciAdiVeyaEposta"] = "Kullanıcı adı veya e-posta",
        ["BaglantiGonder"] = "Sıfırlama bağlantısı gönder",
        ["UnuttumGonderildi"] =
            "Bu bilgilere kayıtlı etkin bir hesap varsa, birkaç dakika içinde sıfırlama "
            + "bağlantısı içeren bir e-posta alacaksınız. Gelen kutunuzu ve istenmeyen klasörünü kontrol edin.",
        ["UnuttumGonderildiWhatsApp"] =
            "Bu bilgilere kayıtlı ve telefonu tanımlı etkin bir hesap varsa, birkaç dakika içinde "
            + "sıfırlama bağlantısı içeren bir WhatsApp mesajı alacaksınız.",
        ["KanalSecin"] = "Bağlantıyı nereye gönderelim?",
        ["EpostayaGonder"] = "E-postaya gönder",
        ["WhatsAppaGonder"] = "WhatsApp'a gönder",
        ["KanalIpucu"] =
            "Bağlantı hesabınıza kayıtlı e-posta adresine ya da telefon numarasına gönderilir. "
            + "Demo hesaplarında parola sıfırlanamaz.",
        ["DemoIleDene"] = "Demo ile deneyin",
        ["DemoYonetici"] = "Demo yönetici",
        ["DemoKullanici"] = "Demo kullanıcı",
        ["DemoIpucu"] = "Demo hesapları ortak kullanılır; girilen veriler düzenli olarak sıfırlanır.",
        // Parola sıfırlama
        ["SifirlaBaslik"] = "Yeni parola belirleyin",
        ["SifirlaAciklama"] = "Hesabınız için yeni bir parola seçin.",
        ["YeniParola"] = "Yeni parola",
        ["YeniParolaTekrar"] = "Yeni parola (tekrar)",
        ["ParolayiKaydet"] = "Parolayı kaydet",
        ["YeniBaglantiIste"] = "Yeni bağlantı iste",
        // Parola değiştirme
        ["DegistirBaslik"] = "Parolanızı değiştirin",
        ["DegistirAciklama"] = "Güvenliğiniz için parolanızı düzenli aralıklarla değiştirin.",
        ["DegistirZorunlu"] = "Devam etmeden önce yeni bir parola belirlemeniz gerekiyor.",
        ["MevcutParola"] = "Mevcut parola",
        ["Vazgec"] = "Vazgeç",
        ["CikisYap"] = "Çıkış yap",
        // Erişim yok
        ["ErisimYokBaslik"] = "Erişim yetkiniz yok",
        ["ErisimYokAciklama"] =
            "Oturumunuz açık, ancak bu sayfa için yetkiniz bulunmuyor. Yetki gerekiyorsa sistem "
            + "yöneticinize başvurun.",
        ["ErisimYokKullanici"] = "Oturum: {0}",
        ["AnaSayfa"] = "Ana sayfaya dön",
        ["FarkliHesap"] = "Farklı hesapla giriş yap",
        ["HataKimligi"] = "Kayıt kimliği",
        ["ParolaKurallari"] =
            "En az {0} karakter; büyük ve küçük harf, rakam ve özel karakter içermeli.",
        // Bilgi bayrakları (b_)
        ["b_cikis"] = "Oturumunuz kapatıldı.",
        ["b_degisti"] = "Parolanız değiştirildi. Yeni parolanızla giriş yapın.",
        ["b_sifirlandi"] = "Parolanız sıfırlandı. Yeni parolanızla giriş yapın.",
        // Hata anahtarları (h_)
        ["h_oturum"] = "Form süresi doldu. Lütfen tekrar deneyin.",
        ["h_GecersizBilgi"] = "Kullanıcı adı veya parola hatalı.",
        ["h_Kilitli"] = "Çok sayıda hatalı deneme nedeniyle hesabınız geçici olarak kilitlendi.",
        ["h_KilitliSure"] = "Çok sayıda hatalı deneme nedeniyle hesabınız {0} saatine kadar (yaklaşık {1} dk) kilitli.",
        ["h_Pasif"] = "Hesabınız devre dışı. Sistem yöneticinize başvurun.",
        ["h_MevcutParolaYanlis"] = "Mevcut parola hatalı.",
        ["h_ParolalarUyusmuyor"] = "Yeni parolalar birbiriyle uyuşmuyor.",
        ["h_ParolaKisa"] = "Parola çok kısa.",
        ["h_ParolaBuyukHarf"] = "Parola en az bir büyük harf içermeli.",
        ["h_ParolaKucukHarf"] = "Parola en az bir küçük harf içermeli.",
        ["h_ParolaRakam"] = "Parola en az bir rakam içermeli.",
        ["h_ParolaOzel"] = "Parola en az bir özel karakter içermeli.",
        ["h_ParolaAyni"] = "Yeni parola mevcut parolanızla aynı olamaz.",
        ["h_JetonGecersiz"] = "Bu bağlantı geçersiz, süresi dolmuş ya da daha önce kullanılmış.",
        ["h_KodHatali"] = "Doğrulama kodu hatalı. Yeniden deneyin.",
        ["h_KullaniciYok"] = "Kullanıcı bulunamadı.",
        ["h_KullaniciVar"] = "Bu kullanıcı adı zaten kullanılıyor.",
        ["h_SonYonetici"] = "Son etkin yönetici silinemez, pasifleştirilemez ya da yetkisi düşürülemez.",
        ["h_DemoHesabi"] = "Demo hesaplarının parolası değiştirilemez.",
        ["h_SureDoldu"] = "Deneme süreniz doldu. Devam etmek için bizimle iletişime geçin.",
        // Kullanıcı yönetimi (y_)
        ["y_Baslik"] = "Kullanıcılar",
        ["y_Aciklama"] = "Kullanıcıları, rollerini ve erişebilecekleri kaynakları yönetin.",
        ["y_Yeni"] = "Yeni kullanıcı",
        ["y_Ara"] = "Kullanıcı, e-posta, rol ara…",
        ["y_Bos"] = "Kullanıcı yok.",
        ["y_Kullanici"] = "Kullanıcı",
        ["y_AdSoyad"] = "Ad soyad",
        ["y_Eposta"] = "E-posta",
        ["y_EpostaIpucu"] = "Şifremi unuttum bağlantısı bu adrese gönderilir.",
        ["y_Telefon"] = "Telefon (WhatsApp)",
        ["y_TelefonIpucu"] = "Parola sıfırlama bağlantısı WhatsApp ile bu numaraya da gönderilebilir. Örnek: 0532 123 45 67.",
        ["y_Roller"] = "Roller",
        ["y_Gruplar"] = "Gruplar",
        ["y_GruplarIpucu"] = "Virgülle ayırın (ör. Muhasebe, Destek).",
        ["y_Kaynaklar"] = "Erişebileceği kaynaklar",
        ["y_KaynaklarYonetici"] = "Yönetici rolü tüm kaynaklara erişir.",
        ["y_KaynakAra"] = "Kaynak ara…",
        ["y_TumunuSec"] = "Tümünü seç",
        ["y_Temizle"] = "Temizle",
        ["y_Durum"] = "Durum",
        ["y_Aktif"] = "Aktif",
        ["y_Pasif"] = "Pasif",
        ["y_Kilitli"] = "Kilitli",
        ["y_DegismeliRozet"] = "Parola değişmeli",
        ["y_SonGiris"] = "Son giriş",
        ["y_Hic"] = "Hiç",
        ["y_Islemler"] = "İşlemler",
        ["y_Duzenle"] = "Düzenle",
        ["y_Kopyala"] = "Kopyala",
        ["y_ParolaSifirla"] = "Parola sıfırla",
        ["y_KilidiAc"] = "Kilidi aç",
        ["y_KilitliDegil"] = "Hesap kilitli değil",
        ["y_Sil"] = "Sil",
        ["y_KendiniSilemez"] = "Kendi hesabınızı silemezsiniz",
        ["y_Kaydet"] = "Kaydet",
        ["y_Vazgec"] = "Vazgeç",
        ["y_DuzenleBaslik"] = "Kullanıcıyı düzenle",
        ["y_YeniBaslik"] = "Yeni kullanıcı",
        ["y_KopyaBaslik"] = "Kullanıcıyı kopyala",
        ["y_IlkParola"] = "İlk parola",
        ["y_IlkParolaIpucu"] = "Kullanıcı ilk girişte parolasını değiştirmek zorunda olacak.",
        ["y_Uret"] = "Üret",
        ["y_AktifIpucu"] = "Pasif kullanıcı giriş yapamaz; açık oturumları hemen düşer.",
        ["y_SifirlaBaslik"] = "Parola sıfırla — {0}",
        ["y_SifirlaAciklama"] = "Yeni geçici parolayı kullanıcıya güvenli bir kanaldan iletin.",
        ["y_YeniParola"] = "Yeni parola",
        ["y_DegismeliSor"] = "İlk girişte parolasını değiştirmek zorunda olsun",
        ["y_Sifirla"] = "Parolayı sıfırla",
        ["y_SilSoru"] = "'{0}' kullanıcısı kalıcı olarak silinsin mi? Bu işlem geri alınamaz.",
        ["y_KilitSoru"] = "'{0}' kullanıcısının kilidi açılsın mı?",
        ["y_Kaydedildi"] = "'{0}' kaydedildi.",
        ["y_Silindi"] = "'{0}' silindi.",
        ["y_KilitAcildi"] = "'{0}' kilidi açıldı.",
        ["y_Sifirlandi"] = "'{0}' parolası sıfırlandı; açık oturumları sonlandırıldı.",
        ["y_Zorunlu"] = "Bu alan zorunlu.",
        ["y_RolSec"] = "En az bir rol seçin.",
        ["y_Toplam"] = "{0} aktif yönetici",
    };

    /// <summary>
    /// English texts, consulted first whenever the UI language is anything but Turkish. Each entry
    /// should keep the same placeholder indices as its Turkish counterpart, because callers pass
    /// one set of values whatever the language. For example, h_KilitliSure takes the unlock time as
    /// {0} and the minutes as {1} in both tables, and ParolaKurallari takes the character count as
    /// {0}. Counts are inserted without plural handling, so y_Toplam with 1 reads "1 active
    /// administrators". As in the Turkish table, a repeated key keeps the later value and keys
    /// match case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        // Giriş
        ["GirisBaslik"] = "Sign in",
        ["GirisAciklama"] = "Sign in with your account to continue.",
        ["KullaniciAdi"] = "Username",
        ["Parola"] = "Password",
        ["ParolaGoster"] = "Show password",
        ["BeniHatirla"] = "Remember me",
        ["GirisYap"] = "Sign in",
        ["SifremiUnuttum"] = "Forgot password?",
        ["YoneticiyeBasvurun"] = "If you forgot your password, contact your system administrator.",
        ["HesabinizYokMu"] = "Don't have an account?",
        ["KayitOl"] = "Sign up",
        ["GeriGiris"] = "Back to sign in",
        // Two-step verification (second factor)
        ["IkinciAdimBaslik"] = "Verification code",
        ["IkinciAdimAciklama"] =
            "Two-step verification is enabled on your account. Enter the 6-digit code from your "
            + "authenticator app or a backup code.",
        ["DogrulamaKodu"] = "Code",
        ["Dogrula"] = "Verify",
        // Forgot password
        ["UnuttumBaslik"] = "Forgot your password?",
        ["UnuttumAciklama"] =
            "Enter your username or email address, then choose where to send the reset link.",
        ["KullaniciAdiVeyaEposta"] = "Username or email",
        ["BaglantiGonder"] = "Send reset link",
        ["UnuttumGonderildi"] =
            "If an active account matches these details, you'll receive an email with a reset "
            + "link within a few minutes. Check your inbox and spam folder.",
        ["UnuttumGonderildiWhatsApp"] =
            "If an active account with a registered phone number matches these details, you'll "
            + "receive a WhatsApp message with a reset link within a few minutes.",
        ["KanalSecin"] = "Where should we send the link?",
        ["EpostayaGonder"] = "Send by email",
        ["WhatsAppaGonder"] = "Send via WhatsApp",
        ["KanalIpucu"] =
            "The link is sent to the email address or phone number registered to your account. "
            + "Demo account passwords can't be reset.",
        ["DemoIleDene"] = "Try the demo",
        ["DemoYonetici"] = "Demo admin",
        ["DemoKullanici"] = "Demo user",
        ["DemoIpucu"] = "Demo accounts are shared; data entered is reset regularly.",
        // Password reset
        ["SifirlaBaslik"] = "Set a new password",
        ["SifirlaAciklama"] = "Choose a new password for your account.",
        ["YeniParola"] = "New password",
        ["YeniParolaTekrar"] = "Confirm new password",
        ["ParolayiKaydet"] = "Save password",
        ["YeniBaglantiIste"] = "Request a new link",
        // Change password
        ["DegistirBaslik"] = "Change your password",
        ["DegistirAciklama"] = "Change your password regularly to keep your account secure.",
        ["DegistirZorunlu"] = "You need to set a new password before continuing.",
        ["MevcutParola"] = "Current password",
        ["Vazgec"] = "Cancel",
        ["CikisYap"] = "Sign out",
        // No access
        ["ErisimYokBaslik"] = "You do not have access",
        ["ErisimYokAciklama"] =
            "You are signed in, but you do not have permission to view this page. Contact your "
            + "system administrator if you need access.",
        ["ErisimYokKullanici"] = "Signed in as {0}",
        ["AnaSayfa"] = "Back to home",
        ["FarkliHesap"] = "Sign in with another account",
        ["HataKimligi"] = "Reference ID",
        ["ParolaKurallari"] =
            "At least {0} characters, with upper and lower case letters, a digit and a special character.",
        // Info banner flags (b_)
        ["b_cikis"] = "You've been signed out.",
        ["b_degisti"] = "Your password was changed. Sign in with your new password.",
        ["b_sifirlandi"] = "Your password was reset. Sign in with your new password.",
        // Error keys (h_)
        ["h_oturum"] = "The form expired. Please try again.",
        ["h_GecersizBilgi"] = "Incorrect username or password.",
        ["h_Kilitli"] = "Your account is temporarily locked after too many failed attempts.",
        ["h_KilitliSure"] = "Your account is locked after too many failed attempts until {0} (about {1} min).",
        ["h_Pasif"] = "Your account is disabled. Contact your system administrator.",
        ["h_MevcutParolaYanlis"] = "Current password is incorrect.",
        ["h_ParolalarUyusmuyor"] = "The new passwords don't match.",
        ["h_ParolaKisa"] = "Password is too short.",
        ["h_ParolaBuyukHarf"] = "Password needs at least one upper-case letter.",
        ["h_ParolaKucukHarf"] = "Password needs at least one lower-case letter.",
        ["h_ParolaRakam"] = "Password needs at least one digit.",
        ["h_ParolaOzel"] = "Password needs at least one special character.",
        ["h_ParolaAyni"] = "New password must differ from your current password.",
        ["h_JetonGecersiz"] = "This link is invalid, has expired or was already used.",
        ["h_KodHatali"] = "The verification code is incorrect. Please try again.",
        ["h_KullaniciYok"] = "User not found.",
        ["h_KullaniciVar"] = "This username is already taken.",
        ["h_SonYonetici"] = "The last active administrator can't be deleted, disabled or demoted.",
        ["h_DemoHesabi"] = "Demo account passwords can't be changed.",
        ["h_SureDoldu"] = "Your trial period has ended. Contact us to continue.",
        // User management (y_)
        ["y_Baslik"] = "Users",
        ["y_Aciklama"] = "Manage users, their roles and the resources they can access.",
        ["y_Yeni"] = "New user",
        ["y_Ara"] = "Search user, email, role…",
        ["y_Bos"] = "No users.",
        ["y_Kullanici"] = "User",
        ["y_AdSoyad"] = "Full name",
        ["y_Eposta"] = "Email",
        ["y_EpostaIpucu"] = "Password reset links are sent to this address.",
        ["y_Telefon"] = "Phone (WhatsApp)",
        ["y_TelefonIpucu"] = "Password reset links can also be sent to this number via WhatsApp. Example: +90 532 123 45 67.",
        ["y_Roller"] = "Roles",
        ["y_Gruplar"] = "Groups",
        ["y_GruplarIpucu"] = "Separate with commas (e.g. Finance, Support).",
        ["y_Kaynaklar"] = "Accessible resources",
        ["y_KaynaklarYonetici"] = "The administrator role can access every resource.",
        ["y_KaynakAra"] = "Search resources…",
        ["y_TumunuSec"] = "Select all",
        ["y_Temizle"] = "Clear",
        ["y_Durum"] = "Status",
        ["y_Aktif"] = "Active",
        ["y_Pasif"] = "Disabled",
        ["y_Kilitli"] = "Locked",
        ["y_DegismeliRozet"] = "Must change password",
        ["y_SonGiris"] = "Last sign-in",
        ["y_Hic"] = "Never",
        ["y_Islemler"] = "Actions",
        ["y_Duzenle"] = "Edit",
        ["y_Kopyala"] = "Copy",
        ["y_ParolaSifirla"] = "Reset password",
        ["y_KilidiAc"] = "Unlock",
        ["y_KilitliDegil"] = "Account isn't locked",
        ["y_Sil"] = "Delete",
        ["y_KendiniSilemez"] = "You can't delete your own account",
        ["y_Kaydet"] = "Save",
        ["y_Vazgec"] = "Cancel",
        ["y_DuzenleBaslik"] = "Edit user",
        ["y_YeniBaslik"] = "New user",
        ["y_KopyaBaslik"] = "Copy user",
        ["y_IlkParola"] = "Initial password",
        ["y_IlkParolaIpucu"] = "The user will have to change it at first sign-in.",
        ["y_Uret"] = "Generate",
        ["y_AktifIpucu"] = "Disabled users can't sign in; their open sessions end immediately.",
        ["y_SifirlaBaslik"] = "Reset password — {0}",
        ["y_SifirlaAciklama"] = "Share the new temporary password with the user over a secure channel.",
        ["y_YeniParola"] = "New password",
        ["y_DegismeliSor"] = "Require a password change at first sign-in",
        ["y_Sifirla"] = "Reset password",
        ["y_SilSoru"] = "Permanently delete user '{0}'? This can't be undone.",
        ["y_KilitSoru"] = "Unlock user '{0}'?",
        ["y_Kaydedildi"] = "'{0}' saved.",
        ["y_Silindi"] = "'{0}' deleted.",
        ["y_KilitAcildi"] = "'{0}' unlocked.",
        ["y_Sifirlandi"] = "Password for '{0}' reset; their open sessions were ended.",
        ["y_Zorunlu"] = "This field is required.",
        ["y_RolSec"] = "Select at least one role.",
        ["y_Toplam"] = "{0} active administrators",
    };
}
