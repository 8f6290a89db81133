/*
 * Plan categories. ArMerCalculationService parses claim plan category text against these names,
 * ignoring case.
 */
namespace MeldaLix.Domain.Enums;

public enum PlanCategory
{
    Commercial,
    Medicaid,
    Medicare,
    MedicareAdvantage,
    MVA,
    RailroadMedicare,
    Tricare,
    WorkersComp,
    HmoManaged,
    IrregularPipLop,
    NoFault,
    NotApplicable,
    Other
}
