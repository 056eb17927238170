using System;
using System.Collections.Generic;

namespace Calsalor.Blazor;

/// <summary>
/// Ürün markalama seçenekleri: ürün kodu, önek, şirket adı, logo, favicon, tema rengi ve alan adları.
/// </summary>
public sealed class CalsalorMarka
{
    /// <summary>Ürün kodu. Varsayılan "ERP".</summary>
    public string Kod { get; set; } = "ERP";

    /// <summary>Ürünün kök URL'i.</summary>
    public string KokUrl { get; set; }

    /// <summary>Ürünün ana (portal) sitesi.</summary>
    public string AnaSiteUrl { get; set; }

    /// <summary>Ürün öneki; boşsa <see cref="Kod"/> kullanılır.</summary>
    public string UrunOneki { get; set; }

    /// <summary>Firma/marka adı.</summary>
    public string SirketAdi { get; set; }

    /// <summary>Logo görseli URL'i.</summary>
    public string LogoUrl { get; set; }

    /// <summary>Favicon görseli URL'i.</summary>
    public string FaviconUrl { get; set; }

    /// <summary>Ana tema rengi.</summary>
    public string PrimaryRenk { get; set; }

    /// <summary>Ürünün alan adları (host listesi).</summary>
    public List<string> Hostlar { get; set; } = new();

    /// <summary>Alan adı takma adları.</summary>
    public List<string> AlanAliaslari { get; set; } = new();

    /// <summary>Ürünün kendi alan adı.</summary>
    public string AlanAdi { get; set; }

    /// <summary>
    /// Like the other string settings here, this has no default and stays null until the host sets
    /// it.
    /// </summary>
    public string IletisimEposta { get; set; }

    /// <summary>
    /// A null, empty or whitespace-only UrunOneki falls back to Kod; a given one is trimmed, e.g. "
    /// CRM " gives "CRM".
    /// </summary>
    internal string Onek => string.IsNullOrWhiteSpace(UrunOneki) ? Kod : UrunOneki.Trim();
}
