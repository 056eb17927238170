/*
 * Card usage states in which Inactive is an alias of Passive.
 */
namespace ERP.Core.Models.Entities;

/// <summary>Kartın kullanım durumu.</summary>
public enum ErpRecordStatus
{
    Active = 0,
    Passive,
    /// <summary>
    /// Shares Passive's value, so checks against either name match the same cards.
    /// </summary>
    Inactive = Passive,
}
