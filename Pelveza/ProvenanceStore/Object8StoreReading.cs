/*
 * Turns the store's observation into a reading keyed by namespace and identity, then lets Adapt
 * pass that reading, with the observer and pass, to the adapter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelveza.InstallationModel;

namespace Pelveza.ProvenanceStore;

public static class Object8StoreReading
{
    /// <summary>
    /// Absent and Unobservable give no children, so callers cannot take a blocked store for an
    /// empty one.
    /// </summary>
    public static Object8ContainerReading Read(Object8Store store)
    {
        StoreObservation o = store.Observe();
        // Observe returns only Absent, Refused or Committed, so only a Committed container reaches
        // the listing below.
        if (o.ContainerOutcome == ObservationOutcome.Absent ||
            o.ContainerOutcome == ObservationOutcome.Refused)
            return new Object8ContainerReading(o.ContainerOutcome,
                Array.Empty<Object8ChildReading>(), Array.Empty<string>());
        var children = new List<Object8ChildReading>();
        // Both namespaces drop the extension, so "x.record" and "x.attempt" both read as "x" and
        // differ only by namespace.
        foreach (StoreRecordObservation c in o.CommittedChildren)
            children.Add(new Object8ChildReading(Object8Namespace.Committed,
                Path.GetFileNameWithoutExtension(c.Path), c.Outcome, c.Append, c.Detail));
        // Attempts carry no parsed record, since Observe marks each one Torn unread.
        foreach (StoreRecordObservation a in o.Attempts)
            children.Add(new Object8ChildReading(Object8Namespace.Attempts,
                Path.GetFileNameWithoutExtension(a.Path), a.Outcome, null, a.Detail));
        return new Object8ContainerReading(o.ContainerOutcome, children,
            o.UnrecognizedMaterial.Select(Path.GetFileName)
                .Select(n => n ?? string.Empty).ToList());
    }

    public static Object8Adaptation Adapt(Object8Store store,
        ObserverIdentity observer, AcquisitionPass pass) =>
        Object8Adapter.Adapt(Read(store), observer, pass);
}
