/*
 * Fee schedule category of a ZipGeoMapping row: Mpfs or WcNy.
 */
namespace MeldaLix.Domain.Enums;

public enum ZipGeoFsCategory
{
    Mpfs,
    WcNy
}
