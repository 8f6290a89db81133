namespace MeldaLix.Domain.Enums;

public enum ModifierType
{
    ProcedurePhysician,
    BillingReimbursed,
    // The values the settings import template lists.
    Procedure,
    Financial,
    Both
}
