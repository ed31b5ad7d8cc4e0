using System;

namespace IXVEVO.SMBInstaller
{
    /// <summary>
    /// Progress/ETA configuration.
    /// </summary>
    public class ProgressConfig
    {
        /// <summary>
        /// Display cap: when grabs + increment reach/exceed this, bar becomes determinate (100%).
        /// </summary>
        public int ProgressCap { get; set; }

        /// <summary>
        /// Visual ceiling for increments during an "in-progress" phase (e.g., 30..70).
        /// </summary>
        public int MaxProgress { get; set; }

        /// <summary>
        /// Estimated total seconds for the current mapped install step.
        /// </summary>
        public double EstimatedSeconds { get; set; }

        /// <summary>
        /// Seconds between increment ticks.
        /// </summary>
        public int IncrementIntervalSeconds { get; set; } = 30;

        /// <summary>
        /// When true, the new flow messages are used.
        /// </summary>
        public bool UseNewFlowMessages { get; set; }
    }
}
