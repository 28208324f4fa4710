/*
 * Tests ServiceAce, which edits service security descriptors as SDDL strings. It converges a
 * grantee's allow entry to exact rights, strips the grantee's entries, and grants or removes
 * interactive users' start right. Each case checks the exact resulting string, the matching
 * predicate, and that running the same edit again returns the same string.
 */
using Pelveza.EstablishmentAce;
using Xunit;

namespace Pelveza.Tests;

public class ServiceAceTests
{
    private const string Grantee = "S-1-5-80-1111-2222-3333-4444-5555";
    /// <summary>
    /// Differs from Grantee only by one trailing digit; the stripping test shows matching is on the
    /// whole SID, not a prefix.
    /// </summary>
    private const string Other = "S-1-5-80-1111-2222-3333-4444-55556";
    /// <summary>
    /// Other DACL entries, for SY, BA and IU, that every edit must keep in their order.
    /// </summary>
    private const string Rest = "(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)";
    /// <summary>
    /// A SACL after the DACL; new entries go inside the DACL, before it.
    /// </summary>
    private const string Sacl = "S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)";

    [Fact]
    public void Converging_adds_exactly_the_grantees_entry_and_a_second_run_changes_nothing()
    {
        var current = "D:" + Rest + Sacl;
        var converged = ServiceAce.Converge(current, Grantee);
        // The grantee's entry with LCRPRC is put at the start of the DACL.
        Assert.Equal($"D:(A;;LCRPRC;;;{Grantee}){Rest}{Sacl}", converged);
        Assert.False(ServiceAce.IsConverged(current, Grantee));
        Assert.True(ServiceAce.IsConverged(converged, Grantee));
        Assert.Equal(converged, ServiceAce.Converge(converged, Grantee));
        // The protected flag P stays in place and the entry goes right after it.
        var stop = ServiceAce.ConvergeRights("D:P" + Rest, Grantee, "LCRPRCWP");
        Assert.Equal($"D:P(A;;LCRPRCWP;;;{Grantee}){Rest}", stop);
        Assert.Equal(stop, ServiceAce.ConvergeRights(stop, Grantee, "LCRPRCWP"));
        // A descriptor with no DACL part throws instead of gaining one.
        Assert.Throws<InvalidOperationException>(() => ServiceAce.Converge("O:SYG:SY", Grantee));
    }

    [Fact]
    public void An_empty_dacl_takes_the_entry_before_the_sacl()
    {
        Assert.Equal($"D:(A;;LCRPRC;;;{Grantee}){Sacl}", ServiceAce.Converge("D:" + Sacl, Grantee));
        Assert.Equal($"D:P(A;;RP;;;{Grantee}){Sacl}", ServiceAce.ConvergeRights("D:P" + Sacl, Grantee, "RP"));
        // Interactive users receive RP alone as their start entry.
        Assert.Equal($"D:(A;;RP;;;IU){Sacl}", ServiceAce.GrantOrdinaryStart("D:" + Sacl));
    }

    [Fact]
    public void A_broader_or_narrower_entry_for_the_grantee_is_converged_to_the_given_rights()
    {
        var broader = $"D:{Rest}(A;;CCLCSWRPWPDTLOCRRC;;;{Grantee})";
        var narrower = $"D:(A;;LC;;;{Grantee}){Rest}";
        Assert.False(ServiceAce.IsConverged(broader, Grantee));
        Assert.False(ServiceAce.IsConvergedRights(narrower, Grantee, "LCRPRC"));
        // Both a broader and a narrower entry are removed and replaced at the front by exactly
        // LCRPRC.
        Assert.Equal($"D:(A;;LCRPRC;;;{Grantee}){Rest}", ServiceAce.Converge(broader, Grantee));
        Assert.Equal($"D:(A;;LCRPRC;;;{Grantee}){Rest}", ServiceAce.Converge(narrower, Grantee));
        Assert.Equal($"D:(A;;LCRPRCWP;;;{Grantee}){Rest}", ServiceAce.ConvergeRights(broader, Grantee, "LCRPRCWP"));
        // The service manager reads rights back in its own order; the same set counts as converged.
        Assert.True(ServiceAce.IsConvergedRights($"D:(A;;LCRPWPRC;;;{Grantee}){Rest}", Grantee, "LCRPRCWP"));
        // Two entries for the grantee do not count as converged, even when both carry the right
        // rights.
        Assert.False(ServiceAce.IsConvergedRights($"D:(A;;LCRPRC;;;{Grantee})(A;;LCRPRC;;;{Grantee})", Grantee, "LCRPRC"));
    }

    [Fact]
    public void Stripping_removes_only_the_grantee()
    {
        var current = $"D:(A;;LCRPRC;;;{Grantee}){Rest}(A;;LCRPRC;;;{Other})(A;;RP;;;{Grantee}){Sacl}";
        var stripped = ServiceAce.Strip(current, Grantee);
        // Both of the grantee's entries are removed; Other's entry and the SACL stay.
        Assert.Equal($"D:{Rest}(A;;LCRPRC;;;{Other}){Sacl}", stripped);
        Assert.True(ServiceAce.IsStripped(stripped, Grantee));
        Assert.False(ServiceAce.IsStripped(stripped, Other));
        Assert.Equal(stripped, ServiceAce.Strip(stripped, Grantee));
    }

    [Fact]
    public void Interactive_users_ordinary_start_is_granted_and_removed_leaving_other_entries()
    {
        // Pelveza.OperatorAce grants it on PelvezaOperator, EstablishmentAce on PelvezaEstablishment after converging the grantee,
        // and EstablishmentAce removes it from every other governed service.
        var current = $"D:(A;;LCRPRC;;;{Grantee})(A;;RPWP;;;IU){Rest}";
        Assert.False(ServiceAce.HasOrdinaryStart(current));
        var granted = ServiceAce.GrantOrdinaryStart(current);
        // The IU RPWP entry is replaced by IU RP at the front, and the other entries keep their
        // order.
        Assert.Equal($"D:(A;;RP;;;IU)(A;;LCRPRC;;;{Grantee}){Rest}", granted);
        Assert.True(ServiceAce.HasOrdinaryStart(granted));
        Assert.True(ServiceAce.IsConverged(granted, Grantee));
        Assert.Equal(granted, ServiceAce.GrantOrdinaryStart(granted));
        var removed = ServiceAce.RemoveOrdinaryStart(granted);
        Assert.Equal($"D:(A;;LCRPRC;;;{Grantee}){Rest}", removed);
        Assert.True(ServiceAce.HasNoOrdinaryStart(removed));
        Assert.False(ServiceAce.HasNoOrdinaryStart(current));
    }
}
