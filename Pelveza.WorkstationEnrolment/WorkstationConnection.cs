/// <summary>
/// The workstation's record of belonging, written to workstation.json: the https address of the
/// Pelveza server this workstation belongs to.
/// </summary>
internal sealed record WorkstationConnection(string Server);
