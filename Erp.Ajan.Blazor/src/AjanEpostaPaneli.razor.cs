/*
 * Loads the SMTP profile, the stored-password status and the recipient groups once at start-up,
 * then lets the form edit the profile record through wrapper properties that replace it with a
 * `with` copy on every set. Saving writes the profile with any newly typed password, clears that
 * password and raises OnKaydedildi. A test send uses the on-screen values and falls back to the
 * stored secret when nothing was typed. Group open, copy and save share the _g* fields, with
 * _gEskiKod marking which existing group a save replaces; every group change rewrites the whole
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Eposta;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Erp.Ajan.Blazor
{
    /// <summary>
    /// Giden e-posta paneli: SMTP ya da klasöre yazma kipi, gönderen bilgileri, test
    /// gönderimi ve alıcı grupları.
    /// </summary>
    public partial class AjanEpostaPaneli : ComponentBase
    {
        [CascadingParameter]
        private CalsalorConfirm Onay { get; set; }

        [CascadingParameter]
        private CalsalorToast Toast { get; set; }

        [Parameter]
        public EventCallback OnKaydedildi { get; set; }

        [Inject] private AjanSecenekleri Secenekler { get; set; }
        [Inject] private IEpostaGonderici Gonderici { get; set; }
        [Inject] private AjanAyarlari Ayarlar { get; set; }
        [Inject] private IStringLocalizer<Resources.AjanMetinleri> L { get; set; }

        /// <summary>
        /// Holds the form's current values with Parola kept blank; a typed password lives apart in
        /// _parola and is merged only by Girilen.
        /// </summary>
        private SmtpProfili _profil;
        private string _parola;
        /// <summary>
        /// Track whether a stored secret exists and whether it was read as damaged; only a save
        /// with a typed password changes them afterwards.
        /// </summary>
        private bool _parolaKayitli;
        private bool _parolaBozuk;
        private string _testAlici;
        private string _mesaj;
        private bool _mesgul;
        private bool _hata;

        private List<AliciGrubu> _gruplar = new();
        private bool _grupModal;
        /// <summary>
        /// _gEskiKod is null for a new or copied group, so saving adds a group instead of replacing
        /// one.
        /// </summary>
        private string _gKod, _gAd, _gAdresler, _gHata, _gEskiKod;

        private string VarsayilanKlasor =>
            System.IO.Path.Combine(Secenekler.VeriKlasoruYolu(), "giden-eposta");

        /// <summary>
        /// Each setter swaps _profil for a modified copy rather than changing it in place.
        /// </summary>
        private string KlasorYolu { get => _profil.KlasorYolu; set => _profil = _profil with { KlasorYolu = value }; }
        private string Sunucu { get => _profil.Sunucu; set => _profil = _profil with { Sunucu = value }; }
        private int Port { get => _profil.Port; set => _profil = _profil with { Port = value }; }
        private SmtpGuvenligi Guvenlik { get => _profil.Guvenlik; set => _profil = _profil with { Guvenlik = value }; }
        private string KullaniciAdi { get => _profil.KullaniciAdi; set => _profil = _profil with { KullaniciAdi = value }; }
        private string GonderenAd { get => _profil.GonderenAd; set => _profil = _profil with { GonderenAd = value }; }
        private string GonderenAdres { get => _profil.GonderenAdres; set => _profil = _profil with { GonderenAdres = value }; }

        protected override async Task OnInitializedAsync()
        {
            var p = await SmtpProfili.OkuAsync(Ayarlar, Secenekler.UrunAdi);
            var sir = await Ayarlar.SirAsync("Smtp.Parola");
            _parolaKayitli = sir.Kayitli;
            _parolaBozuk = sir.Bozuk;
            // Parola is blanked so the form never carries the stored password; an empty folder
            // path falls back to giden-eposta under the data folder.
            _profil = p with
            {
                Parola = "",
                KlasorYolu = string.IsNullOrWhiteSpace(p.KlasorYolu) ? VarsayilanKlasor : p.KlasorYolu,
            };

            var gruplar = await AliciGrubu.OkuAsync(Ayarlar);
            _gruplar = new List<AliciGrubu>(gruplar);
        }

        /// <summary>
        /// A null _parola becomes "", which means nothing was typed: TestAsync then fetches the
        /// stored secret.
        /// </summary>
        private SmtpProfili Girilen() => _profil with { Parola = _parola ?? "" };

        private async Task KaydetAsync()
        {
            _mesgul = true;
            try
            {
                await Girilen().YazAsync(Ayarlar);
                // The stored-password flags change only when a password was typed; saving with an
                // empty field leaves them as they were.
                if (!string.IsNullOrEmpty(_parola))
                {
                    _parolaKayitli = true;
                    _parolaBozuk = false;
                }
                _parola = null;
                _mesaj = L["Ortak.Kaydedildi"];
                _hata = false;
                await OnKaydedildi.InvokeAsync();
            }
            catch (Exception ex)
            {
                // On failure _parola is not cleared, so the typed password is still there for
                // another attempt.
                _mesaj = ex.Message;
                _hata = true;
            }
            finally
            {
                _mesgul = false;
            }
        }

        private async Task TestAsync()
        {
            var (alicilar, gecersiz) = AliciGrubu.Ayristir(_testAlici);
            // An empty recipient list or any single invalid address rejects the whole test before
            // _mesgul is set.
            if (alicilar.Count == 0 || gecersiz.Count > 0) { _mesaj = L["Eposta.Adres.Gecersiz"]; _hata = true; return; }
            _mesgul = true;
            try
            {
                var girilen = Girilen();
                if (string.IsNullOrEmpty(girilen.Parola))
                {
                    var sir = await Ayarlar.SirAsync("Smtp.Parola");
                    girilen = girilen with { Parola = sir.Deger };
                }
                // Sends with the values on screen, not the saved ones, so settings can be tried
                // before saving.
                await Gonderici.GonderAsync(EpostaGonderici.TestMesaji(Secenekler.UrunAdi, alicilar), girilen);
                // In folder mode the message names the folder the test mail was written to.
                _mesaj = girilen.Kip == GonderimKipi.Klasor
                    ? string.Format(L["Eposta.Test.KlasoreYazildi"].Value, girilen.KlasorYolu)
                    : L["Eposta.Test.Gonderildi"].Value;
                _hata = false;
            }
            catch (Exception ex) { _mesaj = string.Format(L["Eposta.Test.Hata"].Value, ex.Message); _hata = true; }
            finally { _mesgul = false; }
        }

        private void GrupAc(AliciGrubu g)
        {
            // A null group opens an empty form for a new group.
            _gEskiKod = g?.Kod;
            var kod = g?.Kod ?? "";
            var ad = g?.Ad ?? "";
            var adresler = g is null ? "" : string.Join("; ", g.Adresler);
            _gKod = kod;
            _gAd = ad;
            _gAdresler = adresler;
            _gHata = null;
            _grupModal = true;
        }

        private void GrupKopyala(AliciGrubu g)
        {
            // Copying "satis" tries "satis-kopya", then "satis-kopya2", "satis-kopya3" and so on
            // until no code matches, ignoring case.
            var kod = g.Kod + "-kopya";
            var n = 2;
            while (_gruplar.Any(x => string.Equals(x.Kod, kod, StringComparison.OrdinalIgnoreCase)))
            {
                kod = $"{g.Kod}-kopya{n}";
                n++;
            }
            // Cleared so saving the copy adds it alongside the source group.
            _gEskiKod = null;
            _gKod = kod;
            _gAd = g.Ad + " (" + L["Ortak.Kopya"].Value + ")";
            _gAdresler = string.Join("; ", g.Adresler);
            _gHata = null;
            _grupModal = true;
        }

        private async Task GrupKaydetAsync()
        {
            // The code is trimmed and lowercased, so " Satis_1 " becomes "satis_1"; it must then
            // hold only ASCII letters, digits, '-' or '_'.
            var kod = (_gKod ?? "").Trim().ToLowerInvariant();
            var ayristir = AliciGrubu.Ayristir(_gAdresler);
            var gecerli = ayristir.Gecerli;
            var gecersiz = ayristir.Gecersiz;

            if (kod.Length == 0 || !kod.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            { _gHata = L["Eposta.Grup.KodHata"]; return; }
            if (string.IsNullOrWhiteSpace(_gAd)) { _gHata = L["Eposta.Grup.AdHata"]; return; }
            // Rejected when no address is valid or any is invalid; the message lists the invalid
            // ones, which is empty when the field held none.
            if (gecerli.Count == 0 || gecersiz.Count > 0)
            { _gHata = string.Format(L["Eposta.Grup.AdresHata"].Value, string.Join(", ", gecersiz)); return; }
            // The group being edited is skipped, so keeping its own code, or only changing its
            // case, passes.
            if (_gruplar.Any(x => string.Equals(x.Kod, kod, StringComparison.OrdinalIgnoreCase)
                                  && !string.Equals(x.Kod, _gEskiKod, StringComparison.OrdinalIgnoreCase)))
            { _gHata = L["Eposta.Grup.KodVar"]; return; }

            // Removing by the old code means a renamed group does not leave its previous entry
            // behind.
            _gruplar.RemoveAll(x => string.Equals(x.Kod, _gEskiKod, StringComparison.OrdinalIgnoreCase));
            _gruplar.Add(new AliciGrubu(kod, _gAd.Trim(), gecerli));
            // Sorted by name using the current culture, then written as a whole list.
            _gruplar = new List<AliciGrubu>(_gruplar.OrderBy(x => x.Ad, StringComparer.CurrentCulture));
            await AliciGrubu.YazAsync(Ayarlar, _gruplar);
            // The dialog closes only after the write completes; if YazAsync throws, it stays open.
            _grupModal = false;
        }

        private async Task GrupSilAsync(AliciGrubu g)
        {
            if (!await CalsalorOnayKapisi.SorAsync(
                Onay,
                Toast,
                L["Ortak.OnayHazirDegil"],
                o => o.AskAsync(
                    string.Format(L["Eposta.Grup.SilSoru"].Value, g.Ad),
                    L["Ortak.Sil"],
                    L["Ortak.Sil"],
                    L["Ortak.Vazgec"],
                    true)))
            {
                return;
            }

            // The group is dropped only after the user confirms; CalsalorOnayKapisi returns false when
            // the dialog is refused or cannot be shown.
            _gruplar.Remove(g);
            // The remaining list is written whole, as in GrupKaydetAsync.
            await AliciGrubu.YazAsync(Ayarlar, _gruplar);
        }
    }
}
