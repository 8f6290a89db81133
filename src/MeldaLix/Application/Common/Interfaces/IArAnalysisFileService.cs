/*
 * Defines the workbook operations of the AR analysis: fetching a session's intake and exception
 * files, generating exception workbooks from row lists, and parsing uploaded workbooks back into
 * exclusions, resolution rows or keys. The session-based getters are asynchronous and may return
 * null. The generators work from rows alone. The parsers read a stream the caller supplies, and
 * the ReadIntake methods read the stored intake by its storage path.
 */
using MeldaLix.Application.Common.Models;

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Reads, generates and parses the AR analysis workbooks (intake and exception files).</summary>
public interface IArAnalysisFileService
{
    /// <summary>
    /// Session-based getters return a nullable response; as ArAnalysisFileResponse states, the
    /// receiver owns Content and must dispose it.
    /// </summary>
    Task<ArAnalysisFileResponse?> GetClaimIntegrityConflictsFileAsync(Guid sessionId, CancellationToken cancellationToken);
    Task<ArAnalysisFileResponse?> GetIntakeFileAsync(Guid sessionId, CancellationToken cancellationToken);
    Task<ArAnalysisFileResponse?> GetPayerNotFoundFileAsync(Guid sessionId, CancellationToken cancellationToken);
    Task<ArAnalysisFileResponse?> GetPlanNotFoundFileAsync(Guid sessionId, CancellationToken cancellationToken);
    Task<ArAnalysisFileResponse?> GetProviderParticipationNotFoundFileAsync(Guid sessionId, CancellationToken cancellationToken);
    Task<ArAnalysisFileResponse?> GetFacilityParticipationNotFoundFileAsync(Guid sessionId, CancellationToken cancellationToken);
    Task<ArAnalysisFileResponse?> GetDataValidationErrorsFileForDownloadAsync(Guid sessionId, CancellationToken cancellationToken);
    /// <summary>
    /// This method takes the validation errors as an argument, whereas
    /// GetDataValidationErrorsFileForDownloadAsync takes only the session id.
    /// </summary>
    Task<ArAnalysisFileResponse?> GetDataValidationErrorsFileAsync(Guid sessionId, IReadOnlyList<ArValidationError> errors, CancellationToken cancellationToken);

    /// <summary>
    /// The generators are synchronous, take only the rows, and have a non-nullable return type.
    /// </summary>
    ArAnalysisFileResponse GenerateClaimIntegrityConflictsFile(IReadOnlyList<ClaimIntegrityConflictRowDto> rows);
    ArAnalysisFileResponse GeneratePayerNotFoundFile(IReadOnlyList<PayerNotFoundRowDto> rows);
    ArAnalysisFileResponse GeneratePlanNotFoundFile(IReadOnlyList<PlanNotFoundRowDto> rows);
    ArAnalysisFileResponse GenerateRenderingProviderParticipationPendingFile(IReadOnlyList<RenderingProviderParticipationPendingRowDto> rows);
    ArAnalysisFileResponse GenerateFacilityParticipationPendingFile(IReadOnlyList<FacilityParticipationPendingRowDto> rows);

    IReadOnlyList<string> ParseClaimIntegrityConflictsExclusions(Stream fileStream);
    IReadOnlyList<ClaimIntegrityConflictRowDto> ParseClaimIntegrityResolveRows(Stream fileStream);
    /// <summary>
    /// Its Try variants return an ErrorMessage next to the ids instead of a bare list, and one of
    /// them also returns the payer names found in the file.
    /// </summary>
    IReadOnlyList<string> ParsePayerNotFoundExclusions(Stream fileStream);
    (IReadOnlyList<string> ExcludedIds, string? ErrorMessage) TryParsePayerNotFoundExclusions(Stream fileStream);
    (IReadOnlyList<string> ExcludedIds, IReadOnlyList<string> PayerNamesInFile, string? ErrorMessage) TryParsePayerNotFoundExclusionsAndPayerNames(Stream fileStream);
    /// <summary>
    /// Reads from a stored intake path rather than a stream and returns pairs of claim id and payer
    /// name; the token has a default, so callers may omit it.
    /// </summary>
    Task<IReadOnlyList<(string ClientClaimId, string PayerName)>> ReadIntakeClaimIdAndPayerNamesAsync(string intakeFileStoragePath, CancellationToken cancellationToken = default);
    IReadOnlyList<string> ParsePlanNotFoundExclusions(Stream fileStream);
    (IReadOnlyList<string> ExcludedIds, string? ErrorMessage) TryParsePlanNotFoundExclusions(Stream fileStream);
    /// <summary>
    /// The resolve-row parsers return tuples of key columns; PlanName and PlanId are nullable, so a
    /// row may lack them.
    /// </summary>
    IReadOnlyList<(string ClientClaimId, string PayerName)> ParsePayerNotFoundResolveRows(Stream fileStream);
    IReadOnlyList<(string ClientClaimId, string PayerName, string? PlanName, string? PlanId)> ParsePlanNotFoundResolveRows(Stream fileStream);
    IReadOnlyList<string> ParseRenderingProviderParticipationExclusions(Stream fileStream);
    IReadOnlyList<(string ProviderName, string PayerName, string? PlanName, string? ParticipationStatus)> ParseRenderingProviderParticipationResolveRows(Stream fileStream);
    IReadOnlyList<(string ProviderName, string PayerName, string? PlanName)> ParseAllProviderParticipationCombos(Stream fileStream);
    IReadOnlyList<string> ParseFacilityParticipationExclusions(Stream fileStream);
    IReadOnlyList<(string FacilityName, string PayerName, string? PlanName, string ParticipationStatus)> ParseFacilityParticipationResolveRows(Stream fileStream);
    IReadOnlyList<(string FacilityName, string PayerName, string? PlanName)> ParseAllFacilityParticipationCombos(Stream fileStream);
    /// <summary>
    /// The id column is picked by its name through idColumnName.
    /// </summary>
    IReadOnlyList<string> ParseAllClaimIdsFromExcel(Stream fileStream, string idColumnName);
    IReadOnlyList<string> ParsePayerNamesFromPayerNotFoundFile(Stream fileStream);
    IReadOnlyList<(string PayerName, string? PlanName, string? PlanId)> ParsePlanNotFoundFileToGetPayerPlanKeys(Stream fileStream);
    /// <summary>
    /// Returns the same payer and plan fields as ParsePlanNotFoundFileToGetPayerPlanKeys, each
    /// paired with its claim id.
    /// </summary>
    Task<IReadOnlyList<(string ClientClaimId, string PayerName, string? PlanName, string? PlanId)>> ReadIntakeClaimIdPayerPlanAsync(string intakeFileStoragePath, CancellationToken cancellationToken = default);
    IReadOnlyList<(string ProviderName, string PayerName, string? PlanName)> ParseProviderParticipationFileToGetProviderPayerPlanKeys(Stream fileStream);
    /// <summary>
    /// Returns the provider, payer and plan fields of
    /// ParseProviderParticipationFileToGetProviderPayerPlanKeys, each paired with its claim id.
    /// </summary>
    Task<IReadOnlyList<(string ClientClaimId, string ProviderName, string PayerName, string? PlanName)>> ReadIntakeClaimIdProviderPayerPlanAsync(string intakeFileStoragePath, CancellationToken cancellationToken = default);
}
