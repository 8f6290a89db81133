namespace MeldaLix.Domain.Enums;

/// <summary>Location type, stored as an integer; OfficeBuilding is the template's Medical Office.</summary>
public enum LocationType
{
    OfficeBuilding,
    PayToAddress
}
