namespace Calsalor.Blazor;

/// <summary>Grafikteki bir nokta: etiket ve değer.</summary>
public sealed record CalsalorGrafikNokta(string Etiket, double Deger);
