namespace Calsalor.Blazor;

/// <summary>Toplam, değişen ve geçersiz değer sayıları ile yapılan işlemlerden oluşan temizlik raporu.</summary>
public sealed record CalsalorTemizlikRaporu(int Toplam, int Degisen, int Gecersiz, IReadOnlyList<CalsalorTemizlikKaydi> Islemler);
