/*
 * Seeds the two System principals the rest of the code looks up: both are Active System rows at
 * Version 0, and only the second sets IsConstitutiveRecovery, which the initial schema allows for
 * at most one Active System row. Down deletes both by their fixed Ids.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pelveza.Persistence.Postgres.Migrations
{
    /// <inheritdoc />
    public partial class SystemPrincipals : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.InsertData(
                table: "principals",
                columns: new[] { "Id", "Category", "DisplayName", "Recognition", "Version" },
                values: new object[] { new Guid("33333333-3333-3333-3333-333333333333"), "System", "Bootstrap System Principal", "Active", 0L });

            // Being System and Active, this row passes ck_principals_recovery_is_active_system.
            // The row above omits the flag, gets the false default, and so is the one
            // SystemPrincipals.BootstrapActorAsync can select.
            migrationBuilder.InsertData(
                table: "principals",
                columns: new[] { "Id", "Category", "DisplayName", "IsConstitutiveRecovery", "Recognition", "Version" },
                values: new object[] { new Guid("44444444-4444-4444-4444-444444444444"), "System", "Recovery System Principal", true, "Active", 0L });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData(
                table: "principals",
                keyColumn: "Id",
                keyValue: new Guid("33333333-3333-3333-3333-333333333333"));

            migrationBuilder.DeleteData(
                table: "principals",
                keyColumn: "Id",
                keyValue: new Guid("44444444-4444-4444-4444-444444444444"));
        }
    }
}
