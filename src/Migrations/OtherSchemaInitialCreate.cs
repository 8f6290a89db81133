/*
 * Defines an EF Core migration for SQL Server whose Up creates 56 tables and then builds unique
 * and plain indexes over them, and whose Down drops tables by name. Up issues every CreateTable
 * before any CreateIndex, because an index needs its table to exist. OrganizationUnit is created
 * before ORGANIZATION because ORGANIZATION's foreign key needs its principal table in place. Many
 * tables get no primary key, so the unique indexes at the end of Up are what reject duplicate rows
 * in them. Down drops ORGANIZATION ahead of OrganizationUnit so the foreign key never blocks a
 * drop, and each table's indexes go with it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    /// <summary>
    /// Another product's schema (APM_*, DORTATIX_*, VEHICLE_*...), kept as it came. It has no [DbContext] or
    /// [Migration] attribute, so EF does not list it among ApplicationDbContext's migrations and never runs it.
    /// </summary>
    public partial class OtherSchemaInitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the widest table here as a heap. The constraints lambda is empty, so there
            // is no primary key, and Up builds no index on it, so two rows with the same ORG_ID
            // and ACT_CODE are both accepted. Only ORG_ID and ACT_CODE are NOT NULL, and an insert
            // that omits either fails. ACT_CODE is nvarchar(max), which SQL Server will not take
            // as an index key column, so a key over it would first need a bounded type such as the
            // nvarchar(450) used elsewhere. The decimal(18,2) amounts such as ADV_CR keep two
            // decimal places.
            migrationBuilder.CreateTable(
                name: "APM_ACTIVITY_HDR",
                columns: table => new
                {
                    ORG_ID = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    ACT_CODE = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ACT_TYPE = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    DEPT_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SMU_CODE = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    LOA_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    REMARKS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(5)", nullable: true),
                    END_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PORT_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    INSUCOM_CODE = table.Column<string>(type: "nvarchar(200)", nullable: true),
                    ZONE_CODE = table.Column<string>(type: "nvarchar(10)", nullable: true),
                    CMDB_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SEND_HO_NOTES = table.Column<string>(type: "nvarchar(2000)", nullable: true),
                    HO_TYPE = table.Column<string>(type: "nvarchar(2)", nullable: true),
                    IS_RTO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CAT_TYPE = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    RF_REMARKS = table.Column<string>(type: "nvarchar(2000)", nullable: true),
                    CSA_SMU = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    ADV_CR_YN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    INSTRUCTION = table.Column<string>(type: "nvarchar(200)", nullable: true),
                    INS_SURVEY_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PROPOSED_REC = table.Column<string>(type: "nvarchar(3)", nullable: true),
                    POL_TYPE = table.Column<string>(type: "nvarchar(300)", nullable: true),
                    INS_REMARKS = table.Column<string>(type: "nvarchar(2000)", nullable: true),
                    POL_PERIOD = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    COVER_DAYS = table.Column<string>(type: "nvarchar(11)", nullable: true),
                    COVER_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    POL_NO = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    POL_NO_OLD = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    POL_TYPE_CODE = table.Column<string>(type: "nvarchar(3)", nullable: true),
                    COVER_FROM = table.Column<DateTime>(type: "datetime2", nullable: true),
                    COVER_TO = table.Column<DateTime>(type: "datetime2", nullable: true),
                    L_R_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CLS_RECESS_MAND_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    QQ_LORRY_LIST_MAND_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RATE_INPUT_MAND_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    MISC_LIST_MAND_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    POL_ISSUE_MAND_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CONFIRM_BY_UW = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DORTATIX_ONLINE_QUOT = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    BATCH_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CLS_RECESS_YN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    QQ_LORRY_LIST_YN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    RATE_INPUT_YN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    MISC_LIST_YN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DEL_USER = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    DEL_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    POL_ISSUE_YN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    RECESS_REC_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RECESS_LETTER_REF_NO = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    RECESS_REMARKS = table.Column<string>(type: "nvarchar(200)", nullable: true),
                    DUP_CHECK = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    DUP_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NB_ORG_ID = table.Column<decimal>(type: "decimal(18,0)", nullable: true),
                    NB_SMU_CODE = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    DUP_STATUS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IS_AUCTION = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    CLT_USER = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    CLT_EMAIL = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    CLT_MOBILE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BND_USER = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BND_EMAIL = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BND_MOBILE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AUCTION_STAGE = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    AUCTION_ROUND = table.Column<decimal>(type: "decimal(18,0)", nullable: true),
                    CIRCULAR_GIVEN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    CURRENT_INSU_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CURRENT_INSU_ADDRESS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CURRENT_POLICY_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CURRENT_POLICY_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CONSENT_GIVEN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    AUCTION_STATUS = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    BND_UNIT = table.Column<string>(type: "nvarchar(8)", nullable: true),
                    PPL_NO = table.Column<string>(type: "nvarchar(12)", nullable: true),
                    APP_CODE = table.Column<string>(type: "nvarchar(4)", nullable: true),
                    ACCOUNT_HEAD = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ACCOUNT_BY = table.Column<string>(type: "nvarchar(2)", nullable: true),
                    BUSINESS_TYPE = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    POL_CLOSE_YN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    POL_CLOSE_REASON_CODE = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    EVENT_CODE = table.Column<string>(type: "nvarchar(4)", nullable: true),
                    POL_CLOSE_REC_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RECESS_REASON_TYPE = table.Column<string>(type: "nvarchar(3)", nullable: true),
                    HO_POL_RECEIPT_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UP_REMARKS = table.Column<string>(type: "nvarchar(1000)", nullable: true),
                    UP_MARKER = table.Column<string>(type: "nvarchar(5)", nullable: true),
                    PRE_TEXT_TYPE_CODE = table.Column<string>(type: "nvarchar(3)", nullable: true),
                    FOLD_CHK = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    HO_RECEIPT_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FOLDING_UP = table.Column<string>(type: "nvarchar(5)", nullable: true),
                    STAGE_OF_SURVEY = table.Column<string>(type: "nvarchar(4)", nullable: true),
                    STAGE_OF_CONST = table.Column<string>(type: "nvarchar(3)", nullable: true),
                    ADV_CR = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    ADV_CR_ORG = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    COLLECTED_FROM_NEW_YN = table.Column<string>(type: "nvarchar(3)", nullable: true),
                    COLLECTED_BY = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    ADDITIONAL_AMT = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    ADVANCE_PAYMENT_AMT = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    IS_GOVT = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    GovtPremiumType = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    GOVT_SUB_TYPE = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    Govt_Borrow_Type = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    AUCTION_AWARD_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AUCTIONED_PREMIUM = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    AUCTIONED_REMARKS = table.Column<string>(type: "nvarchar(1000)", nullable: true),
                    AUCTION_REM_DEADLINE_Yn = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    Ezcover_Id = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    Erroneous_Yn = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    Erroneous_Remarks = table.Column<string>(type: "nvarchar(250)", nullable: true),
                    Ezcover_Return_Remarks = table.Column<string>(type: "nvarchar(250)", nullable: true),
                    Ezcover_Returned_Yn = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    EDI_Collection_From = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    APM_CONSTRUCTION_RATING = table.Column<string>(type: "nvarchar(40)", nullable: true),
                    APM_AGE_OF_BUILDING = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    APM_COND_OUTSIDE_BLDG = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    APM_COND_INSIDE_BLDG = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    APM_COND_ROOF_CONDITION = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    APM_MAINTAINANCE_OF_BLDG = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    APM_CAPACITY_UTILIZATION = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    AUCTION_RECEIPT_YN = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    EZCOVER_ID_OLD = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EZC_ONLINE_QUOT = table.Column<string>(type: "nvarchar(1)", nullable: true)
                },
                constraints: table =>
                {
                });

            // USER_ID is NOT NULL and nvarchar(450), but no key or index makes it unique, so the
            // same USER_ID can be stored in several rows and a read by USER_ID may match more than
            // one. IS_ACTIVE is a non-null bit, so every insert must give 0 or 1. A CreateTable
            // fails if a table of that name already exists, and on SQL Server EF runs a
            // migration's operations in a transaction, so such a failure undoes the tables already
            // created in the same run.
            migrationBuilder.CreateTable(
                name: "APPLICATION_USER",
                columns: table => new
                {
                    USER_ID = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    USERNAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EMAIL = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TOKEN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    REFERNECE_KEY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IS_ACTIVE = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                });

            // Id is nvarchar(450) and not max. At two bytes per character, 450 characters fill
            // exactly SQL Server's 900-byte limit for a clustered key, so Id can serve as the key.
            // Name and NormalizedName are capped at 256 characters. A longer value is rejected
            // with a truncation error rather than cut short.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key makes Id unique and non-null. SQL Server makes a primary key
                    // clustered when no other clustered index exists, so rows are stored in Id
                    // order. The constraint name PK_AspNetRoles is the one a later key change
                    // would have to refer to.
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // Apart from Id, FirstName is the only required text column, holding up to 500
            // characters. EmailConfirmed, PhoneNumberConfirmed, TwoFactorEnabled, LockoutEnabled
            // and AccessFailedCount are NOT NULL with no default, so every insert must supply each
            // one. LockoutEnd is datetimeoffset, which keeps the offset and compares by UTC
            // instant. For example, 02:00 at +05:30 equals 20:30 at +00:00 on the previous day.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    FirstName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    LastName = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "bit", nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SecurityStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "bit", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "bit", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "bit", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only uniqueness rule here. Up builds no index over UserName,
                    // NormalizedUserName, Email or NormalizedEmail, so the database itself accepts
                    // two users with the same UserName or Email.
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // ACCOUNT_HEAD_CODE is NOT NULL and nvarchar(450), a width that could be indexed.
            // Still, the table has no key and Up builds no index for it, so duplicate codes are
            // stored as given. The other two columns are optional, unbounded text.
            migrationBuilder.CreateTable(
                name: "DORTATIX_BND_ACCOUNT_HEAD_TYPE",
                columns: table => new
                {
                    ACCOUNT_HEAD_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ACCOUNT_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RE_INSU_MOVEMENT_COND_YN = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // The table is keyless. Both ORG_ID, a decimal(18,0), and ACT_CODE, an nvarchar(450),
            // are required. APM_ACTIVITY_HDR has the same two columns, but there ACT_CODE is
            // nvarchar(max). PREMIUM_AMT and CASH_AMOUNT are decimal(18,2), so they keep two
            // decimal places and allow at most 16 digits before the point. Apart from ACT_CODE,
            // CASH_SCROLL_NO is the only bounded text column, at 10 characters.
            migrationBuilder.CreateTable(
                name: "DORTATIX_HO_CURRENT_INSURER_DET",
                columns: table => new
                {
                    ORG_ID = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    ACT_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    COMPANY_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ADDRESS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CUST_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PPL_EXISTING_YN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POLICY_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POLICY_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CASH_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CASH_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PROPOSAL_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    HI_SUM_IN_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AUCTION_ISSUE_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AUCTION_YN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PREMIUM_AMT = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    PREMIUM_TYPE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CASH_AMOUNT = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CASH_SCROLL_NO = table.Column<string>(type: "nvarchar(10)", nullable: true),
                    CASH_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CURRENT_INSURER_EMAIL = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // Rows are told apart by four NOT NULL columns: ACT_CODE, ORG_ID, CASH_SERIAL_NO and
            // MOVEMENT_CODE. With no primary key, the unique index on them later in Up is what
            // rejects a second row with the same four values. CASH_SERIAL_NO and MOVEMENT_CODE are
            // decimal(18,0), so they hold whole numbers only, while INTERIM_DAYS,
            // CASH_INTRIM_RATIO and CashAmount keep two decimal places.
            migrationBuilder.CreateTable(
                name: "DORTATIX_HO_CURRENT_INSURER_DET_MOVEMENT",
                columns: table => new
                {
                    ACT_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ORG_ID = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    CASH_SERIAL_NO = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    MOVEMENT_CODE = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    CASH_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CASH_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    INTERIM_CASH_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    INTERIM_CASH_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    INTERIM_DAYS = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CASH_INTRIM_RATIO = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CHQ_ISSUE_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UPDATE_TYPE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TREASURY_CHALLAN_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CashAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    JV_No = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    JV_Dt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Movement_Remarks = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PAY_AGENT_CODE = table.Column<string>(type: "nvarchar(5)", nullable: true)
                },
                constraints: table =>
                {
                });

            // Every key column is NOT NULL and bounded: LOA_CODE to 6 characters, CONTACT_HEAD to
            // 25 and CONTACT_DETAIL to 50. A longer value fails the insert. EFFECTIVE_FROM and
            // EFFECTIVE_TO use the date type, which keeps no time of day. So two start times on
            // the same day become the same EFFECTIVE_FROM value.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_LOA_CONTACT",
                columns: table => new
                {
                    LOA_CODE = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: false),
                    CONTACT_HEAD = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: false),
                    CONTACT_DETAIL = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    EFFECTIVE_FROM = table.Column<DateTime>(type: "date", nullable: false),
                    EFFECTIVE_TO = table.Column<DateTime>(type: "date", nullable: true),
                    UPDATED_BY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UPDATED_ON = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // Putting EFFECTIVE_FROM in the key lets one LOA_CODE keep several rows for
                    // the same head and detail, one per start day. A second row with the same
                    // start day is a key violation and has to be written as an update.
                    // EFFECTIVE_TO is outside the key and nullable. The schema does not compare it
                    // with EFFECTIVE_FROM or check whether periods overlap.
                    table.PrimaryKey("PK_DORTATIX_INS_ADMIN_LOA_CONTACT", x => new { x.LOA_CODE, x.CONTACT_HEAD, x.CONTACT_DETAIL, x.EFFECTIVE_FROM });
                });

            // The table is keyless, and LOA_CODE, capped at 6 characters, is its only required
            // column. The unique index on LOA_CODE later in Up allows one row per code.
            // UPTO_AMOUNT, PRINCIPAL_AMT, ISSUE_AMT, ACC_OPENING_BAL, ACC_CLOSING_BAL, AGGREGATE
            // and ACC_BAL_PR are float, which is binary floating point. A value such as 0.1 is
            // therefore held approximately, and sums can differ slightly from decimal arithmetic.
            // GST_EFFECTIVE_DATE is date, while IS_WEF and IS_TILL are datetime2 and keep a time
            // of day.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE",
                columns: table => new
                {
                    LOA_CODE = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: false),
                    ADDRESS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CITY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STATE_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POSITION = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TIN_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UPTO_AMOUNT = table.Column<double>(type: "float", nullable: true),
                    IROB_INDICATOR = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    zone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POST_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IS_WEF = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IS_TILL = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PAN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PRINCIPAL_AMT = table.Column<double>(type: "float", nullable: true),
                    ISSUE_AMT = table.Column<double>(type: "float", nullable: true),
                    LOA_NAME = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: true),
                    ACC_OPENING_BAL = table.Column<double>(type: "float", nullable: true),
                    ACC_CLOSING_BAL = table.Column<double>(type: "float", nullable: true),
                    AGGREGATE = table.Column<double>(type: "float", nullable: true),
                    PIN_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PRODUCT_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ACC_BAL_PR = table.Column<double>(type: "float", nullable: true),
                    BILLING_PRINCIPAL_OFFICE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    D_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    D_CODE = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    ASSET_SIZE_CODE = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    CR_BY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CITY_CODE = table.Column<string>(type: "nvarchar(4)", maxLength: 4, nullable: true),
                    GST_INS_STATECODE = table.Column<int>(type: "int", nullable: true),
                    GST_INS_ADDRESS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GST_EFFECTIVE_DATE = table.Column<DateTime>(type: "date", nullable: true),
                    ACCOUNT_LEG = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ACCOUNT_LEGID = table.Column<string>(type: "nvarchar(4)", maxLength: 4, nullable: true)
                },
                constraints: table =>
                {
                });

            // LOA_CODE has the same 6-character type as DORTATIX_INS_ADMIN_LOANCODE.LOA_CODE, but
            // no foreign key ties them, so an address row can name a code that has no LOANCODE
            // row. ADDRESS_TYPE is nvarchar(450) rather than max, so it can be an index key
            // column. The unique index over LOA_CODE and ADDRESS_TYPE later in Up allows one
            // address of each type per code.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS",
                columns: table => new
                {
                    LOA_CODE = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: false),
                    ADDRESS_TYPE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ADDRESS_LINE_ONE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ADDRESS_LINE_TWO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POST_OFFICE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CITY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    COUNTRY_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PIN_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CONTACT_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EMAIL_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EMP_TYPE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LEGAL_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WEBSITE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    VAT_REGNO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SERVICE_TAX_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GSTIN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STATE = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // This has the same layout as DORTATIX_INS_ADMIN_LOANCODE_ADDRESS and the same
            // one-address-per-type rule, enforced by its own unique index.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_SUB",
                columns: table => new
                {
                    LOA_CODE = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: false),
                    ADDRESS_TYPE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ADDRESS_LINE_ONE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ADDRESS_LINE_TWO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POST_OFFICE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CITY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    COUNTRY_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PIN_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CONTACT_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EMAIL_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EMP_TYPE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LEGAL_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WEBSITE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    VAT_REGNO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SERVICE_TAX_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GSTIN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STATE = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // The key is LOA_CODE alone, so each code has at most one row. ADD_INFO_01 through
            // ADD_INFO_17 are optional nvarchar(255) columns, each capped at 255 characters. A
            // longer value fails the insert instead of being shortened.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_ORG_LOA",
                columns: table => new
                {
                    LOA_CODE = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: false),
                    ADD_INFO_01 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_02 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_03 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_04 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_05 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_06 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_07 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_08 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_09 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_10 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_11 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_12 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_13 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_14 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_15 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_16 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_17 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true)
                },
                constraints: table =>
                {
                    // The key constraint is named PK_DORTATIX_INS_ADMIN_ORG_LOA. As SQL Server's
                    // default, it is clustered, so rows are stored in LOA_CODE order. A later
                    // migration that alters this key has to refer to it by this name.
                    table.PrimaryKey("PK_DORTATIX_INS_ADMIN_ORG_LOA", x => x.LOA_CODE);
                });

            // Each row pairs a 6-character LOA_CODE with an IROB_NUMBER, and both are NOT NULL.
            // The unique index over the pair later in Up stops the same pair from being stored
            // twice. One LOA_CODE may still map to many numbers, and one number to many codes.
            // STATUS is a single character, and CR_DATE and UP_DATE are optional datetime2 values.
            migrationBuilder.CreateTable(
                name: "DORTATIX_IROB_MAP",
                columns: table => new
                {
                    LOA_CODE = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: false),
                    IROB_NUMBER = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    BillingOfficeDetail = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BillingUnit = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    UPD_USER = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UP_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    UPFILE = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // There is one header row per IROB_NUMBER, and only the unique index on that column
            // later in Up enforces it, since the table has no key. IROB_NUMBER has the same
            // nvarchar(450) type as in DORTATIX_IROB_MAP, so the two tables can be joined on it
            // without conversion. The CR_USER and UPD_USER columns allow 20 characters each, as in
            // that table.
            migrationBuilder.CreateTable(
                name: "DORTATIX_IROB_MAP_HDR",
                columns: table => new
                {
                    IROB_NUMBER = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    BILLING_DIV_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DIV_ADDRESS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BILLING_OFFICE_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BILLING_OFFICE_ADDRESS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DIV_CONT_DET = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    UPD_USER = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UP_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", nullable: true),
                    UPFILE = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // Misc_ID is decimal(22,0), wider than the decimal(18,0) identifiers elsewhere. It
            // holds whole numbers of up to 22 digits, more than a C# long can represent but within
            // System.Decimal, so reading code must map it to decimal. The table has no key, so
            // uniqueness comes from the index on Misc_ID later in Up. Account_HEAD_Code is limited
            // to 4 characters and each RISK_ATTRIBUTE column to 60.
            migrationBuilder.CreateTable(
                name: "DORTATIX_Misc_ACHead",
                columns: table => new
                {
                    Misc_ID = table.Column<decimal>(type: "decimal(22,0)", nullable: false),
                    Misc_Name = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    Account_HEAD_Code = table.Column<string>(type: "nvarchar(4)", nullable: true),
                    RISK_ATTRIBUTE_1 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_2 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_3 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_4 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_5 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_6 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_7 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_8 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_9 = table.Column<string>(type: "nvarchar(60)", nullable: true),
                    RISK_ATTRIBUTE_10 = table.Column<string>(type: "nvarchar(60)", nullable: true)
                },
                constraints: table =>
                {
                });

            // COMP_CODE is the key, and COMP_NAME is the only other required column.
            // TERM_POLICY_LIMIT_DAYS is decimal(3,0), so it accepts whole numbers from -999 to
            // 999, and a value of 1000 is rejected with an overflow.
            // REMAINING_SUMINSURED_INPERCENT is decimal(18,2), so 12.5 is stored as 12.50. The two
            // message columns hold up to 1000 characters each.
            migrationBuilder.CreateTable(
                name: "DORTATIX_COMPANY",
                columns: table => new
                {
                    COMP_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    COMP_NAME = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    COMP_NAME_BR = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    COMP_ADDR1 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    COMP_ADDR2 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    COMP_ADDR3 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    COMP_ADDR4 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    VALIDATE_REMAINING_SUMINSURED_YN = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    REMAINING_SUMINSURED_INPERCENT = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    TERM_POLICY_LIMIT_DAYS = table.Column<decimal>(type: "decimal(3,0)", nullable: true),
                    TERM_POLICY_ERROR_MSG = table.Column<string>(type: "nvarchar(1000)", nullable: true),
                    EXP_MAT_DATE_ERROR_MSG = table.Column<string>(type: "nvarchar(1000)", nullable: true)
                },
                constraints: table =>
                {
                    // COMP_CODE is nvarchar(450), so this clustered key stays within the 900-byte
                    // key limit. No other index is built on DORTATIX_COMPANY in Up.
                    table.PrimaryKey("PK_DORTATIX_COMPANY", x => x.COMP_CODE);
                });

            // Insu_cd, a decimal(22,0) whole number, is the key. Ref_Insu_Id is nvarchar(450) and
            // nullable with no index, so several insurers may share a value, or have none.
            // Insu_Name and Insu_Address are each capped at 100 characters.
            migrationBuilder.CreateTable(
                name: "DORTATIX_CURRENT_INSURER",
                columns: table => new
                {
                    Insu_cd = table.Column<decimal>(type: "decimal(22,0)", nullable: false),
                    Insu_Name = table.Column<string>(type: "nvarchar(100)", nullable: true),
                    Ref_Insu_Id = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Insu_Address = table.Column<string>(type: "nvarchar(100)", nullable: true)
                },
                constraints: table =>
                {
                    // The key is named PK_DORTATIX_CURRENT_INSURER. Up also builds
                    // IX_DORTATIX_CURRENT_INSURER_Insu_cd over the same column, so each insert or
                    // change of Insu_cd maintains both structures.
                    table.PrimaryKey("PK_DORTATIX_CURRENT_INSURER", x => x.Insu_cd);
                });

            // CUST_CODE is 5 characters, the same width as CUST_CODE in the two company address
            // tables and in DORTATIX_CUST_PERSONAL, so a code copied between them always fits.
            // CUST_NAME_fin, up to 200 characters, and CONSTITUTION_CODE, 2 characters, are
            // required. CUST_NAME_BR is optional.
            migrationBuilder.CreateTable(
                name: "DORTATIX_CUST_COMPANY",
                columns: table => new
                {
                    CUST_CODE = table.Column<string>(type: "nvarchar(5)", nullable: false),
                    CUST_NAME_fin = table.Column<string>(type: "nvarchar(200)", nullable: false),
                    CUST_NAME_BR = table.Column<string>(type: "nvarchar(200)", nullable: true),
                    CONSTITUTION_CODE = table.Column<string>(type: "nvarchar(2)", nullable: false)
                },
                constraints: table =>
                {
                    // The key allows at most one company row per CUST_CODE. The unique index on
                    // the same column later in Up repeats that rule.
                    table.PrimaryKey("PK_DORTATIX_CUST_COMPANY", x => x.CUST_CODE);
                });

            // Unlike the LOANCODE address tables, most columns here have tight limits.
            // ADDRESS_LINE_ONE, CITY, COUNTRY_ID and PIN_CODE are required, so an address without
            // them is refused. EMAIL_ID allows only 30 characters, and a longer address fails the
            // insert. No foreign key ties CUST_CODE to DORTATIX_CUST_COMPANY.
            migrationBuilder.CreateTable(
                name: "DORTATIX_CUST_COMPANY_ADDRESS",
                columns: table => new
                {
                    CUST_CODE = table.Column<string>(type: "nvarchar(5)", nullable: false),
                    ADDRESS_TYPE = table.Column<string>(type: "nvarchar(7)", maxLength: 7, nullable: false),
                    ADDRESS_LINE_ONE = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                    ADDRESS_LINE_TWO = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                    POST_OFFICE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    CITY = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    COUNTRY_ID = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    PIN_CODE = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    CONTACT_NO = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    EMAIL_ID = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    EMP_TYPE = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    LEGAL_NAME = table.Column<string>(type: "nvarchar(200)", nullable: true),
                    WEBSITE = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    VAT_REGNO = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    SERVICE_TAX_ID = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    GSTIN = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    STATE = table.Column<string>(type: "nvarchar(20)", nullable: true)
                },
                constraints: table =>
                {
                    // The key on CUST_CODE and ADDRESS_TYPE allows one address of each type per
                    // customer. A second insert of the same type for the same code is a key
                    // violation, so changing an address means updating the existing row.
                    // ADDRESS_TYPE is only 7 characters wide.
                    table.PrimaryKey("PK_DORTATIX_CUST_COMPANY_ADDRESS", x => new { x.CUST_CODE, x.ADDRESS_TYPE });
                });

            // This has the same shape and limits as DORTATIX_CUST_COMPANY_ADDRESS, keyed the same
            // way.
            migrationBuilder.CreateTable(
                name: "DORTATIX_CUST_COMPANY_ADDRESS_SUB",
                columns: table => new
                {
                    CUST_CODE = table.Column<string>(type: "nvarchar(5)", nullable: false),
                    ADDRESS_TYPE = table.Column<string>(type: "nvarchar(7)", maxLength: 7, nullable: false),
                    ADDRESS_LINE_ONE = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                    ADDRESS_LINE_TWO = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                    POST_OFFICE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    CITY = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    COUNTRY_ID = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    PIN_CODE = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    CONTACT_NO = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    EMAIL_ID = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    EMP_TYPE = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    LEGAL_NAME = table.Column<string>(type: "nvarchar(200)", nullable: true),
                    WEBSITE = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    VAT_REGNO = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    SERVICE_TAX_ID = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    GSTIN = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    STATE = table.Column<string>(type: "nvarchar(20)", nullable: true)
                },
                constraints: table =>
                {
                    // This key and the unique index later in Up cover the same two columns, so a
                    // duplicate pair is rejected here as in the non-SUB table. The two tables are
                    // checked separately, so the same pair can exist once in each.
                    table.PrimaryKey("PK_DORTATIX_CUST_COMPANY_ADDRESS_SUB", x => new { x.CUST_CODE, x.ADDRESS_TYPE });
                });

            // CUST_CODE is the key, limited to 5 characters as in DORTATIX_CUST_COMPANY. AGE is
            // decimal(18,0), so it holds whole numbers only. STATE_CODE is limited to 2 characters,
            // the same length as DORTATIX_STATE.STATE_CODE.
            migrationBuilder.CreateTable(
                name: "DORTATIX_CUST_PERSONAL",
                columns: table => new
                {
                    CUST_CODE = table.Column<string>(type: "nvarchar(5)", nullable: false),
                    CUST_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CUST_PESA = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ADDRESS1 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ADDRESS2 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CITY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POST_BOX = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STD_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    S_T_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PHONE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EDU_QUAL = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AGE = table.Column<decimal>(type: "decimal(18,0)", nullable: true),
                    DOB = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CUST_SEX = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    HOUSENAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STATE_CODE = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    Cust_Type = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true)
                },
                constraints: table =>
                {
                    // As the clustered key, CUST_CODE orders the rows, so lookups by code go
                    // straight to the row. A sixth character in a code is rejected rather than
                    // cut.
                    table.PrimaryKey("PK_DORTATIX_CUST_PERSONAL", x => x.CUST_CODE);
                });

            // A small code table. DISPATCH_MODE_CODE, up to 5 characters, is the key, and the name
            // is optional, unbounded text. The schema puts no rule on STATUS values beyond their
            // one-character width.
            migrationBuilder.CreateTable(
                name: "DORTATIX_DISPATCH_MODES",
                columns: table => new
                {
                    DISPATCH_MODE_CODE = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: false),
                    DISPATCH_MODE_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true)
                },
                constraints: table =>
                {
                    // DISPATCH_MODE_CODE is unique through this key. The unique index on the same
                    // column later in Up repeats the rule, so both are kept up to date on each
                    // write.
                    table.PrimaryKey("PK_DORTATIX_DISPATCH_MODES", x => x.DISPATCH_MODE_CODE);
                });

            // The table holds a single required column of up to 15 characters, with no key or
            // index, so the same value can be inserted more than once. APM_ACTIVITY_HDR also has a
            // Govt_Borrow_Type column, but only 1 character wide, so a longer value from here does
            // not fit there.
            migrationBuilder.CreateTable(
                name: "DORTATIX_GOVT_BORROW_TYPE",
                columns: table => new
                {
                    Govt_Borrow_Type = table.Column<string>(type: "nvarchar(15)", maxLength: 15, nullable: false)
                },
                constraints: table =>
                {
                });

            // Each row pairs a one-character code with a name of up to 15 characters, and both are
            // required. There is no key or index, so one code may appear with two different names.
            // GOVT_SUB_TYPE in APM_ACTIVITY_HDR is also one character, the same width as
            // Govt_Sub_Type_Code.
            migrationBuilder.CreateTable(
                name: "DORTATIX_GOVT_SUB_TYPE",
                columns: table => new
                {
                    Govt_Sub_Type_Code = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: false),
                    Govt_Sub_Type_Name = table.Column<string>(type: "nvarchar(15)", maxLength: 15, nullable: false)
                },
                constraints: table =>
                {
                });

            // The column list and types repeat DORTATIX_INS_ADMIN_LOANCODE_ADDRESS, with only
            // LOA_CODE and ADDRESS_TYPE required. The unique index on that pair later in Up allows
            // one address per type per code in this table, separately from the other address
            // tables.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_LMT",
                columns: table => new
                {
                    LOA_CODE = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: false),
                    ADDRESS_TYPE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ADDRESS_LINE_ONE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ADDRESS_LINE_TWO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POST_OFFICE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CITY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    COUNTRY_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PIN_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CONTACT_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EMAIL_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EMP_TYPE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LEGAL_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WEBSITE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    VAT_REGNO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SERVICE_TAX_ID = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GSTIN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STATE = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // A link table between a 6-character LOA_CODE and a 12-character MRO_CODE, both
            // required. With no key, only the unique index over the pair later in Up stops a link
            // from being stored twice. One LOA_CODE can still link to many MRO_CODE values and the
            // reverse.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE_MRO",
                columns: table => new
                {
                    LOA_CODE = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: false),
                    MRO_CODE = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false)
                },
                constraints: table =>
                {
                });

            // Column types repeat DORTATIX_INS_ADMIN_LOA_CONTACT, except that the owner code is
            // MRO_CODE at 12 characters instead of LOA_CODE at 6. EFFECTIVE_FROM and EFFECTIVE_TO
            // are date values here too, so only the day is kept.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_MRO_CONTACT",
                columns: table => new
                {
                    MRO_CODE = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false),
                    CONTACT_HEAD = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: false),
                    CONTACT_DETAIL = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    EFFECTIVE_FROM = table.Column<DateTime>(type: "date", nullable: false),
                    EFFECTIVE_TO = table.Column<DateTime>(type: "date", nullable: true),
                    UPDATED_BY = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UPDATED_ON = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // This uses the same keyed-by-effective-date design as the LOA contact table.
                    // The MRO_CODE part is limited to 12 characters, the same length as
                    // DORTATIX_INS_ADMIN_MROCODE.MRO_CODE.
                    table.PrimaryKey("PK_DORTATIX_INS_ADMIN_MRO_CONTACT", x => new { x.MRO_CODE, x.CONTACT_HEAD, x.CONTACT_DETAIL, x.EFFECTIVE_FROM });
                });

            // Every column except MRO_TYPE and CIIL_YN is NOT NULL. An insert must therefore
            // supply ADDRESS, CITY, STATE_CODE, POSITION, TIN_NO, MRO_NAME, PIN_CODE,
            // PRODUCT_CODE, DIV_CODE, CR_BY, CR_DATE, SUBZONE and RSM_CODE, or it fails.
            // STATE_CODE has the same two-character width as DORTATIX_STATE.STATE_CODE, but no
            // foreign key ties the two.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_MROCODE",
                columns: table => new
                {
                    MRO_CODE = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false),
                    ADDRESS = table.Column<string>(type: "nvarchar(115)", maxLength: 115, nullable: false),
                    CITY = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    STATE_CODE = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    POSITION = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    TIN_NO = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    MRO_NAME = table.Column<string>(type: "nvarchar(max)", maxLength: 100, nullable: false),
                    PIN_CODE = table.Column<string>(type: "nvarchar(max)", maxLength: 15, nullable: false),
                    PRODUCT_CODE = table.Column<string>(type: "nvarchar(max)", maxLength: 8, nullable: false),
                    DIV_CODE = table.Column<string>(type: "nvarchar(max)", maxLength: 3, nullable: false),
                    CR_BY = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SUBZONE = table.Column<string>(type: "nvarchar(max)", maxLength: 9, nullable: false),
                    RSM_CODE = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: false),
                    MRO_TYPE = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    CIIL_YN = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // MRO_CODE is the key at 12 characters, the width also used in
                    // DORTATIX_INS_ADMIN_LOANCODE_MRO, DORTATIX_INS_ADMIN_MRO_CONTACT,
                    // DORTATIX_INS_ADMIN_ORG_MRO and DORTATIX_POL_MRO. OrganizationUnit declares
                    // MRO_CODE as nvarchar(20) and DORTATIX_LIMIT_CONFIG as nvarchar(max), so
                    // values there can be longer than this key accepts.
                    table.PrimaryKey("PK_DORTATIX_INS_ADMIN_MROCODE", x => x.MRO_CODE);
                });

            // Follows DORTATIX_INS_ADMIN_ORG_LOA with MRO_CODE as the owner. Each code has one row
            // of seventeen optional ADD_INFO columns, each capped at 255 characters.
            migrationBuilder.CreateTable(
                name: "DORTATIX_INS_ADMIN_ORG_MRO",
                columns: table => new
                {
                    MRO_CODE = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false),
                    ADD_INFO_01 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_02 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_03 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_04 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_05 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_06 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_07 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_08 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_09 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_10 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_11 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_12 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_13 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_14 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_15 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_16 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    ADD_INFO_17 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true)
                },
                constraints: table =>
                {
                    // The key on MRO_CODE limits each code to one row. It is clustered by SQL
                    // Server's default, so rows are stored in MRO_CODE order.
                    table.PrimaryKey("PK_DORTATIX_INS_ADMIN_ORG_MRO", x => x.MRO_CODE);
                });

            // Each row holds a required float LIMIT_LOWER and LIMIT_UPPER for one USER_CODE under
            // one HEAD_OF_LIMIT. The unique index later in Up over HEAD_OF_LIMIT and USER_CODE
            // allows one row per user per head, so changing the values means updating that row.
            // The schema does not compare the two bounds, so they are stored as given.
            // ACC_HEAD_CODE, LOA_CODE and MRO_CODE are optional, unbounded text.
            migrationBuilder.CreateTable(
                name: "DORTATIX_LIMIT_CONFIG",
                columns: table => new
                {
                    USER_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    HEAD_OF_LIMIT = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    LIMIT_LOWER = table.Column<double>(type: "float", nullable: false),
                    LIMIT_UPPER = table.Column<double>(type: "float", nullable: false),
                    ACC_HEAD_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LOA_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    MRO_CODE = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // The column limits repeat DORTATIX_CUST_COMPANY_ADDRESS, but there is no owner code
            // column, no key and no index. Nothing tells two rows apart except their values, and
            // identical rows are all stored. ADDRESS_TYPE, ADDRESS_LINE_ONE, CITY, COUNTRY_ID and
            // PIN_CODE are required.
            migrationBuilder.CreateTable(
                name: "DORTATIX_MOU_QUOT_ADDRESS",
                columns: table => new
                {
                    ADDRESS_TYPE = table.Column<string>(type: "nvarchar(7)", maxLength: 7, nullable: false),
                    ADDRESS_LINE_ONE = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                    ADDRESS_LINE_TWO = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                    POST_OFFICE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    CITY = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    COUNTRY_ID = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    PIN_CODE = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    CONTACT_NO = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    EMAIL_ID = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    EMP_TYPE = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    LEGAL_NAME = table.Column<string>(type: "nvarchar(200)", nullable: true),
                    WEBSITE = table.Column<string>(type: "nvarchar(50)", nullable: true),
                    VAT_REGNO = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    SERVICE_TAX_ID = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    GSTIN = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    STATE = table.Column<string>(type: "nvarchar(20)", nullable: true)
                },
                constraints: table =>
                {
                });

            // CODE is a 3-character key, and NAME is a required text of up to 25 characters. TYPE,
            // STATUS and the 4-character MIGRATED_BRANCH_OFFCODE are optional.
            migrationBuilder.CreateTable(
                name: "DORTATIX_PLACE_INSTALLATION",
                columns: table => new
                {
                    CODE = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    NAME = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: false),
                    TYPE = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    MIGRATED_BRANCH_OFFCODE = table.Column<string>(type: "nvarchar(4)", maxLength: 4, nullable: true)
                },
                constraints: table =>
                {
                    // The key on CODE allows one row per code. The unique index on CODE later in
                    // Up repeats that rule for this table only.
                    table.PrimaryKey("PK_DORTATIX_PLACE_INSTALLATION", x => x.CODE);
                });

            // The table holds only MRO_CODE, 12 characters and required. With no key, the unique
            // index later in Up makes it a set of distinct codes, and inserting a code already
            // present fails.
            migrationBuilder.CreateTable(
                name: "DORTATIX_POL_MRO",
                columns: table => new
                {
                    MRO_CODE = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false)
                },
                constraints: table =>
                {
                });

            // A code table keyed by a 20-character POLICY_CLOSURE_REASON_CODE, the same width as
            // POL_CLOSE_REASON_CODE in APM_ACTIVITY_HDR. NORMAL_TERMINATION is a nullable int, and
            // STATUS allows up to 5 characters. The description is nvarchar(450) rather than max,
            // so it could be an index key, though Up builds no index on it.
            migrationBuilder.CreateTable(
                name: "DORTATIX_POLICY_CLOSURE_REASON",
                columns: table => new
                {
                    POLICY_CLOSURE_REASON_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    POLICY_CLOSURE_REASON_DESC = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    NORMAL_TERMINATION = table.Column<int>(type: "int", nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true)
                },
                constraints: table =>
                {
                    // The key makes POLICY_CLOSURE_REASON_CODE unique and non-null. The unique
                    // index on the same column later in Up checks the same rule again on every
                    // write.
                    table.PrimaryKey("PK_DORTATIX_POLICY_CLOSURE_REASON", x => x.POLICY_CLOSURE_REASON_CODE);
                });

            // Keyed by a 3-character code, which matches the nvarchar(3) RECESS_REASON_TYPE column
            // of APM_ACTIVITY_HDR. ALLOWENT is a nullable int. STATUS here is one character,
            // narrower than the 5 characters allowed for STATUS in DORTATIX_POLICY_CLOSURE_REASON.
            migrationBuilder.CreateTable(
                name: "DORTATIX_RECESS_REASON_TYPE",
                columns: table => new
                {
                    RECESS_REASON_TYPE_CODE = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    RECESS_REASON_TYPE_DESC = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ALLOWENT = table.Column<int>(type: "int", nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true)
                },
                constraints: table =>
                {
                    // The key allows one row per RECESS_REASON_TYPE_CODE. The unique index later
                    // in Up covers the same column.
                    table.PrimaryKey("PK_DORTATIX_RECESS_REASON_TYPE", x => x.RECESS_REASON_TYPE_CODE);
                });

            // STATE_CODE is a two-character key, and STATE_NAME is required at up to 50
            // characters. GST_STATECODE is a nullable int, the same type as GST_INS_STATECODE in
            // DORTATIX_INS_ADMIN_LOANCODE, so the two compare without conversion.
            migrationBuilder.CreateTable(
                name: "DORTATIX_STATE",
                columns: table => new
                {
                    STATE_CODE = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    STATE_NAME = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    GST_STATECODE = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    // As the clustered key, STATE_CODE is unique and orders the rows. A
                    // three-character code is rejected rather than cut.
                    table.PrimaryKey("PK_DORTATIX_STATE", x => x.STATE_CODE);
                });

            // Links USER_CODE to SMU_CODE, both nvarchar(450) and required. The unique index on
            // the pair later in Up allows each link once. SMU_CODE here is wider than
            // SMU_CODES.SMU_CODE (40 characters) and APM_ACTIVITY_HDR.SMU_CODE (30), so a value
            // stored here can exceed what those columns accept.
            migrationBuilder.CreateTable(
                name: "DORTATIX_USER_SMU_MAPPING",
                columns: table => new
                {
                    USER_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    SMU_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false)
                },
                constraints: table =>
                {
                });

            // ZONE_CODE is 3 characters and ZONE_NAME 25, and both are required.
            // APM_ACTIVITY_HDR.ZONE_CODE allows 10 characters, so a value longer than 3 from there
            // does not fit here.
            migrationBuilder.CreateTable(
                name: "DORTATIX_ZONE",
                columns: table => new
                {
                    ZONE_CODE = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    ZONE_NAME = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: false)
                },
                constraints: table =>
                {
                    // The key on ZONE_CODE allows one row per zone. The unique index later in Up
                    // covers the same column.
                    table.PrimaryKey("PK_DORTATIX_ZONE", x => x.ZONE_CODE);
                });

            // Code (20 characters), Description (100) and Value (50) are required, while dataType
            // is optional, unbounded text. There is no key, and the unique index on Code later in
            // Up allows one row per Code across all dataType values. So the same Code cannot be
            // stored again under another dataType.
            migrationBuilder.CreateTable(
                name: "LookupValue",
                columns: table => new
                {
                    Code = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    dataType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Value = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                });

            // ORG_UNIT is decimal(5,0), so it holds whole numbers from -99999 to 99999, and 100000
            // does not fit. Besides the key, ORG_NAME, ORG_TYPE, ORG_IS, ORG_ADDR1, CR_USER and
            // CR_DATE are required. Several text columns are short: EMAIL_ADDRESS holds only 15
            // characters and ORG_NAME 30. This table must exist before ORGANIZATION, whose foreign
            // key refers to ORG_UNIT.
            migrationBuilder.CreateTable(
                name: "OrganizationUnit",
                columns: table => new
                {
                    ORG_HEAD = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    ORG_UNIT = table.Column<decimal>(type: "decimal(5,0)", nullable: false),
                    ORG_NAME = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    ORG_NAME_BR = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    ORG_TYPE = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: false),
                    ORG_IS = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: false),
                    ORG_ADDR1 = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    ORG_ADDR2 = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    ORG_ADDR3 = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    ORG_ADDR4 = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    ORG_BLOCK_YN_FROM = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    ORG_BLOCK_YN_TO = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    ORG_UNIT_AGENT = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    IRDA_TYPE = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    BRH_LVL = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    OWNER_CODE = table.Column<string>(type: "nvarchar(15)", maxLength: 15, nullable: true),
                    COLLECT_MEDIUM = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    COLLECT_ACC_NO = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    COLLECT_ACC_NM = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    OVERRIDE_CODE = table.Column<decimal>(type: "decimal(10,0)", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: false),
                    BLOCK_PREMIUM = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    BUSS_DIV = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    MIN_COMM = table.Column<double>(type: "float", nullable: true),
                    BANK_BRCODE = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    TPA_FLAG = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    IRDA_REG_YN = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    BANK_NAME = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    BANK_ADDRESS = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    EMAIL_ADDRESS = table.Column<string>(type: "nvarchar(15)", maxLength: 15, nullable: true),
                    ORG_AGR_TYPE = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    UP_123 = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DIVISION = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    MRO_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    LOA_CODE = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    CRM_FLAG = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    IRDA_REF_NO = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    UIN_REF_NO = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    ORG_LOGO = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    DIRECT_POS_LOG = table.Column<string>(type: "nvarchar(15)", maxLength: 15, nullable: true),
                    DIRECT_BANK_NAME = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DIRECT_BANK_ADDRESS = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    DIRECT_ACCOUNT_NO = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    DIST_COUNT = table.Column<decimal>(type: "decimal(18,0)", nullable: true)
                },
                constraints: table =>
                {
                    // A foreign key in SQL Server must point at a primary key or unique constraint
                    // of matching type. ORG_UNIT being the key, decimal(5,0) on both sides, is
                    // what lets ORGANIZATION.ORG_UNIT reference it. REGION_OFFICE.ORG_UNIT is
                    // decimal(18,0) and is not linked.
                    table.PrimaryKey("PK_OrganizationUnit", x => x.ORG_UNIT);
                });

            // This has the same columns as DORTATIX_PLACE_INSTALLATION but no primary key. Its codes
            // are kept unique only by the index below.
            migrationBuilder.CreateTable(
                name: "OSRCM_PLACE_INSTALLATION",
                columns: table => new
                {
                    CODE = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    NAME = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: false),
                    TYPE = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true),
                    MIGRATED_BRANCH_OFFCODE = table.Column<string>(type: "nvarchar(4)", maxLength: 4, nullable: true)
                },
                constraints: table =>
                {
                });

            // This matches the layout of DORTATIX_POLICY_CLOSURE_REASON but has no key, only the
            // unique index below.
            migrationBuilder.CreateTable(
                name: "OSRCM_POLICY_CLOSURE_REASON",
                columns: table => new
                {
                    POLICY_CLOSURE_REASON_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    POLICY_CLOSURE_REASON_DESC = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    NORMAL_TERMINATION = table.Column<int>(type: "int", nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: true)
                },
                constraints: table =>
                {
                });

            // The table has two required nvarchar(450) columns and nothing else. The unique index
            // over both later in Up makes each pair a distinct entry, while either value alone may
            // repeat.
            migrationBuilder.CreateTable(
                name: "PMA_PM_OTHER_DETAILS_TYPE_ID",
                columns: table => new
                {
                    OTHER_DETAILS = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    PM_ID_TYPE = table.Column<string>(type: "nvarchar(450)", nullable: false)
                },
                constraints: table =>
                {
                });

            // Three required nvarchar(450) columns with no key and no index, so the same
            // POLICY_NO, POLICY_SUB_NO and ORG_ID combination can be stored more than once. ORG_ID
            // here is text, unlike the decimal(18,0) ORG_ID of ORGANIZATION, so joining the two
            // needs a conversion such as CAST.
            migrationBuilder.CreateTable(
                name: "PMA_PM_PREMISES",
                columns: table => new
                {
                    POLICY_NO = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    POLICY_SUB_NO = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ORG_ID = table.Column<string>(type: "nvarchar(450)", nullable: false)
                },
                constraints: table =>
                {
                });

            // Id is an identity column with seed 1 and step 1, so the server assigns 1, 2, 3 and
            // so on. An insert that names Id fails unless IDENTITY_INSERT is on. Values used by
            // failed inserts are not reused, so gaps can appear. UserId is a required
            // nvarchar(450) with no index or foreign key here. Token, Expires and IsRevoked must
            // be given, and ReplacedByToken may be NULL.
            migrationBuilder.CreateTable(
                name: "RefreshTokens",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Token = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Expires = table.Column<DateTime>(type: "datetime2", nullable: false),
                    IsRevoked = table.Column<bool>(type: "bit", nullable: false),
                    ReplacedByToken = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The key is on the generated Id, so two rows may carry the same Token or
                    // UserId. Only Id is unique.
                    table.PrimaryKey("PK_RefreshTokens", x => x.Id);
                });

            // RO and ORG_HEAD are required 3-character codes, and ORG_UNIT is an optional
            // decimal(18,0). There is no key, and the unique index on RO later in Up keeps one row
            // per RO. ORG_UNIT here is wider than OrganizationUnit.ORG_UNIT, which is
            // decimal(5,0), and no foreign key links them.
            migrationBuilder.CreateTable(
                name: "REGION_OFFICE",
                columns: table => new
                {
                    RO = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    ORG_HEAD = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    ORG_UNIT = table.Column<decimal>(type: "decimal(18,0)", nullable: true)
                },
                constraints: table =>
                {
                });

            // This table has the same columns as DORTATIX_HO_CURRENT_INSURER_DET. It has no key or
            // index, so nothing limits the number of rows per ORG_ID/ACT_CODE.
            migrationBuilder.CreateTable(
                name: "RETAIL_ACT_CURRENT_INSURANCE",
                columns: table => new
                {
                    ORG_ID = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    ACT_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    COMPANY_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ADDRESS = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CUST_NAME = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PPL_EXISTING_YN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POLICY_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    POLICY_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CASH_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CASH_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PROPOSAL_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    HI_SUM_IN_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AUCTION_ISSUE_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AUCTION_YN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PREMIUM_AMT = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    PREMIUM_TYPE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CASH_AMOUNT = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CASH_SCROLL_NO = table.Column<string>(type: "nvarchar(10)", nullable: true),
                    CASH_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CURRENT_INSURER_EMAIL = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                });

            // This has the same column set as DORTATIX_HO_CURRENT_INSURER_DET_MOVEMENT. It is keyless
            // and relies on the unique index below to reject duplicates. INTERIM_DAYS and
            // CASH_INTRIM_RATIO are decimal(18,2), so a value such as 0.125 is stored rounded to
            // two places.
            migrationBuilder.CreateTable(
                name: "RETAIL_ACT_CURRENT_INSURANCE_MOVEMENT",
                columns: table => new
                {
                    ORG_ID = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    ACT_CODE = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    CASH_SERIAL_NO = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    MOVEMENT_CODE = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    CASH_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CASH_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    INTERIM_CASH_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    INTERIM_CASH_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    INTERIM_DAYS = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CASH_INTRIM_RATIO = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    CHQ_ISSUE_DT = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UPDATE_TYPE = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TREASURY_CHALLAN_NO = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CR_USER = table.Column<string>(type: "nvarchar(30)", nullable: true),
                    CR_DATE = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CashAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    JV_No = table.Column<string>(type: "nvarchar(20)", nullable: true),
                    JV_Dt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Movement_Remarks = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PAY_AGENT_CODE = table.Column<string>(type: "nvarchar(5)", nullable: true)
                },
                constraints: table =>
                {
                });

            // Every column, SMU_CODE included, is nullable, and the table has no key or index.
            // Rows without a code and rows repeating a code are both accepted. CONTACT_NUMBER
            // holds 10 characters and EMAIL_ADDRESS 30, and longer values fail the insert.
            migrationBuilder.CreateTable(
                name: "SMU_CODES",
                columns: table => new
                {
                    SMU_CODE = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    SMU_NAME = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    COLLECTED_YN = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true),
                    SMU_FULL_NAME = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                    SECTION_HEAD = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    DESIGNATION_OF_HEAD = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    CONTACT_NUMBER = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    EMAIL_ADDRESS = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true)
                },
                constraints: table =>
                {
                });

            // MASTER_CODE_1, MASTER_CODE_2, NAME (5 characters) and EFFECTIVE_FROM are required.
            // The unique index later in Up covers only the two master codes, so each pair can have
            // one row in total. A new EFFECTIVE_FROM for the same pair has to replace that row
            // rather than add one. These dates are datetime2 and keep a time of day, unlike the
            // date-typed ones in the contact tables.
            migrationBuilder.CreateTable(
                name: "VALIDATION_FIELDS",
                columns: table => new
                {
                    MASTER_CODE_1 = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    MASTER_CODE_2 = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    NAME = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: false),
                    EFFECTIVE_FROM = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EFFECTIVE_TO = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                });

            // ID is an identity on decimal(18,0), which SQL Server allows because the scale is 0.
            // The server numbers rows 1, 2, 3, and inserts must leave ID out. ID is not declared
            // as a key, and CNG_CODE, though required, has no index, so two rows can share a
            // CNG_CODE with different IDs.
            migrationBuilder.CreateTable(
                name: "VEHICLE_CNG",
                columns: table => new
                {
                    ID = table.Column<decimal>(type: "decimal(18,0)", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CNG_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    CNG_DESC = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true)
                },
                constraints: table =>
                {
                });

            // COLOUR_CODE is required and up to 20 characters. The table has no key or index, so
            // codes are not unique at the database level. STATUS is a single optional character.
            migrationBuilder.CreateTable(
                name: "VEHICLE_COLOURCODE",
                columns: table => new
                {
                    COLOUR_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    COLOUR_NAME = table.Column<string>(type: "nvarchar(max)", maxLength: 100, nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true)
                },
                constraints: table =>
                {
                });

            // The layout repeats VEHICLE_HP: a required 20-character code, an optional description
            // and a one-character STATUS. There is no key or index, so repeated DRIVER_CODE values
            // are stored.
            migrationBuilder.CreateTable(
                name: "VEHICLE_DRIVER_MASTER",
                columns: table => new
                {
                    DRIVER_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    DRIVER_DESC = table.Column<string>(type: "nvarchar(max)", maxLength: 700, nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true)
                },
                constraints: table =>
                {
                });

            // HP_CODE is the required 20-character code. As there is no key or index, the same
            // HP_CODE may appear in several rows with different descriptions.
            migrationBuilder.CreateTable(
                name: "VEHICLE_HP",
                columns: table => new
                {
                    HP_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    HP_DESC = table.Column<string>(type: "nvarchar(max)", maxLength: 700, nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true)
                },
                constraints: table =>
                {
                });

            // Each row holds MAKE_CODE, USAGE_CODE, CC_CODE and GVW_CODE under a 20-character
            // COMBI_CODE key, and all four are nullable. The first three are foreign keys. SQL
            // Server does not check a foreign key column that is NULL, so a row may leave any of
            // them empty. GVW_CODE has no foreign key and accepts any value up to 10 characters.
            migrationBuilder.CreateTable(
                name: "VEHICLE_COMBI",
                columns: table => new
                {
                    COMBI_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    MAKE_CODE = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    USAGE_CODE = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    CC_CODE = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    GVW_CODE = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    STATUS = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: true)
                },
                constraints: table =>
                {
                    // The key on COMBI_CODE makes each combination code unique. It is clustered by
                    // default, so rows are ordered by COMBI_CODE.
                    table.PrimaryKey("PK_VEHICLE_COMBI", x => x.COMBI_CODE);
                    // When not NULL, CC_CODE must match an existing VEHICLE_CC.CC_CODE. That table
                    // must exist before this statement runs, with CC_CODE as an nvarchar(20) key
                    // or unique column, or creating VEHICLE_COMBI fails. With Restrict, deleting a
                    // VEHICLE_CC row that a combination still references is refused.
                    table.ForeignKey(
                        name: "FK_VEHICLE_COMBI_VEHICLE_CC_CODE",
                        column: x => x.CC_CODE,
                        principalTable: "VEHICLE_CC",
                        principalColumn: "CC_CODE",
                        onDelete: ReferentialAction.Restrict);
                    // MAKE_CODE, nvarchar(30), refers to the MAKE_CODE column of VEHICLE_MRO,
                    // which must already exist as a key or unique column of the same type.
                    // Restrict blocks deleting a referenced VEHICLE_MRO row, so the combinations
                    // that use it have to be changed or removed first.
                    table.ForeignKey(
                        name: "FK_VEHICLE_COMBI_VEHICLE_MAKE_CODE",
                        column: x => x.MAKE_CODE,
                        principalTable: "VEHICLE_MRO",
                        principalColumn: "MAKE_CODE",
                        onDelete: ReferentialAction.Restrict);
                    // USAGE_CODE, nvarchar(10), refers to VEHICLE_USAGE.USAGE_CODE. None of the
                    // three foreign keys declares an update action, so changing a principal code
                    // that a combination still uses is refused, just as deleting it is.
                    table.ForeignKey(
                        name: "FK_VEHICLE_COMBI_VEHICLE_USAGE_CODE",
                        column: x => x.USAGE_CODE,
                        principalTable: "VEHICLE_USAGE",
                        principalColumn: "USAGE_CODE",
                        onDelete: ReferentialAction.Restrict);
                });

            // The key is ORG_ID, a decimal(18,0). RO is an optional 3-character code, the same
            // width as REGION_OFFICE.RO, but no foreign key links them. ORG_UNIT is optional and,
            // when set, must name an existing OrganizationUnit row. That needs OrganizationUnit to
            // exist first, which placing this table last in Up ensures.
            migrationBuilder.CreateTable(
                name: "ORGANIZATION",
                columns: table => new
                {
                    ORG_ID = table.Column<decimal>(type: "decimal(18,0)", nullable: false),
                    RO = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    ORG_UNIT = table.Column<decimal>(type: "decimal(5,0)", nullable: true)
                },
                constraints: table =>
                {
                    // ORG_ID is unique and non-null through this key. Other tables here also use
                    // ORG_ID, but none of them refers to this key.
                    table.PrimaryKey("PK_ORGANIZATION", x => x.ORG_ID);
                    // With Restrict, deleting an OrganizationUnit row fails while an ORGANIZATION
                    // row uses its ORG_UNIT. Rows with a NULL ORG_UNIT are not checked and do not
                    // block such deletes. Because of this dependency, Down drops ORGANIZATION
                    // before OrganizationUnit.
                    table.ForeignKey(
                        name: "FK_ORGANIZATION_OrganizationUnit_ORG_UNIT",
                        column: x => x.ORG_UNIT,
                        principalTable: "OrganizationUnit",
                        principalColumn: "ORG_UNIT",
                        onDelete: ReferentialAction.Restrict);
                });

            // Makes each combination of ACT_CODE, ORG_ID, CASH_SERIAL_NO and MOVEMENT_CODE occur
            // once in this keyless table. ACT_CODE leads, so the index also serves lookups by
            // ACT_CODE alone or by ACT_CODE with ORG_ID, but not seeks by ORG_ID alone. ACT_CODE
            // can be a key column because it is nvarchar(450), not max.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_HO_CURRENT_INSURER_DET_MOVEMENT_ACT_CODE_ORG_ID_CASH_SERIAL_NO_MOVEMENT_CODE",
                table: "DORTATIX_HO_CURRENT_INSURER_DET_MOVEMENT",
                columns: new[] { "ACT_CODE", "ORG_ID", "CASH_SERIAL_NO", "MOVEMENT_CODE" },
                unique: true);

            // Allows one DORTATIX_INS_ADMIN_LOANCODE row per LOA_CODE. A SQL Server unique index
            // admits only one NULL, but LOA_CODE is NOT NULL, so that rule never applies here.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_INS_ADMIN_LOANCODE_LOA_CODE",
                table: "DORTATIX_INS_ADMIN_LOANCODE",
                column: "LOA_CODE",
                unique: true);

            // A second address with the same LOA_CODE and ADDRESS_TYPE fails, so changing an
            // address means updating the row. LOA_CODE leads, so all addresses of one code can be
            // found with a seek.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_LOA_CODE_ADDRESS_TYPE",
                table: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS",
                columns: new[] { "LOA_CODE", "ADDRESS_TYPE" },
                unique: true);

            // This index belongs to the _SUB table alone. The same LOA_CODE and ADDRESS_TYPE can
            // therefore appear once here and once in DORTATIX_INS_ADMIN_LOANCODE_ADDRESS.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_SUB_LOA_CODE_ADDRESS_TYPE",
                table: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_SUB",
                columns: new[] { "LOA_CODE", "ADDRESS_TYPE" },
                unique: true);

            // With LOA_CODE first, finding all IROB numbers for one code uses this index directly.
            // A search by IROB_NUMBER alone cannot seek on it.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_IROB_MAP_LOA_CODE_IROB_NUMBER",
                table: "DORTATIX_IROB_MAP",
                columns: new[] { "LOA_CODE", "IROB_NUMBER" },
                unique: true);

            // Gives DORTATIX_IROB_MAP_HDR at most one row per IROB_NUMBER. An insert that repeats
            // a number fails with a duplicate key error.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_IROB_MAP_HDR_IROB_NUMBER",
                table: "DORTATIX_IROB_MAP_HDR",
                column: "IROB_NUMBER",
                unique: true);

            // The table has no key, so this is the only rule that keeps Misc_ID values distinct.
            // Each insert with an existing Misc_ID fails.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_Misc_ACHead_Misc_ID",
                table: "DORTATIX_Misc_ACHead",
                column: "Misc_ID",
                unique: true);

            // Insu_cd is already the primary key, so this adds a second unique structure over the
            // same column. A duplicate Insu_cd is rejected either way.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_CURRENT_INSURER_Insu_cd",
                table: "DORTATIX_CURRENT_INSURER",
                column: "Insu_cd",
                unique: true);

            // CUST_CODE is already the primary key of DORTATIX_CUST_COMPANY. This index repeats
            // that rule and is updated on every insert, so it costs extra work on each write.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_CUST_COMPANY_CUST_CODE",
                table: "DORTATIX_CUST_COMPANY",
                column: "CUST_CODE",
                unique: true);

            // Covers the same two columns as the composite key of DORTATIX_CUST_COMPANY_ADDRESS. A
            // duplicate pair fails on whichever of the two is checked first.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_CUST_COMPANY_ADDRESS_CUST_CODE_ADDRESS_TYPE",
                table: "DORTATIX_CUST_COMPANY_ADDRESS",
                columns: new[] { "CUST_CODE", "ADDRESS_TYPE" },
                unique: true);

            // Repeats the composite key rule of DORTATIX_CUST_COMPANY_ADDRESS_SUB. It applies only
            // within that table.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_CUST_COMPANY_ADDRESS_SUB_CUST_CODE_ADDRESS_TYPE",
                table: "DORTATIX_CUST_COMPANY_ADDRESS_SUB",
                columns: new[] { "CUST_CODE", "ADDRESS_TYPE" },
                unique: true);

            // This index is on the primary key column of DORTATIX_CUST_PERSONAL.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_CUST_PERSONAL_CUST_CODE",
                table: "DORTATIX_CUST_PERSONAL",
                column: "CUST_CODE",
                unique: true);

            // DISPATCH_MODE_CODE is already the key, so this index holds the same rule a second
            // time for the same table.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_DISPATCH_MODES_DISPATCH_MODE_CODE",
                table: "DORTATIX_DISPATCH_MODES",
                column: "DISPATCH_MODE_CODE",
                unique: true);

            // Allows one DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_LMT row per LOA_CODE and
            // ADDRESS_TYPE. The table has no key, so this index is the only thing that rejects a
            // repeated pair.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_LMT_LOA_CODE_ADDRESS_TYPE",
                table: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_LMT",
                columns: new[] { "LOA_CODE", "ADDRESS_TYPE" },
                unique: true);

            // Stops a LOA_CODE and MRO_CODE link from being stored twice. LOA_CODE first means the
            // links of one LOA_CODE are found by a seek.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_INS_ADMIN_LOANCODE_MRO_LOA_CODE_MRO_CODE",
                table: "DORTATIX_INS_ADMIN_LOANCODE_MRO",
                columns: new[] { "LOA_CODE", "MRO_CODE" },
                unique: true);

            // Has the same four columns in the same order as the composite primary key of
            // DORTATIX_INS_ADMIN_MRO_CONTACT. The rule it enforces is the one that key already
            // holds.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_INS_ADMIN_MRO_CONTACT_MRO_CODE_CONTACT_HEAD_CONTACT_DETAIL_EFFECTIVE_FROM",
                table: "DORTATIX_INS_ADMIN_MRO_CONTACT",
                columns: new[] { "MRO_CODE", "CONTACT_HEAD", "CONTACT_DETAIL", "EFFECTIVE_FROM" },
                unique: true);

            // MRO_CODE is already the key of DORTATIX_INS_ADMIN_MROCODE. This second unique
            // structure over it is kept up to date on every write.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_INS_ADMIN_MROCODE_MRO_CODE",
                table: "DORTATIX_INS_ADMIN_MROCODE",
                column: "MRO_CODE",
                unique: true);

            // HEAD_OF_LIMIT leads, so all users' limits under one head can be found with a seek. A
            // lookup of one user's limits by USER_CODE alone cannot seek on this index. An insert
            // that repeats the pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_LIMIT_CONFIG_HEAD_OF_LIMIT_USER_CODE",
                table: "DORTATIX_LIMIT_CONFIG",
                columns: new[] { "HEAD_OF_LIMIT", "USER_CODE" },
                unique: true);

            // CODE is already the primary key of DORTATIX_PLACE_INSTALLATION. This index repeats
            // its uniqueness rule.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_PLACE_INSTALLATION_CODE",
                table: "DORTATIX_PLACE_INSTALLATION",
                column: "CODE",
                unique: true);

            // Makes DORTATIX_POL_MRO a list of distinct MRO_CODE values. A second insert of the
            // same code fails.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_POL_MRO_MRO_CODE",
                table: "DORTATIX_POL_MRO",
                column: "MRO_CODE",
                unique: true);

            // Repeats the uniqueness of the primary key column POLICY_CLOSURE_REASON_CODE in
            // DORTATIX_POLICY_CLOSURE_REASON.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_POLICY_CLOSURE_REASON_POLICY_CLOSURE_REASON_CODE",
                table: "DORTATIX_POLICY_CLOSURE_REASON",
                column: "POLICY_CLOSURE_REASON_CODE",
                unique: true);

            // Repeats the uniqueness of the primary key column RECESS_REASON_TYPE_CODE in
            // DORTATIX_RECESS_REASON_TYPE.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_RECESS_REASON_TYPE_RECESS_REASON_TYPE_CODE",
                table: "DORTATIX_RECESS_REASON_TYPE",
                column: "RECESS_REASON_TYPE_CODE",
                unique: true);

            // USER_CODE first lets all SMU codes of one user be found with a seek. A repeated
            // USER_CODE and SMU_CODE pair fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_USER_SMU_MAPPING_USER_CODE_SMU_CODE",
                table: "DORTATIX_USER_SMU_MAPPING",
                columns: new[] { "USER_CODE", "SMU_CODE" },
                unique: true);

            // ZONE_CODE is already the primary key of DORTATIX_ZONE. This index repeats that rule.
            migrationBuilder.CreateIndex(
                name: "IX_DORTATIX_ZONE_ZONE_CODE",
                table: "DORTATIX_ZONE",
                column: "ZONE_CODE",
                unique: true);

            // Makes Code unique across the whole LookupValue table, whatever its dataType. Code is
            // NOT NULL, so the one-NULL rule of unique indexes never applies.
            migrationBuilder.CreateIndex(
                name: "IX_LookupValue_Code",
                table: "LookupValue",
                column: "Code",
                unique: true);

            // Works apart from DORTATIX_PLACE_INSTALLATION's key, so the same CODE can be present
            // in both tables.
            migrationBuilder.CreateIndex(
                name: "IX_OSRCM_PLACE_INSTALLATION_CODE",
                table: "OSRCM_PLACE_INSTALLATION",
                column: "CODE",
                unique: true);

            // Works only within OSRCM_POLICY_CLOSURE_REASON. A code may be present here and in
            // DORTATIX_POLICY_CLOSURE_REASON at once.
            migrationBuilder.CreateIndex(
                name: "IX_OSRCM_POLICY_CLOSURE_REASON_POLICY_CLOSURE_REASON_CODE",
                table: "OSRCM_POLICY_CLOSURE_REASON",
                column: "POLICY_CLOSURE_REASON_CODE",
                unique: true);

            // Makes each pair of OTHER_DETAILS and PM_ID_TYPE distinct. OTHER_DETAILS leads, so
            // lookups by OTHER_DETAILS alone can seek.
            migrationBuilder.CreateIndex(
                name: "IX_PMA_PM_OTHER_DETAILS_TYPE_ID_OTHER_DETAILS_PM_ID_TYPE",
                table: "PMA_PM_OTHER_DETAILS_TYPE_ID",
                columns: new[] { "OTHER_DETAILS", "PM_ID_TYPE" },
                unique: true);

            // Allows one REGION_OFFICE row per RO. ORG_HEAD and ORG_UNIT are not covered, so many
            // offices may share them.
            migrationBuilder.CreateIndex(
                name: "IX_REGION_OFFICE_RO",
                table: "REGION_OFFICE",
                column: "RO",
                unique: true);

            // Uses the same four columns in the same order as the index on
            // DORTATIX_HO_CURRENT_INSURER_DET_MOVEMENT. It checks only this table, so identical
            // movement rows can exist once in each table.
            migrationBuilder.CreateIndex(
                name: "IX_RETAIL_ACT_CURRENT_INSURANCE_MOVEMENT_ACT_CODE_ORG_ID_CASH_SERIAL_NO_MOVEMENT_CODE",
                table: "RETAIL_ACT_CURRENT_INSURANCE_MOVEMENT",
                columns: new[] { "ACT_CODE", "ORG_ID", "CASH_SERIAL_NO", "MOVEMENT_CODE" },
                unique: true);

            // Covers only MASTER_CODE_1 and MASTER_CODE_2, not NAME or the effective dates. So
            // each pair of master codes has a single row no matter its dates.
            migrationBuilder.CreateIndex(
                name: "IX_VALIDATION_FIELDS_MASTER_CODE_1_MASTER_CODE_2",
                table: "VALIDATION_FIELDS",
                columns: new[] { "MASTER_CODE_1", "MASTER_CODE_2" },
                unique: true);

            // Not unique, because many combinations can share a CC_CODE. SQL Server does not index
            // foreign key columns by itself. This index lets the Restrict check on deleting a
            // VEHICLE_CC row find referencing rows without scanning VEHICLE_COMBI.
            migrationBuilder.CreateIndex(
                name: "IX_VEHICLE_COMBI_CC_CODE",
                table: "VEHICLE_COMBI",
                column: "CC_CODE");

            // Serves the MAKE_CODE foreign key to VEHICLE_MRO in the same way. A delete of a
            // VEHICLE_MRO row seeks here for rows that still use its code.
            migrationBuilder.CreateIndex(
                name: "IX_VEHICLE_COMBI_MAKE_CODE",
                table: "VEHICLE_COMBI",
                column: "MAKE_CODE");

            // Indexes USAGE_CODE so the Restrict check on VEHICLE_USAGE deletes, and queries
            // filtering combinations by usage, can seek instead of scan.
            migrationBuilder.CreateIndex(
                name: "IX_VEHICLE_COMBI_USAGE_CODE",
                table: "VEHICLE_COMBI",
                column: "USAGE_CODE");

            // Non-unique, since many organizations may share one ORG_UNIT. It lets a delete from
            // OrganizationUnit check ORGANIZATION for referencing rows without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_ORGANIZATION_ORG_UNIT",
                table: "ORGANIZATION",
                column: "ORG_UNIT");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops tables one at a time. Each table's indexes and its key and foreign key
            // constraints go with it, so Down needs no DropIndex or DropForeignKey calls.
            migrationBuilder.DropTable(
                name: "APM_ACTIVITY_HDR");

            // EF writes each DropTable as a plain DROP TABLE, which fails when the table is
            // absent. So Down must run against a database that has the tables it names.
            migrationBuilder.DropTable(
                name: "APPLICATION_USER");

            // Dropping AspNetRoles removes PK_AspNetRoles along with the rows. No table here has a
            // foreign key to it, so its place in the order does not matter.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            // AspNetUsers has no foreign keys from the tables in this migration, RefreshTokens
            // included, so it can be dropped at any point in Down.
            migrationBuilder.DropTable(
                name: "AspNetUsers");

            migrationBuilder.DropTable(
                name: "DORTATIX_BND_ACCOUNT_HEAD_TYPE");

            migrationBuilder.DropTable(
                name: "DORTATIX_HO_CURRENT_INSURER_DET");

            // Dropping this keyless table also drops its four-column unique index, the only rule
            // that kept its rows distinct.
            migrationBuilder.DropTable(
                name: "DORTATIX_HO_CURRENT_INSURER_DET_MOVEMENT");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_LOA_CONTACT");

            // DORTATIX_INS_ADMIN_LOANCODE has no foreign keys pointing at it, so it can go before
            // its address tables.
            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_SUB");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_ORG_LOA");

            migrationBuilder.DropTable(
                name: "DORTATIX_IROB_MAP");

            migrationBuilder.DropTable(
                name: "DORTATIX_IROB_MAP_HDR");

            migrationBuilder.DropTable(
                name: "DORTATIX_Misc_ACHead");

            migrationBuilder.DropTable(
                name: "DORTATIX_CURRENT_INSURER");

            migrationBuilder.DropTable(
                name: "DORTATIX_CUST_COMPANY");

            migrationBuilder.DropTable(
                name: "DORTATIX_CUST_COMPANY_ADDRESS");

            migrationBuilder.DropTable(
                name: "DORTATIX_CUST_COMPANY_ADDRESS_SUB");

            // The unique index IX_DORTATIX_CUST_PERSONAL_CUST_CODE and the primary key are both
            // removed with the table.
            migrationBuilder.DropTable(
                name: "DORTATIX_CUST_PERSONAL");

            migrationBuilder.DropTable(
                name: "DORTATIX_DISPATCH_MODES");

            migrationBuilder.DropTable(
                name: "DORTATIX_GOVT_BORROW_TYPE");

            migrationBuilder.DropTable(
                name: "DORTATIX_GOVT_SUB_TYPE");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE_ADDRESS_LMT");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_LOANCODE_MRO");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_MRO_CONTACT");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_MROCODE");

            migrationBuilder.DropTable(
                name: "DORTATIX_INS_ADMIN_ORG_MRO");

            migrationBuilder.DropTable(
                name: "DORTATIX_LIMIT_CONFIG");

            migrationBuilder.DropTable(
                name: "DORTATIX_MOU_QUOT_ADDRESS");

            migrationBuilder.DropTable(
                name: "DORTATIX_PLACE_INSTALLATION");

            migrationBuilder.DropTable(
                name: "DORTATIX_POL_MRO");

            migrationBuilder.DropTable(
                name: "DORTATIX_POLICY_CLOSURE_REASON");

            migrationBuilder.DropTable(
                name: "DORTATIX_RECESS_REASON_TYPE");

            migrationBuilder.DropTable(
                name: "DORTATIX_STATE");

            migrationBuilder.DropTable(
                name: "DORTATIX_USER_SMU_MAPPING");

            migrationBuilder.DropTable(
                name: "DORTATIX_ZONE");

            migrationBuilder.DropTable(
                name: "LookupValue");

            migrationBuilder.DropTable(
                name: "OSRCM_PLACE_INSTALLATION");

            migrationBuilder.DropTable(
                name: "OSRCM_POLICY_CLOSURE_REASON");

            // ORGANIZATION must go before OrganizationUnit. While its foreign key exists, SQL
            // Server refuses to drop the referenced table.
            migrationBuilder.DropTable(
                name: "ORGANIZATION");

            migrationBuilder.DropTable(
                name: "PMA_PM_OTHER_DETAILS_TYPE_ID");

            migrationBuilder.DropTable(
                name: "PMA_PM_PREMISES");

            // Dropping RefreshTokens discards its identity counter. If the table is created again,
            // numbering restarts at 1.
            migrationBuilder.DropTable(
                name: "RefreshTokens");

            migrationBuilder.DropTable(
                name: "REGION_OFFICE");

            migrationBuilder.DropTable(
                name: "RETAIL_ACT_CURRENT_INSURANCE");

            migrationBuilder.DropTable(
                name: "RETAIL_ACT_CURRENT_INSURANCE_MOVEMENT");

            migrationBuilder.DropTable(
                name: "SMU_CODES");

            migrationBuilder.DropTable(
                name: "VALIDATION_FIELDS");

            migrationBuilder.DropTable(
                name: "VEHICLE_CNG");

            migrationBuilder.DropTable(
                name: "VEHICLE_COLOURCODE");

            // Dropping VEHICLE_COMBI removes its three foreign keys. VEHICLE_CC, VEHICLE_MRO and
            // VEHICLE_USAGE are not dropped by this Down.
            migrationBuilder.DropTable(
                name: "VEHICLE_COMBI");

            migrationBuilder.DropTable(
                name: "VEHICLE_DRIVER_MASTER");

            migrationBuilder.DropTable(
                name: "VEHICLE_HP");

            // OrganizationUnit comes last, after ORGANIZATION and its foreign key are gone.
            // Dropping it earlier would fail because the foreign key still referred to it.
            migrationBuilder.DropTable(
                name: "OrganizationUnit");
        }
    }
}
