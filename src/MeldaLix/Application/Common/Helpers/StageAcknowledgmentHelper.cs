using System.Text.Json;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Common.Helpers;

/// <summary>
/// Records which pipeline stages the user has acknowledged, as a JSON list of stage names in
/// ARAnalysisSession.AcknowledgedStagesJson. Null or malformed JSON reads as nothing acknowledged.
/// Acknowledge only changes the session in memory; the caller saves.
/// </summary>
public static class StageAcknowledgmentHelper
{
    public static bool IsAcknowledged(ARAnalysisSession session, ArAnalysisPipelineStage stage) =>
        ReadAcknowledged(session).Contains(stage.ToString());

    public static void Acknowledge(ARAnalysisSession session, ArAnalysisPipelineStage stage)
    {
        var acknowledged = ReadAcknowledged(session);
        if (acknowledged.Add(stage.ToString()))
            session.AcknowledgedStagesJson = JsonSerializer.Serialize(acknowledged);
    }

    private static HashSet<string> ReadAcknowledged(ARAnalysisSession session)
    {
        if (string.IsNullOrWhiteSpace(session.AcknowledgedStagesJson))
            return new HashSet<string>();
        try
        {
            var stages = JsonSerializer.Deserialize<List<string>>(session.AcknowledgedStagesJson);
            return stages is null ? new HashSet<string>() : new HashSet<string>(stages);
        }
        catch (JsonException)
        {
            return new HashSet<string>();
        }
    }
}
