namespace Calsalor.Blazor;

/// <summary>
/// Fonksiyon kataloğu öğesi — imza (ör. <c>"GUNFARKI(baslangic, bitis)"</c>) ve
/// açıklama (ör. <c>"tarih aralığı gün farkı"</c>).
/// </summary>
public readonly record struct CalsalorFormulaFonksiyon(string Imza, string Aciklama);
