namespace ERP.Shared.Contracts;

/// <summary>Akıtılan satır partilerinin varsayılan boyu.</summary>
public static class SyncBatchSize
{
    /// <summary>Bir partideki satır sayısı.</summary>
    public const int Default = 1000;
}
