/*
 * Maps per-stage summaries to the ARAnalysisStageSummaries table, each tied to one session and
 * deleted along with it.
 */
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MeldaLix.Infrastructure.Data.Configurations;

public class ARAnalysisStageSummaryConfiguration : IEntityTypeConfiguration<ARAnalysisStageSummary>
{
    public void Configure(EntityTypeBuilder<ARAnalysisStageSummary> builder)
    {
        builder.ToTable("ARAnalysisStageSummaries");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.Stage)
            .IsRequired();

        // nvarchar(max) is a SQL Server type, so JsonExtras has no length cap.
        builder.Property(e => e.JsonExtras)
            .HasColumnType("nvarchar(max)");

        // WithMany() gives the session no collection of summaries, so summaries are found by
        // querying on ARAnalysisSessionId.
        builder.HasOne<ARAnalysisSession>(e => e.Session)
            .WithMany()
            .HasForeignKey(e => e.ARAnalysisSessionId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(e => e.ARAnalysisSessionId);
        // Not unique, so a session may hold several summaries for the same stage.
        builder.HasIndex(e => new { e.ARAnalysisSessionId, e.Stage });
    }
}
