namespace Calsalor.Blazor;

/// <summary>Formule eklenebilecek bir alan: anahtari ve ekranda gosterilecek etiketi.</summary>
public readonly record struct CalsalorFormulaAlan(string Key, string Etiket);
