/*
 * Builds the full initial PostgreSQL schema and its exact reverse. Up first creates the tables
 * that reference nothing: Identity roles and users, OpenIddict applications and scopes, and the
 * lookup and catalog tables of the maintenance domain. It then creates the tables that hold
 * foreign keys, in an order where every referenced table already exists, and adds all indexes
 * last. Down drops dependent tables before the tables they point at, so no drop is blocked by a
 * constraint. Integer keys are identity columns filled by the database, while text keys have no
 * default, so every insert must supply the id.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace VELTADEX.Maintenance.API.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Roles table for ASP.NET Core Identity. Id is text with no default, so each role
            // carries an id set when it is created, and ConcurrencyStamp lets Identity reject an
            // update made from a stale copy.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // Identity user table with one column beyond Identity's usual set, Active, which is
            // non-null and has no database default. The other columns hold the normalized name and
            // email used for lookups, the password hash, and the lockout and two-factor state.
            // LockoutEnd is the only timestamp in this schema stored with time zone; every other
            // date here uses timestamp without time zone.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Active = table.Column<bool>(type: "boolean", nullable: false),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: true),
                    SecurityStamp = table.Column<string>(type: "text", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true),
                    PhoneNumber = table.Column<string>(type: "text", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Commonholds holds only its text key. Interventions.CommonholdId is a plain text
            // column with no foreign key to this table, so the database accepts values that match
            // no row here, and deleting a row here leaves interventions unchanged.
            migrationBuilder.CreateTable(
                name: "Commonholds",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Commonholds", x => x.Id);
                });

            // Priority lookup referenced by Interventions.PriorityId. The key is an
            // identity-by-default column: an insert may give an explicit Id, but PostgreSQL does
            // not then advance the sequence, so rows inserted as 1 and 2 with explicit ids are
            // followed by a generated insert that also draws 1 and collides.
            migrationBuilder.CreateTable(
                name: "MaintenancePriorities",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Options = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenancePriorities", x => x.Id);
                });

            // Status lookup with the same shape as priorities. Interventions.StatusId must match
            // one of these rows, and deleting a status cascades to every intervention in that
            // status and from there to its reports and line items.
            migrationBuilder.CreateTable(
                name: "MaintenanceStatuses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Options = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenanceStatuses", x => x.Id);
                });

            // Managers keyed by text. ApplicationUserId is a nullable text column with no foreign
            // key to AspNetUsers, so the database does not check that it names an existing user.
            migrationBuilder.CreateTable(
                name: "Managers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    ApplicationUserId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Managers", x => x.Id);
                });

            // Material catalog. DefaultPrice and DefaultCost are numeric(9,2), with seven digits
            // before the point and two after: the largest value is 9999999.99, a third decimal is
            // rounded away (1.255 is stored as 1.26), and 10000000 fails with a numeric overflow
            // error.
            migrationBuilder.CreateTable(
                name: "Materials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DefaultPrice = table.Column<decimal>(type: "numeric(9,2)", nullable: false),
                    DefaultCost = table.Column<decimal>(type: "numeric(9,2)", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Materials", x => x.Id);
                });

            // OpenIddict client registrations. Secrets, permissions, redirect URIs and the other
            // list-like settings are stored as unbounded text, while the type fields and the
            // concurrency token are capped at 50 characters and ClientId at 100.
            migrationBuilder.CreateTable(
                name: "OpenIddictApplications",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ApplicationType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ClientId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    ClientSecret = table.Column<string>(type: "text", nullable: true),
                    ClientType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ConcurrencyToken = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ConsentType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    DisplayName = table.Column<string>(type: "text", nullable: true),
                    DisplayNames = table.Column<string>(type: "text", nullable: true),
                    JsonWebKeySet = table.Column<string>(type: "text", nullable: true),
                    Permissions = table.Column<string>(type: "text", nullable: true),
                    PostLogoutRedirectUris = table.Column<string>(type: "text", nullable: true),
                    Properties = table.Column<string>(type: "text", nullable: true),
                    RedirectUris = table.Column<string>(type: "text", nullable: true),
                    Requirements = table.Column<string>(type: "text", nullable: true),
                    Settings = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenIddictApplications", x => x.Id);
                });

            // OpenIddict scope definitions. Name is capped at 200 characters and is made unique by
            // an index created at the end of Up.
            migrationBuilder.CreateTable(
                name: "OpenIddictScopes",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ConcurrencyToken = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Descriptions = table.Column<string>(type: "text", nullable: true),
                    DisplayName = table.Column<string>(type: "text", nullable: true),
                    DisplayNames = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Properties = table.Column<string>(type: "text", nullable: true),
                    Resources = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenIddictScopes", x => x.Id);
                });

            // Technicians with an identity key. Rate is numeric without precision or scale, so it
            // keeps whatever decimals are written, unlike the two-decimal TechnicianRate on
            // Interventions. As on Managers, ApplicationUserId has no foreign key.
            migrationBuilder.CreateTable(
                name: "Technicians",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    ApplicationUserId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Technicians", x => x.Id);
                });

            // Claims attached to a role. This is the first table with a foreign key, so it is
            // created only after AspNetRoles exists; the same rule fixes the order of every table
            // from here on.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RoleId = table.Column<string>(type: "text", nullable: false),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // Deleting a role deletes its claims in the database; each Identity child
                    // table below uses the same cascade toward its parent.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Claims stored per user. They are removed together with the user through the cascade
            // below.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: false),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // External login links. The key is the provider together with the key that provider
            // issues, so one external account can be tied to only one user, while a user can have
            // rows for several providers.
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    ProviderKey = table.Column<string>(type: "text", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // LoginProvider leads this key, so lookups by user alone rely on the separate
                    // UserId index created later.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and roles.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "text", nullable: false),
                    RoleId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same user from getting the same role twice.
                    // Because UserId leads it, the key also serves lookups by user, and the
                    // separate RoleId index created later covers lookups by role.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Deleting a role removes every assignment of that role but leaves the users.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user removes their role assignments but leaves the roles.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-user tokens keyed by user, provider and token name, so a second row for the same
            // three values cannot be inserted.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "text", nullable: false),
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // OpenIddict authorizations, created after applications because of the foreign key
            // below. Subject allows up to 400 characters, and CreationDate is stored without time
            // zone.
            migrationBuilder.CreateTable(
                name: "OpenIddictAuthorizations",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ApplicationId = table.Column<string>(type: "text", nullable: true),
                    ConcurrencyToken = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Properties = table.Column<string>(type: "text", nullable: true),
                    Scopes = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Subject = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                    Type = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenIddictAuthorizations", x => x.Id);
                    // No onDelete is given, which maps to NO ACTION: an application cannot be
                    // deleted in the database while authorizations still reference it. The name
                    // ends in a tilde because it is cut to PostgreSQL's 63-character identifier
                    // limit, so a later migration must use exactly this name to drop the
                    // constraint.
                    table.ForeignKey(
                        name: "FK_OpenIddictAuthorizations_OpenIddictApplications_Application~",
                        column: x => x.ApplicationId,
                        principalTable: "OpenIddictApplications",
                        principalColumn: "Id");
                });

            // Central intervention table. TechnicianRate is numeric(5,2), so it holds at most
            // 999.99. TimeAdjustment, PriorityId and StatusId are non-null integers, while
            // TechnicianId, PayedOn and ValidatedOn may stay null. Contacts, Documents and Images
            // are each a single text column.
            migrationBuilder.CreateTable(
                name: "Interventions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TechnicianRate = table.Column<decimal>(type: "numeric(5,2)", nullable: true),
                    TimeAdjustment = table.Column<int>(type: "integer", nullable: false),
                    PaymentObservations = table.Column<string>(type: "text", nullable: true),
                    CommonholdId = table.Column<string>(type: "text", nullable: true),
                    Contacts = table.Column<string>(type: "text", nullable: true),
                    CreatedBy = table.Column<string>(type: "text", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Documents = table.Column<string>(type: "text", nullable: true),
                    Images = table.Column<string>(type: "text", nullable: true),
                    FullSweep = table.Column<bool>(type: "boolean", nullable: false),
                    InitialObservations = table.Column<string>(type: "text", nullable: true),
                    PayedOn = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    ValidatedOn = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PriorityId = table.Column<int>(type: "integer", nullable: false),
                    StatusId = table.Column<int>(type: "integer", nullable: false),
                    TechnicianId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Interventions", x => x.Id);
                    // Deleting a priority cascades here. Every intervention with that priority is
                    // deleted, and through the cascades further down so are its reports, external
                    // reports and all their material and service lines.
                    table.ForeignKey(
                        name: "FK_Interventions_MaintenancePriorities_PriorityId",
                        column: x => x.PriorityId,
                        principalTable: "MaintenancePriorities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The same cascade applies from statuses, so deleting one status removes every
                    // intervention in that status along with its dependent rows.
                    table.ForeignKey(
                        name: "FK_Interventions_MaintenanceStatuses_StatusId",
                        column: x => x.StatusId,
                        principalTable: "MaintenanceStatuses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This key is nullable and has no onDelete, so it uses NO ACTION. An
                    // intervention may have no technician, but a technician still referenced by
                    // any intervention cannot be deleted in the database until those rows change.
                    table.ForeignKey(
                        name: "FK_Interventions_Technicians_TechnicianId",
                        column: x => x.TechnicianId,
                        principalTable: "Technicians",
                        principalColumn: "Id");
                });

            // OpenIddict tokens, created after authorizations so that the second foreign key below
            // has its target. ReferenceId is capped at 100 characters and made unique later, and
            // Type allows 150 characters, more than the 50 used for Type elsewhere.
            migrationBuilder.CreateTable(
                name: "OpenIddictTokens",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ApplicationId = table.Column<string>(type: "text", nullable: true),
                    AuthorizationId = table.Column<string>(type: "text", nullable: true),
                    ConcurrencyToken = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    ExpirationDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Payload = table.Column<string>(type: "text", nullable: true),
                    Properties = table.Column<string>(type: "text", nullable: true),
                    RedemptionDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    ReferenceId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Status = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Subject = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                    Type = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenIddictTokens", x => x.Id);
                    // This is NO ACTION like the authorization link, so tokens that still point at
                    // an application block its deletion.
                    table.ForeignKey(
                        name: "FK_OpenIddictTokens_OpenIddictApplications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "OpenIddictApplications",
                        principalColumn: "Id");
                    // AuthorizationId is nullable, so a token may belong to no authorization; an
                    // authorization that still has tokens cannot be deleted in the database.
                    table.ForeignKey(
                        name: "FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId",
                        column: x => x.AuthorizationId,
                        principalTable: "OpenIddictAuthorizations",
                        principalColumn: "Id");
                });

            // Material lines that reference an intervention directly instead of one of its
            // reports. Quantity uses numeric(9,2). Both keys cascade, so a row disappears when
            // either its intervention or its catalog material is deleted.
            migrationBuilder.CreateTable(
                name: "InterventionAdjustmentMaterials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    InterventionId = table.Column<int>(type: "integer", nullable: false),
                    MaterialId = table.Column<int>(type: "integer", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(9,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InterventionAdjustmentMaterials", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InterventionAdjustmentMaterials_Interventions_InterventionId",
                        column: x => x.InterventionId,
                        principalTable: "Interventions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a catalog material therefore also removes its rows here for every
                    // intervention that used it.
                    table.ForeignKey(
                        name: "FK_InterventionAdjustmentMaterials_Materials_MaterialId",
                        column: x => x.MaterialId,
                        principalTable: "Materials",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // External reports on an intervention. Unlike InterventionReports they have no end
            // date, durations or estimates, and their cost lines live in the external materials
            // and services tables created below. All of their dates are nullable.
            migrationBuilder.CreateTable(
                name: "InterventionExternalReports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    InterventionId = table.Column<int>(type: "integer", nullable: false),
                    CreatedBy = table.Column<string>(type: "text", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true),
                    ModifiedOn = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DateStart = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Observations = table.Column<string>(type: "text", nullable: true),
                    Documents = table.Column<string>(type: "text", nullable: true),
                    Images = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InterventionExternalReports", x => x.Id);
                    // Deleting an intervention deletes its external reports, which in turn cascade
                    // to their material and service lines.
                    table.ForeignKey(
                        name: "FK_InterventionExternalReports_Interventions_InterventionId",
                        column: x => x.InterventionId,
                        principalTable: "Interventions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Reports on an intervention. Every date here is nullable, but Duration and
            // EstimatedDuration are non-null integers, so a report can exist before any date is
            // known yet always carries values for both durations.
            migrationBuilder.CreateTable(
                name: "InterventionReports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    InterventionId = table.Column<int>(type: "integer", nullable: false),
                    CreatedBy = table.Column<string>(type: "text", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true),
                    ModifiedOn = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DateStart = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DateEnd = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Duration = table.Column<int>(type: "integer", nullable: false),
                    EstimatedDateStart = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EstimatedDateEnd = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EstimatedDuration = table.Column<int>(type: "integer", nullable: false),
                    Observations = table.Column<string>(type: "text", nullable: true),
                    Documents = table.Column<string>(type: "text", nullable: true),
                    Images = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InterventionReports", x => x.Id);
                    // Deleting an intervention deletes its reports, and these cascade on to their
                    // catalog and unlisted material lines.
                    table.ForeignKey(
                        name: "FK_InterventionReports_Interventions_InterventionId",
                        column: x => x.InterventionId,
                        principalTable: "Interventions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Free-text material lines of an external report, each with a Description and a Value
            // of numeric(9,2), so the largest Value is 9999999.99.
            migrationBuilder.CreateTable(
                name: "InterventionExternalMaterials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Value = table.Column<decimal>(type: "numeric(9,2)", nullable: false),
                    InterventionExternalReportId = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InterventionExternalMaterials", x => x.Id);
                    // The line goes with its external report. The constraint name is cut with a
                    // tilde to the 63-character limit, and a later migration must reuse it
                    // exactly.
                    table.ForeignKey(
                        name: "FK_InterventionExternalMaterials_InterventionExternalReports_I~",
                        column: x => x.InterventionExternalReportId,
                        principalTable: "InterventionExternalReports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Service lines with the same shape as the external materials, also tied to an
            // external report.
            migrationBuilder.CreateTable(
                name: "InterventionExternalServices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Value = table.Column<decimal>(type: "numeric(9,2)", nullable: false),
                    InterventionExternalReportId = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InterventionExternalServices", x => x.Id);
                    // This uses the same cascade, and the same truncated-name rule applies as on
                    // the external materials key.
                    table.ForeignKey(
                        name: "FK_InterventionExternalServices_InterventionExternalReports_In~",
                        column: x => x.InterventionExternalReportId,
                        principalTable: "InterventionExternalReports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Catalog materials used on a report. Each line holds a numeric(9,2) quantity and a
            // MaterialId but no price of its own.
            migrationBuilder.CreateTable(
                name: "InterventionMaterials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Quantity = table.Column<decimal>(type: "numeric(9,2)", nullable: false),
                    InterventionReportId = table.Column<int>(type: "integer", nullable: false),
                    MaterialId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InterventionMaterials", x => x.Id);
                    // Deleting a report deletes its catalog material lines.
                    table.ForeignKey(
                        name: "FK_InterventionMaterials_InterventionReports_InterventionRepor~",
                        column: x => x.InterventionReportId,
                        principalTable: "InterventionReports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a catalog material also removes every report line that used it.
                    table.ForeignKey(
                        name: "FK_InterventionMaterials_Materials_MaterialId",
                        column: x => x.MaterialId,
                        principalTable: "Materials",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Materials outside the catalog, so each row stores its own Description, Price and
            // Cost. Quantity is numeric(9,4), with four decimals and a maximum of 99999.9999, so
            // 0.1250 is kept exactly, whereas the same value in InterventionMaterials would be
            // stored as 0.13.
            migrationBuilder.CreateTable(
                name: "InterventionUnlistedMaterials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Quantity = table.Column<decimal>(type: "numeric(9,4)", nullable: false),
                    Price = table.Column<decimal>(type: "numeric(9,2)", nullable: false),
                    Cost = table.Column<decimal>(type: "numeric(9,2)", nullable: false),
                    InterventionReportId = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InterventionUnlistedMaterials", x => x.Id);
                    // Unlisted material lines are removed together with their report.
                    table.ForeignKey(
                        name: "FK_InterventionUnlistedMaterials_InterventionReports_Intervent~",
                        column: x => x.InterventionReportId,
                        principalTable: "InterventionReports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign-key columns on its own, so each referencing column
            // gets an index from here on. The index speeds joins and lets a cascading delete find
            // child rows without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // This index is unique on the normalized role name, so two roles whose names normalize
            // alike cannot both exist. PostgreSQL unique indexes allow any number of NULLs, so
            // rows without a normalized name are not limited.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true);

            // Lets the claims of one user be read, and cascaded on delete, without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            // Lists the external logins of one user; the primary key cannot serve this because it
            // starts with LoginProvider.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            // Covers lookups from the role side, since UserId leads the primary key.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // Supports lookups by email. The index is not unique, so the database accepts several
            // users with the same normalized email.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Unique normalized user names mean a lookup by name returns at most one user; several
            // NULL names are still allowed.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true);

            // Supports reading the adjustment lines of one intervention and the cascade from
            // Interventions.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionAdjustmentMaterials_InterventionId",
                table: "InterventionAdjustmentMaterials",
                column: "InterventionId");

            // Supports the cascade when a catalog material is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionAdjustmentMaterials_MaterialId",
                table: "InterventionAdjustmentMaterials",
                column: "MaterialId");

            // Supports reading the material lines of one external report and its cascade.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionExternalMaterials_InterventionExternalReportId",
                table: "InterventionExternalMaterials",
                column: "InterventionExternalReportId");

            // Supports reading the external reports of one intervention.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionExternalReports_InterventionId",
                table: "InterventionExternalReports",
                column: "InterventionId");

            // Supports reading the service lines of one external report and its cascade.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionExternalServices_InterventionExternalReportId",
                table: "InterventionExternalServices",
                column: "InterventionExternalReportId");

            // Supports reading the catalog material lines of one report.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionMaterials_InterventionReportId",
                table: "InterventionMaterials",
                column: "InterventionReportId");

            // Supports the cascade from a deleted catalog material into report lines.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionMaterials_MaterialId",
                table: "InterventionMaterials",
                column: "MaterialId");

            // Supports reading the reports of one intervention and the cascade from Interventions.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionReports_InterventionId",
                table: "InterventionReports",
                column: "InterventionId");

            // Supports filtering interventions by priority and the cascade when a priority is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Interventions_PriorityId",
                table: "Interventions",
                column: "PriorityId");

            // Supports filtering interventions by status and the cascade when a status is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Interventions_StatusId",
                table: "Interventions",
                column: "StatusId");

            // Supports filtering by technician and lets the NO ACTION check on a technician delete
            // find referencing interventions quickly.
            migrationBuilder.CreateIndex(
                name: "IX_Interventions_TechnicianId",
                table: "Interventions",
                column: "TechnicianId");

            // Supports reading the unlisted material lines of one report and their cascade.
            migrationBuilder.CreateIndex(
                name: "IX_InterventionUnlistedMaterials_InterventionReportId",
                table: "InterventionUnlistedMaterials",
                column: "InterventionReportId");

            // A second application with the same ClientId is rejected, while several rows with a
            // NULL ClientId are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictApplications_ClientId",
                table: "OpenIddictApplications",
                column: "ClientId",
                unique: true);

            // The columns are ordered application, status, subject, type, so the index also serves
            // filters on a leading prefix, such as application alone or application and status.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictAuthorizations_ApplicationId_Status_Subject_Type",
                table: "OpenIddictAuthorizations",
                columns: new[] { "ApplicationId", "Status", "Subject", "Type" });

            // Scope names are unique, so a scope name resolves to at most one row.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictScopes_Name",
                table: "OpenIddictScopes",
                column: "Name",
                unique: true);

            // This has the same column order as the authorization index and serves the same prefix
            // filters on tokens.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictTokens_ApplicationId_Status_Subject_Type",
                table: "OpenIddictTokens",
                columns: new[] { "ApplicationId", "Status", "Subject", "Type" });

            // Finds the tokens of one authorization and serves the NO ACTION check when an
            // authorization is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictTokens_AuthorizationId",
                table: "OpenIddictTokens",
                column: "AuthorizationId");

            // Unique reference ids mean a reference value resolves to at most one token; tokens
            // without one stay NULL and do not conflict.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIddictTokens_ReferenceId",
                table: "OpenIddictTokens",
                column: "ReferenceId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down starts with tables that no other table references: the Identity child tables
            // first, then the domain line items, so the later drops of their parents are not
            // blocked by foreign keys.
            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            // No foreign key references Commonholds, so its place in this order does not matter.
            migrationBuilder.DropTable(
                name: "Commonholds");

            // Adjustment lines go before both Interventions and Materials, which they reference.
            migrationBuilder.DropTable(
                name: "InterventionAdjustmentMaterials");

            migrationBuilder.DropTable(
                name: "InterventionExternalMaterials");

            migrationBuilder.DropTable(
                name: "InterventionExternalServices");

            migrationBuilder.DropTable(
                name: "InterventionMaterials");

            migrationBuilder.DropTable(
                name: "InterventionUnlistedMaterials");

            // Managers has no foreign keys in either direction.
            migrationBuilder.DropTable(
                name: "Managers");

            migrationBuilder.DropTable(
                name: "OpenIddictScopes");

            // Tokens go before authorizations and applications because they reference both.
            migrationBuilder.DropTable(
                name: "OpenIddictTokens");

            // Roles and users are dropped only after all five Identity child tables are gone.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "AspNetUsers");

            // External reports go after their material and service lines and before Interventions.
            migrationBuilder.DropTable(
                name: "InterventionExternalReports");

            // Materials are dropped after both tables that reference them.
            migrationBuilder.DropTable(
                name: "Materials");

            // Reports go after their catalog and unlisted material lines.
            migrationBuilder.DropTable(
                name: "InterventionReports");

            // Authorizations go after tokens, which reference them.
            migrationBuilder.DropTable(
                name: "OpenIddictAuthorizations");

            // Interventions go after all three tables that reference them.
            migrationBuilder.DropTable(
                name: "Interventions");

            // Applications go after both authorizations and tokens.
            migrationBuilder.DropTable(
                name: "OpenIddictApplications");

            migrationBuilder.DropTable(
                name: "MaintenancePriorities");

            migrationBuilder.DropTable(
                name: "MaintenanceStatuses");

            // The three tables that Interventions references come last, because dropping any of
            // them while Interventions exists would fail.
            migrationBuilder.DropTable(
                name: "Technicians");
        }
    }
}
