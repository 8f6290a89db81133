/*
 * Specialties. DefaultSpecialty maps each credential except Mdolaordo, Md and Do to one of these,
 * and never to FamilyMedicine or GeneralSurgery.
 */
namespace MeldaLix.Domain.Enums;

public enum Specialty
{
    FamilyMedicine,
    GeneralSurgery,
    NursePractitioner,
    PhysicianAssistant,
    ClinicalNurseSpecialist,
    NurseMidwifery,
    NurseAnesthesia,
    PhysicalTherapy,
    OccupationalTherapy,
    SpeechLanguagePathology,
    Chiropractic,
    Psychology,
    Audiology,
    Optometry,
    Podiatry,
    Dentistry,
    Nursing
}
