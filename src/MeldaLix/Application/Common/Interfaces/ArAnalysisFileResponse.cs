namespace MeldaLix.Application.Common.Interfaces;

/// <summary>A workbook to download or upload; the receiver owns and disposes Content.</summary>
public record ArAnalysisFileResponse(Stream Content, string FileName, string ContentType);
