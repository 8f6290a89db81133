/*
 * Maps session event records to the ARAnalysisSessionEvents table. Enum fields are stored as
 * integers and text columns have length caps. Each event links to its session and to the acting
 * user, and events are indexed by session and by time.
 */
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MeldaLix.Infrastructure.Data.Configurations;

public class ARAnalysisSessionEventConfiguration : IEntityTypeConfiguration<ARAnalysisSessionEvent>
{
    public void Configure(EntityTypeBuilder<ARAnalysisSessionEvent> builder)
    {
        builder.ToTable("ARAnalysisSessionEvents");

        builder.HasKey(e => e.Id);

        // Enums are saved as their integer values, so renumbering enum members changes the meaning
        // of rows already stored; FileKind uses int? so it stays nullable.
        builder.Property(e => e.EventType)
            .HasConversion<int>();

        builder.Property(e => e.FileKind)
            .HasConversion<int?>();

        builder.Property(e => e.Stage)
            .HasMaxLength(200);

        builder.Property(e => e.FileName)
            .HasMaxLength(500);

        builder.Property(e => e.FileStoragePath)
            .HasMaxLength(2000);

        // Deleting a session deletes all of its events with it.
        builder.HasOne<ARAnalysisSession>(e => e.Session)
            .WithMany(s => s.SessionEvents)
            .HasForeignKey(e => e.ARAnalysisSessionId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict blocks deleting a user while any event still names that user as actor.
        builder.HasOne<User>(e => e.Actor)
            .WithMany()
            .HasForeignKey(e => e.ActorUserId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.ARAnalysisSessionId);
        // Serves queries that filter on one session and then sort or range over OccurredAt.
        builder.HasIndex(e => new { e.ARAnalysisSessionId, e.OccurredAt });
    }
}
