namespace MeldaLix.Domain.Enums;

/// <summary>Billing type of a fee schedule; Professional and Facility are the template's values.</summary>
public enum BillingType
{
    Global,
    Professional,
    Facility
}
