namespace Calsalor.Blazor;

/// <summary>
/// KPI değişim oranının yönünü (yukarı/aşağı/düz), tonunu (iyi/kötü/nötr) ve oranın kendisini hesaplayan yardımcılar.
/// </summary>
public static class CalsalorKpiDegisim
{
    /// <summary>Oranın yönü: artma <c>"yukari"</c>, durağan <c>"duz"</c>, azalma <c>"asagi"</c>.</summary>
    /// <remarks>
    /// Mutlak değeri 0.0005'ten küçük oranlar durağan sayılır.
    /// </remarks>
    public static string Yon(double oran)
    {
        // Treating tiny ratios as flat keeps float noise near zero from showing an arrow; 0.0005
        // is 0.05%.
        if (Math.Abs(oran) < 0.0005)
            return "duz";

        return oran > 0 ? "yukari" : "asagi";
    }

    /// <summary>
    /// Oranın tonu: <paramref name="artisIyi"/> <c>true</c> iken artma iyi, azalma kötü; <c>false</c> iken tersi.
    /// Durağan oran nötrdür.
    /// </summary>
    public static string Ton(double oran, bool artisIyi = true) =>
        Yon(oran) switch
        {
            "duz" => "notr",
            "yukari" => artisIyi ? "iyi" : "kotu",
            _ => artisIyi ? "kotu" : "iyi",
        };

    /// <summary>
    /// Cari değerin önceki değere göre değişim oranı: <c>(simdi - onceki) / |onceki|</c>; <paramref name="onceki"/>
    /// sıfırsa oran tanımsızdır ve <c>null</c> döner.
    /// </summary>
    public static double? Oran(double simdi, double onceki)
    {
        // Dividing by the absolute value keeps the sign meaning "up" even when the previous value
        // is negative: -10 to -5 gives +0.5.
        if (onceki != 0)
            return (simdi - onceki) / Math.Abs(onceki);

        return null;
    }
}
