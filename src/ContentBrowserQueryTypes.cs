using System;

/** The steps of the asset query, which Tick runs one after the other */
internal enum EContentBrowserQueryState
{
    Idle,
    StartNewQuery,
    GatherObjects,
    /// <summary>
    /// Loaded assets are added before the others so that the non-loaded step can skip names the
    /// loaded step already added.
    /// </summary>
    AddLoadedAssets,
    AddNonLoadedAssets
}

/** How an asset query updates the asset view */
[Flags]
internal enum QueryUpdateMode
{
    /** The view is cleared and filled anew */
    Default = 0,
    /** Only the items that came or went since the last query are changed */
    QuickUpdate = 1
}
