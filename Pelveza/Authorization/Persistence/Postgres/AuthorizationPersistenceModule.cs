using Microsoft.EntityFrameworkCore;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;

namespace Pelveza.Authorization.Persistence.Postgres;

/// <summary>
/// The standing assignments' table and the effects that assign and revoke them. An assignment
/// already held is left as it is; a revocation must remove the one assignment it names.
/// </summary>
public sealed class AuthorizationPersistenceModule : IPersistenceModule
{
    public void ConfigureModel(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<StandingAssignmentRow>(e =>
        {
            e.ToTable("standing_assignments");
            e.HasKey(x => x.Id);
            e.Property(x => x.Act).IsRequired();
            // One row per principal, act and scope, an unscoped (NULL) assignment included, so a
            // repeated insert with ON CONFLICT DO NOTHING adds nothing.
            e.HasIndex(x => new { x.PrincipalId, x.Act, x.Scope }).IsUnique().AreNullsDistinct(false)
                .HasDatabaseName("ux_standing_assignments_principal_act_scope");
        });

    public IReadOnlyList<PersistenceContribution> TryContribute(StateEffect effect) => effect switch
    {
        AssignStandingAuthorityEffect assign =>
        [
            new PostFlushCommand(
                $"""
                INSERT INTO standing_assignments ("PrincipalId", "Act", "Scope")
                VALUES ({assign.PrincipalId}, {assign.Act}, {assign.Scope})
                ON CONFLICT DO NOTHING
                """),
        ],
        RevokeStandingAuthorityEffect revoke =>
        [
            new PostFlushCommand(
                $"""
                DELETE FROM standing_assignments
                WHERE "PrincipalId" = {revoke.PrincipalId} AND "Act" = {revoke.Act} AND "Scope" IS NOT DISTINCT FROM {revoke.Scope}
                """,
                ExpectedRowsAffected: 1),
        ],
        _ => [],
    };
}
