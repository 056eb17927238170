using System.Text.Json;

namespace Erp.Logo.Lobjects;

/// <summary>
/// Logo Kanalı'na göre yönlendiren birleşik <see cref="ILobjectsCagirici"/>: ayarın
/// <c>Kanal</c> alanı <c>"Bridge"</c> ise <see cref="BridgeLobjectsCagirici"/>,
/// aksi halde yerel <see cref="LobjectsOturumYoneticisi"/> kullanılır.
/// </summary>
public sealed class KanalliLobjectsCagirici : ILobjectsCagirici, IAsyncDisposable
{
    private readonly LobjectsOturumYoneticisi _yerel;
    private readonly BridgeLobjectsCagirici _bridge;

    public KanalliLobjectsCagirici(LobjectsOturumYoneticisi yerel, BridgeLobjectsCagirici bridge)
    {
        _yerel = yerel;
        _bridge = bridge;
    }

    /// <inheritdoc />
    public Task<JsonElement> CagirAsync(LogoBaglantiAyari a, string metod, object? prm, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(a);

        return LogoKanallari.Normal(a.Kanal) == "Bridge"
            ? _bridge.CagirAsync(a, metod, prm, ct)
            : _yerel.CagirAsync(a, metod, prm, ct);
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _yerel.DisposeAsync();
}
