using System.Globalization;

namespace Calsalor.Blazor;

/// <summary>
/// Grafik bileşenlerinin (çubuk, çizgi, sıralama, spark) ortak ölçek ve çizim hesabı; saf ve bağımlılıksız.
/// SVG'de y aşağı doğru büyür: ölçekte en küçük değer alta, en büyük üste düşer.
/// </summary>
public static class CalsalorChartGeometry
{
    /// <summary>Renk paleti; 3. sıra negatif değerlerin rengidir.</summary>
    private static readonly string[] Palet = ["#2563eb", "#16a34a", "#d97706", "#dc2626", "#7c3aed", "#0891b2"];

    /// <summary>Bir çubuk: kaynak noktanın sırası ve dikdörtgeni.</summary>
    public readonly record struct Cubuk(int Index, double X, double Y, double W, double H);

    /// <summary>SVG özniteliği için sayı: nokta ayırıcılı, en çok iki ondalık.</summary>
    public static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Paletten renk; sıra paletten uzunsa başa döner.</summary>
    public static string Renk(int sira) => Palet[((sira % Palet.Length) + Palet.Length) % Palet.Length];

    /// <summary><paramref name="v"/>'yi [min,max] aralığından [cikisMin,cikisMax] aralığına taşır; aralık boşsa ortaya koyar.</summary>
    public static double Scale(double v, double min, double max, double cikisMin, double cikisMax)
        => max == min ? (cikisMin + cikisMax) / 2 : cikisMin + (v - min) / (max - min) * (cikisMax - cikisMin);

    /// <summary>Değerlerin alt/üst sınırı; <paramref name="sifirDahil"/> ise 0 da aralığa girer (dolgu sıfıra iner).</summary>
    public static (double Min, double Max) Aralik(IReadOnlyList<double> degerler, bool sifirDahil)
    {
        if (degerler.Count == 0) return (0, 1);
        var min = degerler.Min();
        var max = degerler.Max();
        if (sifirDahil) { min = Math.Min(0, min); max = Math.Max(0, max); }
        return min == max ? (min - 1, max + 1) : (min, max);
    }

    /// <summary>Çubuklar: sıfır çizgisinden yukarı (pozitif) ya da aşağı (negatif); <paramref name="bosluk"/> her dilimin boş payıdır (0–1).</summary>
    public static List<Cubuk> Bars(IReadOnlyList<double> degerler, double x, double y, double w, double h, double bosluk)
    {
        var (min, max) = Aralik(degerler, true);
        var dilim = degerler.Count == 0 ? 0 : w / degerler.Count;
        var sifirY = Scale(0, min, max, y + h, y);
        var sonuc = new List<Cubuk>(degerler.Count);
        for (var i = 0; i < degerler.Count; i++)
        {
            var vy = Scale(degerler[i], min, max, y + h, y);
            sonuc.Add(new Cubuk(i, x + i * dilim + dilim * bosluk / 2, Math.Min(vy, sifirY), dilim * (1 - bosluk), Math.Abs(vy - sifirY)));
        }
        return sonuc;
    }

    /// <summary>Seriyi kutuya yayılmış noktalara çevirir; tek nokta ortaya düşer.</summary>
    public static List<(double X, double Y)> SeriesToPoints(IReadOnlyList<double> degerler, double x, double y, double w, double h, bool sifirDahil)
    {
        var (min, max) = Aralik(degerler, sifirDahil);
        var n = degerler.Count;
        return degerler.Select((v, i) => (n == 1 ? x + w / 2 : x + i * w / (n - 1), Scale(v, min, max, y + h, y))).ToList();
    }

    /// <summary><c>polyline</c> için "x,y x,y …" metni.</summary>
    public static string ToPolylinePoints(IReadOnlyList<(double X, double Y)> noktalar)
        => string.Join(" ", noktalar.Select(p => F(p.X) + "," + F(p.Y)));

    /// <summary>Çizginin altını <paramref name="tabanY"/>'ye kadar dolduran <c>polygon</c> noktaları.</summary>
    public static string AreaPolygon(IReadOnlyList<(double X, double Y)> noktalar, double tabanY)
        => noktalar.Count == 0 ? "" :
            F(noktalar[0].X) + "," + F(tabanY) + " " + ToPolylinePoints(noktalar) + " " + F(noktalar[^1].X) + "," + F(tabanY);

    /// <summary>Eksende etiket yazılacak sıralar: en çok altı, ilk ve son her zaman.</summary>
    public static IEnumerable<int> EksenSiralari(int adet)
    {
        if (adet <= 0) yield break;
        var adim = Math.Max(1, (int)Math.Ceiling((adet - 1) / 5.0));
        for (var i = 0; i < adet - 1; i += adim) yield return i;
        yield return adet - 1;
    }

    /// <summary>Bir öğeyi klavyeyle seçen tuşlar: Enter ve boşluk.</summary>
    public static bool SecimTusu(string? tus) => tus is "Enter" or " " or "Spacebar";
}
