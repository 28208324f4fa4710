using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Circulation;
using Pelveza.Contracts;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// The deployment-migration workflow: the importation and the extraction of an
/// institution's records held outside the system.
///
/// <para>
/// Two acts of this workflow, performed through <i>administer migration</i>: the
/// <i>importation</i> and the <i>extraction</i>. Everything else it works with is
/// principal <i>administration</i> and the four vocabularies' own acts — a date with
/// the deployer, not a third responsibility.
/// </para>
///
/// <para>
/// "No preservation without reconstitution": an institution's records are
/// preserved by being put back together in an operating system, not by a bespoke
/// format. So the CSVs here are plain, standard CSV — because they leave the system
/// and enter another, not because they are this system's state; internally a
/// migration compiles to the same <i>DurableOutcome</i>, the same transition records
/// and the same validation path as any record product. The deployer and this
/// orchestration know CSVs; the kernel and domain do not.
/// </para>
///
/// <para>
/// Importation is planned in full and then committed as <b>one</b> outcome: any
/// record that will not be accepted returns a refusal that <i>names its line and
/// its value</i>, and nothing is written. The operation is not re-runnable.
/// Extraction writes nothing and is redone whenever wanted.
/// </para>
/// </summary>
public sealed class MigrationOrchestrator : IMigrationOrchestrator
{
    /// <summary>The operational-history type a completed importation records.</summary>
    public const string OccurrenceType = "InstitutionalRecordsImported";

    // What importing performs beyond <i>administer migration</i> itself — each
    // record carries its own vocabulary's act. Naming them here, rather than
    // inferring them from what rows happen to be present, means a principal who
    // lacks, say, the act of creating locations is <i>refused</i> with a reason
    // they can act on, instead of silently under-migrating.
    private static readonly OperationName[] ImportPerforms =
    [
        LocationActs.Create,
        ResourceActs.Create,
        ItemActs.Create,
        CirculationActs.AdmitMember,
    ];

    // What extracting performs beyond <i>administer migration</i> itself.
    private static readonly OperationName[] ExportPerforms =
    [
        LocationActs.Read,
        ResourceActs.Read,
        ItemActs.Read,
        CirculationActs.ReadMember,
    ];

    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    private readonly IAuthoritativeStore _store;
    private readonly IMemberStore _members;
    private readonly IClock _clock;

    public MigrationOrchestrator(
        IPrincipalDirectory principals,
        IAuthorizationService authorization,
        IAuthoritativeStore store,
        IMemberStore members,
        IClock clock)
    {
        _principals = principals;
        _authorization = authorization;
        _store = store;
        _members = members;
        _clock = clock;
    }

    // ------------------------------------------------------- Importation

    public async Task<ImportResponse> ImportAsync(EstablishedActor establishedActor, ImportRequest request, CancellationToken ct = default)
    {
        // Resolution runs before any authorization; an unresolved principal gets a failure
        // response, not an unauthorized one.
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return ImportResponse.Failed("The authenticated principal could not be resolved.");
        }

        // The whole operation is gated before anything is read or assembled:
        // migrating is one act, and it stands or falls as one.
        foreach (var act in ImportPerforms.Prepend(MigrationActs.Import))
        {
            // The first act denied ends the check, so the message names only that one act even if
            // others are missing too.
            var decision = _authorization.Authorize(actor, act);
            if (!decision.Allowed)
            {
                return ImportResponse.Unauthorized(
                    "Importing performs " + act.Value + ", which this principal does not hold. " + decision.Reason);
            }
        }

        var refusals = new List<MigrationRefusal>();

        // Locations are read first because an item names one by code. Keys are
        // compared case-insensitively and typed by identity, never by raw string.
        var locations = new Dictionary<string, LocationId>(StringComparer.OrdinalIgnoreCase);
        foreach (var existing in await _store.ListLocationsAsync(ct))
        {
            // TryAdd keeps the first id when stored codes differ only in case.
            locations.TryAdd(existing.Code, existing.Id);
        }

        // Resources are read second because an item names one by title: either
        // one already held or one this migration establishes before its items.
        var resources = new Dictionary<string, ResourceId>(StringComparer.OrdinalIgnoreCase);
        foreach (var existing in await _store.ListResourcesAsync(null, ct))
        {
            resources.TryAdd(existing.Title, existing.Id);
        }

        // Barcodes are the one guarded identifier, so uniqueness is checked against
        // the whole estate AND across the import itself, before anything is written.
        var barcodes = (await _store.ListItemsAsync(null, ct)).Select(i => i.Barcode).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var effects = new List<StateEffect>();
        // Keys are the enum names, such as "Items", which the occurrence text lower-cases.
        var accepted = new Dictionary<string, int>();

