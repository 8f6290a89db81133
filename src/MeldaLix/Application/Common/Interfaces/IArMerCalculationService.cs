namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Computes the expected-payment (MER) values of one claim from its CPT lines.</summary>
public interface IArMerCalculationService
{
    /// <summary>Null when no applicability rule or fee schedule applies; otherwise one line result per input line, in order.</summary>
    Task<ArMerClaimResult?> CalculateMerForClaimAsync(IReadOnlyList<ArMerCptLineInput> cptLines, ArMerClaimContext context, CancellationToken cancellationToken);
}
