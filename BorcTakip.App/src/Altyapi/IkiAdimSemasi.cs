namespace BorcTakip.App.Altyapi;

/// <summary>
/// İki adımlı doğrulama sırlarının tutulduğu `dbo.{onek}_IkiAdim` tablosu.
/// Betik tabloyu yalnız yoksa kurar.
/// </summary>
public static class IkiAdimSemasi
{
    /// <summary>
    /// The prefix is inserted into SQL directly, so it must be a fixed identifier. SonAdim starts
    /// at 0 so that any first valid step is accepted.
    /// </summary>
    public static string Betik(string onek) => $"""
IF OBJECT_ID(N'dbo.{onek}_IkiAdim', N'U') IS NULL
CREATE TABLE dbo.{onek}_IkiAdim (
    KullaniciAdi NVARCHAR(128) NOT NULL CONSTRAINT PK_{onek}_IkiAdim PRIMARY KEY,
    Sir NVARCHAR(1000) NOT NULL,
    Etkin BIT NOT NULL CONSTRAINT DF_{onek}_IkiAdim_Etkin DEFAULT (0),
    SonAdim BIGINT NOT NULL CONSTRAINT DF_{onek}_IkiAdim_SonAdim DEFAULT (0),
    Degisiklik DATETIMEOFFSET NOT NULL CONSTRAINT DF_{onek}_IkiAdim_Degisiklik DEFAULT (SYSDATETIMEOFFSET()));
""";
}
