using System.Collections.Generic;

internal unsafe partial class MContentBrowserControl
{
    /** How long, in seconds, one Tick may spend adding assets to the asset view */
    private const double AssetQueryTimeSlice = 0.02;

    /**
     * Starts a query for the assets of the selected packages and collections, which the next Tick runs.  The query
     * data of a restarted query is kept; a query already running starts again from the current selection.
     */
    protected void StartAssetQuery()
    {
        // A query still waiting to start keeps the selection read by the call that requested it.
        // In any other state, the selection is read anew.
        if( CachedQueryData.Get() == null || QueryEngineState != EContentBrowserQueryState.StartNewQuery )
        {
            CachedQueryDataType QueryData = new CachedQueryDataType();
            QueryData.SelectedSharedCollectionNames = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames( ContentBrowser.EBrowserCollectionType.Shared ).AsReadOnly();
            QueryData.SelectedPrivateCollectionNames = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames( ContentBrowser.EBrowserCollectionType.Private ).AsReadOnly();
            QueryData.SelectedPathNames = new UnrealEd.NameSet();
            QueryData.SelectedOutermostPackageNames = new UnrealEd.NameSet();
            QueryData.ExplicitlySelectedOutermostPackageNames = new UnrealEd.NameSet();
            // Each selected node adds its path. Its outermost package name lets IsAssetInQuery
            // rule out assets of other packages before it tries any prefix match.
            foreach( ContentBrowser.ObjectContainerNode PackageNode in GetPackageNodes().FindAll( Node => Node.IsSelected ) )
            {
                string OutermostPackageName = GetOutermostPackageName( PackageNode.Name );
                QueryData.SelectedPathNames.Add( PackageNode.Name );
                QueryData.SelectedOutermostPackageNames.Add( OutermostPackageName );
                // A node name without a '.' is a whole package, so every asset in it is taken. A
                // group node takes only the assets under its own path.
                if( OutermostPackageName == PackageNode.Name )
                {
                    QueryData.ExplicitlySelectedOutermostPackageNames.Add( OutermostPackageName );
                }
            }
            CachedQueryData.Reset( QueryData );
        }
        QueryEngineState = EContentBrowserQueryState.StartNewQuery;
    }

    /**
     * @return Returns True if the query takes the asset: it is in a selected package or group, or in a selected
     * collection.  With no package and no collection selected, the query takes every asset.
     */
    private static bool IsAssetInQuery( string InAssetFullName, CachedQueryDataType InQueryData, HashSet<string> InCollectionAssetFullNames )
    {
        // With nothing selected the sum is zero and every asset is taken. An asset in a selected
        // collection needs no package test.
        if( InQueryData.SelectedPathNames.Count + InQueryData.SelectedSharedCollectionNames.Count + InQueryData.SelectedPrivateCollectionNames.Count == 0
            || InCollectionAssetFullNames.Contains( InAssetFullName ) )
        {
            return true;
        }
        // Full names have the form "Class Path", so the path is all text after the first space.
        // For example, "Texture2D Pkg.Grp.Tex" gives the path "Pkg.Grp.Tex" and the package "Pkg".
        // With no space, IndexOf gives -1 and the whole name is used.
        string PathName = InAssetFullName.Substring( InAssetFullName.IndexOf( ' ' ) + 1 );
        string OutermostPackageName = GetOutermostPackageName( PathName );
        if( InQueryData.ExplicitlySelectedOutermostPackageNames.Contains( OutermostPackageName ) )
        {
            return true;
        }
        // The package test only narrows the search. A group matches on its name plus '.', so group
        // "Pkg.A" takes "Pkg.A.Tex" but not "Pkg.AB.Tex".
        if( InQueryData.SelectedOutermostPackageNames.Contains( OutermostPackageName ) )
        {
            foreach( string SelectedPathName in InQueryData.SelectedPathNames )
            {
                if( PathName.StartsWith( SelectedPathName + "." ) )
                {
                    return true;
                }
            }
        }
        return false;
    }

