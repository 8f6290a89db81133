namespace MeldaLix.Domain.Enums;

/// <summary>How a credential decides a provider's primary specialty.</summary>
public enum SpecialtyRule
{
    Required,
    FixedToCredential
}
