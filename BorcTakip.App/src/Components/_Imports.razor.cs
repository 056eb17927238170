namespace BorcTakip.App.Components;

/// <summary>
/// Declared empty, with no members.
/// </summary>
public partial class _Imports;
