namespace Erp.Ajan.Veri;

/// <summary>Sabit bir bağlantı dizesinden gelen bağlantı.</summary>
public sealed record SabitBaglanti(string BaglantiDizesi) : IAjanBaglanti;
