/*
 * Builds the whole PostgreSQL schema in one step: Up creates each table with its key and CHECK
 * constraints, then adds the secondary indexes, and Down drops every table again. Many tables
 * carry a bigint Version column and a text Status, State or SlotState column. Where the allowed
 * words are restricted, a CHECK constraint does it, not an enum type, and the comparison is exact
 * and case-sensitive. The two tables with foreign keys into occurrences are created after it and
 * dropped before it, because those keys use Restrict. Indexes are created only once every table
 * exists.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Pelveza.Persistence.Postgres.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Reference is plain text here and gets its unique index only in a later migration.
            // QuantityOrdered and QuantityReceived are plain integers with no check relating one
            // to the other, so the database accepts any pair of values.
            migrationBuilder.CreateTable(
                name: "acquisition_orders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Reference = table.Column<string>(type: "text", nullable: false),
                    Supplier = table.Column<string>(type: "text", nullable: false),
                    ResourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    QuantityOrdered = table.Column<int>(type: "integer", nullable: false),
                    QuantityReceived = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_acquisition_orders", x => x.Id);
                    // Status must be one of these four words exactly as spelled; for example
                    // 'received' in lower case is rejected, so writers must store these exact
                    // spellings.
                    table.CheckConstraint("ck_acquisition_orders_status", "\"Status\" IN ('Ordered', 'PartiallyReceived', 'Received', 'Cancelled')");
                });

            migrationBuilder.CreateTable(
                name: "charges",
                columns: table => new
                {
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    LoanId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows at most one charge per member and loan pair, so a
                    // second insert for the same pair fails instead of adding to Amount.
                    table.PrimaryKey("PK_charges", x => new { x.MemberId, x.LoanId });
                });

            // Id is text rather than uuid. DecidedAt and DecidedBy are the only nullable columns,
            // so a desk row can exist before any decision about it is recorded.
            migrationBuilder.CreateTable(
                name: "desks",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    SubjectPublicKeyInfo = table.Column<byte[]>(type: "bytea", nullable: false),
                    State = table.Column<string>(type: "text", nullable: false),
                    FirstSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DecidedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DecidedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_desks", x => x.Id);
                    // octet_length over the bytea rejects an empty key; a null key is already
                    // rejected by the column being NOT NULL.
                    table.CheckConstraint("ck_desks_key_present", "octet_length(\"SubjectPublicKeyInfo\") > 0");
                    // State takes only these three words, case-sensitive; nothing in the schema
                    // restricts which state may follow which.
                    table.CheckConstraint("ck_desks_state", "\"State\" IN ('Pending','Approved','Blocked')");
                });

            migrationBuilder.CreateTable(
                name: "edition_marks",
                columns: table => new
                {
                    Edition = table.Column<string>(type: "text", nullable: false),
                    RecordedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_edition_marks", x => x.Edition);
                    // With Edition as the key and this check allowing only 'Enterprise', the table
                    // can hold at most one row; a second insert of the same edition fails on the
                    // key.
                    table.CheckConstraint("ck_edition_marks_edition", "\"Edition\" IN ('Enterprise')");
                });

            migrationBuilder.CreateTable(
                name: "holds",
                columns: table => new
                {
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    ItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    CollectBy = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key (MemberId, ItemId) lets each member hold a given item once while
                    // different members may hold the same item. Unlike reservations, no separate
                    // index on the second key column is created.
                    table.PrimaryKey("PK_holds", x => new { x.MemberId, x.ItemId });
                });

            migrationBuilder.CreateTable(
                name: "institutional_configuration",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    InstitutionName = table.Column<string>(type: "text", nullable: false),
                    LoanPeriodDays = table.Column<int>(type: "integer", nullable: false),
                    FinePerDay = table.Column<decimal>(type: "numeric", nullable: false),
                    FineGraceDays = table.Column<int>(type: "integer", nullable: false),
                    FineMaximumPerLoan = table.Column<decimal>(type: "numeric", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_institutional_configuration", x => x.Id);
                    // Id has no generated value and this check forces it to 1, so together with
                    // the key the table holds at most one configuration row, and inserting it
                    // needs an explicit Id of 1. The fine and period columns have no range checks.
                    table.CheckConstraint("ck_institutional_configuration_single_row", "\"Id\" = 1");
                });

            // ResourceId and LocationId are nullable and indexed below, but no foreign key is
            // declared on them, so the database does not check that they name an existing resource
            // or location. Status defaults to 'Active' when an insert leaves it out and, unlike
            // loans or members, has no CHECK on its value.
            migrationBuilder.CreateTable(
                name: "items",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Barcode = table.Column<string>(type: "text", nullable: false),
                    ResourceId = table.Column<Guid>(type: "uuid", nullable: true),
                    LocationId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false, defaultValue: "Active"),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_items", x => x.Id);
                });

            // MemberId and ItemId carry no foreign keys; both get non-unique lookup indexes
            // further down.
            migrationBuilder.CreateTable(
                name: "loans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    ItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    DueOn = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_loans", x => x.Id);
                    // Only 'Active' and 'Returned' pass, in exactly that case.
                    table.CheckConstraint("ck_loans_status", "\"Status\" IN ('Active', 'Returned')");
                });

            // Matches LocationRow column for column; the 'Active' default here is the same value
            // LocationRow.Status starts with, and Code is made unique by IX_locations_Code below.
            migrationBuilder.CreateTable(
                name: "locations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false, defaultValue: "Active"),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_locations", x => x.Id);
                });

            // Phone, Email, Address and ExternalMemberId are optional, and ExternalMemberId has no
            // unique index, so two members may carry the same value.
            migrationBuilder.CreateTable(
                name: "members",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    ExternalMemberId = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_members", x => x.Id);
                    // The check accepts only 'Active', so writing any other member status fails at
                    // the database whatever the calling code allows.
                    table.CheckConstraint("ck_members_status", "\"Status\" IN ('Active')");
                });

            migrationBuilder.CreateTable(
                name: "occurrences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    Actor = table.Column<Guid>(type: "uuid", nullable: false),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SubjectRef = table.Column<string>(type: "text", nullable: false),
                    Summary = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_occurrences", x => x.Id);
                    // Id is already unique on its own, so this (Id, Type) alternate key adds no
                    // new uniqueness. It gives reconstitution_boundary a two-column target, which
                    // lets that table's foreign key pin the Type of the occurrence it points at as
                    // well as its Id.
                    table.UniqueConstraint("AK_occurrences_Id_Type", x => new { x.Id, x.Type });
                });

            // Keyed by PrincipalId, so each principal has at most one passphrase verifier row.
            // MemoryKib, Iterations and Parallelism hold the argon2id cost settings stored beside
            // Salt and Verifier.
            migrationBuilder.CreateTable(
                name: "passphrase_verifiers",
                columns: table => new
                {
                    PrincipalId = table.Column<Guid>(type: "uuid", nullable: false),
                    Algorithm = table.Column<string>(type: "text", nullable: false),
                    MemoryKib = table.Column<int>(type: "integer", nullable: false),
                    Iterations = table.Column<int>(type: "integer", nullable: false),
                    Parallelism = table.Column<int>(type: "integer", nullable: false),
                    Salt = table.Column<byte[]>(type: "bytea", nullable: false),
                    Verifier = table.Column<byte[]>(type: "bytea", nullable: false),
                    EstablishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SlotState = table.Column<string>(type: "text", nullable: false),
                    ContinuationCutoff = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_passphrase_verifiers", x => x.PrincipalId);
                    // Only the lower-case word 'argon2id' is accepted.
                    table.CheckConstraint("ck_passphrase_verifiers_algorithm", "\"Algorithm\" IN ('argon2id')");
                    // Both byte strings must be non-empty; null is already ruled out by NOT NULL.
                    table.CheckConstraint("ck_passphrase_verifiers_material_present", "octet_length(\"Salt\") > 0 AND octet_length(\"Verifier\") > 0");
                    // Each cost setting must be at least 1, so for example Iterations = 0 is
                    // rejected; no upper bound is set.
                    table.CheckConstraint("ck_passphrase_verifiers_parameters", "\"MemoryKib\" > 0 AND \"Iterations\" > 0 AND \"Parallelism\" > 0");
                    // SlotState takes three words; ContinuationCutoff stays nullable and no check
                    // ties it to any particular slot state.
                    table.CheckConstraint("ck_passphrase_verifiers_slot_state", "\"SlotState\" IN ('Active', 'Revoked', 'Invalidated')");
                });

            // IsConstitutiveRecovery defaults to false, so inserts that leave it out create
            // ordinary principals.
            migrationBuilder.CreateTable(
                name: "principals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Category = table.Column<string>(type: "text", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    Recognition = table.Column<string>(type: "text", nullable: false),
                    IsConstitutiveRecovery = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_principals", x => x.Id);
                    table.CheckConstraint("ck_principals_category", "\"Category\" IN ('Human', 'System')");
                    table.CheckConstraint("ck_principals_recognition", "\"Recognition\" IN ('Active', 'Suspended', 'Retired')");
                    // Read as an implication: a row with IsConstitutiveRecovery true must also be
                    // Category 'System' and Recognition 'Active'. For example, a flagged row
                    // updated to 'Suspended' is rejected while the flag stays true. Rows with the
                    // flag false are not constrained by this check.
                    table.CheckConstraint("ck_principals_recovery_is_active_system", "NOT \"IsConstitutiveRecovery\" OR (\"Category\" = 'System' AND \"Recognition\" = 'Active')");
                });

            // Keyed by its own Id rather than by a principal, and unlike passphrase_verifiers it
            // has no SlotState, EstablishedAt or ContinuationCutoff.
            migrationBuilder.CreateTable(
                name: "recovery_verifiers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Algorithm = table.Column<string>(type: "text", nullable: false),
                    MemoryKib = table.Column<int>(type: "integer", nullable: false),
                    Iterations = table.Column<int>(type: "integer", nullable: false),
                    Parallelism = table.Column<int>(type: "integer", nullable: false),
                    Salt = table.Column<byte[]>(type: "bytea", nullable: false),
                    Verifier = table.Column<byte[]>(type: "bytea", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_recovery_verifiers", x => x.Id);
                    // The same three rules as on passphrase_verifiers apply: argon2id only,
                    // non-empty Salt and Verifier, and every cost setting above zero.
                    table.CheckConstraint("ck_recovery_verifiers_algorithm", "\"Algorithm\" IN ('argon2id')");
                    table.CheckConstraint("ck_recovery_verifiers_material_present", "octet_length(\"Salt\") > 0 AND octet_length(\"Verifier\") > 0");
                    table.CheckConstraint("ck_recovery_verifiers_parameters", "\"MemoryKib\" > 0 AND \"Iterations\" > 0 AND \"Parallelism\" > 0");
                });

            migrationBuilder.CreateTable(
                name: "reservations",
                columns: table => new
                {
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    ResourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    PlacedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // At most one reservation per member and resource; PlacedAt is stored but is
                    // not part of the key.
                    table.PrimaryKey("PK_reservations", x => new { x.MemberId, x.ResourceId });
                });

            // Author is optional. Status defaults to 'Active' with no CHECK on its value, and
            // Title gets a non-unique index below, so two resources may share a title.
            migrationBuilder.CreateTable(
                name: "resources",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Author = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false, defaultValue: "Active"),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_resources", x => x.Id);
                });

            // Id is a bigint the database fills as an identity by default, so inserts may leave it
            // out while an explicit value is still accepted. Scope is nullable, and the unique
            // index at the end treats null scopes as equal.
            migrationBuilder.CreateTable(
                name: "standing_assignments",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PrincipalId = table.Column<Guid>(type: "uuid", nullable: false),
                    Act = table.Column<string>(type: "text", nullable: false),
                    Scope = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_standing_assignments", x => x.Id);
                });

            // Keyed by PrincipalId, so each principal has at most one verification key row, with
            // the same three slot states as passphrase_verifiers.
            migrationBuilder.CreateTable(
                name: "system_verification_keys",
                columns: table => new
                {
                    PrincipalId = table.Column<Guid>(type: "uuid", nullable: false),
                    SubjectPublicKeyInfo = table.Column<byte[]>(type: "bytea", nullable: false),
                    EstablishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SlotState = table.Column<string>(type: "text", nullable: false),
                    ContinuationCutoff = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_system_verification_keys", x => x.PrincipalId);
                    // An empty key is rejected; null is already excluded by NOT NULL.
                    table.CheckConstraint("ck_system_verification_keys_material_present", "octet_length(\"SubjectPublicKeyInfo\") > 0");
                    table.CheckConstraint("ck_system_verification_keys_slot_state", "\"SlotState\" IN ('Active', 'Revoked', 'Invalidated')");
                });

            // OccurrenceId is both the key and the foreign key, so each occurrence has at most one
            // detail row.
            migrationBuilder.CreateTable(
                name: "binding_establishment_detail",
                columns: table => new
                {
                    OccurrenceId = table.Column<Guid>(type: "uuid", nullable: false),
                    TransactionId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_binding_establishment_detail", x => x.OccurrenceId);
                    // Restrict means an occurrence cannot be deleted while a detail row points at
                    // it; this is also why Down drops this table before occurrences.
                    table.ForeignKey(
                        name: "FK_binding_establishment_detail_occurrences_OccurrenceId",
                        column: x => x.OccurrenceId,
                        principalTable: "occurrences",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "reconstitution_boundary",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    GoverningOccurrenceId = table.Column<Guid>(type: "uuid", nullable: false),
                    GoverningOccurrenceType = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_reconstitution_boundary", x => x.Id);
                    // Together with the two-column foreign key below, the referenced occurrence
                    // must exist with this exact Id and with Type
                    // 'ReconstitutionBoundaryDeclared'. Pointing at an occurrence of any other
                    // type fails either this check or the key.
                    table.CheckConstraint("ck_reconstitution_boundary_declaration", "\"GoverningOccurrenceType\" = 'ReconstitutionBoundaryDeclared'");
                    // Id is forced to 1, so the table holds at most one boundary row.
                    table.CheckConstraint("ck_reconstitution_boundary_single_row", "\"Id\" = 1");
                    // The name is cut short with a tilde to fit PostgreSQL's identifier length
                    // limit, so any later migration that refers to this key must use it exactly as
                    // written.
                    table.ForeignKey(
                        name: "FK_reconstitution_boundary_occurrences_GoverningOccurrenceId_G~",
                        columns: x => new { x.GoverningOccurrenceId, x.GoverningOccurrenceType },
                        principalTable: "occurrences",
                        principalColumns: new[] { "Id", "Type" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Each TransactionId can appear on only one detail row, so two occurrences cannot be
            // bound to the same transaction.
            migrationBuilder.CreateIndex(
                name: "IX_binding_establishment_detail_TransactionId",
                table: "binding_establishment_detail",
                column: "TransactionId",
                unique: true);

            // The index has no filter, so barcodes are unique across all items, including those
            // whose Status is not 'Active'.
            migrationBuilder.CreateIndex(
                name: "IX_items_Barcode",
                table: "items",
                column: "Barcode",
                unique: true);

            // A non-unique lookup index on a nullable column; any number of items may share a
            // location or have none.
            migrationBuilder.CreateIndex(
                name: "IX_items_LocationId",
                table: "items",
                column: "LocationId");

            // Non-unique, like the location index, so many items may point at one resource or at
            // none.
            migrationBuilder.CreateIndex(
                name: "IX_items_ResourceId",
                table: "items",
                column: "ResourceId");

            // Non-unique, so many loan rows may name the same item.
            migrationBuilder.CreateIndex(
                name: "IX_loans_ItemId",
                table: "loans",
                column: "ItemId");

            // Non-unique lookup of loans by member.
            migrationBuilder.CreateIndex(
                name: "IX_loans_MemberId",
                table: "loans",
                column: "MemberId");

            // Unique on Code with the default case-sensitive text comparison, so for example 'A1'
            // and 'a1' can both exist.
            migrationBuilder.CreateIndex(
                name: "IX_locations_Code",
                table: "locations",
                column: "Code",
                unique: true);

            // A partial unique index over rows where IsConstitutiveRecovery is true. Every indexed
            // row has the same key value, true, so at most one principal can carry the flag, while
            // rows with false fall outside the filter and are unlimited. This gives the lookup in
            // SystemPrincipals.RecoveryPrincipalAsync at most one row to find.
            migrationBuilder.CreateIndex(
                name: "ux_principals_one_constitutive_recovery",
                table: "principals",
                column: "IsConstitutiveRecovery",
                unique: true,
                filter: "\"IsConstitutiveRecovery\"");

            // Indexes the two foreign key columns; the name is cut short with a tilde for the same
            // identifier length limit.
            migrationBuilder.CreateIndex(
                name: "IX_reconstitution_boundary_GoverningOccurrenceId_GoverningOccu~",
                table: "reconstitution_boundary",
                columns: new[] { "GoverningOccurrenceId", "GoverningOccurrenceType" });

            // The reservations key leads with MemberId, so lookups by resource alone need this
            // separate index.
            migrationBuilder.CreateIndex(
                name: "IX_reservations_ResourceId",
                table: "reservations",
                column: "ResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_resources_Title",
                table: "resources",
                column: "Title");

            // The NullsDistinct false annotation makes PostgreSQL treat null Scope values as equal
            // here. A principal can therefore hold a given Act with a null Scope only once,
            // whereas with default null handling repeated (principal, act, null) rows would all be
            // accepted.
            migrationBuilder.CreateIndex(
                name: "ux_standing_assignments_principal_act_scope",
                table: "standing_assignments",
                columns: new[] { "PrincipalId", "Act", "Scope" },
                unique: true)
                .Annotation("Npgsql:NullsDistinct", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes and constraints are removed along with their tables, so Down only drops
            // tables. Their order matters only for occurrences, which must go after the tables
            // whose foreign keys point into it.
            migrationBuilder.DropTable(
                name: "acquisition_orders");

            migrationBuilder.DropTable(
                name: "binding_establishment_detail");

            migrationBuilder.DropTable(
                name: "charges");

            migrationBuilder.DropTable(
                name: "desks");

            migrationBuilder.DropTable(
                name: "edition_marks");

            migrationBuilder.DropTable(
                name: "holds");

            migrationBuilder.DropTable(
                name: "institutional_configuration");

            migrationBuilder.DropTable(
                name: "items");

            migrationBuilder.DropTable(
                name: "loans");

            migrationBuilder.DropTable(
                name: "locations");

            migrationBuilder.DropTable(
                name: "members");

            migrationBuilder.DropTable(
                name: "passphrase_verifiers");

            migrationBuilder.DropTable(
                name: "principals");

            migrationBuilder.DropTable(
                name: "reconstitution_boundary");

            migrationBuilder.DropTable(
                name: "recovery_verifiers");

            migrationBuilder.DropTable(
                name: "reservations");

            migrationBuilder.DropTable(
                name: "resources");

            migrationBuilder.DropTable(
                name: "standing_assignments");

            migrationBuilder.DropTable(
                name: "system_verification_keys");

            // occurrences goes last: binding_establishment_detail and reconstitution_boundary hold
            // Restrict foreign keys into it and are dropped above, so dropping it earlier would
            // fail.
            migrationBuilder.DropTable(
                name: "occurrences");
        }
    }
}
