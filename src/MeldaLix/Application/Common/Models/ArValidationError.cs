namespace MeldaLix.Application.Common.Models;

/// <summary>A data validation error of one intake cell.</summary>
public record ArValidationError(int RowIndex, string ColumnName, string Message, string? InvalidValue);
