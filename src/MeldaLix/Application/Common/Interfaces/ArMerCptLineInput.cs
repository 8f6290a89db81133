namespace MeldaLix.Application.Common.Interfaces;

/// <summary>One CPT line of a claim; Modifiers is the space-joined modifier text, Units is always positive.</summary>
public record ArMerCptLineInput(string CptHcpcs, string? Modifiers, decimal Units, decimal BilledAmount, decimal InsurancePayment);
