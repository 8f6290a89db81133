namespace MeldaLix.Domain.Enums;

public enum ModifierType
{
    ProcedurePhysician,
    BillingReimbursed
}
