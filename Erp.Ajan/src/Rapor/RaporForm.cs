using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Erp.Ajan.Rapor;

/// <summary>Excel çıktısında tek kolon: başlık, tür ve genişlik.</summary>
public sealed record ExcelKolon(string Baslik,
    ExcelKolonTuru Tur = ExcelKolonTuru.Metin, double Genislik = 16);

/// <summary>Bir Excel sayfası: ad, kolonlar ve satırlar.</summary>
public sealed record ExcelSayfasi(string Ad, IReadOnlyList<ExcelKolon> Kolonlar,
    IReadOnlyList<object?[]> Satirlar);