        // ONE order, regardless of the order given: an item names a resource, and
        // a naming is NEVER establishing, so whatever it could be matched to must
        // already exist by the time an item is read.
        foreach (var family in new[] { MigrationFamily.Locations, MigrationFamily.Resources, MigrationFamily.Items, MigrationFamily.Members })
        {
            // Only the first dataset of each family is read; any later one with the same family is
            // ignored.
            var dataset = request.Datasets.FirstOrDefault(d => d.Family == family);
            if (dataset is null)
            {
                continue;
            }

            // Line numbers here count from this dataset's own header, so a refusal carries its
            // family alongside its line.
            var rows = Csv.Read(dataset.Csv);
            var read = 0;
            foreach (var (line, fields) in rows)
            {
                // Rows keep reading after a refusal so one response lists every bad line, not only
                // the first. A refused row still adds nothing to effects or to the lookup maps.
                var refusal = family switch
                {
                    MigrationFamily.Locations => ReadLocation(fields, locations, effects),
                    MigrationFamily.Resources => ReadResource(fields, resources, effects),
                    MigrationFamily.Items => ReadItem(fields, locations, resources, barcodes, effects),
                    MigrationFamily.Members => ReadMember(fields, effects),
                    _ => "Unknown record family.",
                };

                if (refusal is null)
                {
                    read++;
                }
                else
                {
                    refusals.Add(new MigrationRefusal(family, line, refusal));
                }
            }

            // Every dataset present is counted, even with zero rows. The occurrence text leaves
            // out zero counts, while the response still carries them.
            accepted[family.ToString()] = read;
        }

        // "Complete or returned with its reason": a record that cannot be accepted
        // stops the whole importation, and nothing is written. Partial
        // importation is refused by construction, not by policy.
        if (refusals.Count > 0)
        {
            return ImportResponse.Refused(refusals);
        }

        // An import whose datasets hold only headers, or none of the four families, reaches this
        // point with no refusals and no effects.
        if (effects.Count == 0)
        {
            return ImportResponse.Failed("The migration contained no records.");
        }

        // One occurrence: the importation is a single fact about the institution,
        // however many records it established. The instant is the deployment
        // boundary's — the occurrence schema requires a definite civil moment.
        var occurrence = Occurrence.Create(
            OccurrenceType,
            actor.Id,
            _clock.UtcNow,
            "authoritative-deployment-migration",
            "Institutional records imported: " + string.Join(", ", accepted.Where(a => a.Value > 0).Select(a => $"{a.Value} {a.Key.ToLowerInvariant()}")) + ".");

        var outcome = new DurableOutcome(effects, new[] { occurrence });
        // Every effect and the single occurrence go to the store in one outcome, so nothing
        // reaches the store before every row has passed.
        var result = await _store.AcceptAsync(outcome, ct);

