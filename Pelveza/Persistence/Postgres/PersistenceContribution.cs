namespace Pelveza.Persistence.Postgres;

// A contribution to the persistence model, tagged with the phase it belongs to.
public abstract record PersistenceContribution(PersistencePhase Phase);

// A row to be tracked, optionally carrying its establishment payload.
public sealed record AddTrackedRow(object Row, EstablishmentPayload? Establishment = null)
    : PersistenceContribution(PersistencePhase.Tracked);
