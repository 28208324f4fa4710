/*
 * Maps each RuleId to a fixed citation string and marks a separate subset of identifiers as
 * model-originated. Cite indexes the Citations dictionary, IsModelOriginated checks membership in
 * the ModelOriginated hash set, and All copies the dictionary's keys into a new array on every
 * read, so callers never hold a live view. Both tables are static readonly fields built once when
 * the type initializes, and the type exposes no member that changes them afterwards. The two
 * tables are independent: IsModelOriginated never consults Citations, so keeping the ISM_
 * identifiers in both depends only on the initializers matching. The order of All follows the
 * dictionary's enumeration order, and callers should not depend on it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelveza.InstallationModel;

/// <summary>
/// Provenance for every governing-rule identifier the derivations cite. The citations are
/// kept verbatim and are never re-phrased on the way through: the finding classes carry the
/// identifier, and this table — the one place in the implementation that names rules — is
/// where the identifier resolves to its source text.
/// </summary>
public static class GoverningRules
{
    /// <summary>
    /// Holds an entry for every one of the fifty-six RuleId members, so Cite succeeds for any named
    /// member. An integer cast to RuleId outside the declared values is not a key, and the indexer
    /// throws KeyNotFoundException for it. A RuleId member added without an entry here makes Cite
    /// throw for that member and leaves it out of All. The initializer uses index assignments, so a
    /// repeated key would silently overwrite the earlier text instead of failing at startup.
    /// Exposing the field as IReadOnlyDictionary leaves no way through it to add or replace
    /// entries.
    /// </summary>
    private static readonly IReadOnlyDictionary<RuleId, string> Citations =
        new Dictionary<RuleId, string>
        {
            [RuleId.W1_P1] = "Installation Constitution, W1-P1 — Installation is not Institution.",
            [RuleId.W1_OB_01] = "Installation Constitution, W1-OB-01 — institutional content preservation on uninstall.",
            [RuleId.W1_OB_02] = "Installation Constitution, W1-OB-02 — shared-database authoritative-writer exclusion.",
            [RuleId.W1_OB_04] = "Installation Constitution, W1-OB-04 — no installation-local durable authoritative binding representation.",
            [RuleId.W1_OB_05] = "Installation Constitution, W1-OB-05 — uninstall shall not silently end Local Security Evidence.",
            [RuleId.W1_OB_09] = "Installation Constitution, W1-OB-09 — no silent rotation of machine trust material.",
            [RuleId.W1_OB_11] = "Installation Constitution, W1-OB-11 — constitutional classification never follows a container.",
            [RuleId.W1_OB_13] = "Installation Constitution, W1-OB-13 — trust-material provenance; fail toward preservation.",
            [RuleId.W1_OB_14] = "Installation Constitution, W1-OB-14 — renewing or replacing trust material establishes no installation, binding or trust relationship.",
            [RuleId.M3_R11_1] = "Mechanism Selection, M3-R11-1 — use does not confer ownership; Pelveza owns the configuration of its trust relationship, not institution-supplied material.",
            [RuleId.M3_R11_2] = "Mechanism Selection, M3-R11-2 — renewal replaces the representation while continuing the established relationship; it is not establishment.",
            [RuleId.M3_R11_4] = "Mechanism Selection, M3-R11-4 — eliminate the reusable stored certificate password where an installation-owned machine trust facility can hold the key accessible only to the ServiceHost identity.",
            [RuleId.OQ_1_7] = "Installation Constitution, OQ-1.7 — local state cannot prove exclusive embodiment of a binding.",
            [RuleId.OQ_3_7] = "Installation Constitution, OQ-3.7 — first-run completion prohibited while custody transfer is pending.",
            [RuleId.M3_F7] = "Mechanism Selection, M3-F7 — certificate selection by subject alone is prohibited.",
            [RuleId.M3_F8] = "Mechanism Selection, M3-F8 — a certificate can claim a private key it cannot open; usability is proved by use.",
            [RuleId.M3_R12_1] = "Mechanism Selection, M3-R12-1 — uninstall preserving institutional content preserves minimal rebinding state.",
            [RuleId.M3_R12_2] = "Mechanism Selection, M3-R12-2 — coordinates are installation-local rebinding state; successors establish their own.",
            [RuleId.M3_RC_1] = "Mechanism Selection, M3-RC-1 — after relinquishment, ordinary uninstall may not destroy the ceremony record until enrollment or a governed alternative.",
            [RuleId.M3_R13_1] = "Mechanism Selection, M3-R13-1 — transaction checkpoints shall not become indefinite historical archives.",
            [RuleId.M3_R20_1] = "Mechanism Selection, M3-R20-1 — binding and reachability are distinct objects; no authority inferred from equality; reachability is not identity.",
            [RuleId.M3_R21_1] = "Mechanism Selection, M3-R21-1 — uninstall preserving Local Security Evidence preserves the state required to locate it.",
            [RuleId.M4_A_P1] = "Mechanism Selection, M4-A-P1 — a shared container is closed over its admitted constitutional objects.",
            [RuleId.M4_A_P2] = "Mechanism Selection, M4-A-P2 — sharing a physical parent creates no shared ownership, mutation authority, retention or disposition.",
            [RuleId.M4_B_TIERS] = "Mechanism Selection, M4-B — elevated setup establishes installation facts only; institutional acts are unreachable from it.",
            [RuleId.M4_B_F3] = "Mechanism Selection, M4-B-F3 — collecting a value is not establishing it.",
            [RuleId.M4_C_F1] = "Mechanism Selection, M4-C-F1 — a host-name change requires a trust transition; a port change is ordinary repair.",
            [RuleId.M4_C] = "Mechanism Selection, M4-C — ordered independent commits, must-change-together, derived-following: three shapes, three vocabularies.",
            [RuleId.M4_D] = "Mechanism Selection, M4-D freeze — disposition is provenance-governed; missing, conflicting or insufficient provenance resolves to preservation.",
            [RuleId.M4_D_P1] = "Mechanism Selection, M4-D-P1 — creation provenance is not disposal authority for institutional content.",
            [RuleId.M4_D_P2] = "Mechanism Selection, M4-D-P2 — name similarity is not provenance; what setup did not record, it does not know later.",
            [RuleId.M4_D_P3] = "Mechanism Selection, M4-D-P3 — container ownership does not confer member disposition.",
            [RuleId.M4_D_F1] = "Mechanism Selection, M4-D-F1 — the provenance record cannot be removed while it still justifies preserved material.",
            [RuleId.M5_P1] = "Mechanism Selection, M5-P1 — durable transaction state only where reality cannot distinguish interruption from drift.",
            [RuleId.M5_P2] = "Mechanism Selection, M5-P2 — provenance precedes creation; intent never establishes existence; reconcile only against observed reality.",
            [RuleId.M5_R1] = "Mechanism Selection, M5-R1 — at most one coordinated installation transition in flight.",
            [RuleId.M5_R2] = "Mechanism Selection, M5-R2 — resume follows authoritative reality, never checkpoint preference; reality matching neither → refuse and report.",
            [RuleId.M5_R3] = "Mechanism Selection, M5-R3 — evidence-locus transition needs no checkpoint; interruption residue may not be deleted for neatness.",
            [RuleId.M5_R4] = "Mechanism Selection, M5-R4 — provenance is intent-first and retired last.",
            [RuleId.M5_R5] = "Mechanism Selection, M5-R5 — unexpected absence of preserve-recorded material is a reportable anomaly; provenance is never rewritten to legitimise reality.",
            [RuleId.M5_B1] = "Mechanism Selection, M5 boundary protocol 1 — the enrolled verifier row is the commit fact; never regenerate, never re-enroll; institutional acts are never repeated to tidy local state.",
            [RuleId.M5_B4] = "Mechanism Selection, M5 boundary protocol 4 — only the checkpoint makes the database commit fact meaningful; checkpoint absent plus a candidate database → refuse to guess.",
            [RuleId.PG_S3_RC_8] = "PostgreSQL Servicing, PG-S3-RC-8 — a successful upgrade is not authority; authority is the Object 1 commit.",
            [RuleId.PG_S3_RC_10] = "PostgreSQL Servicing, PG-S3-RC-10 — the predecessor is rollback material; generated deletion scripts carry no Pelveza disposal authority.",
            [RuleId.S3_L1_OBJECT1_UNEXERCISED] = "PostgreSQL Servicing S3 closure limit — the Object 1 authority transition has never been exercised on live installation state; it is an open acceptance obligation, not a proven mechanism.",
            [RuleId.ISM_R1] = "Installation State Model, ISM-R1 — Product Owner ruling, 2026-08-13, status: authorized policy. After custody has been relinquished, loss of the ceremony record before Institutional Enrollment prevents ordinary continuation or rollback. The installation requires explicit recovery; observations or operator assertion cannot reconstruct the missing authority.",
            [RuleId.ISM_R2] = "Installation State Model, ISM-R2 — Product Owner ruling, 2026-08-13, status: authorized policy. Object 8 shall carry a durable provenance entry recording that Custody Relinquished occurred, committed before the system may report or proceed from Custody Relinquished. The two carriers occupy different semantic roles and failure domains; a disagreement between them is a contradiction requiring the applicable interruption/recovery classification, never resolution by preference, and never permission to infer the missing fact.",
            [RuleId.ISM_R3] = "Installation State Model, ISM-R3 — Product Owner ruling, 2026-08-13, status: authorized policy. Provenance-ahead-of-record is Resumable only where an authoritative ceremony transition record proves this installation had already admitted the Custody Relinquishment transition and is within the defined Object-8-first boundary; the only continuation authorized is completing the admitted ceremony-record advancement. Absent, malformed, refused or mismatched transition context leaves RequiresRecovery. No timestamps, newer-file heuristics, operator assertion, candidate material or plausible sequence substitute for the checkpoint. Record-ahead-without-the-entry has no symmetrical resume rule.",
            [RuleId.ISM_R4] = "Installation State Model, ISM-R4 — Product Owner ruling, 2026-08-13, status: authorized policy. Object 8 records provenance established by authorized transitions; it does not create provenance authority by assertion. A syntactically valid standalone entry has zero disposition authority; ACL, path, hostname, machine identity and operator assertion cannot repair missing transition linkage; a signature protects representation only and manufactures nothing.",
            [RuleId.ISM_R5] = "Installation State Model, ISM-R5 — Product Owner ruling, 2026-08-13, status: authorized policy. Where a provenance history is internally valid but its currentness against the installation lineage cannot be established, derived disposition authority is not usable: stale-but-valid provenance may preserve, never destroy. No timestamp, in-record sequence, file time or latest-entry-wins establishes freshness. Deliberately asymmetric toward preservation.",
            [RuleId.ISM_R6] = "Installation State Model, ISM-R6 — Product Owner ruling, 2026-08-13, status: authorized policy. An Object 8 entry has provenance effect only after its individual commitment is recognizable; a committed prefix remains usable and an interrupted tail contributes no provenance facts, however convincing its contents.",
            [RuleId.ISM_R7] = "Installation State Model, ISM-R7 — Product Owner ruling, 2026-08-13, status: authorized policy; the narrow W1-OB-04 carve-out. Object 8 may durably carry the canonical Installation Binding reference as provenance linkage for the transition an entry belongs to; it may not define, replace, advance or select installation lineage. The reference cannot be interpreted without validation against the authoritative binding lineage; a copied record establishes at most a claim of association with binding B, never that this machine is currently installation B.",
            [RuleId.ISM_R8] = "Installation State Model, ISM-R8 — Product Owner ruling, 2026-08-13, status: authorized policy. Before Binding Establishment an entry belongs to the establishment transaction, not to a binding lineage. When Binding Establishment commits, that already-admitted set may be re-anchored to the canonical binding reference: adoption of already-authorized provenance, never rewriting — the original entry identity and fact remain recognizable. Failure before establishment must not let provisional entries masquerade as established-installation provenance; an identical entry copied outside the establishment transaction is not eligible.",
            [RuleId.ISM_R9] = "Installation State Model, ISM-R9 — Product Owner ruling, 2026-08-13, status: authorized policy. A fully offline installation does not possess destructive authority derived from Object 8 when current binding lineage cannot be established: inability to establish current authority is never converted into authority to destroy. No offline override, confirmation, administrator-is-root rule, force flag or locally stored freshness may defeat this; safe incomplete removal is preferred over unauthorized destructive removal.",
            [RuleId.ISM_R10] = "Installation State Model, ISM-R10 — Product Owner ruling, 2026-08-13, status: authorized policy. A provenance entry records the binding context in which its admitted transition occurred; binding succession advances the lineage and does not rewrite prior provenance into the successor. Predecessor-referenced entries contribute under a successor only when the authoritative binding lineage establishes the referenced binding as an ancestor of the applicable current successor — a lineage evaluation, never an Object 8 modification. New post-succession transitions reference the successor binding. Cross-binding supersession through a proven predecessor relation creates a new successor-binding fact; the predecessor entry remains historical truth forever. Containing predecessor records never declares an embodiment the legitimate successor, and there is no mass-adoption ceremony.",
            [RuleId.ISM_R11] = "Installation State Model, ISM-R11 — Product Owner ruling, 2026-08-13, status: authorized policy. Effective provenance is determined by admitted causal relationships, not representation order. Multiple causally unordered effective candidates for the same provenance subject constitute a contradiction and confer no authority requiring a unique effective disposition; enumeration order, physical order, filename order, timestamps, lexical identity and last-encountered may not resolve it. Historical truth remains intact; what fails is the claim that the record establishes one effective disposition, so destructive evaluation fails closed — preservation as the consequence of failing to establish destructive authority, not as a winner. Object 8 has a causal partial order and no semantically meaningful total append order; a complete logical history derives identically under any enumeration preserving the same causal graph, while an uncommitted record never becomes committed merely because its referenced predecessor exists.",
        };

    /// <summary>The Product-Owner rulings authored as model text.</summary>
    private static readonly IReadOnlySet<RuleId> ModelOriginated =
        new HashSet<RuleId>
        {
            RuleId.ISM_R1, RuleId.ISM_R2, RuleId.ISM_R3, RuleId.ISM_R4,
            RuleId.ISM_R5, RuleId.ISM_R6, RuleId.ISM_R7, RuleId.ISM_R8,
            RuleId.ISM_R9, RuleId.ISM_R10, RuleId.ISM_R11,
        };

    /// <summary>The verbatim source text the identifier is cited to.</summary>
    public static string Cite(RuleId id) => Citations[id];

    /// <summary>Whether the identifier is a Product-Owner ruling authored as model text
    /// rather than transcribed verbatim from a governing instrument.</summary>
    public static bool IsModelOriginated(RuleId id) => ModelOriginated.Contains(id);

    /// <summary>Every identifier the set governs by.</summary>
    public static IReadOnlyCollection<RuleId> All => Citations.Keys.ToArray();
}
