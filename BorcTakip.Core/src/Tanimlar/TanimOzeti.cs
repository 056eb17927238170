using System;

namespace BorcTakip.Core.Tanimlar;

/// <summary>Listelenen bir tanım ile son değiştireni ve değişiklik zamanı.</summary>
public sealed record TanimOzeti(KapamaTanimi Tanim, string? Degistiren, DateTimeOffset Degisiklik);
