/*
 * Maps one ZIP in a state to a geography code and name for a fee schedule category, year and
 * optional quarter. Each row also records the mapping type, where the mapping came from, and
 * whether it is active.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class ZipGeoMapping
{
    public Guid Id { get; set; }
    public string MappingName { get; set; } = string.Empty;
    public ZipGeoFsCategory FsCategory { get; set; }
    public string State { get; set; } = string.Empty;
    public string Zip { get; set; } = string.Empty;
    public GeographyMappingType MappingType { get; set; }
    public GeographyMappingSource Source { get; set; }
    public string? GeoCode { get; set; }
    public string? GeoName { get; set; }
    public int Year { get; set; }
    public int? Quarter { get; set; }
    public bool Active { get; set; }
}
