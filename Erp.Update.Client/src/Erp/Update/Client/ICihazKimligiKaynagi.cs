using Erp.Licensing.Client;

namespace Erp.Update.Client;

/// <summary>Güncelleme çağrılarını imzalayan cihaz kimliğinin kaynağı (lisansın verdiği kimlik).</summary>
public interface ICihazKimligiKaynagi
{
    /// <summary>Cihaz kimliği; kurulum henüz lisanslanmamışsa ya da okunamıyorsa null.</summary>
    DeviceCredentials? Oku();
}
