/*
 * Three seat results: a seat held, all seats in use, or unlimited.
 */
namespace Pelveza.ServiceHost.Licensing;

public enum SeatOutcome { Held, AllSeatsInUse, NotLimited }
