namespace MeldaLix.Domain.Enums;

/// <summary>Kind of entity; the names after Pc are the values the Entities template accepts.</summary>
public enum EntityType
{
    Pc,
    MedicalPractice,
    Hospital,
    AmbulatorySurgeryCenter,
    ImagingCenter,
    Laboratory,
    UrgentCareCenter,
    DmeSupplier,
    StateLicensedFacility,
    ManagementService,
    Other
}
