namespace MeldaLix.Domain.Enums;

public enum FeeScheduleGeoType
{
    Statewide,
    Locality,
    // The values the settings import template lists.
    State,
    Area,
    Zip
}
