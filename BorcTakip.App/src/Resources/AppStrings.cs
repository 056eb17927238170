namespace BorcTakip.App.Resources;

/// <summary>Yerelleştirme kaynakları için işaretçi tür.</summary>
public sealed class AppStrings;
