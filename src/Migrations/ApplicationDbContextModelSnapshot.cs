/*
 * Records the EF Core model of ApplicationDbContext as it maps to SQL Server. Each entity type
 * appears by its full type name with its columns, column types, key, indexes and table. A second
 * pass adds the foreign keys and their delete behavior, and a third pass adds the collection
 * navigations on the principal side. EF Core tooling compares the current model with this one to
 * work out the schema changes a new migration has to make. Only facts that shape the schema are
 * kept, so the tenant query filters declared in the context do not appear here.
 */
using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    partial class ApplicationDbContextModelSnapshot : ModelSnapshot
    {
        public ApplicationDbContextModelSnapshot()
        {
        }

        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // MaxIdentifierLength 128 is SQL Server's limit on names; EF Core shortens any index,
            // key or constraint name it derives that would exceed it.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes identity columns the default for store-generated integer keys. No key in this
            // model is an integer: each one is a Guid marked ValueGeneratedOnAdd. EF Core fills
            // such a key on the client with a sequential Guid when an entity is added without a
            // key value. A key that the caller sets, as CreateUserAsync does with Guid.NewGuid(),
            // is kept.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // One row per analysis session, owned by an organization and an uploading user. Most
            // result figures are int? or decimal?, so a row can tell a figure that was never
            // written (null) apart from a written zero. The status and mode columns are non-null
            // ints, so a new row holds 0 in them unless the code gives another value.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ARAnalysisSession", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    // Every text column of this type is nvarchar(max) with no length limit. The
                    // columns named for JSON or storage paths are plain text to the database,
                    // which checks neither their format nor whether a path points anywhere.
                    b.Property<string>("AcknowledgedStagesJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("CategorizationStatus")
                        .HasColumnType("int");

                    b.Property<string>("ClaimCategoryBreakdownJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("ClaimsPassedCount")
                        .HasColumnType("int");

                    b.Property<int?>("CommercialInStrategy")
                        .HasColumnType("int");

                    // decimal(18,2) keeps at most 16 digits before the point and 2 after. A
                    // multiplier of 112.345 cannot be stored exactly and loses its third decimal,
                    // and any value of 10^16 or more fails to save. Every money and percentage
                    // column of this type uses the same type.
                    b.Property<decimal?>("CommercialMedicareMultiplierPct")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CompanyAdjustedServiceRevenue")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CompanyMaxServiceRevenue")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("ConflictFileStoragePath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ConflictingClaimIdsJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("ConflictsDetectedCount")
                        .HasColumnType("int");

                    b.Property<string>("ContingencyFeeScheduleJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CurrentStage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DataValidationErrorsFileStoragePath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("EstimationContingencyFeesJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ExcludedClaimIdsJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("FacilityParticipationNotFoundFileStoragePath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("FacilityParticipationStatusMapJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("FacilityParticipationValidationStatus")
                        .HasColumnType("int");

                    b.Property<int>("FsApplicationMode")
                        .HasColumnType("int");

                    b.Property<decimal?>("HistoricalCollectionRatePct")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("IntakeFileName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("IntakeFileStoragePath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<decimal?>("MaxPotentialRecovery")
                        .HasColumnType("decimal(18,2)");

                    // Non-null organization key that the context's tenant filter compares with
                    // CurrentOrganizationId; a session is visible only under its own organization
                    // unless the filter is bypassed.
                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("PayerNotFoundFileStoragePath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("PayerValidationStatus")
                        .HasColumnType("int");

                    b.Property<string>("PlanNotFoundFileStoragePath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("PlanValidationStatus")
                        .HasColumnType("int");

                    b.Property<string>("PmSourceFilesJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PracticeName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProviderParticipationNotFoundFileStoragePath")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProviderParticipationOonClaimIdsJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProviderParticipationStatusMapJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ProviderParticipationValidationStatus")
                        .HasColumnType("int");

                    b.Property<int>("RecoveryCalculationStatus")
                        .HasColumnType("int");

                    // RecoveryEstimatedAt and UploadedAt are datetimeoffset, which stores the
                    // offset together with the time. Columns such as User.CreatedAt and the rule
                    // effective dates are datetime2, which store the clock value alone.
                    b.Property<DateTimeOffset?>("RecoveryEstimatedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<string>("ResolutionSummaryJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<decimal?>("RiskAdjustedRecovery")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("SessionName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("SessionStatus")
                        .HasColumnType("int");

                    // SourceType is the one required text column of the session. The database
                    // makes it NOT NULL, but an empty string still passes.
                    b.Property<string>("SourceType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("TotalRowCount")
                        .HasColumnType("int");

                    b.Property<decimal?>("TotalUnderbilledAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalUnderpayment")
                        .HasColumnType("decimal(18,2)");

                    b.Property<int?>("UnderbilledClaimCount")
                        .HasColumnType("int");

                    b.Property<string>("UnderpaymentByPriorityJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("UnderpaymentStatus")
                        .HasColumnType("int");

                    b.Property<DateTimeOffset>("UploadedAt")
                        .HasColumnType("datetimeoffset");

                    // Required foreign key to the uploading user; the relationship pass below
                    // makes it cascade on delete.
                    b.Property<Guid>("UploadedByUserId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("ValueCalculationStatus")
                        .HasColumnType("int");

                    // The Guid primary key. As a SQL Server primary key it is clustered by
                    // default, and the sequential Guids that EF Core assigns keep new rows near
                    // the end of that order.
                    b.HasKey("Id");

                    // EF Core indexes each foreign key column by convention. This index lets
                    // lookups and cascade deletes by user find sessions without scanning the
                    // table.
                    b.HasIndex("UploadedByUserId");

                    // No schema is given, so the table goes into the database's default schema.
                    b.ToTable("ARAnalysisSessions");
                });

            // One row per event recorded against a session. It holds a required session id, an
            // optional acting user, an int event type and an optional int file kind. File name,
            // storage path and stage are text columns with length limits.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ARAnalysisSessionEvent", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("ARAnalysisSessionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("ActorUserId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("DetailsJson")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("EventType")
                        .HasColumnType("int");

                    b.Property<int?>("FileKind")
                        .HasColumnType("int");

                    // HasMaxLength(500) becomes nvarchar(500). EF Core does not check lengths
                    // before saving, so a 501-character name makes SQL Server reject the insert
                    // with a truncation error, and SaveChanges throws. The limits of 2000 and 200
                    // below behave the same way.
                    b.Property<string>("FileName")
                        .HasMaxLength(500)
                        .HasColumnType("nvarchar(500)");

                    b.Property<string>("FileStoragePath")
                        .HasMaxLength(2000)
                        .HasColumnType("nvarchar(2000)");

                    b.Property<DateTimeOffset>("OccurredAt")
                        .HasColumnType("datetimeoffset");

                    // Stage here is text of up to 200 characters, unlike ARAnalysisStageSummary,
                    // where Stage is a non-null int.
                    b.Property<string>("Stage")
                        .HasMaxLength(200)
                        .HasColumnType("nvarchar(200)");

                    b.HasKey("Id");

                    b.HasIndex("ARAnalysisSessionId");

                    // Index backing the optional foreign key to the acting user.
                    b.HasIndex("ActorUserId");

                    // Composite index on session id, then time. A query for one session's events
                    // ordered by OccurredAt can read them in index order without a sort, and
                    // because the session id leads, the index also serves lookups by session
                    // alone.
                    b.HasIndex("ARAnalysisSessionId", "OccurredAt");

                    // The (string)null cast only selects the ToTable overload that takes a schema;
                    // a null schema gives the default schema, the same as the one-argument calls.
                    b.ToTable("ARAnalysisSessionEvents", (string)null);
                });

            // Per-stage counters for a session. Every count is int?, so a counter that is never
            // written stays null, while Stage is a non-null int and JsonExtras holds unlimited
            // free text.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ARAnalysisStageSummary", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("ARAnalysisSessionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<int?>("ItemsAdded")
                        .HasColumnType("int");

                    b.Property<int?>("ItemsNotFound")
                        .HasColumnType("int");

                    b.Property<int?>("ItemsProcessed")
                        .HasColumnType("int");

                    b.Property<string>("JsonExtras")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("RowsAnalyzed")
                        .HasColumnType("int");

                    b.Property<int?>("RowsCorrected")
                        .HasColumnType("int");

                    b.Property<int?>("RowsFinalized")
                        .HasColumnType("int");

                    b.Property<int?>("RowsFlagged")
                        .HasColumnType("int");

                    b.Property<int>("Stage")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ARAnalysisSessionId");

                    // Session id plus Stage is indexed but not unique, so the schema accepts more
                    // than one summary row for the same session and stage.
                    b.HasIndex("ARAnalysisSessionId", "Stage");

                    b.ToTable("ARAnalysisStageSummaries", (string)null);
                });

            // A code and its short description with an active flag; both text columns are required
            // and have no length limit.
            modelBuilder.Entity("MeldaLix.Domain.Entities.AddOnCode", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("ShortDescription")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("AddOnCodes");
                });

            // One row per claim within an analysis session, with an OrganizationId that the tenant
            // filter tests. Computed amounts such as ClaimUnderpayment, ClaimMerFs and
            // UnderbilledAmount are non-null decimals. Most of the Total amounts are decimal?, so
            // a value that is absent stays null instead of becoming 0, while TotalBilledAmount and
            // TotalInsurancePayment are non-null.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ArAnalysisClaimDetail", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("ArAnalysisSessionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<decimal>("ClaimMerAllowed")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("ClaimMerFs")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("ClaimMerOonAdjusted")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("ClaimUnderpayment")
                        .HasColumnType("decimal(18,2)");

                    // ClientClaimId is required text with no length limit and no index in this
                    // model.
                    b.Property<string>("ClientClaimId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CommercialSubCategory")
                        .HasColumnType("nvarchar(max)");

                    b.Property<decimal>("ContingencyFeeAmount")
                        .HasColumnType("decimal(18,2)");

                    // ContingencyFeePct is also decimal(18,2), so a rate keeps only two decimals:
                    // 33.333 is stored without its last 3.
                    b.Property<decimal>("ContingencyFeePct")
                        .HasColumnType("decimal(18,2)");

                    // DateOfService is required text, not a date type, so sorting or range filters
                    // on this column compare strings rather than calendar order.
                    b.Property<string>("DateOfService")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsMerApplicable")
                        .HasColumnType("bit");

                    b.Property<bool>("IsUnderbilled")
                        .HasColumnType("bit");

                    // NoPayDenialCategory is a non-null int; the line detail rows carry their own
                    // column of the same name.
                    b.Property<int>("NoPayDenialCategory")
                        .HasColumnType("int");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("PayerEntityType")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PayerName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PlanCategory")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PlanName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PriorityTier")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("RenderingProviderName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("ResponsibleIsSecondary")
                        .HasColumnType("bit");

                    b.Property<int>("ServiceLineCount")
                        .HasColumnType("int");

                    b.Property<string>("ServiceType")
                        .HasColumnType("nvarchar(max)");

                    // SourceRowIndex is a non-null int on both claim rows and line rows, so a row
                    // saved without setting it records 0.
                    b.Property<int>("SourceRowIndex")
                        .HasColumnType("int");

                    b.Property<decimal?>("TotalAdjustmentAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalAllowedAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalBilledAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalInsuranceBalanceAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalInsurancePayment")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalInsuranceWriteOff")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalPaidToMember")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalPatientBalance")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalPatientPayment")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalPatientResponsibility")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TotalPatientWriteOff")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("UnderbilledAmount")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("Id");

                    b.ToTable("ArAnalysisClaimDetails");
                });

            // One row per service line of a claim, linked by a required ClaimDetailId that
            // cascades, so deleting a claim row removes its lines. The row repeats OrganizationId,
            // which the tenant filter for this type tests directly without joining to the claim.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ArAnalysisClaimLineDetail", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<decimal?>("AdjustmentAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("AllowedAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("BilledAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<Guid>("ClaimDetailId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("CptHcpcs")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<decimal>("CptMerAllowed")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("CptMerFs")
                        .HasColumnType("decimal(18,2)");

                    // Eight nullable percentile amounts, 50th through 95th, matching the eight
                    // Fee50th to Fee95th columns of FeeScheduleLine; CptMerFs beside them is
                    // non-null.
                    b.Property<decimal?>("CptMerFs50th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptMerFs60th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptMerFs70th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptMerFs75th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptMerFs80th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptMerFs85th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptMerFs90th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptMerFs95th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptMerOonAdjusted")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("CptUnderpaymentAllowed")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("CptUnderpaymentFs")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("CptUnderpaymentOon")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("FeeScheduleCode")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Modifiers")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("NoPayDenialCategory")
                        .HasColumnType("int");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<decimal>("PaidAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("PatientResponsibility")
                        .HasColumnType("decimal(18,2)");

                    b.Property<int>("SourceRowIndex")
                        .HasColumnType("int");

                    // Units is decimal(18,2) rather than int, so 1.5 units are kept exactly, while
                    // 1.255 loses its third decimal.
                    b.Property<decimal>("Units")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("Id");

                    // Index behind the foreign key to the claim, used when a claim's lines are
                    // loaded or removed by cascade.
                    b.HasIndex("ClaimDetailId");

                    b.ToTable("ArAnalysisClaimLineDetails");
                });

            // Rows tied to a session and an organization by id. Message is required, and Impact
            // and Reason are non-null ints. The claim id, code, modifiers, payer and plan
            // categories, participation, state and suggested action are optional text.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ArMerSkipLog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("ArAnalysisSessionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ClientClaimId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CptHcpcs")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Impact")
                        .HasColumnType("int");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Modifiers")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("PayerEntityType")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PlanCategory")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProviderParticipation")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Reason")
                        .HasColumnType("int");

                    b.Property<string>("ServiceState")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SuggestedAction")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("ArMerSkipLogs");
                });

            // Per-session custom fee lines: a required Cpt, an optional Modifier, an int Scope and
            // a decimal(18,2) Fee. Unlike EntityFeeScheduleCustomLine, which keeps four decimals
            // and limits code lengths, a fee of 12.3456 loses its last two decimals here, and the
            // codes have no length limit.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ArSessionCustomFeeScheduleLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("ArAnalysisSessionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Cpt")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<decimal>("Fee")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("Modifier")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Scope")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("ArSessionCustomFeeScheduleLines");
                });

            // Pairs a primary code with a secondary code and stores a ReductionFactor, a RuleType
            // int, a Modifier59Override flag and optional effective dates. ReductionFactor is
            // decimal(18,2), so 0.375 is stored without its third decimal.
            modelBuilder.Entity("MeldaLix.Domain.Entities.BundlingReductionRule", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<DateTime?>("EffectiveEndDate")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveStartDate")
                        .HasColumnType("datetime2");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<bool>("Modifier59Override")
                        .HasColumnType("bit");

                    b.Property<string>("PrimaryCptCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<decimal>("ReductionFactor")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("RuleName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("RuleType")
                        .HasColumnType("int");

                    b.Property<string>("SecondaryCptCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("BundlingReductionRules");
                });

            // Procedure codes with an int CodeType, an IsAddOn flag, optional effective dates, a
            // required short description and an optional long description.
            modelBuilder.Entity("MeldaLix.Domain.Entities.CptHcpcsCode", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("CodeType")
                        .HasColumnType("int");

                    b.Property<DateTime?>("EffectiveEndDate")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveStartDate")
                        .HasColumnType("datetime2");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<bool>("IsAddOn")
                        .HasColumnType("bit");

                    b.Property<string>("LongDescription")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ShortDescription")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("CptHcpcsCodes");
                });

            // Entity rows belong to an organization through a non-null OrganizationId, which the
            // tenant filter checks. GroupNpi, LegalName and TaxId are required text, Type and
            // Status are non-null ints, and the contact fields are optional.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Entity", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ContactEmail")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ContactName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ContactPhone")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ContactRole")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Dba")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("GroupNpi")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("LegalName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("OtherTypeDescription")
                        .HasColumnType("nvarchar(max)");

                    // PrimitiveCollection maps a list property to one nvarchar(max) column holding
                    // a JSON array, so the whole list is read and written as a single value.
                    // IsRequired makes the column NOT NULL, and an empty list is stored as [].
                    b.PrimitiveCollection<string>("Specialties")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StateLicensedFacilityType")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<string>("TaxId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Type")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("Entities");
                });

            // Fee schedule settings of one entity. The two Medicare percentages use decimal(18,4),
            // and the two strategy values are nullable ints, so either can be left unset.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityFeeSchedule", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<int?>("BillableCommercialInStrategy")
                        .HasColumnType("int");

                    // HasPrecision(18,4) keeps four decimals and up to 14 integer digits. A value
                    // of 112.3456 is kept whole, where a decimal(18,2) column would drop its last
                    // two decimals.
                    b.Property<decimal?>("BillableMedicarePercent")
                        .HasPrecision(18, 4)
                        .HasColumnType("decimal(18,4)");

                    b.Property<Guid>("EntityId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int?>("ExpectedCommercialInStrategy")
                        .HasColumnType("int");

                    b.Property<decimal?>("ExpectedMedicarePercent")
                        .HasPrecision(18, 4)
                        .HasColumnType("decimal(18,4)");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    // Unique index on EntityId: there can be at most one fee schedule row per
                    // entity, so saving a second row for the same entity fails with a unique-key
                    // violation.
                    b.HasIndex("EntityId")
                        .IsUnique();

                    b.ToTable("EntityFeeSchedules", (string)null);
                });

            // Custom lines of an entity fee schedule. Cpt is required and at most 20 characters,
            // and Modifier is at most 10. Fee and the optional RelativeValue keep four decimals,
            // and Kind is a non-null int.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityFeeScheduleCustomLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Cpt")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("nvarchar(20)");

                    b.Property<Guid>("EntityFeeScheduleId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<decimal>("Fee")
                        .HasPrecision(18, 4)
                        .HasColumnType("decimal(18,4)");

                    b.Property<int>("Kind")
                        .HasColumnType("int");

                    b.Property<string>("Modifier")
                        .HasMaxLength(10)
                        .HasColumnType("nvarchar(10)");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<decimal?>("RelativeValue")
                        .HasPrecision(18, 4)
                        .HasColumnType("decimal(18,4)");

                    b.HasKey("Id");

                    // Index on OrganizationId, the column that the tenant filter for this type
                    // compares.
                    b.HasIndex("OrganizationId");

                    // Composite index on schedule id, then Kind. It finds the lines of one kind
                    // for a schedule and, since the schedule id leads, also serves the foreign key
                    // to EntityFeeSchedule.
                    b.HasIndex("EntityFeeScheduleId", "Kind");

                    b.ToTable("EntityFeeScheduleCustomLines", (string)null);
                });

            // Locations owned by an organization. LocationName is required and at most 500
            // characters, PhysicalAddress is at most 1000, and PosCode is at most 20; LocationType
            // is a non-null int.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityLocation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("LocationName")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("nvarchar(500)");

                    b.Property<int>("LocationType")
                        .HasColumnType("int");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("PhysicalAddress")
                        .HasMaxLength(1000)
                        .HasColumnType("nvarchar(1000)");

                    b.Property<string>("PosCode")
                        .HasMaxLength(20)
                        .HasColumnType("nvarchar(20)");

                    b.HasKey("Id");

                    // Index on OrganizationId, the column that the tenant filter for this type
                    // compares.
                    b.HasIndex("OrganizationId");

                    b.ToTable("EntityLocations", (string)null);
                });

            // Links an entity to a location through two required ids and carries its own
            // OrganizationId and a datetime2 CreatedAt. EntityLocationId has an index and a
            // cascading relationship in the pass below.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityLocationLink", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("datetime2");

                    b.Property<Guid>("EntityId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("EntityLocationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("EntityLocationId");

                    b.ToTable("EntityLocationLinks");
                });

            // This type maps only its key and OrganizationId here, and OrganizationId is the
            // column that the context's tenant filter tests.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityPlanParticipation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("EntityPlanParticipations");
                });

            // Providers owned by an organization. Npi and ProviderName are required text, and
            // Credential and ProviderType are non-null ints. PrimarySpecialty is an int? that can
            // be left unset.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityProvider", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("Credential")
                        .HasColumnType("int");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("Npi")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int?>("PrimarySpecialty")
                        .HasColumnType("int");

                    b.Property<string>("ProviderName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ProviderType")
                        .HasColumnType("int");

                    b.Property<string>("Ssn")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // Index on OrganizationId for the tenant filter; the filter on
                    // RenderingProviderPlanParticipation reaches this same column through a join.
                    b.HasIndex("OrganizationId");

                    b.ToTable("EntityProviders");
                });

            // Counterpart of EntityLocationLink for providers. It holds a required EntityId and
            // EntityProviderId with its own OrganizationId and CreatedAt. EntityProviderId is
            // indexed and cascades, and EntityProvider lists these rows as EntityLinks.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityProviderLink", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("datetime2");

                    b.Property<Guid>("EntityId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("EntityProviderId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("EntityProviderId");

                    b.ToTable("EntityProviderLinks");
                });

            // Facilities of an entity. EntityId, Name and FacilityType are required, and the
            // address lines, POS code and ZIP are optional text. OrganizationId is what the tenant
            // filter checks.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Facility", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("AddressLine1")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("AddressLine2")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("EntityId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("FacilityType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("PosCode")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ZipCode")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("Facilities");
                });

            // Like EntityPlanParticipation, this type maps only its key and the OrganizationId
            // that its tenant filter tests.
            modelBuilder.Entity("MeldaLix.Domain.Entities.FacilityPlanParticipation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("FacilityPlanParticipations");
                });

            // Fee schedule headers. Years and Quarters are required JSON-array columns, stored
            // like Entity.Specialties, and MultiplierPct is decimal(18,2). Category, GeoType,
            // Status, BillingType and CalculationModel are non-null ints, while FallbackCategory
            // and AdoptFeeScheduleId may be null. Lines are reached through the Lines collection.
            modelBuilder.Entity("MeldaLix.Domain.Entities.FeeSchedule", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("AdoptFeeScheduleId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("BillingType")
                        .HasColumnType("int");

                    b.Property<int>("CalculationModel")
                        .HasColumnType("int");

                    b.Property<int>("Category")
                        .HasColumnType("int");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("datetime2");

                    b.Property<int?>("FallbackCategory")
                        .HasColumnType("int");

                    b.Property<string>("GeoCode")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("GeoName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("GeoType")
                        .HasColumnType("int");

                    b.Property<decimal>("MultiplierPct")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("Notes")
                        .HasColumnType("nvarchar(max)");

                    b.PrimitiveCollection<string>("Quarters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ScheduleCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Source")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("State")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.PrimitiveCollection<string>("Years")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("FeeSchedules");
                });

            // Applicability rules with an int SortOrder and a required RuleSetName and
            // DisplayName. The payer entity types for the primary and the responsible payer are
            // required text, and their plan types are int?. Modifier, PlaceOfService and State are
            // optional text, and MultiplierPct is a nullable two-decimal value.
            modelBuilder.Entity("MeldaLix.Domain.Entities.FeeScheduleApplicabilityRule", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime?>("EffectiveEndDate")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveStartDate")
                        .HasColumnType("datetime2");

                    b.Property<int>("FeeScheduleApplied")
                        .HasColumnType("int");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<int>("MerCalculationScope")
                        .HasColumnType("int");

                    b.Property<string>("Modifier")
                        .HasColumnType("nvarchar(max)");

                    b.Property<decimal?>("MultiplierPct")
                        .HasColumnType("decimal(18,2)");

                    b.Property<int>("PayerCategory")
                        .HasColumnType("int");

                    b.Property<string>("PlaceOfService")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PrimaryPayerEntityType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("PrimaryPlanType")
                        .HasColumnType("int");

                    b.Property<int>("ProviderParticipation")
                        .HasColumnType("int");

                    b.Property<string>("ResponsiblePayerEntityType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("ResponsiblePlanType")
                        .HasColumnType("int");

                    b.Property<string>("RuleSetName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("SortOrder")
                        .HasColumnType("int");

                    b.Property<string>("State")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("FeeScheduleApplicabilityRules");
                });

            // Lines of a fee schedule. FeeAmount is a non-null decimal(18,2), and Rv,
            // PctcIndicator, Zip, Modifier and the eight percentile fees may be null. A line has
            // no navigation back to its schedule.
            modelBuilder.Entity("MeldaLix.Domain.Entities.FeeScheduleLine", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("CptHcpcs")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<decimal?>("Fee50th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("Fee60th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("Fee70th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("Fee75th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("Fee80th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("Fee85th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("Fee90th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("Fee95th")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("FeeAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<Guid>("FeeScheduleId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Modifier")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("PctcIndicator")
                        .HasColumnType("int");

                    b.Property<decimal?>("Rv")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("Zip")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // Index behind the required, cascading foreign key to FeeSchedule, used when a
                    // schedule's Lines are loaded or deleted.
                    b.HasIndex("FeeScheduleId");

                    b.ToTable("FeeScheduleLines");
                });

            // Modifier codes with a decimal(18,2) Factor, optional effective dates and an active
            // flag; a factor of 0.625 keeps only two decimals.
            modelBuilder.Entity("MeldaLix.Domain.Entities.FinancialModifier", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime?>("EffectiveEndDate")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveStartDate")
                        .HasColumnType("datetime2");

                    b.Property<decimal>("Factor")
                        .HasColumnType("decimal(18,2)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("ModifierCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("FinancialModifiers");
                });

            // Only the Guid key is mapped for this type, so its table has the single Id column.
            // Token, UserColumnPreference, UserInvite and UserModule are recorded the same way.
            modelBuilder.Entity("MeldaLix.Domain.Entities.GeneralAuditLog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("GeneralAuditLogs");
                });

            // Group-level participation in a plan. It has no OrganizationId column, and the
            // context's filter for it reads OrganizationId through the required Plan.
            // EntityProviderId, EffectiveFrom and EffectiveTo may be null, and ParticipationStatus
            // and Source are non-null ints.
            modelBuilder.Entity("MeldaLix.Domain.Entities.GroupProviderPlanParticipation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<DateTime?>("EffectiveFrom")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveTo")
                        .HasColumnType("datetime2");

                    b.Property<Guid?>("EntityProviderId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<int>("ParticipationStatus")
                        .HasColumnType("int");

                    b.Property<Guid>("PlanId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("Source")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("PlanId");

                    b.ToTable("GroupProviderPlanParticipations");
                });

            // ICD codes with required Code, Description and Version text, IsBillable and IsActive
            // flags, and optional effective dates.
            modelBuilder.Entity("MeldaLix.Domain.Entities.IcdCode", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime?>("EffectiveEndDate")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveStartDate")
                        .HasColumnType("datetime2");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<bool>("IsBillable")
                        .HasColumnType("bit");

                    b.Property<string>("Version")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("IcdCodes");
                });

            // MFA audit entries. Action and TargetUserId are required, PerformedByUserId is
            // optional and is indexed with a relationship to User, Reason is optional, and
            // PerformedAt is a non-null datetime2.
            modelBuilder.Entity("MeldaLix.Domain.Entities.MfaAuditLog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("PerformedAt")
                        .HasColumnType("datetime2");

                    b.Property<Guid?>("PerformedByUserId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Reason")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("TargetUserId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("PerformedByUserId");

                    b.ToTable("MfaAuditLogs");
                });

            // Modifier codes with a required code and description, an int ModifierType and an
            // active flag.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Modifier", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("ModifierCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ModifierType")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("Modifiers");
                });

            // Modules with a required Name and an optional ParentId Guid. Deleting a module
            // cascades to its role permissions.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Module", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ParentId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("Modules");
                });

            // NDC codes: NdcCodeValue and Description are required, package size and unit of
            // measure are optional, and the type also has effective dates and an active flag.
            modelBuilder.Entity("MeldaLix.Domain.Entities.NdcCode", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime?>("EffectiveEndDate")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveStartDate")
                        .HasColumnType("datetime2");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("NdcCodeValue")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageSize")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("UnitOfMeasure")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("NdcCodes");
                });

            // Organization rows are read without a tenant filter; PrimaryAdministratorUserId is a
            // Guid that may be null.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Organization", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("PrimaryAdministratorUserId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("Organizations");
                });

            // Per-organization settings: a non-null InactivityTimeoutMinutes int and an
            // MfaRequiredForAllUsers flag. A new row holds 0 and false unless the code sets them.
            modelBuilder.Entity("MeldaLix.Domain.Entities.OrganizationSetting", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("InactivityTimeoutMinutes")
                        .HasColumnType("int");

                    b.Property<bool>("MfaRequiredForAllUsers")
                        .HasColumnType("bit");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("OrganizationSettings");
                });

            // Payers owned by an organization, with a required PayerName, optional Aliases text,
            // and non-null EntityType and Status ints; InsuranceSubCategory may be null.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Payer", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Aliases")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("EntityType")
                        .HasColumnType("int");

                    b.Property<int?>("InsuranceSubCategory")
                        .HasColumnType("int");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("PayerName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("Payers");
                });

            // Payer addresses: AddressLine1, City, State and Zip are required, while AddressLine2
            // and Label are optional. PayerId is required and indexed.
            modelBuilder.Entity("MeldaLix.Domain.Entities.PayerAddress", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("AddressLine1")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("AddressLine2")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("City")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Label")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("PayerId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Zip")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("PayerId");

                    b.ToTable("PayerAddresses");
                });

            // Payer emails with a required address, an optional label and a required, indexed
            // PayerId.
            modelBuilder.Entity("MeldaLix.Domain.Entities.PayerEmail", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("EmailAddress")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Label")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("PayerId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("PayerId");

                    b.ToTable("PayerEmails");
                });

            // Payer phones, laid out like the emails: a required number, an optional label and a
            // required, indexed PayerId.
            modelBuilder.Entity("MeldaLix.Domain.Entities.PayerPhone", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Label")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("PayerId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("PhoneNumber")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("PayerId");

                    b.ToTable("PayerPhones");
                });

            // Plans owned by an organization and, optionally, by a payer: PayerId is a nullable
            // Guid, so a plan can exist without one. PlanName is required. The percentages, copay,
            // deductible and out-of-pocket figures are decimal(18,2) and may be null, and so may
            // the three timely-filing day counts.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Plan", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Aliases")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsUnclassified")
                        .HasColumnType("bit");

                    b.Property<bool>("OonBenefits")
                        .HasColumnType("bit");

                    b.Property<decimal?>("OopMax")
                        .HasColumnType("decimal(18,2)");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<decimal?>("PatientResponsibilityPct")
                        .HasColumnType("decimal(18,2)");

                    b.Property<Guid?>("PayerId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("PlanCategory")
                        .HasColumnType("int");

                    b.Property<int?>("PlanFunding")
                        .HasColumnType("int");

                    b.Property<string>("PlanIdPrefix")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PlanName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("PlanProduct")
                        .HasColumnType("int");

                    b.Property<decimal?>("PlanResponsibilityPct")
                        .HasColumnType("decimal(18,2)");

                    b.Property<int>("PlanType")
                        .HasColumnType("int");

                    b.Property<bool>("ProviderParticipationApplicable")
                        .HasColumnType("bit");

                    b.Property<string>("State")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<int?>("TimelyFilingAppealDays")
                        .HasColumnType("int");

                    b.Property<int?>("TimelyFilingInitialDays")
                        .HasColumnType("int");

                    b.Property<int?>("TimelyFilingResubmissionDays")
                        .HasColumnType("int");

                    b.Property<decimal?>("TypicalCopay")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal?>("TypicalDeductible")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("Id");

                    b.HasIndex("PayerId");

                    b.ToTable("Plans");
                });

            // Grouping rules that pair a required code with a required GroupCode and GroupName,
            // with an int SortOrder, effective dates and an active flag.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ProcedureGroupingRule", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("CptHcpcsCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime?>("EffectiveEndDate")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveStartDate")
                        .HasColumnType("datetime2");

                    b.Property<string>("GroupCode")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("GroupName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<int>("SortOrder")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("ProcedureGroupingRules");
                });

            // Fee tiers of an organization: a required Label, a decimal(18,2) FeePct, an int
            // SortOrder, a non-null FromMonths and a ToMonths that may be null.
            modelBuilder.Entity("MeldaLix.Domain.Entities.RecoveryServiceFeeTier", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<decimal>("FeePct")
                        .HasColumnType("decimal(18,2)");

                    b.Property<int>("FromMonths")
                        .HasColumnType("int");

                    b.Property<string>("Label")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("SortOrder")
                        .HasColumnType("int");

                    b.Property<int?>("ToMonths")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("RecoveryServiceFeeTiers");
                });

            // Participation of one rendering provider. EntityProviderId is required and indexed,
            // PlanId is optional and indexed, and PayerId is optional. ParticipationStatus and
            // Source are non-null ints.
            modelBuilder.Entity("MeldaLix.Domain.Entities.RenderingProviderPlanParticipation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<DateTime?>("EffectiveFrom")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("EffectiveTo")
                        .HasColumnType("datetime2");

                    b.Property<Guid>("EntityProviderId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<int>("ParticipationStatus")
                        .HasColumnType("int");

                    b.Property<Guid?>("PayerId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("PlanId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("Source")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("EntityProviderId");

                    b.HasIndex("PlanId");

                    b.ToTable("RenderingProviderPlanParticipations");
                });

            // Roles with a nullable OrganizationId; the context's filter shows a role that has no
            // organization under every tenant.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Role", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("Roles");
                });

            // Permission rows for a module: four Can flags, an int Action, required
            // VisibilityLevel text, a RoleId and an active flag. ModuleId is indexed and cascades
            // from Module.
            modelBuilder.Entity("MeldaLix.Domain.Entities.RolePermission", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("Action")
                        .HasColumnType("int");

                    b.Property<bool>("CanCreate")
                        .HasColumnType("bit");

                    b.Property<bool>("CanDelete")
                        .HasColumnType("bit");

                    b.Property<bool>("CanUpdate")
                        .HasColumnType("bit");

                    b.Property<bool>("CanView")
                        .HasColumnType("bit");

                    b.Property<bool>("IsActive")
                        .HasColumnType("bit");

                    b.Property<Guid>("ModuleId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("RoleId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("VisibilityLevel")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ModuleId");

                    b.ToTable("RolePermissions");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.Token", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("Tokens");
                });

            // User accounts. Email, UserName and HashedPassword are required, and OrganizationId
            // and RoleId may be null; a null OrganizationId makes the user visible under every
            // tenant through the context filter. Role is free text, which IsInRoleAsync compares
            // while ignoring case.
            modelBuilder.Entity("MeldaLix.Domain.Entities.User", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("AuthenticatorKey")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("AuthenticatorType")
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("datetime2");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("HashedPassword")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsAdmin2FaConfigured")
                        .HasColumnType("bit");

                    b.Property<bool>("IsTwoFactorEnabled")
                        .HasColumnType("bit");

                    b.Property<DateTime?>("LastAccessAt")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("LastMfaVerifiedAt")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("MfaEnrolledAt")
                        .HasColumnType("datetime2");

                    b.Property<DateTime?>("MfaResetPasskeyExpiresAt")
                        .HasColumnType("datetime2");

                    b.Property<string>("MfaResetPasskeyHash")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Phone")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProfilePictureUrl")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Role")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("RoleId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("datetime2");

                    b.Property<string>("UserName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("Users");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.UserColumnPreference", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("UserColumnPreferences");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.UserInvite", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("UserInvites");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.UserModule", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("UserModules");
                });

            // Sessions of a user. UserId is a required Guid, and OrganizationId may be null, which
            // the context filter treats the same way as a user with no organization.
            modelBuilder.Entity("MeldaLix.Domain.Entities.UserSession", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("OrganizationId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("UserId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.ToTable("UserSessions");
                });

            // ZIP-to-area mappings. Zip, State and MappingName are required, Year is a non-null
            // int and Quarter is an int? that may be left unset. FsCategory, MappingType and
            // Source are non-null ints.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ZipGeoMapping", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("Active")
                        .HasColumnType("bit");

                    b.Property<int>("FsCategory")
                        .HasColumnType("int");

                    b.Property<string>("GeoCode")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("GeoName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MappingName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("MappingType")
                        .HasColumnType("int");

                    b.Property<int?>("Quarter")
                        .HasColumnType("int");

                    b.Property<int>("Source")
                        .HasColumnType("int");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Year")
                        .HasColumnType("int");

                    b.Property<string>("Zip")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("ZipGeoMappings");
                });

            // Relationship pass. IsRequired makes the foreign key NOT NULL, and Cascade becomes ON
            // DELETE CASCADE. Deleting a user therefore removes every session that user uploaded,
            // and the session rules below go on to remove those sessions' events and stage
            // summaries.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ARAnalysisSession", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.User", "User")
                        .WithMany()
                        .HasForeignKey("UploadedByUserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("User");
                });

            // The session side cascades, and SessionEvents on ARAnalysisSession is the inverse
            // collection of this key.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ARAnalysisSessionEvent", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.ARAnalysisSession", "Session")
                        .WithMany("SessionEvents")
                        .HasForeignKey("ARAnalysisSessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Actor is optional and uses Restrict. Deleting a user neither removes nor
                    // clears the events that name them, and the database rejects a delete that
                    // would leave such an event pointing at a missing user.
                    b.HasOne("MeldaLix.Domain.Entities.User", "Actor")
                        .WithMany()
                        .HasForeignKey("ActorUserId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Actor");

                    b.Navigation("Session");
                });

            // Summaries cascade with their session; WithMany() is empty because the session has no
            // collection of summaries.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ARAnalysisStageSummary", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.ARAnalysisSession", "Session")
                        .WithMany()
                        .HasForeignKey("ARAnalysisSessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Session");
                });

            // Lines cascade with their claim; ArAnalysisClaimDetail reaches them through
            // LineDetails.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ArAnalysisClaimLineDetail", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.ArAnalysisClaimDetail", "ClaimDetail")
                        .WithMany("LineDetails")
                        .HasForeignKey("ClaimDetailId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ClaimDetail");
                });

            // The fee schedule cascades with its entity, and through the next rule its custom
            // lines go with it: deleting an entity removes its schedule and every custom line of
            // that schedule.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityFeeSchedule", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.Entity", "Entity")
                        .WithMany()
                        .HasForeignKey("EntityId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Entity");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityFeeScheduleCustomLine", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.EntityFeeSchedule", "FeeSchedule")
                        .WithMany("CustomLines")
                        .HasForeignKey("EntityFeeScheduleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("FeeSchedule");
                });

            // Location links cascade when their location is deleted; this rule covers
            // EntityLocationId only.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityLocationLink", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.EntityLocation", "EntityLocation")
                        .WithMany()
                        .HasForeignKey("EntityLocationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("EntityLocation");
                });

            // Provider links cascade with their provider, which lists them as EntityLinks.
            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityProviderLink", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.EntityProvider", "EntityProvider")
                        .WithMany("EntityLinks")
                        .HasForeignKey("EntityProviderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("EntityProvider");
                });

            // The null navigation name means a line has no property that points back to its
            // schedule. The foreign key is still required and cascades, so deleting a schedule
            // deletes its lines.
            modelBuilder.Entity("MeldaLix.Domain.Entities.FeeScheduleLine", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.FeeSchedule", null)
                        .WithMany("Lines")
                        .HasForeignKey("FeeScheduleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Plan is required and cascades. The context's tenant filter on this type reads
            // OrganizationId through this navigation, so each row is judged by the organization of
            // its plan.
            modelBuilder.Entity("MeldaLix.Domain.Entities.GroupProviderPlanParticipation", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Plan");
                });

            // No OnDelete is written, so the EF Core default for an optional key applies. The
            // database takes no action, and EF sets PerformedByUserId to null on tracked log rows
            // when their user is deleted.
            modelBuilder.Entity("MeldaLix.Domain.Entities.MfaAuditLog", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.User", "PerformedByUser")
                        .WithMany()
                        .HasForeignKey("PerformedByUserId");

                    b.Navigation("PerformedByUser");
                });

            // Addresses, emails and phones are required children of a payer and cascade, so
            // deleting a payer deletes all three kinds.
            modelBuilder.Entity("MeldaLix.Domain.Entities.PayerAddress", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.Payer", null)
                        .WithMany("PayerAddresses")
                        .HasForeignKey("PayerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.PayerEmail", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.Payer", null)
                        .WithMany("PayerEmails")
                        .HasForeignKey("PayerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.PayerPhone", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.Payer", null)
                        .WithMany("PayerPhones")
                        .HasForeignKey("PayerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Payer is optional and keeps the default delete behavior. EF sets PayerId to null on
            // tracked plans when their payer is deleted, and the database rejects the delete while
            // an untracked plan still references that payer.
            modelBuilder.Entity("MeldaLix.Domain.Entities.Plan", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.Payer", "Payer")
                        .WithMany("Plans")
                        .HasForeignKey("PayerId");

                    b.Navigation("Payer");
                });

            // Deleting a provider cascades to its rendering participations. The plan link below is
            // optional and keeps the default behavior, like Plan.Payer.
            modelBuilder.Entity("MeldaLix.Domain.Entities.RenderingProviderPlanParticipation", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.EntityProvider", "EntityProvider")
                        .WithMany()
                        .HasForeignKey("EntityProviderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("MeldaLix.Domain.Entities.Plan", "Plan")
                        .WithMany()
                        .HasForeignKey("PlanId");

                    b.Navigation("EntityProvider");

                    b.Navigation("Plan");
                });

            // Permissions cascade with their module.
            modelBuilder.Entity("MeldaLix.Domain.Entities.RolePermission", b =>
                {
                    b.HasOne("MeldaLix.Domain.Entities.Module", "Module")
                        .WithMany()
                        .HasForeignKey("ModuleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Module");
                });

            // Last pass: the principal-side collections. These are SessionEvents, LineDetails,
            // CustomLines, EntityLinks, Lines, and the payer's PayerAddresses, PayerEmails,
            // PayerPhones and Plans, each named to pair with a foreign key above.
            modelBuilder.Entity("MeldaLix.Domain.Entities.ARAnalysisSession", b =>
                {
                    b.Navigation("SessionEvents");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.ArAnalysisClaimDetail", b =>
                {
                    b.Navigation("LineDetails");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityFeeSchedule", b =>
                {
                    b.Navigation("CustomLines");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.EntityProvider", b =>
                {
                    b.Navigation("EntityLinks");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.FeeSchedule", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("MeldaLix.Domain.Entities.Payer", b =>
                {
                    b.Navigation("PayerAddresses");

                    b.Navigation("PayerEmails");

                    b.Navigation("PayerPhones");

                    b.Navigation("Plans");
                });
#pragma warning restore 612, 618
        }
    }
}
