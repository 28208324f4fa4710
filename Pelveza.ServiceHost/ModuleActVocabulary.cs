using System.Reflection;

namespace Pelveza.ServiceHost;

// The composition root's acts vocabulary: every act a module declares.
// The composition root is what holds knowledge of every module's act
// classes (Pelveza.Authorization.IProtectedActCatalog).
public static class ModuleActVocabulary
{
    // Each module's act classes. Adding a module's act classes here is
    // the entirety of its vocabulary's entry into the catalog.
    static readonly Type[] Declaring =
    [
        typeof(Pelveza.DomainCore.LocationActs),
        typeof(Pelveza.DomainCore.ResourceActs),
        typeof(Pelveza.DomainCore.ItemActs),
        typeof(Pelveza.Acquisitions.AcquisitionActs),
        typeof(Pelveza.Circulation.CirculationActs),
        typeof(Pelveza.PrincipalAdministration.PrincipalAdministrationActs),
        typeof(Pelveza.Authorization.AuthorizationPolicyActs),
        typeof(Pelveza.ReconstitutionAccountability.ReconstitutionAccountabilityActs),
        typeof(Pelveza.Authentication.CredentialLifecycleActs),
        typeof(Pelveza.InstitutionalConfiguration.InstitutionalConfigurationActs),
        typeof(Pelveza.Orchestration.MigrationActs),
        typeof(Pelveza.Orchestration.ReportingActs),
        typeof(Pelveza.ServiceHost.Desks.DeskAdministrationActs),
    ];

    // Every public static OperationName field of the declaring classes.
    public static IReadOnlySet<string> Registered() =>
        Declaring
            .SelectMany(t => t.GetFields(
                BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
            .Where(f => f.FieldType == typeof(Pelveza.Kernel.OperationName))
            .Select(f => ((Kernel.OperationName)f.GetValue(null)!).Value)
            .ToHashSet(StringComparer.Ordinal);
}
