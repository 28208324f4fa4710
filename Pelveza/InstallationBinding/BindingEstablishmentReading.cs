namespace Pelveza.InstallationBinding;

/// <summary>What a read of a committed Binding Establishment found; only Read carries a correlation.</summary>
public enum BindingEstablishmentReadingFinding { Read, Absent, Unobservable, Malformed }

/// <summary>The binding reference and establishment transaction that one committed establishment records.</summary>
public sealed record BindingEstablishmentCorrelation(string BindingReference, string TransactionId);

public sealed record BindingEstablishmentReading(
    BindingEstablishmentReadingFinding Finding,
    BindingEstablishmentCorrelation Correlation,
    string? Detail = null);

/// <summary>Reads the committed Binding Establishment of one establishment transaction.</summary>
public interface IBindingEstablishmentReader
{
    Task<BindingEstablishmentReading> ReadByTransactionAsync(string transactionId, CancellationToken ct = default);
}
