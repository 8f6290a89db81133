/*
 * Payer categories that FeeScheduleApplicabilityRule.PayerCategory can take, from All through
 * WorkersCompensation.
 */
namespace MeldaLix.Domain.Enums;

public enum ApplicabilityPayerCategory
{
    All,
    CommercialNonMedicare,
    MedicarePpo,
    MedicarePpoAndNonMedicareOon,
    PrimaryInsuranceMva,
    // The values the settings import template lists.
    AttorneyOrEmployerOrOther,
    Medicare,
    RailroadMedicare,
    Tricare,
    Medicaid,
    CommercialIn,
    CommercialOon,
    Mva,
    WorkersCompensation
}
