/*
 * Named operations for acquisition orders, held as shared static values: placing, receiving,
 * cancelling, reading one order and reading its history.
 */
using Pelveza.Kernel;

namespace Pelveza.Acquisitions;

public static class AcquisitionActs
{
    public static readonly OperationName Place = new("Acquisition.Place");
    public static readonly OperationName Receive = new("Acquisition.Receive");
    public static readonly OperationName Cancel = new("Acquisition.Cancel");
    public static readonly OperationName Read = new("Acquisition.Read");
    public static readonly OperationName History = new("Acquisition.History");
}
