/*
 * Network status of a provider or group in a plan, including an unverified status.
 */
namespace MeldaLix.Domain.Enums;

public enum ParticipationStatus
{
    InNetwork,
    InNetworkPar,
    OutOfNetwork,
    UnknownNotVerified
}
