namespace MeldaLix.Application.Common.Models;

/// <summary>Outcome of one pipeline run; Message is the pause/failure code (e.g. "AwaitingContinuePayerValidation") or text.</summary>
public record ArPipelineResult(bool Success, string? Message);
