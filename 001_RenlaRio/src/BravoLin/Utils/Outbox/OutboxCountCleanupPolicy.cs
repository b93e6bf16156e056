namespace BravoLin.Utils.Outbox
{
    /// <summary>
    /// Count-based retention caps for outbox folders (sent/dead/failed_auth).
    /// </summary>
    public sealed class OutboxCountCleanupPolicy
    {
        /// <summary>
        /// With TrimToRatio 0.90, a sent folder capped at 2000 files is trimmed to 1800.
        /// </summary>
        public int SentMaxFiles { get; set; } = 2000;
        public int DeadMaxFiles { get; set; } = 500;
        public int FailedAuthMaxFiles { get; set; } = 1000;
        /// <summary>Trim target as a fraction of MaxFiles.</summary>
        public double TrimToRatio { get; set; } = 0.90;

        public OutboxCountCleanupPolicy()
        {
        }
    }
}
