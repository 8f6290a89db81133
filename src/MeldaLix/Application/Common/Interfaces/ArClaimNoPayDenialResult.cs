using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Claim-level category plus one line result per input line, in input order.</summary>
public record ArClaimNoPayDenialResult(NoPayDenialCategory ClaimCategory, IReadOnlyList<ArCptLineNoPayDenialResult> LineResults);
