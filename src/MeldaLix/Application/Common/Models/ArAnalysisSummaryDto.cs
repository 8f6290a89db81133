/*
 * Header facts of an AR analysis session; TotalRows is null when no count is known.
 */
namespace MeldaLix.Application.Common.Models;

public record ArAnalysisSummaryDto(
    string SessionName,
    string PracticeName,
    string UploadedBy,
    DateTimeOffset UploadedAt,
    string SourceType,
    string? IntakeTemplateFile,
    IReadOnlyList<string> PmSourceFileNames,
    int? TotalRows);
