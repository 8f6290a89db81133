namespace MeldaLix.Domain.Enums;

/// <summary>Provider credential; the values of the Entity Providers template, and Mdolaordo used by the seeder.</summary>
public enum ProviderCredential
{
    Mdolaordo,
    Md,
    Do,
    Np,
    Pa,
    Cns,
    Cnm,
    Crna,
    Pt,
    Pta,
    Ot,
    Ota,
    Slp,
    Dc,
    Psychologist,
    Audiologist,
    Optometrist,
    Dpm,
    Dentist,
    Rn,
    Lpn
}
