/*
 * Declares and reads a reconstitution boundary: a state effect naming the governing occurrence, a
 * store contract for the current declaration, one declaration by id or the full history, and
 * operation names for these acts. Validate trims the basis and fails when nothing remains.
 * Summarize does no trimming of its own, so it is meant to take Validate's success value.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;

namespace Pelveza.ReconstitutionAccountability;

public sealed record DeclareReconstitutionBoundaryEffect(OccurrenceId GoverningOccurrenceId)
    : StateEffect;

public interface IReconstitutionBoundaryStore
{
    Task<Occurrence> GetCurrentAsync(CancellationToken ct = default);
    Task<Occurrence> GetDeclarationAsync(OccurrenceId id,
        CancellationToken ct = default);
    Task<IReadOnlyList<Occurrence>> GetHistoryAsync(CancellationToken ct = default);
}

public static class ReconstitutionAccountabilityActs
{
    public static readonly OperationName DeclareReconstitutionBoundary = new("ReconstitutionAccountability.DeclareReconstitutionBoundary");
    public static readonly OperationName ReadBoundary = new("ReconstitutionAccountability.ReadBoundary");
    public static readonly OperationName BoundaryHistory = new("ReconstitutionAccountability.BoundaryHistory");
}

public static class ReconstitutionBoundaryErrors
{
    public static readonly Error BasisRequired = new("reconstitution_boundary.basis_required", "A declaration requires an institutional basis.");
}

public static class ReconstitutionBoundaryDeclaration
{
    public const string OccurrenceType = "ReconstitutionBoundaryDeclared";
    public const string DeploymentSubject = "authoritative-deployment";

    public static Result<string> Validate(string basis)
    {
        // Null counts as empty, so null and whitespace-only input both fail with BasisRequired; "
        // audit " passes as "audit".
        basis = (basis ?? string.Empty).Trim();
        return basis.Length == 0
            ? Result.Failure<string>(ReconstitutionBoundaryErrors.BasisRequired)
            : Result.Success(basis);
    }

    /// <summary>
    /// The basis is appended unchanged, so "audit" yields "Reconstitution boundary declared. Basis:
    /// audit".
    /// </summary>
    public static string Summarize(string basis) => "Reconstitution boundary declared. Basis: " + basis;
}
