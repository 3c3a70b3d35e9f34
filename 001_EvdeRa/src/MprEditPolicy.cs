namespace EvdeRa {
    /// <summary>
    /// Controls which private helper-owned tables a high-level MPR edit may
    /// replace, insert, or remove.
    /// </summary>
    [System.Flags]
    public enum MprEditPolicy {
        /// <summary>Do not write any table.</summary>
        ReadOnly = 0,
        /// <summary>Replace tables already present in the source file.</summary>
        ReplaceExisting = 1,
        /// <summary>Insert missing tables using the retail insertion slot.</summary>
        InsertMissing = 2,
        /// <summary>Remove existing tables when a requested edit clears them.</summary>
        RemoveExisting = 4,
    }
}
