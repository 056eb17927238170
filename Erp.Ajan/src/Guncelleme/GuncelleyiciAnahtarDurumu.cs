using Erp.Ajan.Lisans;

namespace Erp.Ajan.Guncelleme;

// Güncelleyici anahtarının durum özeti
public sealed record GuncelleyiciAnahtarDurumu(
    bool Kurulu, bool AclGuvenli, GuncellemeAnahtarKaynagi Kaynak, OtomatikKayitDurumu Otomatik,
    bool ElleVar, GuncelleyiciYazmaSonucu Sonuc);
