/*
 * Source of a ZipGeoMapping row: Manual, CmsLocality or StateWcBoard.
 */
namespace MeldaLix.Domain.Enums;

public enum GeographyMappingSource
{
    Manual,
    CmsLocality,
    StateWcBoard
}
