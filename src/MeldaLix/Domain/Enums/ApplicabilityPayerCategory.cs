namespace MeldaLix.Domain.Enums;

public enum ApplicabilityPayerCategory
{
    All,
    CommercialNonMedicare,
    MedicarePpo,
    MedicarePpoAndNonMedicareOon,
    PrimaryInsuranceMva
}