        // The response is a projection OF the history: counts come from what an
        // accepted record produced, and the refusals above — never say that
        // something happened before acceptance.
        return result.Status == AcceptanceStatus.Accepted
            ? ImportResponse.Imported(accepted)
            : ImportResponse.Failed(result.Failure!.Detail);
    }

    /// <summary>One location row → a <see cref="CreateLocationEffect"/>, or a refusal.</summary>
    private static string? ReadLocation(
        IReadOnlyDictionary<string, string> fields,
        Dictionary<string, LocationId> known,
        List<StateEffect> effects)
    {
        var code = Field(fields, "code");
        var name = Field(fields, "name");

        // The known map already holds existing codes and codes earlier in this file, so a code
        // repeated within the import is refused as well. Matching ignores case, so "A1" after "a1"
        // is refused.
        if (known.ContainsKey(code))
        {
            return $"A location with code '{code}' already exists.";
        }

        var created = Location.Create(code, name);
        if (created.IsFailure)
        {
            return created.Error.Message;
        }

        known[code] = created.Value.Id;
        effects.Add(new CreateLocationEffect(created.Value));
        return null;
    }

    /// <summary>One resource row → a <see cref="CreateResourceEffect"/>, or a refusal.</summary>
    private static string? ReadResource(
        IReadOnlyDictionary<string, string> fields,
        Dictionary<string, ResourceId> known,
        List<StateEffect> effects)
    {
        var title = Field(fields, "title");
        var author = Field(fields, "author");

        // Resources carry no guarded identifier, so there is nothing to collide
        // on — a repeated title is two resources, by the model's own rule.
        var created = Resource.Create(title, string.IsNullOrWhiteSpace(author) ? null : author);
        if (created.IsFailure)
        {
            return created.Error.Message;
        }

        // TryAdd keeps the first id for a title, whether already held or earlier in the file. An
        // item naming a repeated title links to that first resource.
        known.TryAdd(title, created.Value.Id);
        effects.Add(new CreateResourceEffect(created.Value));
        return null;
    }

    /// <summary>One item row → a <see cref="CreateItemEffect"/>, or a refusal.</summary>
    private static string? ReadItem(
        IReadOnlyDictionary<string, string> fields,
        IReadOnlyDictionary<string, LocationId> locations,
        IReadOnlyDictionary<string, ResourceId> resources,
        HashSet<string> barcodes,
        List<StateEffect> effects)
    {
        var barcode = Field(fields, "barcode");
        var resourceTitle = Field(fields, "resource_title");
        var locationCode = Field(fields, "location_code");

        // Add both tests and claims the barcode, so a second row with the same barcode in one file
        // is refused as already in use. Comparison ignores case.
        if (!barcodes.Add(barcode))
        {
            return $"Barcode '{barcode}' is already in use.";
        }

        // "Nothing is knowable about it" (AUTHORITATIVE-RECORD-MODEL.md §3.1):
        // both are optional, and a NAMED link must resolve.
        ResourceId? resourceId = null;
        if (!string.IsNullOrWhiteSpace(resourceTitle))
        {
            if (!resources.TryGetValue(resourceTitle, out var id))
            {
                return $"No resource titled '{resourceTitle}' — it is neither already catalogued nor in this migration.";
            }

            resourceId = id;
        }

        LocationId? locationId = null;
        if (!string.IsNullOrWhiteSpace(locationCode))
        {
            if (!locations.TryGetValue(locationCode, out var id))
            {
                return $"No location with code '{locationCode}' — it is neither already present nor in this migration.";
            }

            locationId = id;
        }

        var created = Item.Create(barcode, resourceId, locationId);
        if (created.IsFailure)
        {
            return created.Error.Message;
        }

        effects.Add(new CreateItemEffect(created.Value));
        return null;
    }

    /// <summary>
    /// One member row → an <see cref="EstablishMemberEffect"/>, or a refusal.
    /// </summary>
    private static string? ReadMember(
        IReadOnlyDictionary<string, string> fields,
        List<StateEffect> effects)
    {
        // Migration establishes the name alone: contact survives migration only
        // in a migration that now carries it, and may always remain unknown.
        var admitted = Member.Admit(MemberId.New(), Field(fields, "display_name"));
        if (admitted.IsFailure)
        {
            return admitted.Error.Message;
        }

        effects.Add(new EstablishMemberEffect(admitted.Value));
        return null;
    }

    /// <summary>
    /// A missing column and an empty value both come back as an empty string, and values are
    /// trimmed, so the factories see the same input for each.
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> fields, string name) =>
        fields.TryGetValue(name, out var value) ? value.Trim() : string.Empty;

    // ------------------------------------------------------- Extraction

    public async Task<ExportResponse> ExportAsync(EstablishedActor establishedActor, CancellationToken ct = default)
    {
        foreach (var act in ExportPerforms.Prepend(MigrationActs.Export))
        {
            // Unlike import, a denial or an unresolved principal throws instead of returning a
            // response, and the principal is resolved again for each act.
            RequireAuthorized(establishedActor, act);
        }

        var locations = await _store.ListLocationsAsync(ct);
        var resources = await _store.ListResourcesAsync(null, ct);
        var items = await _store.ListItemsAsync(null, ct);
        var members = await _members.ListAsync(null, ct);

        // The mapping between identity and the readable value the file carries.
        var codes = new Dictionary<LocationId, string>();
        foreach (var location in locations)
        {
            codes.TryAdd(location.Id, location.Code);
        }

        var titles = new Dictionary<ResourceId, string>();
        foreach (var resource in resources)
        {
            titles.TryAdd(resource.Id, resource.Title);
        }

        // Every record goes out: closing an institution's stay does not redact what
        // it held (THE-SYSTEM.md §11).
        var datasets = new[]
        {
            new MigrationDataset(MigrationFamily.Locations, Csv.Write(
                ["code", "name"],
                locations.Select(l => (IReadOnlyList<string>)[l.Code, l.Name]))),

            new MigrationDataset(MigrationFamily.Resources, Csv.Write(
                ["title", "author"],
                resources.Select(r => (IReadOnlyList<string>)[r.Title, r.Author ?? string.Empty]))),

            new MigrationDataset(MigrationFamily.Items, Csv.Write(
                ["barcode", "resource_title", "location_code"],
                items.Select(i =>
                {
                    // An item whose resource or location is missing from the listings exports an
                    // empty column, which import reads back as no link.
                    var title = i.ResourceId is { } resourceId && titles.TryGetValue(resourceId, out var knownTitle) ? knownTitle : string.Empty;
                    var code = i.LocationId is { } locationId && codes.TryGetValue(locationId, out var knownCode) ? knownCode : string.Empty;
                    return (IReadOnlyList<string>)[i.Barcode, title, code];
                }))),

            // The population only — NEVER loans or requests: a loan's receiver is
            // a specific record, and carrying the loan without it would put a
            // second causal source into receipt.
            // No contact information, by the brief's own rule: a contact value
            // is PII, and this artefact names its limits explicitly — that
            // field is a deliberate extension on the extracting deployer.
            new MigrationDataset(MigrationFamily.Members, Csv.Write(
                ["display_name"],
                members.Select(m => (IReadOnlyList<string>)[m.DisplayName]))),
        };

        return new ExportResponse(datasets);
    }

    /// <summary>
    /// Throws AuthorizationDeniedException naming the act, both when the principal cannot be
    /// resolved and when the act is denied.
    /// </summary>
    private void RequireAuthorized(EstablishedActor establishedActor, OperationName act)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null || !_authorization.Authorize(actor, act).Allowed)
        {
            throw new AuthorizationDeniedException(act);
        }
    }
}

