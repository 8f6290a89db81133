/*
 * Tells whether a code is a CPT code or an HCPCS code.
 */
namespace MeldaLix.Domain.Enums;

public enum CptHcpcsCodeType
{
    Cpt,
    Hcpcs
}
