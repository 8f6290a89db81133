namespace MeldaLix.Application.Common.Interfaces;

/// <summary>PctOfPortfolio is on a 0-100 scale.</summary>
public record ClaimCategoryBreakdownDto(
    string Category,
    int Count,
    int Layer,
    decimal BilledAmount,
    decimal UnderpaymentAmount,
    decimal PctOfPortfolio);
