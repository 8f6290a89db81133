/*
 * Derives facts about a provider from its credential through three pure lookups: the provider
 * type, the rule that decides the primary specialty, and the default specialty. No lookup keeps
 * state or touches storage, so callers can use them in any order.
 */
namespace MeldaLix.Domain.Enums;

/// <summary>
/// Per-credential facts: MD/DO providers must name a primary specialty, every other credential
/// takes the specialty of its discipline.
/// </summary>
public static class ProviderCredentialInfo
{
    /// <summary>
    /// Returns IndividualProvider for every credential; the argument does not affect the result.
    /// </summary>
    public static ProviderType GetProviderType(ProviderCredential credential) => ProviderType.IndividualProvider;

    /// <summary>
    /// Mdolaordo, Md and Do give Required. Every other credential, including any added to the enum
    /// later, falls to FixedToCredential.
    /// </summary>
    public static SpecialtyRule Rule(ProviderCredential credential) => credential switch
    {
        ProviderCredential.Mdolaordo or ProviderCredential.Md or ProviderCredential.Do => SpecialtyRule.Required,
        _ => SpecialtyRule.FixedToCredential
    };

    /// <summary>
    /// The three Required credentials reach the default arm and get null, so no specialty is
    /// implied for them. Paired credentials share one specialty: Pt and Pta both give
    /// PhysicalTherapy, and Rn and Lpn both give Nursing. When adding a credential, keep this
    /// switch in step with Rule: an unlisted credential gets FixedToCredential from Rule but null
    /// here.
    /// </summary>
    public static Specialty? DefaultSpecialty(ProviderCredential credential) => credential switch
    {
        ProviderCredential.Np => Specialty.NursePractitioner,
        ProviderCredential.Pa => Specialty.PhysicianAssistant,
        ProviderCredential.Cns => Specialty.ClinicalNurseSpecialist,
        ProviderCredential.Cnm => Specialty.NurseMidwifery,
        ProviderCredential.Crna => Specialty.NurseAnesthesia,
        ProviderCredential.Pt or ProviderCredential.Pta => Specialty.PhysicalTherapy,
        ProviderCredential.Ot or ProviderCredential.Ota => Specialty.OccupationalTherapy,
        ProviderCredential.Slp => Specialty.SpeechLanguagePathology,
        ProviderCredential.Dc => Specialty.Chiropractic,
        ProviderCredential.Psychologist => Specialty.Psychology,
        ProviderCredential.Audiologist => Specialty.Audiology,
        ProviderCredential.Optometrist => Specialty.Optometry,
        ProviderCredential.Dpm => Specialty.Podiatry,
        ProviderCredential.Dentist => Specialty.Dentistry,
        ProviderCredential.Rn or ProviderCredential.Lpn => Specialty.Nursing,
        _ => null
    };
}
