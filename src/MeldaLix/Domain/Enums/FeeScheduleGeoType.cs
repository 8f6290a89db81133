namespace MeldaLix.Domain.Enums;

public enum FeeScheduleGeoType
{
    Statewide,
    Locality
}
