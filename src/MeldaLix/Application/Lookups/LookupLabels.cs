/*
 * Holds a static, read-only map from Specialty values to display labels, such as FamilyMedicine to
 * "Family Medicine".
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Lookups;

/// <summary>Display labels of enum values, also accepted as import input.</summary>
public static class LookupLabels
{
    /// <summary>
    /// Built once when the type is first used. Only the seventeen listed values have labels, so
    /// indexing with any other Specialty value throws KeyNotFoundException, while TryGetValue
    /// returns false instead. Every label is distinct, so a reverse map built from label to value
    /// would not collide.
    /// </summary>
    public static IReadOnlyDictionary<Specialty, string> Specialties { get; } = new Dictionary<Specialty, string>
    {
        [Specialty.FamilyMedicine] = "Family Medicine",
        [Specialty.GeneralSurgery] = "General Surgery",
        [Specialty.NursePractitioner] = "Nurse Practitioner",
        [Specialty.PhysicianAssistant] = "Physician Assistant",
        [Specialty.ClinicalNurseSpecialist] = "Clinical Nurse Specialist",
        [Specialty.NurseMidwifery] = "Nurse Midwifery",
        [Specialty.NurseAnesthesia] = "Nurse Anesthesia",
        [Specialty.PhysicalTherapy] = "Physical Therapy",
        [Specialty.OccupationalTherapy] = "Occupational Therapy",
        [Specialty.SpeechLanguagePathology] = "Speech-Language Pathology",
        [Specialty.Chiropractic] = "Chiropractic",
        [Specialty.Psychology] = "Psychology",
        [Specialty.Audiology] = "Audiology",
        [Specialty.Optometry] = "Optometry",
        [Specialty.Podiatry] = "Podiatry",
        [Specialty.Dentistry] = "Dentistry",
        [Specialty.Nursing] = "Nursing"
    };
}
