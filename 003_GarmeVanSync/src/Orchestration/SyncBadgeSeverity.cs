namespace GarmeVan.Sync.Orchestration
{
    /// <summary>
    /// How loudly a badge states its meaning.
    /// </summary>
    public enum SyncBadgeSeverity
    {
        /// <summary>Neutral or healthy.</summary>
        Ok = 0,

        /// <summary>Informational.</summary>
        Info = 1,

        /// <summary>Needs attention.</summary>
        Warning = 2,

        /// <summary>An outcome the user must read and act on.</summary>
        Error = 3,
    }
}
