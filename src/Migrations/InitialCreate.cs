/*
 * Builds the starting SQL Server schema through Entity Framework Core's MigrationBuilder. Up
 * creates each table with its columns and a Guid primary key, and adds foreign keys inside those
 * same calls. It finishes by indexing every foreign-key column and adding two composite session
 * lookups, while Down drops the same tables. Order matters both ways: a foreign key's principal
 * table must exist before the table that points at it, and must outlive that table on the way
 * down. Only keys named under constraints are checked by the database, and no OrganizationId
 * column has one, so organization ownership is not enforced by this schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Creates the first schema: the 40 tables Down drops, in the shape they have before the later migrations
        /// change them (Entities.DisplayName; EntityProviders and EntityLocations tied to Entities by EntityId,
        /// with string specialties and location type), and ARAnalysisSessionEvents, ArMerSkipLogs and
        /// GeneralAuditLogs, which hang off sessions and users and which no later migration creates.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The CreateTable calls run so that each foreign key's principal table exists before
            // the table that holds the key: Entities before EntityLocations, Payers before Plans,
            // Plans before both participation tables. Moving a call above its principal makes Up
            // fail on an empty database. In every table, nullable: false rejects NULL on insert,
            // and nvarchar(max) has no length cap. AddOnCodes has no unique index on Code, so two
            // rows may carry the same code.
            migrationBuilder.CreateTable(
                name: "AddOnCodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ShortDescription = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // With no other option set, SQL Server makes this primary key the clustered
                    // index, and an insert with an Id already present fails. Nothing references
                    // AddOnCodes, so Down can drop it first.
                    table.PrimaryKey("PK_AddOnCodes", x => x.Id);
                });

            // Ties each row to a session only through ArAnalysisSessionId, which has no foreign
            // key, so deleting an ARAnalysisSessions row leaves these rows in place. The money
            // columns are decimal(18,2): two digits after the point and at most sixteen before it.
            // A value such as 1234.567 cannot be kept at full precision. The nullable totals let a
            // row hold NULL apart from zero, while the required ones must always carry a number.
            // DateOfService is text, so the database orders and compares it by characters, not as
            // a date.
            migrationBuilder.CreateTable(
                name: "ArAnalysisClaimDetails",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ArAnalysisSessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClientClaimId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SourceRowIndex = table.Column<int>(type: "int", nullable: false),
                    ServiceLineCount = table.Column<int>(type: "int", nullable: false),
                    DateOfService = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PayerName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PlanName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RenderingProviderName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ResponsibleIsSecondary = table.Column<bool>(type: "bit", nullable: false),
                    TotalBilledAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TotalInsurancePayment = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TotalAllowedAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalAdjustmentAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalInsuranceWriteOff = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalInsuranceBalanceAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalPatientResponsibility = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalPatientPayment = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalPatientWriteOff = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalPatientBalance = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TotalPaidToMember = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    PayerEntityType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlanCategory = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CommercialSubCategory = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ServiceType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsMerApplicable = table.Column<bool>(type: "bit", nullable: false),
                    ClaimMerFs = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ClaimMerAllowed = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ClaimMerOonAdjusted = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    ClaimUnderpayment = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsUnderbilled = table.Column<bool>(type: "bit", nullable: false),
                    UnderbilledAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    NoPayDenialCategory = table.Column<int>(type: "int", nullable: false),
                    PriorityTier = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ContingencyFeePct = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ContingencyFeeAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false)
                },
                constraints: table =>
                {
                    // ArAnalysisClaimLineDetails points at this key with Cascade, so deleting a
                    // row here deletes its line rows in the same statement. That key is why this
                    // table is created before the line table and dropped after it in Down.
                    table.PrimaryKey("PK_ArAnalysisClaimDetails", x => x.Id);
                });

            // Carries a session id and an organization id with no foreign key to either, so rows
            // stay when the session row is deleted. Reason and Impact are required ints with no
            // range check, so any int is accepted. Message is required, while SuggestedAction and
            // the descriptive columns may be NULL. Only Id is indexed, so finding rows by
            // ArAnalysisSessionId scans the table.
            migrationBuilder.CreateTable(
                name: "ArMerSkipLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ArAnalysisSessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClientClaimId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CptHcpcs = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Modifiers = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PayerEntityType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlanCategory = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ProviderParticipation = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ServiceState = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Reason = table.Column<int>(type: "int", nullable: false),
                    Impact = table.Column<int>(type: "int", nullable: false),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SuggestedAction = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // No table points at this key, so its place in Up and in Down's first group of
                    // drops follows no constraint.
                    table.PrimaryKey("PK_ArMerSkipLogs", x => x.Id);
                });

            // Fee rows scoped to a session by ArAnalysisSessionId, with no foreign key. Cpt is
            // required and Modifier optional, and Fee is decimal(18,2). No unique index spans the
            // session, Scope, Cpt and Modifier, so the same code can be stored twice for one
            // session and the database keeps both.
            migrationBuilder.CreateTable(
                name: "ArSessionCustomFeeScheduleLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ArAnalysisSessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scope = table.Column<int>(type: "int", nullable: false),
                    Cpt = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Modifier = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Fee = table.Column<decimal>(type: "decimal(18,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ArSessionCustomFeeScheduleLines", x => x.Id);
                });

            // ReductionFactor is decimal(18,2), so a factor keeps two decimal places: 0.5 is
            // stored exactly, but 0.125 cannot be held with its third place. Both effective dates
            // are nullable datetime2 with no check that start comes before end. RuleType is an int
            // code with no range check.
            migrationBuilder.CreateTable(
                name: "BundlingReductionRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PrimaryCptCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SecondaryCptCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ReductionFactor = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Modifier59Override = table.Column<bool>(type: "bit", nullable: false),
                    RuleType = table.Column<int>(type: "int", nullable: false),
                    RuleName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EffectiveStartDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveEndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // No foreign key names this table, so Down drops it among the first group
                    // without regard to order.
                    table.PrimaryKey("PK_BundlingReductionRules", x => x.Id);
                });

            // Code is nvarchar(max) with no index, so duplicate codes are accepted and lookups by
            // code scan the table. SQL Server cannot use an nvarchar(max) column as an index key
            // at all, so indexing Code needs a bounded length on the column first.
            migrationBuilder.CreateTable(
                name: "CptHcpcsCodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ShortDescription = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    LongDescription = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CodeType = table.Column<int>(type: "int", nullable: false),
                    IsAddOn = table.Column<bool>(type: "bit", nullable: false),
                    EffectiveStartDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveEndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Standalone like the other code lists: no key points here, and its key points
                    // nowhere.
                    table.PrimaryKey("PK_CptHcpcsCodes", x => x.Id);
                });

            // DisplayName is capped at 500 characters, and SQL Server rejects an insert or update
            // longer than that instead of cutting it. LegalName, GroupNpi and TaxId are required
            // but unbounded, and none has a unique index. Status is an int code, and
            // OrganizationId is unchecked.
            migrationBuilder.CreateTable(
                name: "Entities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LegalName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    GroupNpi = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TaxId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // EntityLocations and EntityProviders point at this key with Restrict, so an
                    // Entities row cannot be deleted while any location or provider row still
                    // names it. For example, an entity with 3 providers and 0 locations refuses
                    // deletion until those 3 provider rows are gone.
                    table.PrimaryKey("PK_Entities", x => x.Id);
                });

            // EntityId is required, so every location row names exactly one entity. LocationName,
            // LocationType, PhysicalAddress and PosCode are capped at 500, 100, 1000 and 20
            // characters, and a longer value fails the write rather than being shortened.
            migrationBuilder.CreateTable(
                name: "EntityLocations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LocationName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    LocationType = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    PhysicalAddress = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    PosCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EntityLocations", x => x.Id);
                    // Restrict means no clean-up happens here: deleting the entity fails while
                    // this row exists. IX_EntityLocations_EntityId, created at the end of Up, lets
                    // SQL Server find these rows when it checks.
                    table.ForeignKey(
                        name: "FK_EntityLocations_Entities_EntityId",
                        column: x => x.EntityId,
                        principalTable: "Entities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Npi is required and unbounded with no unique index, so two provider rows may share
            // one. Ssn may be NULL, ProviderType is an int code, and the two specialty columns are
            // capped at 200 characters each, failing on longer input.
            migrationBuilder.CreateTable(
                name: "EntityProviders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProviderName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Npi = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Ssn = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ProviderType = table.Column<int>(type: "int", nullable: false),
                    PrimarySpecialty = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    SecondarySpecialty = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // RenderingProviderPlanParticipations cascades from this key, so deleting a
                    // provider deletes its rendering participation rows too.
                    // GroupProviderPlanParticipations holds an EntityProviderId with no foreign
                    // key, so its rows are left untouched.
                    table.PrimaryKey("PK_EntityProviders", x => x.Id);
                    // This key uses the same Restrict rule as locations, so the chain runs one
                    // way. Deleting a provider cascades to its rendering participations first.
                    // Only once an entity has no providers and no locations can the entity itself
                    // be deleted.
                    table.ForeignKey(
                        name: "FK_EntityProviders_Entities_EntityId",
                        column: x => x.EntityId,
                        principalTable: "Entities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // EntityId and OrganizationId are required but have no foreign key. A facility can
            // therefore name an entity id that has no row, and deleting an entity does not consult
            // this table. FacilityType is free text, unbounded, and all address parts and PosCode
            // may be NULL.
            migrationBuilder.CreateTable(
                name: "Facilities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FacilityType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    AddressLine1 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AddressLine2 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ZipCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PosCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Facilities", x => x.Id);
                });

            // SortOrder is a plain int with no uniqueness, so two rules can share a value, and SQL
            // Server returns tied rows in no set order unless a query adds a tiebreaker. The
            // plan-type columns are nullable ints, while the other codes are required. State,
            // PlaceOfService, Modifier and both effective dates may be NULL. MultiplierPct is
            // decimal(18,2) with no range check, so it can hold 87.55 but not 87.555.
            migrationBuilder.CreateTable(
                name: "FeeScheduleApplicabilityRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    RuleSetName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ResponsiblePayerEntityType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ResponsiblePlanType = table.Column<int>(type: "int", nullable: true),
                    PrimaryPayerEntityType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PrimaryPlanType = table.Column<int>(type: "int", nullable: true),
                    ProviderParticipation = table.Column<int>(type: "int", nullable: false),
                    PayerCategory = table.Column<int>(type: "int", nullable: false),
                    FeeScheduleApplied = table.Column<int>(type: "int", nullable: false),
                    MerCalculationScope = table.Column<int>(type: "int", nullable: false),
                    State = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlaceOfService = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Modifier = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EffectiveStartDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveEndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    MultiplierPct = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeScheduleApplicabilityRules", x => x.Id);
                });

            // AdoptFeeScheduleId is a nullable Guid with no foreign key, not even to this table's
            // own Id. It is not checked on insert, and deleting the schedule it names leaves the
            // value in place. Years and Quarters are required strings whose contents the database
            // does not check. CreatedAt is datetime2, which carries no offset. MultiplierPct keeps
            // two decimal places.
            migrationBuilder.CreateTable(
                name: "FeeSchedules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ScheduleCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Category = table.Column<int>(type: "int", nullable: false),
                    FallbackCategory = table.Column<int>(type: "int", nullable: true),
                    AdoptFeeScheduleId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    State = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GeoType = table.Column<int>(type: "int", nullable: false),
                    GeoCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GeoName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BillingType = table.Column<int>(type: "int", nullable: false),
                    Years = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Quarters = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CalculationModel = table.Column<int>(type: "int", nullable: false),
                    MultiplierPct = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Source = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // FeeScheduleLines references this key with Cascade, so deleting one schedule
                    // deletes every line under it in the same statement, which for a large
                    // schedule is many rows in one transaction. Down drops FeeScheduleLines first
                    // and this table afterwards.
                    table.PrimaryKey("PK_FeeSchedules", x => x.Id);
                });

            // ModifierCode is required with no unique index, so rows for the same code, active or
            // not or with different date ranges, can all be stored. Factor is decimal(18,2), so
            // 0.75 fits but 0.625 loses its third place.
            migrationBuilder.CreateTable(
                name: "FinancialModifiers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ModifierCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Factor = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EffectiveStartDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveEndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FinancialModifiers", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "GeneralAuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GeneralAuditLogs", x => x.Id);
                });

            // Version is a required string and IsBillable a required bit. Code has no index or
            // uniqueness, so the same code is accepted under two versions or twice under one.
            migrationBuilder.CreateTable(
                name: "IcdCodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Version = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsBillable = table.Column<bool>(type: "bit", nullable: false),
                    EffectiveStartDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveEndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IcdCodes", x => x.Id);
                });

            // ModifierType is an int code. No key links this table to FinancialModifiers, and both
            // hold a ModifierCode, so the database does not keep the two lists in step.
            migrationBuilder.CreateTable(
                name: "Modifiers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ModifierCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ModifierType = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Modifiers", x => x.Id);
                });

            // ParentId is a nullable Guid with no foreign key. A module may name a parent id that
            // has no row, and the database does not stop a module naming itself or forming a
            // cycle. RolePermissions points here with Cascade.
            migrationBuilder.CreateTable(
                name: "Modules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // Deleting a module cascades to every RolePermissions row whose ModuleId
                    // matches. Child modules that name it in ParentId are not touched, because
                    // that column has no key.
                    table.PrimaryKey("PK_Modules", x => x.Id);
                });

            // NdcCodeValue and Description are required text. PackageSize and UnitOfMeasure are
            // text too, so quantities here are not stored as numbers and the database cannot sum
            // or compare them numerically.
            migrationBuilder.CreateTable(
                name: "NdcCodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    NdcCodeValue = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PackageSize = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UnitOfMeasure = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EffectiveStartDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveEndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NdcCodes", x => x.Id);
                });

            // Thirteen tables carry an OrganizationId, yet no foreign key points at this table.
            // Deleting an organization is therefore neither blocked nor cascaded by their rows.
            // PrimaryAdministratorUserId is a nullable Guid with no key to Users.
            migrationBuilder.CreateTable(
                name: "Organizations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    PrimaryAdministratorUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // Down drops this table last. Because no foreign key names it, that position
                    // is not forced by any constraint.
                    table.PrimaryKey("PK_Organizations", x => x.Id);
                });

            // OrganizationId has no unique index, so more than one settings row per organization
            // is accepted. InactivityTimeoutMinutes is a plain int, and zero or negative values
            // are not rejected by the database.
            migrationBuilder.CreateTable(
                name: "OrganizationSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    MfaRequiredForAllUsers = table.Column<bool>(type: "bit", nullable: false),
                    InactivityTimeoutMinutes = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationSettings", x => x.Id);
                });

            // Aliases is one nullable text column rather than a child table. EntityType is a
            // required int and InsuranceSubCategory a nullable one. PayerAddresses, PayerEmails
            // and PayerPhones cascade from this table, while Plans points here with no delete
            // action.
            migrationBuilder.CreateTable(
                name: "Payers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PayerName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Aliases = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EntityType = table.Column<int>(type: "int", nullable: false),
                    InsuranceSubCategory = table.Column<int>(type: "int", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a payer removes its addresses, emails and phones, but any Plans row
                    // still naming it blocks the delete, since that key has no action. With 2
                    // addresses and 1 plan, the whole delete fails and the addresses stay. With 0
                    // plans, it succeeds and takes the 2 addresses with it. Setting the plan's
                    // PayerId to NULL or deleting the plan lifts the block.
                    table.PrimaryKey("PK_Payers", x => x.Id);
                });

            // Each row pairs one CptHcpcsCode with GroupCode and GroupName, and the group name
            // repeats on every row of a group rather than being held once. Nothing stops one code
            // from appearing in several groups, or twice in one. SortOrder has no uniqueness.
            migrationBuilder.CreateTable(
                name: "ProcedureGroupingRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GroupCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    GroupName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CptHcpcsCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    EffectiveStartDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveEndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcedureGroupingRules", x => x.Id);
                });

            // ToMonths may be NULL. The database checks neither that FromMonths is at most
            // ToMonths nor that one organization's tiers do not overlap. For example, rows 0 to 6
            // and 6 to NULL both store fine, and which one covers month 6 is not decided by the
            // schema. FeePct is decimal(18,2).
            migrationBuilder.CreateTable(
                name: "RecoveryServiceFeeTiers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Label = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FromMonths = table.Column<int>(type: "int", nullable: false),
                    ToMonths = table.Column<int>(type: "int", nullable: true),
                    FeePct = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecoveryServiceFeeTiers", x => x.Id);
                });

            // OrganizationId is nullable, so a role row may belong to no organization.
            // Users.RoleId and RolePermissions.RoleId hold role ids without foreign keys, so
            // deleting a role is neither blocked nor cascaded by them.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // Down drops Roles second to last, after Users and RolePermissions, though no
                    // foreign key requires that order.
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Tokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tokens", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UserInvites",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserInvites", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UserModules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserModules", x => x.Id);
                });

            // Role is free text and RoleId a nullable Guid, and the database ties neither to
            // Roles. Email and UserName have no unique index, so duplicates are accepted at this
            // level. OrganizationId is nullable and unchecked. The MFA timestamps, LastAccessAt,
            // CreatedAt and UpdatedAt are datetime2 and keep no offset, unlike the datetimeoffset
            // columns on sessions and events.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    HashedPassword = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Role = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ProfilePictureUrl = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsTwoFactorEnabled = table.Column<bool>(type: "bit", nullable: false),
                    IsAdmin2FaConfigured = table.Column<bool>(type: "bit", nullable: false),
                    AuthenticatorKey = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AuthenticatorType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    MfaEnrolledAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastMfaVerifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    MfaResetPasskeyHash = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    MfaResetPasskeyExpiresAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastAccessAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // Three tables point at this key. ARAnalysisSessions cascades from it through
                    // UploadedByUserId, so deleting a user deletes the sessions they uploaded, and
                    // with them those sessions' events and stage summaries. MfaAuditLogs points
                    // here with no action and ARAnalysisSessionEvents with Restrict. The delete
                    // therefore fails while the user is performer on any MFA log row or actor on
                    // an event row that remains.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // UserId is required and OrganizationId optional, neither with a foreign key, so these
            // rows outlive the deletion of the user they name.
            migrationBuilder.CreateTable(
                name: "UserSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSessions", x => x.Id);
                });

            // Zip and State are required text, Year a required int and Quarter a nullable one.
            // Nothing indexes Zip or Year, so lookups scan, and two rows for the same zip, year
            // and quarter are accepted. The flag here is named Active rather than IsActive, so
            // queries and mappings must use that name.
            migrationBuilder.CreateTable(
                name: "ZipGeoMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    MappingName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FsCategory = table.Column<int>(type: "int", nullable: false),
                    State = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Zip = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    MappingType = table.Column<int>(type: "int", nullable: false),
                    Source = table.Column<int>(type: "int", nullable: false),
                    GeoCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GeoName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Year = table.Column<int>(type: "int", nullable: false),
                    Quarter = table.Column<int>(type: "int", nullable: true),
                    Active = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ZipGeoMappings", x => x.Id);
                });

            // Created after ArAnalysisClaimDetails because its ClaimDetailId key needs that table
            // to exist. Units is decimal(18,2), so fractional units such as 1.5 are kept. The
            // eight percentile columns from 50th to 95th are nullable each on its own, so a line
            // may carry some and not others. OrganizationId repeats here as on the parent claim,
            // and the database does not check that the two match.
            migrationBuilder.CreateTable(
                name: "ArAnalysisClaimLineDetails",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClaimDetailId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SourceRowIndex = table.Column<int>(type: "int", nullable: false),
                    CptHcpcs = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Modifiers = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Units = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BilledAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    PaidAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    AllowedAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    AdjustmentAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    PatientResponsibility = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    FeeScheduleCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CptMerFs = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CptMerAllowed = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CptMerOonAdjusted = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptMerFs50th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptMerFs60th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptMerFs70th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptMerFs75th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptMerFs80th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptMerFs85th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptMerFs90th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptMerFs95th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CptUnderpaymentFs = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CptUnderpaymentAllowed = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CptUnderpaymentOon = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    NoPayDenialCategory = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ArAnalysisClaimLineDetails", x => x.Id);
                    // Cascade: deleting a claim-detail row deletes all its lines, and a line
                    // cannot be inserted with a ClaimDetailId that has no claim row.
                    // IX_ArAnalysisClaimLineDetails_ClaimDetailId lets both that cascade and reads
                    // of one claim's lines find rows without a scan.
                    table.ForeignKey(
                        name: "FK_ArAnalysisClaimLineDetails_ArAnalysisClaimDetails_ClaimDetailId",
                        column: x => x.ClaimDetailId,
                        principalTable: "ArAnalysisClaimDetails",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Zip is nullable, so a line may carry no zip. FeeAmount is required, while Rv, the
            // eight percentile fees and PctcIndicator may be NULL. No unique index spans
            // FeeScheduleId with CptHcpcs, Modifier and Zip, so one schedule may hold the same
            // combination twice.
            migrationBuilder.CreateTable(
                name: "FeeScheduleLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FeeScheduleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Zip = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CptHcpcs = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Modifier = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FeeAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Rv = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Fee50th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Fee60th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Fee70th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Fee75th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Fee80th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Fee85th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Fee90th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Fee95th = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    PctcIndicator = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeeScheduleLines", x => x.Id);
                    // Cascade from FeeSchedules means a line cannot outlive its schedule, and
                    // FeeScheduleId must match an existing schedule on insert.
                    table.ForeignKey(
                        name: "FK_FeeScheduleLines_FeeSchedules_FeeScheduleId",
                        column: x => x.FeeScheduleId,
                        principalTable: "FeeSchedules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Carries four CanX bits beside an Action int and a VisibilityLevel string, and the
            // database does not check that these agree. Only ModuleId has a foreign key. RoleId
            // does not, so a permission row can name a role id with no Roles row, and deleting a
            // role leaves its permission rows.
            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ModuleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CanView = table.Column<bool>(type: "bit", nullable: false),
                    CanCreate = table.Column<bool>(type: "bit", nullable: false),
                    CanUpdate = table.Column<bool>(type: "bit", nullable: false),
                    CanDelete = table.Column<bool>(type: "bit", nullable: false),
                    VisibilityLevel = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Action = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePermissions", x => x.Id);
                    // Cascade from Modules: deleting a module removes its permission rows, and
                    // IX_RolePermissions_ModuleId lets that delete find them by index.
                    table.ForeignKey(
                        name: "FK_RolePermissions_Modules_ModuleId",
                        column: x => x.ModuleId,
                        principalTable: "Modules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AddressLine1, City, State and Zip are required, while AddressLine2 and Label may be
            // NULL. State and Zip are unbounded text, so their format is not checked here.
            migrationBuilder.CreateTable(
                name: "PayerAddresses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PayerId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AddressLine1 = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    AddressLine2 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    City = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    State = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Zip = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Label = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayerAddresses", x => x.Id);
                    // Cascade from Payers: addresses go with their payer, as emails and phones do
                    // below. PayerId is required, so an address row cannot exist without one.
                    table.ForeignKey(
                        name: "FK_PayerAddresses_Payers_PayerId",
                        column: x => x.PayerId,
                        principalTable: "Payers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EmailAddress is required text with no format check and no uniqueness, so one payer
            // may list the same address twice.
            migrationBuilder.CreateTable(
                name: "PayerEmails",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PayerId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EmailAddress = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Label = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayerEmails", x => x.Id);
                    // Same cascade and required PayerId as for addresses.
                    table.ForeignKey(
                        name: "FK_PayerEmails_Payers_PayerId",
                        column: x => x.PayerId,
                        principalTable: "Payers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PhoneNumber is text, so leading zeros and symbols are kept exactly as written.
            migrationBuilder.CreateTable(
                name: "PayerPhones",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PayerId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PhoneNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Label = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayerPhones", x => x.Id);
                    // Same cascade rule again: deleting the payer deletes its phone rows.
                    table.ForeignKey(
                        name: "FK_PayerPhones_Payers_PayerId",
                        column: x => x.PayerId,
                        principalTable: "Payers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PayerId is nullable, so a plan may name no payer, and its foreign key is checked
            // only when a value is present. The three *Pct columns and the money columns are
            // decimal(18,2), and the three TimelyFiling columns are nullable ints. OonBenefits,
            // ProviderParticipationApplicable and IsUnclassified are required bits, so every plan
            // row states each one.
            migrationBuilder.CreateTable(
                name: "Plans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PayerId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PlanName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    State = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Aliases = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlanIdPrefix = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlanCategory = table.Column<int>(type: "int", nullable: false),
                    PlanType = table.Column<int>(type: "int", nullable: false),
                    PlanProduct = table.Column<int>(type: "int", nullable: true),
                    PlanFunding = table.Column<int>(type: "int", nullable: true),
                    OonBenefits = table.Column<bool>(type: "bit", nullable: false),
                    TypicalCopay = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    PlanResponsibilityPct = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    PatientResponsibilityPct = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TypicalDeductible = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    OopMax = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TimelyFilingInitialDays = table.Column<int>(type: "int", nullable: true),
                    TimelyFilingResubmissionDays = table.Column<int>(type: "int", nullable: true),
                    TimelyFilingAppealDays = table.Column<int>(type: "int", nullable: true),
                    ProviderParticipationApplicable = table.Column<bool>(type: "bit", nullable: false),
                    IsUnclassified = table.Column<bool>(type: "bit", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // GroupProviderPlanParticipations cascades from this key, while
                    // RenderingProviderPlanParticipations points here with no action. A plan with
                    // 1 group row and 0 rendering rows deletes along with that group row. A single
                    // rendering row naming the plan makes the delete fail.
                    table.PrimaryKey("PK_Plans", x => x.Id);
                    // No onDelete is given, so the builder's default of no action applies: a payer
                    // cannot be deleted while this plan names it.
                    table.ForeignKey(
                        name: "FK_Plans_Payers_PayerId",
                        column: x => x.PayerId,
                        principalTable: "Payers",
                        principalColumn: "Id");
                });

            // Holds a session's progress and results. It has a set of required *Status ints, file
            // locations as text, and many *Json columns that SQL Server stores as plain
            // nvarchar(max) without checking their contents. UploadedAt and RecoveryEstimatedAt
            // are datetimeoffset and keep their offset. The decimal(18,2) totals are nullable, so
            // an unset total reads as NULL rather than 0.
            migrationBuilder.CreateTable(
                name: "ARAnalysisSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SessionName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PracticeName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SourceType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UploadedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UploadedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    SessionStatus = table.Column<int>(type: "int", nullable: false),
                    CurrentStage = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IntakeFileName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IntakeFileStoragePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PmSourceFilesJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TotalRowCount = table.Column<int>(type: "int", nullable: true),
                    ConflictFileStoragePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PayerNotFoundFileStoragePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlanNotFoundFileStoragePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ProviderParticipationNotFoundFileStoragePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FacilityParticipationNotFoundFileStoragePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DataValidationErrorsFileStoragePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ExcludedClaimIdsJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConflictingClaimIdsJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConflictsDetectedCount = table.Column<int>(type: "int", nullable: true),
                    ProviderParticipationStatusMapJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ProviderParticipationOonClaimIdsJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FacilityParticipationStatusMapJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResolutionSummaryJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AcknowledgedStagesJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PayerValidationStatus = table.Column<int>(type: "int", nullable: false),
                    PlanValidationStatus = table.Column<int>(type: "int", nullable: false),
                    ProviderParticipationValidationStatus = table.Column<int>(type: "int", nullable: false),
                    FacilityParticipationValidationStatus = table.Column<int>(type: "int", nullable: false),
                    CategorizationStatus = table.Column<int>(type: "int", nullable: false),
                    ValueCalculationStatus = table.Column<int>(type: "int", nullable: false),
                    UnderpaymentStatus = table.Column<int>(type: "int", nullable: false),
                    RecoveryCalculationStatus = table.Column<int>(type: "int", nullable: false),
                    FsApplicationMode = table.Column<int>(type: "int", nullable: false),
                    CommercialInStrategy = table.Column<int>(type: "int", nullable: true),
                    CommercialMedicareMultiplierPct = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    HistoricalCollectionRatePct = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    ClaimsPassedCount = table.Column<int>(type: "int", nullable: true),
                    TotalUnderpayment = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    UnderbilledClaimCount = table.Column<int>(type: "int", nullable: true),
                    TotalUnderbilledAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    MaxPotentialRecovery = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    RiskAdjustedRecovery = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    ContingencyFeeScheduleJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClaimCategoryBreakdownJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UnderpaymentByPriorityJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RecoveryEstimatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    EstimationContingencyFeesJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CompanyMaxServiceRevenue = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CompanyAdjustedServiceRevenue = table.Column<decimal>(type: "decimal(18,2)", nullable: true)
                },
                constraints: table =>
                {
                    // Events and stage summaries both cascade from this key.
                    // ArAnalysisClaimDetails, ArMerSkipLogs and ArSessionCustomFeeScheduleLines
                    // carry a session id without a foreign key, so their rows stay when a session
                    // row is deleted.
                    table.PrimaryKey("PK_ARAnalysisSessions", x => x.Id);
                    // Cascade from Users: deleting the uploader deletes the session. That delete
                    // then cascades on to the session's events and stage summaries, two levels in
                    // one statement.
                    table.ForeignKey(
                        name: "FK_ARAnalysisSessions_Users_UploadedByUserId",
                        column: x => x.UploadedByUserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TargetUserId is required but has no foreign key, so log rows stay when that user is
            // deleted. PerformedByUserId is nullable and checked against Users. Action is free
            // text and PerformedAt is datetime2.
            migrationBuilder.CreateTable(
                name: "MfaAuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TargetUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PerformedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Action = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Reason = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PerformedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MfaAuditLogs", x => x.Id);
                    // No onDelete, so no action applies: a user named as performer cannot be
                    // deleted while the log row remains. A NULL performer skips the check.
                    table.ForeignKey(
                        name: "FK_MfaAuditLogs_Users_PerformedByUserId",
                        column: x => x.PerformedByUserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // EntityProviderId is nullable and has no key, so it is not checked against
            // EntityProviders. PlanId is required and cascades from Plans. EffectiveFrom and
            // EffectiveTo are nullable with no check on their order, and Source is an int code.
            migrationBuilder.CreateTable(
                name: "GroupProviderPlanParticipations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityProviderId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PlanId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ParticipationStatus = table.Column<int>(type: "int", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveTo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Source = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupProviderPlanParticipations", x => x.Id);
                    // Deleting a plan deletes these rows with it, and
                    // IX_GroupProviderPlanParticipations_PlanId lets that cascade find them by
                    // index.
                    table.ForeignKey(
                        name: "FK_GroupProviderPlanParticipations_Plans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "Plans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links an EntityProviders row to an optional PlanId and an optional PayerId. Only the
            // provider and the plan have foreign keys, so PayerId is not checked against Payers.
            // PayerId and PlanId may both be NULL at once, since no check requires either.
            migrationBuilder.CreateTable(
                name: "RenderingProviderPlanParticipations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityProviderId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PayerId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PlanId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ParticipationStatus = table.Column<int>(type: "int", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EffectiveTo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Source = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RenderingProviderPlanParticipations", x => x.Id);
                    // Only this key cascades into the table, so a row here is removed
                    // automatically only when its provider is deleted. The plan key below does not
                    // cascade.
                    table.ForeignKey(
                        name: "FK_RenderingProviderPlanParticipations_EntityProviders_EntityProviderId",
                        column: x => x.EntityProviderId,
                        principalTable: "EntityProviders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete, so no action applies: a plan cannot be deleted while a row here
                    // names it. A NULL PlanId skips the check.
                    table.ForeignKey(
                        name: "FK_RenderingProviderPlanParticipations_Plans_PlanId",
                        column: x => x.PlanId,
                        principalTable: "Plans",
                        principalColumn: "Id");
                });

            // Stage, FileName and FileStoragePath are capped at 200, 500 and 2000 characters, and
            // longer values fail the insert. ActorUserId is nullable, so events with no actor are
            // stored. OccurredAt is datetimeoffset, and FileKind is a nullable int code.
            migrationBuilder.CreateTable(
                name: "ARAnalysisSessionEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ARAnalysisSessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EventType = table.Column<int>(type: "int", nullable: false),
                    Stage = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ActorUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    FileStoragePath = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    FileKind = table.Column<int>(type: "int", nullable: true),
                    DetailsJson = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ARAnalysisSessionEvents", x => x.Id);
                    // Cascade from ARAnalysisSessions: a session's events are deleted with it,
                    // including when that session is itself removed by the cascade from Users.
                    table.ForeignKey(
                        name: "FK_ARAnalysisSessionEvents_ARAnalysisSessions_ARAnalysisSessionId",
                        column: x => x.ARAnalysisSessionId,
                        principalTable: "ARAnalysisSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict on the actor means a user who is ActorUserId on any remaining event
                    // cannot be deleted. Making this Cascade would create two cascade paths from
                    // Users to this table, one direct and one through sessions, and SQL Server
                    // rejects such a key when it is created.
                    table.ForeignKey(
                        name: "FK_ARAnalysisSessionEvents_Users_ActorUserId",
                        column: x => x.ActorUserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Stage here is a required int, while the events table stores Stage as text, so the
            // two cannot be compared without a conversion. The counts are nullable ints, so a
            // summary can fill some and leave others NULL. JsonExtras is unchecked text and
            // CreatedAt is datetimeoffset.
            migrationBuilder.CreateTable(
                name: "ARAnalysisStageSummaries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ARAnalysisSessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Stage = table.Column<int>(type: "int", nullable: false),
                    RowsAnalyzed = table.Column<int>(type: "int", nullable: true),
                    RowsFlagged = table.Column<int>(type: "int", nullable: true),
                    RowsCorrected = table.Column<int>(type: "int", nullable: true),
                    RowsFinalized = table.Column<int>(type: "int", nullable: true),
                    ItemsNotFound = table.Column<int>(type: "int", nullable: true),
                    ItemsAdded = table.Column<int>(type: "int", nullable: true),
                    ItemsProcessed = table.Column<int>(type: "int", nullable: true),
                    JsonExtras = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ARAnalysisStageSummaries", x => x.Id);
                    // Cascade from ARAnalysisSessions, like the events: a session's summaries go
                    // with it.
                    table.ForeignKey(
                        name: "FK_ARAnalysisStageSummaries_ARAnalysisSessions_ARAnalysisSessionId",
                        column: x => x.ARAnalysisSessionId,
                        principalTable: "ARAnalysisSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These indexes are created after all tables because each needs its table to exist.
            // Down never drops them on their own, since dropping a table drops its indexes. This
            // one serves reads of a claim's lines and the cascade from ArAnalysisClaimDetails.
            migrationBuilder.CreateIndex(
                name: "IX_ArAnalysisClaimLineDetails_ClaimDetailId",
                table: "ArAnalysisClaimLineDetails",
                column: "ClaimDetailId");

            // Serves the Restrict check on Users: when a user is deleted, SQL Server looks here
            // for events naming that user as actor.
            migrationBuilder.CreateIndex(
                name: "IX_ARAnalysisSessionEvents_ActorUserId",
                table: "ARAnalysisSessionEvents",
                column: "ActorUserId");

            // Single-column index on the session id, serving the cascade from ARAnalysisSessions
            // and lookups of one session's events.
            migrationBuilder.CreateIndex(
                name: "IX_ARAnalysisSessionEvents_ARAnalysisSessionId",
                table: "ARAnalysisSessionEvents",
                column: "ARAnalysisSessionId");

            // Composite and not unique, keyed by session and then OccurredAt. A query for one
            // session's events in time order can read them in order from this index: events of
            // session S at 10:00 and 09:00 are held as (S, 09:00) then (S, 10:00). Two events of
            // one session at the same instant are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_ARAnalysisSessionEvents_ARAnalysisSessionId_OccurredAt",
                table: "ARAnalysisSessionEvents",
                columns: new[] { "ARAnalysisSessionId", "OccurredAt" });

            // Serves the cascade from Users and lookups of the sessions one user uploaded.
            migrationBuilder.CreateIndex(
                name: "IX_ARAnalysisSessions_UploadedByUserId",
                table: "ARAnalysisSessions",
                column: "UploadedByUserId");

            // Serves the cascade from ARAnalysisSessions into stage summaries.
            migrationBuilder.CreateIndex(
                name: "IX_ARAnalysisStageSummaries_ARAnalysisSessionId",
                table: "ARAnalysisStageSummaries",
                column: "ARAnalysisSessionId");

            // Not unique, so the database accepts two summaries for the same session and stage.
            // Reading a session's summaries in Stage order can come straight from this index.
            migrationBuilder.CreateIndex(
                name: "IX_ARAnalysisStageSummaries_ARAnalysisSessionId_Stage",
                table: "ARAnalysisStageSummaries",
                columns: new[] { "ARAnalysisSessionId", "Stage" });

            // Serves the Restrict check when an entity is deleted, so SQL Server finds its
            // locations without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_EntityLocations_EntityId",
                table: "EntityLocations",
                column: "EntityId");

            // Serves the same Restrict check for providers.
            migrationBuilder.CreateIndex(
                name: "IX_EntityProviders_EntityId",
                table: "EntityProviders",
                column: "EntityId");

            // Serves the cascade from FeeSchedules and reads of one schedule's lines.
            migrationBuilder.CreateIndex(
                name: "IX_FeeScheduleLines_FeeScheduleId",
                table: "FeeScheduleLines",
                column: "FeeScheduleId");

            // Serves the cascade from Plans into group participations.
            migrationBuilder.CreateIndex(
                name: "IX_GroupProviderPlanParticipations_PlanId",
                table: "GroupProviderPlanParticipations",
                column: "PlanId");

            // Serves the no-action check on Users for MFA log rows. SQL Server indexes NULL values
            // too, so rows with no performer sit in it as well.
            migrationBuilder.CreateIndex(
                name: "IX_MfaAuditLogs_PerformedByUserId",
                table: "MfaAuditLogs",
                column: "PerformedByUserId");

            // Serves the cascade from Payers into addresses.
            migrationBuilder.CreateIndex(
                name: "IX_PayerAddresses_PayerId",
                table: "PayerAddresses",
                column: "PayerId");

            // Serves the cascade from Payers into emails.
            migrationBuilder.CreateIndex(
                name: "IX_PayerEmails_PayerId",
                table: "PayerEmails",
                column: "PayerId");

            // Serves the cascade from Payers into phones.
            migrationBuilder.CreateIndex(
                name: "IX_PayerPhones_PayerId",
                table: "PayerPhones",
                column: "PayerId");

            // Plans.PayerId may be NULL, and those rows are held in the index too. It serves the
            // no-action check when a payer is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Plans_PayerId",
                table: "Plans",
                column: "PayerId");

            // Serves the cascade from EntityProviders into rendering participations.
            migrationBuilder.CreateIndex(
                name: "IX_RenderingProviderPlanParticipations_EntityProviderId",
                table: "RenderingProviderPlanParticipations",
                column: "EntityProviderId");

            // Serves the no-action check when a plan is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_RenderingProviderPlanParticipations_PlanId",
                table: "RenderingProviderPlanParticipations",
                column: "PlanId");

            // Serves the cascade from Modules. RolePermissions.RoleId gets no index here, as it
            // has no foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_RolePermissions_ModuleId",
                table: "RolePermissions",
                column: "ModuleId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops each table Up created, dependents before principals, since SQL Server refuses
            // to drop a table a foreign key still references. The drops up to ZipGeoMappings are
            // tables no key points at. The rest are the tables other keys reference, plus Roles
            // and Organizations, each dropped once its dependents are gone. All rows in these
            // tables are lost.
            migrationBuilder.DropTable(
                name: "AddOnCodes");

            // Dropped early because it points at ArAnalysisClaimDetails, which cannot be dropped
            // while this key exists.
            migrationBuilder.DropTable(
                name: "ArAnalysisClaimLineDetails");

            // Holds keys to both ARAnalysisSessions and Users, so it must go before either of
            // them.
            migrationBuilder.DropTable(
                name: "ARAnalysisSessionEvents");

            migrationBuilder.DropTable(
                name: "ArMerSkipLogs");

            migrationBuilder.DropTable(
                name: "ARAnalysisStageSummaries");

            migrationBuilder.DropTable(
                name: "ArSessionCustomFeeScheduleLines");

            migrationBuilder.DropTable(
                name: "BundlingReductionRules");

            migrationBuilder.DropTable(
                name: "CptHcpcsCodes");

            // Points at Entities with Restrict, so it must be gone before Entities is dropped.
            migrationBuilder.DropTable(
                name: "EntityLocations");

            migrationBuilder.DropTable(
                name: "Facilities");

            migrationBuilder.DropTable(
                name: "FeeScheduleApplicabilityRules");

            // Points at FeeSchedules, so it goes before that table.
            migrationBuilder.DropTable(
                name: "FeeScheduleLines");

            migrationBuilder.DropTable(
                name: "FinancialModifiers");

            migrationBuilder.DropTable(
                name: "GeneralAuditLogs");

            // Points at Plans, so it goes before Plans.
            migrationBuilder.DropTable(
                name: "GroupProviderPlanParticipations");

            migrationBuilder.DropTable(
                name: "IcdCodes");

            // Points at Users, so it goes before Users.
            migrationBuilder.DropTable(
                name: "MfaAuditLogs");

            migrationBuilder.DropTable(
                name: "Modifiers");

            migrationBuilder.DropTable(
                name: "NdcCodes");

            migrationBuilder.DropTable(
                name: "OrganizationSettings");

            // The payer child tables go before Payers because each holds a key to it.
            migrationBuilder.DropTable(
                name: "PayerAddresses");

            migrationBuilder.DropTable(
                name: "PayerEmails");

            migrationBuilder.DropTable(
                name: "PayerPhones");

            migrationBuilder.DropTable(
                name: "ProcedureGroupingRules");

            migrationBuilder.DropTable(
                name: "RecoveryServiceFeeTiers");

            // Points at both EntityProviders and Plans, so it must be gone before either.
            migrationBuilder.DropTable(
                name: "RenderingProviderPlanParticipations");

            // Points at Modules, so it goes before Modules.
            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "Tokens");

            migrationBuilder.DropTable(
                name: "UserInvites");

            migrationBuilder.DropTable(
                name: "UserModules");

            migrationBuilder.DropTable(
                name: "UserSessions");

            migrationBuilder.DropTable(
                name: "ZipGeoMappings");

            // Its line table was dropped above, so no key still references it.
            migrationBuilder.DropTable(
                name: "ArAnalysisClaimDetails");

            // FeeScheduleLines went first, so this drop finds no referencing key.
            migrationBuilder.DropTable(
                name: "FeeSchedules");

            // Rendering participations are gone. This table itself references Entities, so it must
            // go before Entities.
            migrationBuilder.DropTable(
                name: "EntityProviders");

            // Both participation tables are gone. Plans references Payers, so it drops before
            // Payers.
            migrationBuilder.DropTable(
                name: "Plans");

            // RolePermissions is gone, so nothing references Modules.
            migrationBuilder.DropTable(
                name: "Modules");

            // Its events and stage summaries are gone. It references Users, so it drops before
            // Users.
            migrationBuilder.DropTable(
                name: "ARAnalysisSessions");

            // Locations and providers are gone, so the Restrict keys no longer hold it.
            migrationBuilder.DropTable(
                name: "Entities");

            // Plans, addresses, emails and phones are gone.
            migrationBuilder.DropTable(
                name: "Payers");

            // Sessions, events and MFA logs, the three tables with keys to Users, are all gone.
            migrationBuilder.DropTable(
                name: "Users");

            // No key references Roles, so its place here follows no constraint.
            migrationBuilder.DropTable(
                name: "Roles");

            // Last drop. No foreign key names Organizations, so it would drop at any point, and
            // placing it last leaves no table behind.
            migrationBuilder.DropTable(
                name: "Organizations");
        }
    }
}
