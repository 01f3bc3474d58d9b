namespace CalneVio.Core.Authority
{
    /// <summary>Server verdict for one cast.</summary>
    public sealed class CastVerdict
    {
        public int Seq;
        public bool Approved;
        public string RuneId;
        /// <summary>
        /// Empty rather than null, so readers can use it without a check. An unset Approved is
        /// false, which refuses.
        /// </summary>
        public string Reason = "";

        /// <summary>The aett skill factor for this rune, as approved.</summary>
        public float SkillFactor;

        /// <summary>Effective cooldown in seconds, resolved on the server.</summary>
        public float Cooldown;

        /// <summary>Effective aett level.</summary>
        public int Level;
    }

    /// <summary>Result of asking the authority to teach a rune.</summary>
    public sealed class LearnVerdict
    {
        public string RuneId;
        /// <summary>
        /// Set from the server's outcome for RuneId.
        /// </summary>
        public LearnOutcome Outcome;
    }

    /// <summary>Result of asking the authority to inscribe a rune.</summary>
    public sealed class InscribeVerdict
    {
        public string RuneId;
        public bool Approved;
        /// <summary>
        /// Empty by default, like CastVerdict.Reason.
        /// </summary>
        public string Reason = "";
    }
}
