namespace Calsalor.Blazor;

/// <summary>
/// Acilir bilesen kapandiktan sonra odagin geri verilmesi gerekip
/// gerekmedigini izler.
/// </summary>
public sealed class CalsalorOdakDonusu
{
    private bool _geriVerBekliyor;

    /// <summary>
    /// Acilista odagin hatirlanip hatirlanmayacagi. Geri verme bekleniyorsa
    /// bekleme iptal edilir ve hatirlanmaz.
    /// </summary>
    public bool AcilistaHatirla(bool zatenGorunur)
    {
        // If a close is still pending, this opening only cancels it and remembers nothing, so a
        // quick reopen never gets focus handed back after the popup is already visible again.
        if (_geriVerBekliyor)
        {
            _geriVerBekliyor = false;
            return false;
        }
        // A component that is already visible does not remember focus a second time.
        return !zatenGorunur;
    }

    /// <summary>Bilesen kapandi; odak bir sonraki cizimden sonra geri verilecek.</summary>
    public void Kapandi() => _geriVerBekliyor = true;

    /// <summary>
    /// Cizim sonrasi odagin simdi geri verilip verilmeyecegi.
    /// </summary>
    public bool CizimSonrasiGeriVer(bool gorunur)
    {
        // Focus is returned only after a close and only once the component is no longer visible;
        // otherwise the pending flag stays set for a later render.
        if (!_geriVerBekliyor || gorunur)
        {
            return false;
        }
        // The flag is cleared before returning true, so focus is handed back once per close.
        _geriVerBekliyor = false;
        return true;
    }
}
