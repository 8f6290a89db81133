/*
 * Provider participation that an applicability rule matches: in network, out of network or not
 * applicable.
 */
namespace MeldaLix.Domain.Enums;

public enum ProviderParticipation
{
    InNetwork,
    OutOfNetwork,
    NotApplicable
}
