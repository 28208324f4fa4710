/*
 * Wrap a reservation or hold as a state effect that places or establishes it, or consumes it.
 */
using Pelveza.Persistence;

namespace Pelveza.Circulation;

public sealed record PlaceReservationEffect(Reservation Reservation) : StateEffect;

public sealed record ConsumeReservationEffect(Reservation Reservation) : StateEffect;

public sealed record EstablishHoldEffect(Hold Hold) : StateEffect;

public sealed record ConsumeHoldEffect(Hold Hold) : StateEffect;
