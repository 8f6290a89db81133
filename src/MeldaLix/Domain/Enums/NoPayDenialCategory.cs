namespace MeldaLix.Domain.Enums;

/// <summary>No-pay / denial classification of a claim or service line.</summary>
public enum NoPayDenialCategory
{
    NotApplicable,
    Paid,
    Adjusted,
    FullOutstanding,
    FullyDenied,
    PatientResponsibility,
    Contractual,
    Mixed
}
