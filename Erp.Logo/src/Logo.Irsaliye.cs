using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Erp.Logo;

/// <summary>
/// İrsaliyeleri faturaya dönüştürme işleminin şartları.
/// </summary>
public sealed record LogoIrsaliyeFaturalama(LogoIrsaliyeTuru Tur, IReadOnlyList<int> IrsaliyeRefleri, DateOnly? Tarih = null, string? Numara = null, string? BelgeNo = null, string? OzelKod = null, string? YetkiKodu = null, IReadOnlyList<string>? Aciklamalar = null, bool CokluIrsaliye = false, string? ProjeKodu = null);

/// <summary>Logo'daki tek bir irsaliyenin faturaya dönüşüm durumu.</summary>
public sealed record LogoIrsaliyeDurumu(int Ref, string? Numara, DateOnly? Tarih, int TrCode, int CariRef, string CariKod, string CariUnvan, bool Faturali, int FaturaRef, bool Iptal, decimal Net, decimal Kdv, decimal Brut, int SatirSayisi, int FiyatsizSatir, string? Sorun, string? Proje = null, string? SatirProjesi = null);

/// <summary>Faturalama öncesi kontrol sonucu.</summary>
public sealed record LogoFaturaOnizleme(bool Uygun, IReadOnlyList<LogoIrsaliyeDurumu> Irsaliyeler, IReadOnlyList<string> Sorunlar, decimal Net, decimal Kdv, decimal Brut, string? Hata);
