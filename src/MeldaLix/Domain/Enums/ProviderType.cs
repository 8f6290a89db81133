/*
 * Provider types. IndividualProvider is the only value, and it is what GetProviderType returns.
 */
namespace MeldaLix.Domain.Enums;

public enum ProviderType
{
    IndividualProvider
}