    /**
     * Gathers the loaded objects of the selected packages and collections, and the full names that the game asset
     * database holds for their assets.
     *
     * @return Returns True when the gathering is done.
     */
    protected bool AssetQuery_GatherPackagesAndObjects()
    {
        CachedQueryDataType QueryData = CachedQueryData.Get();
        HashSet<string> CollectionAssetFullNames = new HashSet<string>();
        using( StringList CollectionAssets = new StringList( Native.New<NativeStringTable>() ) )
        {
            foreach( string CollectionName in QueryData.SelectedSharedCollectionNames )
            {
                // 1u asks for shared collections and 0u for private ones, as in
                // GetCollectionNames. Every call is handed the same table.
                Native.GetCollectionAssets( CollectionName, 1u, CollectionAssets.Get() );
            }
            foreach( string CollectionName in QueryData.SelectedPrivateCollectionNames )
            {
                Native.GetCollectionAssets( CollectionName, 0u, CollectionAssets.Get() );
            }
            // A set keeps each IsAssetInQuery lookup cheap, because it runs once per loaded object
            // and once per database name.
            CollectionAssetFullNames.UnionWith( GetNames( (NativeNameTable*)CollectionAssets.Get() ) );
        }

        // A fresh list drops the objects gathered by any earlier query.
        CachedQueryObjects.Reset( Native.New<NativeObjectHandleList>() );
        using( ObjectHandleList LoadedObjects = new ObjectHandleList( Native.New<NativeObjectHandleList>() ) )
        {
            Native.GetLoadedObjects( LoadedObjects.Get() );
            for( int ObjectIndex = 0; ObjectIndex < Native.GetObjectCount( LoadedObjects.Get() ); ObjectIndex++ )
            {
                UObject* Object = Native.GetObjectAt( LoadedObjects.Get(), ObjectIndex );
                if( IsAssetInQuery( GetAssetFullName( Object ), QueryData, CollectionAssetFullNames ) )
                {
                    Native.AddElement( CachedQueryObjects.Get(), Object );
                }
            }
        }

        CachedQueryAssetFullNameFNamesFromGAD.Reset( Native.New<NativeFNameTable>() );
        using( FNameList DatabaseAssetFullNames = new FNameList( Native.New<NativeFNameTable>() ) )
        {
            Native.GetAssetDatabaseNames( DatabaseAssetFullNames.Get() );
            NativeNameTable* AssetFullNames = (NativeNameTable*)DatabaseAssetFullNames.Get();
            for( int NameIndex = 0; NameIndex < Native.GetNameTableCount( AssetFullNames ); NameIndex++ )
            {
                FString* AssetFullName = Native.GetNameAt( AssetFullNames, NameIndex );
                if( IsAssetInQuery( ToManagedString( AssetFullName ), QueryData, CollectionAssetFullNames ) )
                {
                    // Names of loaded assets are also kept here. AssetQuery_AddNonLoadedAssets
                    // skips them later by checking CachedQueryLoadedAssetFullNames.
                    Native.AddElement( CachedQueryAssetFullNameFNamesFromGAD.Get(), AssetFullName );
                }
            }
        }
        // This table is left empty here. AssetQuery_AddLoadedAssets fills it, and it must finish
        // before AssetQuery_AddNonLoadedAssets reads the table.
        CachedQueryLoadedAssetFullNames.Reset( Native.New<NativeStringTable>() );
        // Gathering is not split by the time slice, so it always reports done in one call.
        return true;
    }

    /**
     * Removes from the asset view the items of the last query that this query no longer holds.  Where no quick update
     * can be made, the asset view is cleared instead.
     */
    protected void AssetQuery_RemoveMissingAssets( QueryUpdateMode InUpdateMode )
    {
        if( ( InUpdateMode & QueryUpdateMode.QuickUpdate ) == 0 || !IsCapableOfQuickUpdate() )
        {
            ContentBrowserCtrl.MyAssets.Clear();
            return;
        }
        // The last query's names are its database names plus its loaded names. Only items the last
        // query added can be removed, so items from anywhere else stay.
        HashSet<string> LastAssetFullNames = new HashSet<string>( GetNames( (NativeNameTable*)LastQueryAssetFullNameFNamesFromGAD.Get() ) );
        LastAssetFullNames.UnionWith( GetNames( (NativeNameTable*)LastQueryLoadedAssetFullNames.Get() ) );
        // This query's loaded names are taken from CachedQueryObjects, because
        // CachedQueryLoadedAssetFullNames stays empty until the add steps run.
        HashSet<string> AssetFullNames = new HashSet<string>( GetNames( (NativeNameTable*)CachedQueryAssetFullNameFNamesFromGAD.Get() ) );
        for( int ObjectIndex = 0; ObjectIndex < Native.GetObjectCount( CachedQueryObjects.Get() ); ObjectIndex++ )
        {
            AssetFullNames.Add( GetAssetFullName( Native.GetObjectAt( CachedQueryObjects.Get(), ObjectIndex ) ) );
        }
        // The loop goes backwards so that RemoveAt does not shift items that are still to be
        // visited.
        for( int ItemIndex = ContentBrowserCtrl.MyAssets.Count - 1; ItemIndex >= 0; ItemIndex-- )
        {
            string ItemFullName = GetAssetFullName( ContentBrowserCtrl.MyAssets[ItemIndex] );
            if( LastAssetFullNames.Contains( ItemFullName ) && !AssetFullNames.Contains( ItemFullName ) )
            {
                ContentBrowserCtrl.MyAssets.RemoveAt( ItemIndex );
            }
        }
    }

