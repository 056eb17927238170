namespace Erp.Logo;

/// <summary>Köprünün Logo üzerindeki destek düzeyi.</summary>
public enum BridgeDestegi
{
    /// <summary>Hem yazım hem geri okuma çalışmıyor.</summary>
    Yok = 2,

    /// <summary>Yazım çalışmıyor, ama geri okuma çalışıyor.</summary>
    YalnizOkuma = 1,

    /// <summary>Yazım ve geri okuma çalışıyor.</summary>
    Tam = 0,
}
