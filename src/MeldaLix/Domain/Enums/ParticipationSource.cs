/*
 * How a participation status was obtained, from manual entry to an inferred assumption.
 */
namespace MeldaLix.Domain.Enums;

public enum ParticipationSource
{
    Manual,
    Credentialing,
    EntityProvided,
    InferredAssumed
}