/// <summary>
/// Plain CSV — RFC 4180: quoted fields, <c>""</c> inside quotes, CRLF or LF line
/// endings, and a header row.
///
/// <para>
/// Hand-rolled rather than pulled in: the format is this system's one input
/// encoding, it must run offline with no NuGet source, and a dependency for a
/// few lines of quoting would buy nothing.
/// </para>
/// </summary>
internal static class Csv
{
    /// <summary>
    /// Reads a CSV into its data rows, keyed by the (normalised) header.
    ///
    /// <para>
    /// Each row carries the 1-based line number it came from, so refusals name
    /// a position a person can open in an editor — the brief wants "names its
    /// line and its value", not an index into a collection.
    /// </para>
    /// </summary>
    public static IReadOnlyList<(int Line, IReadOnlyDictionary<string, string> Fields)> Read(string csv)
    {
        var records = SplitRecords(csv);
        var rows = new List<(int, IReadOnlyDictionary<string, string>)>();
        if (records.Count == 0)
        {
            return rows;
        }

        // Headers are trimmed and lower-cased so "Code " and "code" both reach Field("code"). An
        // empty input returns no rows, which the importer treats as no records.
        var header = records[0].Select(h => h.Trim().ToLowerInvariant()).ToArray();
        for (var r = 1; r < records.Count; r++)
        {
            var fields = records[r];

            // A blank trailing row is not a record.
            if (fields.Count == 1 && string.IsNullOrWhiteSpace(fields[0]))
            {
                continue;
            }

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var c = 0; c < header.Length; c++)
            {
                // Short rows are padded with empty strings, and fields beyond the header are
                // dropped. A repeated header name keeps the value of its last column, since the
                // keys ignore case.
                dict[header[c]] = c < fields.Count ? fields[c] : string.Empty;
            }

            // The record number is 1-based and the header is record 1, so data record r sits at
            // line r + 1. Lines are counted per record, not per physical line, so a quoted field
            // spanning lines shifts every later number below its editor line.
            rows.Add((r + 1, dict));
        }

        return rows;
    }

    public static string Write(IReadOnlyList<string> header, IEnumerable<IReadOnlyList<string>> rows)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(",", header.Select(Quote)));
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(",", row.Select(Quote)));
        }

        return sb.ToString();
    }

    private static string Quote(string value)
    {
        // Only values containing a comma, quote, CR or LF are quoted, with inner quotes doubled.
        // Leading and trailing spaces go out bare, and Field trims them on import, so they do not
        // survive a round trip.
        return value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    private static List<List<string>> SplitRecords(string csv)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new System.Text.StringBuilder();
        var quoted = false;

        for (var i = 0; i < csv.Length; i++)
        {
            var ch = csv[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted field is one literal quote, and the index
                    // skips its second half. A single quote ends quoting, but the field stays
                    // open: text after the closing quote is appended to the same field.
                    if (i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    field.Append(ch);
                }
            }
            else
            {
                switch (ch)
                {
                    case '"':
                        quoted = true;
                        break;
                    case ',':
                        record.Add(field.ToString());
                        field.Clear();
                        break;
                    // A carriage return outside quotes is dropped so CRLF and LF endings split
                    // alike; inside quotes it falls to the branch above and is kept in the value.
                    case '\r':
                        break;
                    case '\n':
                        record.Add(field.ToString());
                        records.Add(record.ToList());
                        record.Clear();
                        field.Clear();
                        break;
                    default:
                        field.Append(ch);
                        break;
                }
            }
        }

        // Input with no final newline still yields its last record; input that ends in a newline
        // adds nothing here, because the newline case already emitted the record and cleared both
        // buffers.
        if (field.Length > 0 || record.Count > 0)
        {
            record.Add(field.ToString());
            records.Add(record.ToList());
        }

        return records;
    }
}
