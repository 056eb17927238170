namespace ERP.Core.Catalog;

/// <summary>SQL katalog okuma isteğinin zarfı.</summary>
public sealed record CatalogEnvelope;
