/*
 * Buffers AR calculation diagnostic entries in memory and writes them as skip-log rows tied to one
 * session and organization. BeginSession sets both ids, Record enqueues entries through a
 * concurrent queue, and FlushAsync drains that queue into the context and saves. If FlushAsync
 * runs before BeginSession or with an empty queue, anything buffered is dropped and nothing is
 * saved.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;

namespace MeldaLix.Infrastructure.Services
{
    public class ArCalculationDiagnostics : IArCalculationDiagnostics
    {
        private readonly IApplicationDbContext _context;
        private readonly ConcurrentQueue<ArDiagnosticEntry> _buffer = new ConcurrentQueue<ArDiagnosticEntry>();
        /// <summary>
        /// Both ids stay null until BeginSession; a later call overwrites them, so one flush stamps
        /// every queued entry with the latest ids.
        /// </summary>
        private Guid? _sessionId;
        private Guid? _organizationId;

        public ArCalculationDiagnostics(IApplicationDbContext context)
        {
            _context = context;
        }

        public int PendingCount => _buffer.Count;

        public void BeginSession(Guid sessionId, Guid organizationId)
        {
            _sessionId = sessionId;
            _organizationId = organizationId;
        }

        public void Record(ArDiagnosticEntry entry)
        {
            _buffer.Enqueue(entry);
        }

        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            if (!_sessionId.HasValue || !_organizationId.HasValue || _buffer.IsEmpty)
            {
                // Empties the queue so entries recorded without a session cannot end up in a later
                // flush.
                while (_buffer.TryDequeue(out _)) { }
                return;
            }

            var sessionId = _sessionId.Value;
            var organizationId = _organizationId.Value;

            // Each dequeued entry becomes one row with a fresh id; entries enqueued while this
            // loop runs are also picked up.
            while (_buffer.TryDequeue(out var entry))
            {
                _context.ArMerSkipLogs.Add(new ArMerSkipLog
                {
                    Id = Guid.NewGuid(),
                    ArAnalysisSessionId = sessionId,
                    OrganizationId = organizationId,
                    ClientClaimId = entry.ClientClaimId,
                    CptHcpcs = entry.CptHcpcs,
                    Modifiers = entry.Modifiers,
                    PayerEntityType = entry.PayerEntityType,
                    PlanCategory = entry.PlanCategory,
                    ProviderParticipation = entry.ProviderParticipation,
                    ServiceState = entry.ServiceState,
                    Reason = entry.Reason,
                    Impact = entry.Impact,
                    Message = entry.Message,
                    SuggestedAction = entry.SuggestedAction
                });
            }

            // One save writes all rows added above.
            await _context.SaveChangesAsync(cancellationToken);
        }
    }
}
