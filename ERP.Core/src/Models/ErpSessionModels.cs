namespace ERP.Core.Models;

/// <summary>Sağlayıcının destekleyebileceği yetenekler.</summary>
public enum ErpFeature
{
    Query,
    Upsert,
    Lineage,
    AdoSql,
    RawExec,
}

/// <summary>Oturum açma isteği.</summary>
public sealed record ErpLoginRequest
{
    public string UserName { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public int FirmNumber { get; init; }
    public int PeriodNumber { get; init; }
    /// <summary>Sağlayıcıya özgü seçenekler (ör. LobjectsExtension, LogoSqlConnectionString).</summary>
    public IReadOnlyDictionary<string, string?> ProviderOptions { get; init; } = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>ERP firması.</summary>
public sealed record ErpFirm
{
    public int Number { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? TaxNumber { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>Firmanın çalışma dönemi.</summary>
public sealed record ErpPeriod
{
    public int Number { get; init; }
    public DateOnly BeginDate { get; init; }
    public DateOnly EndDate { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>Oturum açan kullanıcı.</summary>
public sealed record ErpUserInfo
{
    public string UserName { get; init; } = string.Empty;
}

/// <summary>ERP'nin kullandığı veritabanı bağlantı bilgisi.</summary>
public sealed record ErpDbConnInfo
{
    public string User { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public int DbType { get; init; }
    public string Server { get; init; } = string.Empty;
    public string Database { get; init; } = string.Empty;

    /// <summary>SQL kullanıcı adı verilmişse true; değilse Windows kimliği kullanılır.</summary>
    public bool HasSqlCredentials => !string.IsNullOrWhiteSpace(User);
}

/// <summary>Sağlayıcıya ham olarak iletilen yük.</summary>
public sealed record ErpRawPayload;

/// <summary>Ham yükün sonucu.</summary>
public sealed record ErpRawResult;
