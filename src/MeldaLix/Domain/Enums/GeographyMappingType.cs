/*
 * Kind of geography that a ZipGeoMapping row maps a ZIP to.
 */
namespace MeldaLix.Domain.Enums;

public enum GeographyMappingType
{
    Zip,
    Locality,
    OacfRegion
}
