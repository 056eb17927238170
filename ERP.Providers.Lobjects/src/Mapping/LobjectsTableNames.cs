namespace ERP.Providers.Lobjects.Mapping;

/// <summary>Builds physical Logo table names from firm and period values.</summary>
internal static class LobjectsTableNames
{
    /// <summary>Returns <c>LG_{firm:D3}_ITEMS</c>.</summary>
    public static string Items(int firmNumber) => $"LG_{firmNumber:D3}_ITEMS";

    /// <summary>Returns <c>LG_{firm:D3}_UNITSETF</c>.</summary>
    public static string UnitSetF(int firmNumber) => $"LG_{firmNumber:D3}_UNITSETF";

    /// <summary>Returns <c>LG_{firm:D3}_PRCLIST</c>.</summary>
    public static string PrcList(int firmNumber) => $"LG_{firmNumber:D3}_PRCLIST";

    /// <summary>Returns <c>LG_{firm:D3}_VARIANT</c>.</summary>
    public static string Variant(int firmNumber) => $"LG_{firmNumber:D3}_VARIANT";

    /// <summary>Returns <c>LG_{firm:D3}_VRNTCHARASGN</c>.</summary>
    public static string VrntCharAsgn(int firmNumber) => $"LG_{firmNumber:D3}_VRNTCHARASGN";

    /// <summary>Returns <c>LG_{firm:D3}_CHARCODE</c>.</summary>
    public static string CharCode(int firmNumber) => $"LG_{firmNumber:D3}_CHARCODE";

    /// <summary>Returns <c>LG_{firm:D3}_CHARVAL</c>.</summary>
    public static string CharVal(int firmNumber) => $"LG_{firmNumber:D3}_CHARVAL";

    /// <summary>Returns <c>LG_{firm:D3}_UNITSETL</c>.</summary>
    public static string UnitSetL(int firmNumber) => $"LG_{firmNumber:D3}_UNITSETL";

    /// <summary>Returns <c>LG_{firm:D3}_CLCARD</c>.</summary>
    public static string ClCards(int firmNumber) => $"LG_{firmNumber:D3}_CLCARD";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_INVOICE</c>.</summary>
    public static string Invoice(int firmNumber, int periodNumber)
        => $"LG_{firmNumber:D3}_{periodNumber:D2}_INVOICE";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_STLINE</c>.</summary>
    public static string StLine(int firmNumber, int periodNumber) => $"LG_{firmNumber:D3}_{periodNumber:D2}_STLINE";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_STFICHE</c>.</summary>
    public static string StFiche(int firmNumber, int periodNumber) => $"LG_{firmNumber:D3}_{periodNumber:D2}_STFICHE";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_PAYTRANS</c>.</summary>
    public static string PayTrans(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_PAYTRANS";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_CLFICHE</c>.</summary>
    public static string ClFiche(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_CLFICHE";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_CLFLINE</c>.</summary>
    public static string ClFLine(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_CLFLINE";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_ORFICHE</c> (order header).</summary>
    public static string OrFiche(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_ORFICHE";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_ORFLINE</c> (order lines).</summary>
    public static string OrFLine(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_ORFLINE";

    /// <summary>Returns <c>LG_{firm:D3}_EMUHACC</c>.</summary>
    public static string EMuhAcc(int firmNumber) => $"LG_{firmNumber:D3}_EMUHACC";

    /// <summary>Returns <c>LG_{firm:D3}_EMCENTER</c>.</summary>
    public static string EmCenter(int firmNumber) => $"LG_{firmNumber:D3}_EMCENTER";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_EMFICHE</c>.</summary>
    public static string EmFiche(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_EMFICHE";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_EMFLINE</c>.</summary>
    public static string EmFLine(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_EMFLINE";

    /// <summary>Returns <c>LG_{firm:D3}_PROJECT</c>.</summary>
    public static string Project(int firmNumber) => $"LG_{firmNumber:D3}_PROJECT";

    /// <summary>Returns <c>LG_{firm:D3}_BANKACC</c>.</summary>
    public static string BankAcc(int firmNumber) => $"LG_{firmNumber:D3}_BANKACC";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_BNFICHE</c>.</summary>
    public static string BnFiche(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_BNFICHE";

    /// <summary>Returns <c>LG_{firm:D3}_{period:D2}_BNFLINE</c>.</summary>
    public static string BnFLine(int firmNumber, int periodNumber) =>
        $"LG_{firmNumber:D3}_{periodNumber:D2}_BNFLINE";

    /// <summary>Özellik kodları tablosu: <see cref="CharCode"/> ile aynı tablo.</summary>
    public static string SpecialChars(int firmNumber) => CharCode(firmNumber);

    /// <summary>Özellik değerleri tablosu: <see cref="CharVal"/> ile aynı tablo.</summary>
    public static string SpecialCharsVals(int firmNumber) => CharVal(firmNumber);
}