    /**
     * Adds the gathered loaded objects to the asset view, going on from CachedQueryIteratorIndex.
     *
     * @return Returns True when all are added, False when the time slice is used up.
     */
    protected bool AssetQuery_AddLoadedAssets( double StartTime, QueryUpdateMode InUpdateMode )
    {
        // The set is rebuilt on every call, so it also holds the items that earlier slices added.
        HashSet<string> AssetFullNamesInView = GetAssetFullNamesInView( InUpdateMode );
        NativeObjectHandleList* Objects = CachedQueryObjects.Get();
        while( CachedQueryIteratorIndex < Native.GetObjectCount( Objects ) )
        {
            // Time is checked before each item. A slice whose time is already spent adds nothing,
            // and the next call resumes at the same index.
            if( Native.appSeconds() - StartTime > AssetQueryTimeSlice )
            {
                return false;
            }
            // CachedQueryIteratorIndex carries the position across calls. Both add steps use it,
            // so it must be zero when each step begins.
            UObject* Object = Native.GetObjectAt( Objects, CachedQueryIteratorIndex++ );
            string AssetFullName = GetAssetFullName( Object );
            // The recorded name lets the non-loaded step skip this asset. It also lets the next
            // quick update know the asset came from this query.
            Native.AddElement( CachedQueryLoadedAssetFullNames.Get(), Native.FindName( AssetFullName ) );
            AddAssetItem( AssetFullName, Native.IsArchetype( Object ) != 0u, AssetFullNamesInView );
        }
        return true;
    }

    /**
     * Adds the gathered assets that are not loaded to the asset view, going on from CachedQueryIteratorIndex.  When
     * all are added, this query's names become the last query's.
     *
     * @return Returns True when all are added, False when the time slice is used up.
     */
    protected bool AssetQuery_AddNonLoadedAssets( double StartTime, QueryUpdateMode InUpdateMode )
    {
        HashSet<string> AssetFullNamesInView = GetAssetFullNamesInView( InUpdateMode );
        HashSet<string> LoadedAssetFullNames = new HashSet<string>( GetNames( (NativeNameTable*)CachedQueryLoadedAssetFullNames.Get() ) );
        NativeNameTable* AssetFullNames = (NativeNameTable*)CachedQueryAssetFullNameFNamesFromGAD.Get();
        while( CachedQueryIteratorIndex < Native.GetNameTableCount( AssetFullNames ) )
        {
            if( Native.appSeconds() - StartTime > AssetQueryTimeSlice )
            {
                return false;
            }
            string AssetFullName = ToManagedString( Native.GetNameAt( AssetFullNames, CachedQueryIteratorIndex++ ) );
            // Assets already added as loaded objects are skipped, so the view never lists them
            // twice.
            if( !LoadedAssetFullNames.Contains( AssetFullName ) )
            {
                AddAssetItem( AssetFullName, false, AssetFullNamesInView );
            }
        }
        // The hand-over happens only once every item is added. A query that is restarted before
        // then leaves the last query's names for the next quick update.
        LastQueryAssetFullNameFNamesFromGAD.Reset( CachedQueryAssetFullNameFNamesFromGAD.Release() );
        LastQueryLoadedAssetFullNames.Reset( CachedQueryLoadedAssetFullNames.Release() );
        return true;
    }

    /**
     * Adds an item for the asset of the given full name to the asset view, unless it is among the items already
     * there, and its type to the asset type names.
     */
    private void AddAssetItem( string InAssetFullName, bool bIsArchetype, HashSet<string> InAssetFullNamesInView )
    {
        // The full name must hold a space. For example, "StaticMesh Pkg.Mesh" gives the type
        // "StaticMesh" and the path "Pkg.Mesh".
        int AssetTypeLength = InAssetFullName.IndexOf( ' ' );
        string AssetType = InAssetFullName.Substring( 0, AssetTypeLength );
        // A null set means a default update, in which every asset is added.
        if( InAssetFullNamesInView == null || !InAssetFullNamesInView.Contains( InAssetFullName ) )
        {
            ContentBrowserCtrl.MyAssets.Add( new ContentBrowser.AssetItem( AssetType, InAssetFullName.Substring( AssetTypeLength + 1 ), bIsArchetype ) );
        }
        // The type is recorded even when the item was already in view.
        AssetTypeNames.Add( AssetType );
    }

    /** @return Returns the full names of the asset view's items in a quick update, in which they are not added again; else null. */
    private HashSet<string> GetAssetFullNamesInView( QueryUpdateMode InUpdateMode )
    {
        if( ( InUpdateMode & QueryUpdateMode.QuickUpdate ) == 0 )
        {
            return null;
        }
        HashSet<string> AssetFullNames = new HashSet<string>();
        foreach( ContentBrowser.AssetItem Item in ContentBrowserCtrl.MyAssets )
        {
            AssetFullNames.Add( GetAssetFullName( Item ) );
        }
        return AssetFullNames;
    }

    /** @return Returns the names that the given name or string table holds. */
    private static List<string> GetNames( NativeNameTable* InTable )
    {
        List<string> Names = new List<string>();
        for( int NameIndex = 0; NameIndex < Native.GetNameTableCount( InTable ); NameIndex++ )
        {
            Names.Add( ToManagedString( Native.GetNameAt( InTable, NameIndex ) ) );
        }
        return Names;
    }
}
