namespace MeldaLix.Domain.Enums;

/// <summary>The kinds of settings workbook that SettingsBulkImportService builds templates for and imports.</summary>
public enum SettingsImportType
{
    Payers,
    Plans,
    Entities,
    EntityProviders,
    EntityLocations,
    Facilities,
    RenderingPlanParticipations,
    GroupPlanParticipations,
    CptHcpcsCodes,
    IcdCodes,
    NdcCodes,
    Modifiers,
    FinancialModifiers,
    BundlingReductionRules,
    ProcedureGroupingRules,
    ApplicabilityRules,
    FeeSchedules,
    AddOnCodes
}
