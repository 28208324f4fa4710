using Pelveza.Kernel;
using Pelveza.OperationalHistory.Persistence.Postgres;
using Pelveza.PrincipalCore.Persistence.Postgres;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Pelveza.Persistence.Postgres;

// The one composing DbContext: a single OnModelCreating declares the core tables, then threads every module's
// ConfigureModel in a deterministic order.
public sealed class PelvezaDbContext : DbContext
{
    private readonly IReadOnlyList<IPersistenceModule> _modules;

    public PelvezaDbContext(DbContextOptions<PelvezaDbContext> options, IEnumerable<IPersistenceModule> modules) : base(options) =>
        // The module set is resolved once, into a deterministic order (ordinal by type name).
        _modules = modules.OrderBy(static m => m.GetType().FullName, StringComparer.Ordinal).ToList();

    public DbSet<LocationRow> Locations => Set<LocationRow>();
    public DbSet<ResourceRow> Resources => Set<ResourceRow>();
    public DbSet<ItemRow> Items => Set<ItemRow>();
    public DbSet<PrincipalRow> Principals => Set<PrincipalRow>();
    public DbSet<OccurrenceRow> Occurrences => Set<OccurrenceRow>();
    public DbSet<RecoveryVerifierRow> RecoveryVerifiers => Set<RecoveryVerifierRow>();
    public DbSet<PassphraseVerifierRow> PassphraseVerifiers => Set<PassphraseVerifierRow>();
    public DbSet<SystemVerificationKeyRow> SystemVerificationKeys => Set<SystemVerificationKeyRow>();
    public DbSet<DeskRow> Desks => Set<DeskRow>();

