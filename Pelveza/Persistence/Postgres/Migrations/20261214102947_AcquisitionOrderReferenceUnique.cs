/*
 * Makes acquisition order references unique by adding a unique index on Reference; Down removes it
 * again by name.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pelveza.Persistence.Postgres.Migrations
{
    /// <inheritdoc />
    public partial class AcquisitionOrderReferenceUnique : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creating the index fails if existing rows already share a Reference.
            migrationBuilder.CreateIndex(
                name: "IX_acquisition_orders_Reference",
                table: "acquisition_orders",
                column: "Reference",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_acquisition_orders_Reference",
                table: "acquisition_orders");
        }
    }
}
