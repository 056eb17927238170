namespace ERP.Core.Models;

/// <summary>
/// Bir alanın değer türü. Sağlayıcı parçaları aynı türe farklı adlar verir; aynı türün adları aynı değeri taşır.
/// </summary>
public enum ErpFieldKind
{
    Unknown = 0,
    String,
    Text = String,
    Int16,
    Int32,
    Int64,
    Integer = Int64,
    Double,
    Number = Double,
    Boolean,
    Date,
    Time,
    Binary,
    /// <summary>Kaydın kendi anahtarı (LOGICALREF).</summary>
    Identifier,
    LogicalRef = Identifier,
    Query = Identifier,
    /// <summary>Başka bir tablonun kaydına referans.</summary>
    Reference,
    Ref = Reference,
    ForeignKey = Reference,
    Lookup = Reference,
    LookupId = Reference,
}

/// <summary>
/// Alan değerinin kaynağı: ortak modelin standart yüzeyi ya da sağlayıcıya/arka uca özgü değer.
/// </summary>
public enum ErpFieldOrigin
{
    StandardSurface = 0,
    Provider,
    ProviderNative = Provider,
    ProviderOnly = Provider,
    ProviderCapability = Provider,
    Backend = Provider,
    BackendSystem = Provider,
    Erp = Provider,
    Lobjects = Provider,
    Logo = Provider,
    Native = Provider,
    Raw = Provider,
    System = Provider,
    Legacy = Provider,
}

/// <summary>Varlığın ortak modelde karşılığı olmayan, sağlayıcıya özgü bir alan değeri.</summary>
public sealed record ErpFieldValue
{
    public required string Name { get; init; }
    public ErpFieldKind Kind { get; init; }
    public ErpFieldOrigin Origin { get; init; }
    public object? Value { get; init; }
    /// <summary>Referans alanlarda hedef tablo.</summary>
    public string? RefersTo { get; init; }
}

/// <summary>Varlığın ek alanları: anahtar → <see cref="ErpFieldValue"/>.</summary>
public sealed class ErpExtensionBag : Dictionary<string, ErpFieldValue>
{
    public ErpExtensionBag() : base(StringComparer.OrdinalIgnoreCase) { }

    public bool Contains(string key) => ContainsKey(key);
}

/// <summary>Verinin hangi sağlayıcıdan, hangi sürüm ve şemayla, ne zaman okunduğu.</summary>
public sealed record ErpProvenance
{
    public string ProviderName { get; init; } = string.Empty;
    public string ProviderVersion { get; init; } = string.Empty;
    public string BackendVersion { get; init; } = string.Empty;
    public string SchemaFingerprint { get; init; } = string.Empty;
    public DateTimeOffset CapturedAt { get; init; }
}

/// <summary>Sağlayıcı şemasındaki bir alanın tanımı.</summary>
public sealed record ErpFieldDefinition
{
    public required string Name { get; init; }
    public ErpFieldKind Kind { get; init; }
    public int? MaxLength { get; init; }
    public bool IsMandatory { get; init; }
    public bool IsUserDefined { get; init; }
    /// <summary>Alan bir koleksiyonsa öğelerinin adı.</summary>
    public string? CollectionOf { get; init; }
    /// <summary>Üst alanların noktayla ayrılmış yolu; en üstte null.</summary>
    public string? ParentPath { get; init; }
    /// <summary>Veritabanındaki kolon adı.</summary>
    public string? NativeName { get; init; }
}
