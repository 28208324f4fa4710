using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// The accepted evidential predicate (the design's SS9; ADR-016): a composed predicate whose leaves are M-of-N atoms
// over the closed evidence-class union, combined by conjunction and disjunction. A conjunction holds when every
// operand holds, a disjunction when any does, and each leaf is an existential count over the presented composition
// (ADR-016 ATS-26). An empty conjunction would be vacuously true - empty operand lists, empty leaves, and minimums
// exceeding their leaf are refused at construction, structurally (ADR-016 ATS-26).
//
// What this gains over an atom-list: composition above a leaf becomes expressible. The diagnosability
// prohibition is unchanged: no resolution is offered for an unsatisfied predicate (ADR-016 ATS-27; the design's
// SS9.7).
public abstract record AuthenticationPredicate
{
    /// <summary>
    /// Evaluated against the presented composition; operand order in composites only affects
    /// short-circuiting, not the result.
    /// </summary>
    public abstract bool IsSatisfiedBy(EvidenceClassSet composition);

    public abstract IEnumerable<EvidenceClass> MentionedClasses();

    // M-of-N: at least minimum distinct classes drawn from the listed ones must be present.
    public static AuthenticationPredicate AtLeast(int minimum, params EvidenceClass[] from)
        => new MOfN(minimum, from);

    // 1-of-1: the convenience leaf - name a single class the host will supply.
    public static AuthenticationPredicate Require(EvidenceClass evidenceClass)
        => new MOfN(minimum: 1, [evidenceClass]);

    // Composition lives above the leaves: conjunctions and disjunctions of predicates.
    public static AuthenticationPredicate All(params AuthenticationPredicate[] operands)
        => new Conjunction(operands);

    public static AuthenticationPredicate Any(params AuthenticationPredicate[] operands)
        => new Disjunction(operands);

    // SS9.11's signature form: the predicate presupposes the Principal and Authentication per the design's SS9.6, so a
    // declared Authentication can reject a claimed evidential predicate that mentions a class its own category has not
    // registered, before Deduction begins, as a parse concern outside MAXIM doctrine. Every
    // mentioned class must be recognized by the covering category; otherwise the predicate is refused with the offending
    // classes named. Returns this predicate on success so the call composes.
    public AuthenticationPredicate ScopedTo(PrincipalCategory category)
    {
        var recognized = EvidenceClassSet.RecognizedFor(category);
        // Distinct so an offending class mentioned in several leaves is named once in the message.
        var offending = MentionedClasses().Where(c => !recognized.Contains(c)).Distinct().ToList();

        if (offending.Count > 0)
            throw new ArgumentException(
                $"Authentication policy mentions {string.Join(", ", offending)}, which are not recognized " +
                $"for a {category} Principal (ADR-016 ATS-23).",
                paramName: nameof(category));

        return this;
    }

    /// <summary>
    /// private protected keeps every subclass inside this assembly, so MOfN, Conjunction and
    /// Disjunction are the only shapes and their construction guards always run.
    /// </summary>
    private protected AuthenticationPredicate()
    {
    }

    // A leaf M-of-N atom: at least Minimum distinct classes drawn from From (ADR-016 ATS-26). M >= 1 is structural (the
    // ADR's refinement - the zero-minimum rule reopened anonymity, since the flow re-evaluates the predicate after
    // presentation and a composition of nothing would satisfy it), a leaf ranges over at least one class, and M cannot
    // exceed the classes ranged over. Each guard closes a construction that no composition could establish.
    private sealed record MOfN : AuthenticationPredicate
    {
        private readonly EvidenceClass[] _from;

        internal MOfN(int minimum, EvidenceClass[] from)
        {
            ArgumentNullException.ThrowIfNull(from);

            if (minimum < 1)
                throw new ArgumentOutOfRangeException(
                    nameof(minimum),
                    minimum,
                    "Every M-of-N atom requires M >= 1 (ADR-016 ATS-26). A zero-evidence predicate is " +
                    "constitutionally invalid and cannot express anonymous authentication.");

            // Duplicates are removed before counting, so AtLeast(2, X, X) ranges over one class
            // and is refused by the minimum check below.
            var distinct = from.Distinct().ToArray();
            if (distinct.Length == 0)
                throw new ArgumentException(
                    "An M-of-N atom ranges over at least one recognized evidence class (ADR-016 ATS-26).",
                    nameof(from));

            // Example: AtLeast(3, A, B) has two distinct classes, and no composition can contain
            // three of them.
            if (minimum > distinct.Length)
                throw new ArgumentOutOfRangeException(
                    nameof(minimum),
                    minimum,
                    $"An M-of-N atom requires {minimum} distinct classes but ranges over only {distinct.Length}; no " +
                    $"composition could satisfy it.");

            Minimum = minimum;
            _from = distinct;
        }

        public int Minimum { get; }

        /// <summary>
        /// Counts how many listed classes the composition contains; with A, B, C listed and A, C
        /// presented, the count is 2.
        /// </summary>
        public override bool IsSatisfiedBy(EvidenceClassSet composition)
            => _from.Count(composition.Contains) >= Minimum;

        public override IEnumerable<EvidenceClass> MentionedClasses() => _from;

        public override string ToString() => $"{Minimum}-of-({string.Join("|", _from)})";
    }

    private sealed record Conjunction : AuthenticationPredicate
    {
        private readonly AuthenticationPredicate[] _operands;

        internal Conjunction(AuthenticationPredicate[] operands)
        {
            ArgumentNullException.ThrowIfNull(operands);

            if (operands.Length == 0)
                throw new ArgumentException(
                    "A conjunction has at least one operand; an empty one is trivially true (ADR-016 ATS-26).",
                    nameof(operands));

            // The caller's array is kept by reference, so mutating it after construction changes
            // this predicate's behaviour.
            _operands = operands;
        }

        public override bool IsSatisfiedBy(EvidenceClassSet composition)
            => _operands.All(o => o.IsSatisfiedBy(composition));

        public override IEnumerable<EvidenceClass> MentionedClasses()
            => _operands.SelectMany(o => o.MentionedClasses());

        public override string ToString() => "(" + string.Join(" AND ", _operands.Select(o => o.ToString())) + ")";
    }

    private sealed record Disjunction : AuthenticationPredicate
    {
        private readonly AuthenticationPredicate[] _operands;

        internal Disjunction(AuthenticationPredicate[] operands)
        {
            ArgumentNullException.ThrowIfNull(operands);

            if (operands.Length == 0)
                throw new ArgumentException(
                    "A disjunction has at least one operand; an empty one refuses every composition.",
                    nameof(operands));

            // The caller's array is kept by reference, as in Conjunction.
            _operands = operands;
        }

        public override bool IsSatisfiedBy(EvidenceClassSet composition)
            => _operands.Any(o => o.IsSatisfiedBy(composition));

        public override IEnumerable<EvidenceClass> MentionedClasses()
            => _operands.SelectMany(o => o.MentionedClasses());

        public override string ToString() => "(" + string.Join(" OR ", _operands.Select(o => o.ToString())) + ")";
    }
}
