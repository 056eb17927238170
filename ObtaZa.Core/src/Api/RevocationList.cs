using System;
using System.Collections.Generic;

namespace ObtaZa.Core.Api;

/// <summary>
/// İptal listesindeki tek bir kayıt.
/// </summary>
/// <param name="Kind">İptal türü (ör. <see cref="KindKid"/>, <see cref="KindOffline"/>).</param>
/// <param name="TargetId">İptal edilen hedefin sayısal kimliği.</param>
/// <param name="RevokedAt">İptalin zamanı.</param>
/// <param name="TargetKey">İptal edilen hedefin isteğe bağlı anahtarı.</param>
public sealed record RevocationItem(
    long Id,
    string Kind,
    int TargetId,
    DateTimeOffset RevokedAt,
    string? TargetKey = null)
{
    /// <summary>Anahtar kimliği iptali.</summary>
    public const string KindKid = "Kid";

    /// <summary>Offline lisans imzalama anahtarı iptali.</summary>
    public const string KindOffline = "Offline";
}

/// <summary>
/// Artımlı (since-cursor) iptal listesi.
/// </summary>
/// <param name="Since">Yanıtlanan isteğin <c>since</c> imleci; <c>null</c> ise tam liste döndü.</param>
/// <param name="ServerTime">Sunucu zamanı.</param>
/// <param name="Items">Kayıtlar.</param>
/// <param name="NextSince">Sonraki çağrı için zaman imleci.</param>
/// <param name="NextId">Eşit-zaman kenarı için kimlik imleci.</param>
/// <param name="Truncated">
/// Bu dilim <c>limit</c>'e ulaştıysa (daha fazla kayıt olabilir) <c>true</c>.
/// </param>
public sealed record RevocationList(
    DateTimeOffset? Since,
    DateTimeOffset ServerTime,
    IReadOnlyList<RevocationItem> Items,
    DateTimeOffset NextSince,
    long NextId,
    bool Truncated);
