using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services
{
    /// <summary>
    /// Resolves the organizationId for a given AR analysis session,
    /// bypassing the EF query filters.
    /// </summary>
    public class ArAnalysisSessionOrganizationResolver : IArAnalysisSessionOrganizationResolver
    {
        private readonly IApplicationDbContext _context;

        public ArAnalysisSessionOrganizationResolver(IApplicationDbContext context)
        {
            _context = context;
        }

        public async Task<Guid?> GetOrganizationIdAsync(Guid sessionId, CancellationToken cancellationToken = default)
        {
            // Query filters are ignored so the owner can be found before a tenant is known; no
            // tracking because only the id is read.
            var session = await _context.ARAnalysisSessions
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(s => s.Id == sessionId)
                .Select(s => new { s.OrganizationId })
                .FirstOrDefaultAsync(cancellationToken);

            // Returns null when no session has this id; a session of another tenant is found too.
            return session?.OrganizationId;
        }
    }
}
