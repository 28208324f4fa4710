/*
 * Builds, as one list, the Postgres persistence modules that the composition layer registers, one
 * for each of seven areas from acquisitions to reconstitution accountability.
 */
using System.Collections.Generic;
using Pelveza.Acquisitions.Persistence.Postgres;
using Pelveza.Authorization.Persistence.Postgres;
using Pelveza.Circulation.Persistence.Postgres;
using Pelveza.InstallationBinding.Persistence.Postgres;
using Pelveza.InstitutionalConfiguration.Persistence.Postgres;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalAdministration.Persistence.Postgres;
using Pelveza.ReconstitutionAccountability.Persistence.Postgres;

namespace Pelveza.Composition;

public static class PersistenceComposition
{
  /// <summary>
  /// Each call creates fresh module instances, so callers never share module objects across calls,
  /// and returns them in the fixed order listed below.
  /// </summary>
  public static IReadOnlyList<IPersistenceModule> Modules()
  {
    return
    [
      new AcquisitionPersistenceModule(),
      new AuthorizationPersistenceModule(),
      new CirculationPersistenceModule(),
      new InstallationBindingPersistenceModule(),
      new InstitutionalConfigurationPersistenceModule(),
      new PrincipalAdministrationPersistenceModule(),
      new ReconstitutionAccountabilityPersistenceModule(),
    ];
  }
}
