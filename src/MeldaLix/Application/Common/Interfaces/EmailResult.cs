/*
 * Reports whether an e-mail was sent, with an optional error message.
 */
namespace MeldaLix.Application.Common.Interfaces;

public record EmailResult(bool Success, string? Error = null);