    internal IReadOnlyList<IPersistenceModule> Modules => _modules;
    /// <summary>
    /// The signature joins the already-sorted type names, so the same module set injected in any
    /// order yields the same cache key; it is empty when no module is registered.
    /// </summary>
    internal string ModuleSignature => string.Join('|', _modules.Select(static m => m.GetType().FullName));

    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.ReplaceService<IModelCacheKeyFactory, ComposedModelCacheKeyFactory>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Row entities carry the physical schema only: no navigations, no relationship configuration.
        b.Entity<LocationRow>(e =>
        {
            e.ToTable("locations");
            e.HasKey(x => x.Id);
            e.Property(x => x.Code).IsRequired();
            e.HasIndex(x => x.Code).IsUnique();
            e.Property(x => x.Name).IsRequired();
            // The database default applies only when the insert omits the column; the same holds
            // for the other Status defaults.
            e.Property(x => x.Status).IsRequired().HasDefaultValue("Active");
            // Updates compare the loaded Version, so a row changed by another writer since it was
            // read makes SaveChanges throw a concurrency exception.
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        b.Entity<ResourceRow>(e =>
        {
            e.ToTable("resources");
            e.HasKey(x => x.Id);
            e.Property(x => x.Title).IsRequired();
            // Titles are indexed for lookup but not unique, so several resources may share a
            // title.
            e.HasIndex(x => x.Title);
            e.Property(x => x.Status).IsRequired().HasDefaultValue("Active");
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        b.Entity<ItemRow>(e =>
        {
            e.ToTable("items");
            e.HasKey(x => x.Id);
            e.Property(x => x.Barcode).IsRequired();
            e.HasIndex(x => x.Barcode).IsUnique();
            // ResourceId and LocationId are indexed without foreign keys, so the database does not
            // check that they point at existing rows.
            e.HasIndex(x => x.ResourceId);
            e.HasIndex(x => x.LocationId);
            e.Property(x => x.Status).IsRequired().HasDefaultValue("Active");
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        b.Entity<PrincipalRow>(e =>
        {
            e.ToTable("principals", static t =>
            {
                // Each enum-as-string column is held to its member set: Category (Human|System),
                // Recognition (Active|Suspended|Retired).
                t.HasCheckConstraint("ck_principals_recognition", "\"Recognition\" IN ('Active', 'Suspended', 'Retired')");
                t.HasCheckConstraint("ck_principals_category", "\"Category\" IN ('Human', 'System')");
                // The constitutive recovery flag is held only by an active system principal.
                t.HasCheckConstraint("ck_principals_recovery_is_active_system", "NOT \"IsConstitutiveRecovery\" OR (\"Category\" = 'System' AND \"Recognition\" = 'Active')");
            });
            e.HasKey(x => x.Id);
            e.Property(x => x.Category).IsRequired();
            e.Property(x => x.DisplayName).IsRequired();
            e.Property(x => x.Recognition).IsRequired();
            e.Property(x => x.IsConstitutiveRecovery).HasDefaultValue(false);
            e.Property(x => x.Version).IsConcurrencyToken();
            // At most one constitutive recovery per instance.
            e.HasIndex(x => x.IsConstitutiveRecovery).IsUnique().HasFilter("\"IsConstitutiveRecovery\"").HasDatabaseName("ux_principals_one_constitutive_recovery");
            // The installation's two System Principals, recorded with the schema before anything else runs: the
            // bootstrap System Principal the first-run acts are recorded under (the Development fixture's System id),
            // and the constitutive Recovery System Principal.
            e.HasData(
                new PrincipalRow { Id = Guid.Parse("33333333-3333-3333-3333-333333333333"), Category = "System", DisplayName = "Bootstrap System Principal", Recognition = "Active" },
                new PrincipalRow { Id = Guid.Parse("44444444-4444-4444-4444-444444444444"), Category = "System", DisplayName = "Recovery System Principal", Recognition = "Active", IsConstitutiveRecovery = true });
        });

        b.Entity<DeskRow>(e =>
        {
            e.ToTable("desks", static t =>
            {
                t.HasCheckConstraint("ck_desks_state", "\"State\" IN ('Pending','Approved','Blocked')");
                // The stored public key must not be empty.
                t.HasCheckConstraint("ck_desks_key_present", "octet_length(\"SubjectPublicKeyInfo\") > 0");
            });
            e.HasKey(x => x.Id);
        });

        b.Entity<EditionMarkRow>(e =>
        {
            e.ToTable("edition_marks", static t =>
            {
                t.HasCheckConstraint("ck_edition_marks_edition", "\"Edition\" IN ('Enterprise')");
            });
            // Edition itself is the key, and the check admits only 'Enterprise', so this table
            // holds at most one row.
            e.HasKey(x => x.Edition);
        });

        // The recovery verifier, keyed by its own id. The material is a tagged KDF and its parameters:
        // data to verify against, never a key.
        b.Entity<RecoveryVerifierRow>(e =>
        {
            e.ToTable("recovery_verifiers", static t =>
            {
                t.HasCheckConstraint("ck_recovery_verifiers_algorithm", "\"Algorithm\" IN ('argon2id')");
                // All three cost parameters must be strictly positive; a zero or negative value
                // fails the insert.
                t.HasCheckConstraint("ck_recovery_verifiers_parameters", "\"MemoryKib\" > 0 AND \"Iterations\" > 0 AND \"Parallelism\" > 0");
                // octet_length rejects empty byte arrays, which IsRequired alone would allow since
                // it only forbids null.
                t.HasCheckConstraint("ck_recovery_verifiers_material_present", "octet_length(\"Salt\") > 0 AND octet_length(\"Verifier\") > 0");
            });
            e.HasKey(x => x.Id);
            e.Property(x => x.Algorithm).IsRequired();
            e.Property(x => x.Salt).IsRequired();
            e.Property(x => x.Verifier).IsRequired();
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        // Human-slot passphrase verifiers: keyed by the principal id, which is never generated here. The
        // material is a tagged KDF, its parameters and the salt. SlotState is the lifecycle fact
        // (Active|Revoked|Invalidated).
        b.Entity<PassphraseVerifierRow>(e =>
        {
            e.ToTable("passphrase_verifiers", static t =>
            {
                t.HasCheckConstraint("ck_passphrase_verifiers_algorithm", "\"Algorithm\" IN ('argon2id')");
                t.HasCheckConstraint("ck_passphrase_verifiers_parameters", "\"MemoryKib\" > 0 AND \"Iterations\" > 0 AND \"Parallelism\" > 0");
                t.HasCheckConstraint("ck_passphrase_verifiers_material_present", "octet_length(\"Salt\") > 0 AND octet_length(\"Verifier\") > 0");
                t.HasCheckConstraint("ck_passphrase_verifiers_slot_state", "\"SlotState\" IN ('Active', 'Revoked', 'Invalidated')");
            });
            e.HasKey(x => x.PrincipalId);
            // The key is supplied by the caller as the owning principal's id, so one principal has
            // at most one passphrase slot.
            e.Property(x => x.PrincipalId).ValueGeneratedNever();
            e.Property(x => x.Algorithm).IsRequired();
            e.Property(x => x.Salt).IsRequired();
            e.Property(x => x.Verifier).IsRequired();
            e.Property(x => x.SlotState).IsRequired();
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        // System-slot verification keys: keyed by the principal id like the passphrase slot. The material
        // is the presented public SubjectPublicKeyInfo. SlotState is the lifecycle fact
        // (Active|Revoked|Invalidated).
        b.Entity<SystemVerificationKeyRow>(e =>
        {
            e.ToTable("system_verification_keys", static t =>
            {
                t.HasCheckConstraint("ck_system_verification_keys_material_present", "octet_length(\"SubjectPublicKeyInfo\") > 0");
                t.HasCheckConstraint("ck_system_verification_keys_slot_state", "\"SlotState\" IN ('Active', 'Revoked', 'Invalidated')");
            });
            e.HasKey(x => x.PrincipalId);
            // As with the passphrase slot, the caller supplies the principal id, giving each
            // principal at most one system key slot.
            e.Property(x => x.PrincipalId).ValueGeneratedNever();
            e.Property(x => x.SubjectPublicKeyInfo).IsRequired();
            e.Property(x => x.SlotState).IsRequired();
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        // Occurrence history, with (Id, Type) as an alternate key.
        b.Entity<OccurrenceRow>(e =>
        {
            e.ToTable("occurrences");
            e.HasKey(x => x.Id);
            e.Property(x => x.Type).IsRequired();
            e.Property(x => x.SubjectRef).IsRequired();
            e.Property(x => x.Summary).IsRequired();
            // The pair is unique because Id alone already is; it exists so other tables can
            // reference an occurrence together with its Type.
            e.HasAlternateKey(x => new { x.Id, x.Type });
        });

        // Modules run after every core entity is declared, so a module can reconfigure or
        // reference a core table; a later module can override an earlier one in type-name order.
        foreach (var m in _modules)
        {
            m.ConfigureModel(b);
        }
    }
}

// Composition identity: the DbContext type, the sorted module set and the design-time flag, so two module
// combinations never share a cached model.
internal sealed class ComposedModelCacheKeyFactory : IModelCacheKeyFactory
{
    /// <summary>
    /// Without this key, EF Core would cache the first composed model per context type and reuse it
    /// for a context built with a different module set, dropping or adding that set's tables.
    /// </summary>
    public object Create(DbContext context, bool designTime) =>
        (context.GetType(), context is PelvezaDbContext l ? l.ModuleSignature : string.Empty, designTime);
}
