namespace MeldaLix.Application.Common.Interfaces;

public interface IArNoPayDenialService
{
    /// <summary>Classifies each line, then the claim as a whole; never returns null.</summary>
    ArClaimNoPayDenialResult ComputeForClaim(IReadOnlyList<ArCptLineNoPayDenialInput> cptLines);
}
