/*
 * Adds a nullable text column CoveragePolicyJson to ProductTiers when applied and drops it when
 * reverted, with EF Core ordering this step by its migration id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Valvoria.IssuingService.Data;

#nullable disable



namespace Valvoria.IssuingService.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvoriaDbContext))]
    [Migration("20261008130000_AddCoveragePolicyToTier")]
    public class AddCoveragePolicyToTier : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing tier rows stay valid without a default value.
            migrationBuilder.AddColumn<string>(
                name: "CoveragePolicyJson",
                table: "ProductTiers",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting loses any stored coverage policy values, since the column is removed with
            // its data.
            migrationBuilder.DropColumn(
                name: "CoveragePolicyJson",
                table: "ProductTiers");
        }
    }
}
