using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Data;

/// <summary>
/// Contains all functionality for the content browser, including UI functionality and
/// event handling.
/// </summary>
internal unsafe partial class MContentBrowserControl : ContentBrowser.IContentBrowserBackendInterface, IDisposable
{
    public class CachedQueryDataType
    {
        /** The shared (public) collections that are currently selected for display in the content browser */
        public ReadOnlyCollection<string> SelectedSharedCollectionNames;
        /** The private collections that are currently selected for display in the content browser */
        public ReadOnlyCollection<string> SelectedPrivateCollectionNames;
        /** The packages that are currently selected in the content browser */
        public UnrealEd.NameSet SelectedPathNames;
        /** The outermost packages which contain that selected packages */
        public UnrealEd.NameSet SelectedOutermostPackageNames;
        /** The outermost packages which were explicitly selected */
        public UnrealEd.NameSet ExplicitlySelectedOutermostPackageNames;
    }

    /// <summary>
    /// These SetWindowPos flags keep the current position and z-order, so Resize changes only the
    /// size.
    /// </summary>
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;

    private const int WM_GETOBJECT = 0x003D;
    private const int WM_GETDLGCODE = 0x0087;
    /// <summary>
    /// Returned for WM_GETDLGCODE so the hosted window receives every key, including Tab and
    /// arrows, instead of dialog navigation taking them.
    /// </summary>
    private const int DLGC_WANTALLKEYS = 0x0004;

    /** the UserControl wrapper needed for adding to a form */
    protected ContentBrowser.MainControl ContentBrowserCtrl;

    /** wrapper class for the unmanaged WxContentBrowser object */
    protected WxContentBrowserHost* ParentBrowserWindow;

    /** wrapper for a Window object */
    protected HwndSource InteropWindow;

    /** Native browser window pointer */
    protected FContentBrowser* NativeBrowserPtr;

    /** List of 'Browsable' object types - e.g. 'RenderedObjects', 'UnrenderedObjects', 'TexturesToRender', etc.*/
    protected readonly BrowsableTypeList BrowsableObjectTypeList;
    /** List of any objects that need to have shared thumbnails generated for them. */
    protected readonly ClassList SharedThumbnailClasses;
    /** List of UObjects that can be generated via right-click -> new*/
    protected readonly ClassList ObjectFactoryClasses;
    /** Map of browsable object types to any classes supported by that object type */
    protected readonly BrowsableTypeToClassMap BrowsableObjectTypeToClassMap;
    /** Map of classes to the browsable object types they belong to */
    protected readonly ClassToBrowsableTypeMap ClassToBrowsableObjectTypeMap;
    /** control which renders the total memory used label for the tooltip */
    protected readonly MemoryCountLabelRenderer MemCountLabelRenderer;

    /** Mapping between FNames keys for class names to corresponding browsable type names */
    protected Dictionary<string, List<string>> ClassNameToBrowsableTypeNameMap;

    /** Mapping between asset type names and their visual color.  These colors are used to visually hilight different assets */
    protected Dictionary<string, Color> ClassNameToBorderColorMap;

    /** A collection of asset type names currently in the content browser */
    protected UnrealEd.NameSet AssetTypeNames;

    /** used internally by the query iterator when querying for referenced assets */
    protected readonly ObjectHandleList ReferencedObjects;

    /// <summary>
    /// The engine moves from StartNewQuery to GatherObjects, then AddLoadedAssets, then
    /// AddNonLoadedAssets, and back to Idle in AssetQuery_ClearQuery. UpdateAssetQuery advances it
    /// once per Tick.
    /// </summary>
    protected EContentBrowserQueryState QueryEngineState;
    protected bool bIsSCCStateDirty;
    /// <summary>
    /// Request flags are set by the request methods and cleared by the conditional updates on the
    /// next Tick, so several requests in one frame cost one update.
    /// </summary>
    protected bool bPackageListUpdateRequested;
    protected bool bPackageListUpdateUIRequested;
    protected bool bCollectionListUpdateRequested;
    protected bool bCollectionListUpdateUIRequested;
    protected bool bAssetViewUpdateRequested;
    protected bool bAssetViewUpdateUIRequested;
    /// <summary>
    /// When false, the next query runs in QuickUpdate mode.
    /// </summary>
    protected bool bDoFullAssetViewUpdate;
    protected bool bAssetViewSyncRequested;
    /// <summary>
    /// These bits are cast to AssetStatusUpdateFlags when modified objects are replayed, and reset
    /// to zero afterwards.
    /// </summary>
    protected uint AssetUpdateFlags;
    protected bool bHasInitializedTree;
    protected string LastExportPath;
    protected string LastImportPath;
    protected string LastOpenPath;
    protected string LastSavePath;
    protected int LastImportFilter;
    protected string LastPreviewedAssetFullName;
    protected readonly ManagedReferenceHandle CachedQueryData;
    protected readonly FNameList CachedQueryAssetFullNameFNamesFromGAD;
    protected readonly FNameList LastQueryAssetFullNameFNamesFromGAD;
    /// <summary>
    /// This is the position within the current query phase. It is reset to zero at every phase
    /// change and when a query is cleared.
    /// </summary>
    protected int CachedQueryIteratorIndex;
    protected readonly ObjectHandleList CachedQueryObjects;
    protected readonly StringList CachedQueryLoadedAssetFullNames;
    protected readonly StringList LastQueryLoadedAssetFullNames;
    protected readonly ObjectHandleList CallbackEventObjects;
    protected readonly PackageList CallbackEventPackages;
    protected readonly ObjectHandleList CallbackEventSyncObjects;

    /// <summary>
    /// This is static, so every browser instance shares the same prompt settings. There is one
    /// entry per ConfirmationPromptType value.
    /// </summary>
    protected static bool[] ShowConfirmationPrompt = new bool[] { true, true, true, true };

    /**
     * Cleans up the native browser pointer and the interop window
     */
    private void ReleaseBrowser()
    {
        // Release the instance
        NativeBrowserPtr = null;

        // Clean up our interop wrapper, if we have one
        if( InteropWindow != null )
        {
            InteropWindow.Dispose();
            // Nulling the field after Dispose makes a repeat call a no-op.
            InteropWindow = null;
        }
    }

    /**
     * Releases any resources held by our window handle
     */
    protected void DisposeOfInteropWindow()
    {
        // Clean up our interop wrapper, if we have one
        if( InteropWindow != null )
        {
            InteropWindow.Dispose();
            InteropWindow = null;
        }
    }

    /**
     * Brings focus into the content browser
     */
    public void SetFocus()
    {
        // Focus is only passed on once the interop window exists.
        if( InteropWindow != null )
        {
            ContentBrowserCtrl.Focus();
        }
    }

    /**
     * Requests an asset view update.
     */
    public virtual void UpdateAssetsInView()
    {
        // This forces the full mode, so UpdateAssetQuery clears MyAssets instead of diffing.
        bDoFullAssetViewUpdate = true;
        StartAssetQuery();
    }

    /** @return Returns a structure of characters used for GAD tagging purposes. */
    public virtual ContentBrowser.TagUtils.EngineTagDefs GetTagDefs()
    {
        // Tags are wrapped in '[' and ']', with a length limit taken from GADDefs.
        return new ContentBrowser.TagUtils.EngineTagDefs( GADDefs.MaxTagLength, '[', ']' );
    }

    /** Creates a pipe-delimited string containing the fully qualified path for each asset specified */
    public virtual string MarshalAssetItems( ICollection<ContentBrowser.AssetItem> InAssetItems )
    {
        // Output has the form "T1,Pkg.A|T2,Pkg.B". An empty collection yields an empty string.
        StringBuilder Result = new StringBuilder();
        foreach( ContentBrowser.AssetItem Item in InAssetItems )
        {
            if( Result.Length > 0 )
            {
                Result.Append( '|' );
            }
            Result.Append( Item.AssetType );
            Result.Append( ',' );
            Result.Append( Item.FullyQualifiedPath );
        }
        return Result.ToString();
    }

    /**
     * @return Returns True if ItemToCheck is any of the types in BrowsableTypeNames.
     */
    public virtual bool IsAssetAnyOfBrowsableTypes( ContentBrowser.AssetItem ItemToCheck, ICollection<string> BrowsableTypeNames )
    {
        List<string> ItemTypeNames = null;
        // On a miss, TryGetValue leaves ItemTypeNames null.
        ClassNameToBrowsableTypeNameMap.TryGetValue( ItemToCheck.AssetType, out ItemTypeNames );
        if( ItemToCheck.IsArchetype )
        {
            // The list is copied before "Archetypes" is added, so the list stored in
            // ClassNameToBrowsableTypeNameMap is never changed. A type with no map entry that is
            // not an archetype returns false.
            ItemTypeNames = ItemTypeNames == null ? new List<string>() : new List<string>( ItemTypeNames );
            ItemTypeNames.Add( "Archetypes" );
        }
        if( ItemTypeNames == null )
        {
            return false;
        }
        return ContentBrowser.TagUtils.AnyElementsInCommon( BrowsableTypeNames, ItemTypeNames );
    }

    /**
     * Closes the context menu displayed for the given control and reset any UI elements tied to the context menu.
     */
    public void OnObjectFactoryContextMenuClosed( object Sender, RoutedEventArgs CloseEventArgs )
    {
        // The loop walks backwards because RemoveAt shifts later indices. Only bindings whose
        // command belongs to ObjectFactoryCommands are removed.
        for( int BindingIndex = ContentBrowserCtrl.AssetView.CommandBindings.Count - 1; BindingIndex >= 0; BindingIndex-- )
        {
            RoutedCommand BindingCommand = ContentBrowserCtrl.AssetView.CommandBindings[BindingIndex].Command as RoutedCommand;
            if( BindingCommand != null && BindingCommand.OwnerType == typeof( ContentBrowser.ObjectFactoryCommands ) )
            {
                ContentBrowserCtrl.AssetView.CommandBindings.RemoveAt( BindingIndex );
            }
        }
    }

    /**
     * Event handler for when the asset selection changes
     */
    public virtual void OnAssetSelectionChanged( object Sender, ContentBrowser.AssetView.AssetSelectionChangedEventArgs Args )
    {
        SyncSelectedObjectsWithGlobalSelectionSet();
    }

    /**
     * @return Returns a List containing the names of the browsable object types.
     */
    public virtual List<string> GetObjectTypeFilterList()
    {
        List<string> TypeNames = new List<string>();
        // The count is read again on every iteration.
        for( int TypeIndex = 0; TypeIndex < Native.GetStringArrayCount( BrowsableObjectTypeList.Get() ); TypeIndex++ )
        {
            FString* TypeName = Native.ResolveString( *Native.GetStringArrayElement( BrowsableObjectTypeList.Get(), TypeIndex ) );
            TypeNames.Add( new string( Native.GetChars( TypeName ), 0, Native.GetLength( TypeName ) ) );
        }
        return TypeNames;
    }

    /**
     * @return Returns a WPF readable bitmap to display the given thumbnail in an image control.
     */
    public BitmapSource CreateBitmapSourceForThumbnail( FObjectThumbnail* InThumbnail )
    {
        NativeThumbnailData* ImageData = Native.GetUncompressedImageData( InThumbnail );
        // Bgr32 uses 4 bytes per pixel, so a 64-pixel-wide thumbnail has a stride of 256 bytes.
        int Stride = Native.GetImageWidth( InThumbnail ) * 4;
        BitmapSource Bitmap = null;
        // A thumbnail with no image bytes yields null.
        if( Native.GetByteCount( ImageData ) > 0 )
        {
            int BufferSize = Native.GetByteCount( ImageData );
            IntPtr Buffer = new IntPtr( Native.GetByteAddress( ImageData, 0 ) );
            Bitmap = BitmapSource.Create( Native.GetImageWidth( InThumbnail ), Native.GetImageHeight( InThumbnail ), 96.0, 96.0, PixelFormats.Bgr32, null, Buffer, BufferSize, Stride );
        }
        return Bitmap;
    }

    /**
     * @return Returns a WPF writable bitmap to display the given thumbnail in an image control.
     */
    public WriteableBitmap CreateWriteableBitmapForThumbnail( FObjectThumbnail* InThumbnail )
    {
        // At 96 DPI, one pixel maps to one device-independent unit.
        WriteableBitmap Bitmap = new WriteableBitmap( Native.GetImageWidth( InThumbnail ), Native.GetImageHeight( InThumbnail ), 96.0, 96.0, PixelFormats.Bgr32, null );
        CopyThumbnailToWriteableBitmap( InThumbnail, Bitmap );
        return Bitmap;
    }

    /**
     * @return Returns the set of all asset type names in the content browser.
     */
    public virtual UnrealEd.NameSet GetAssetTypeNames()
    {
        return AssetTypeNames;
    }

    /**
     * @return Returns the color border which should surround icons of the given class name.
     */
    public virtual Color GetAssetVisualBorderColorForObjectTypeName( string InObjectTypeName )
    {
        Color BorderColor = default( Color );
        if( ClassNameToBorderColorMap.TryGetValue( InObjectTypeName, out BorderColor ) )
        {
            return BorderColor;
        }
        // Types without a configured color get a black border.
        return Colors.Black;
    }

    /**
     * @return Returns whether or not a particular package can be saved using the content browser.
     */
    public uint AllowPackageSave( UPackage* PackageToSave )
    {
        return 1u;
    }

    /**
     * @return Returns a list of all selected packages.  If a package item is selected, it will be placed in the list.  If the group is selected,
     * all children in the group will be placed in the list.
     */
    public void GetSelectedRootPackages( NativePackageList* OutPackageList )
    {
        GetSelectedRootPackages( OutPackageList, null, 1u );
    }

    /**
     * Checks out the given packages.
     */
    protected void CheckOutRootPackages( NativePackageList* Packages )
    {
        Native.CheckOutPackages( Packages );
    }

    /**
     * Allow package commands to be processed asynchronously
     *
     * @param   Sender      the object generating the UI event to process this command
     * @param   EvtArgs     the associated event args containing the state of this command
     * @param   Packages    the list of packages the package command should process
     * @param   PackageNames    the list of names the package command should process for packages which are not currently in memory
     */
    protected void OnCanExecutePackageCommand( object Sender, CanExecuteRoutedEventArgs EvtArgs, NativePackageList* Packages, NativePackageNameList* PackageNames )
    {
        // Commands not listed below are always enabled.
        bool bCanExecute = true;
        if( EvtArgs.Command == ContentBrowser.PackageCommands.FullyLoadPackage )
        {
            // FullyLoadPackage is enabled if any entry is either unloaded but valid to load by
            // name, or loaded but not fully loaded. PackageNames must line up index for index with
            // Packages.
            bCanExecute = false;
            for( int PackageIndex = 0; PackageIndex < Native.GetPackageCount( Packages ); PackageIndex++ )
            {
                UPackage* Package = *Native.GetPackageAt( Packages, PackageIndex );
                if( Package == null )
                {
                    FString* PackageName = Native.GetPackageNameAt( PackageNames, PackageIndex );
                    string PackageNameString = new string( Native.GetChars( PackageName ), 0, Native.GetLength( PackageName ) );
                    if( IsAssetValidForLoading( PackageNameString ) )
                    {
                        bCanExecute = true;
                        break;
                    }
                }
                else if( Native.IsFullyLoaded( Package ) == 0u )
                {
                    bCanExecute = true;
                    break;
                }
            }
        }
        else if( EvtArgs.Command == ContentBrowser.PackageCommands.UnloadPackage
            || EvtArgs.Command == ApplicationCommands.Save
            || EvtArgs.Command == ContentBrowser.PackageCommands.CheckErrors )
        {
            // These commands need at least one entry in the list that is loaded (non-null).
            bCanExecute = false;
            for( int PackageIndex = 0; PackageIndex < Native.GetPackageCount( Packages ); PackageIndex++ )
            {
                if( *Native.GetPackageAt( Packages, PackageIndex ) != null )
                {
                    bCanExecute = true;
                    break;
                }
            }
        }
        EvtArgs.CanExecute = bCanExecute;
    }

    protected void OnCanExecuteSCCCommand( object Sender, CanExecuteRoutedEventArgs EvtArgs, NativePackageList* Packages, NativePackageNameList* PackageNames )
    {
        EvtArgs.CanExecute = false;
    }

    protected void ExecuteSCCCommand( object Sender, ExecutedRoutedEventArgs EvtArgs, NativePackageList* Packages, NativePackageNameList* PackageNames )
    {
    }

    /**
     * Determines whether the user is allowed to create new object instances
     * for the currently selected object types.
     *
     * @param   Sender          the object generating the UI event to process this command
     * @param   EventArgs       the associated event args containing the state of this command
     */
    protected void CanExecuteNewObjectCommand( object Sender, CanExecuteRoutedEventArgs EventArgs )
    {
        bool bCanExecute = false;
        // The hard cast throws if the command is not a RoutedCommand.
        if( ((RoutedCommand)EventArgs.Command).OwnerType == typeof( ContentBrowser.ObjectFactoryCommands ) )
        {
            // A null parameter enables the command without checking a class.
            if( EventArgs.Parameter == null )
            {
                bCanExecute = true;
            }
            else
            {
                // The parameter carries a class index offset by 14762, so 14765 selects class 3.
                // Anything below 14762 gives a negative index and is rejected. The (int) cast
                // throws if the parameter is not a boxed int.
                int ClassIndex = (int)EventArgs.Parameter - 14762;
                if( ObjectFactoryClasses.IsValid() && ClassIndex >= 0 && ClassIndex < Native.GetClassCount( ObjectFactoryClasses.Get() ) )
                {
                    if( *Native.GetClassAt( ObjectFactoryClasses.Get(), ClassIndex ) != null )
                    {
                        bCanExecute = true;
                    }
                }
            }
        }
        EventArgs.CanExecute = bCanExecute;
    }

    /**
     * Determines whether the user is allowed to run the given collection command
     * for the currently selected collections.
     *
     * @param   Sender          the object generating the UI event to process this command
     * @param   EventArgs       the associated event args containing the state of this command
     */
    protected void CanExecuteCollectionCommand( object Sender, CanExecuteRoutedEventArgs EventArgs )
    {
        bool bCanExecute = false;
        RoutedCommand Command = (RoutedCommand)EventArgs.Command;
        if( Command.OwnerType == typeof( ContentBrowser.CollectionCommands ) )
        {
            ReadOnlyCollection<string> SharedCollectionNames = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames( ContentBrowser.EBrowserCollectionType.Shared ).AsReadOnly();
            ReadOnlyCollection<string> PrivateCollectionNames = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames( ContentBrowser.EBrowserCollectionType.Private ).AsReadOnly();
            bool bOnlyPrivateSelected = SharedCollectionNames.Count <= 0;
            int SelectedCount = PrivateCollectionNames.Count + SharedCollectionNames.Count;
            if( SelectedCount > 0 )
            {
                if( Command == ContentBrowser.CollectionCommands.Rename )
                {
                    // Rename needs exactly one selected collection. When that collection is
                    // shared, the user must be a collections admin.
                    bCanExecute = SelectedCount == 1 && ( bOnlyPrivateSelected || IsUserCollectionsAdmin() );
                }
                if( Command == ContentBrowser.CollectionCommands.CreateSharedCopy )
                {
                    // Both copy commands need exactly one selected collection, of either kind.
                    bCanExecute = SelectedCount == 1;
                }
                if( Command == ContentBrowser.CollectionCommands.CreatePrivateCopy )
                {
                    bCanExecute = SelectedCount == 1;
                }
                if( Command == ContentBrowser.CollectionCommands.Destroy )
                {
                    // Destroy allows several collections. If any shared collection is selected,
                    // admin rights are required. IsUserCollectionsAdmin is only called in that
                    // case.
                    bCanExecute = bOnlyPrivateSelected || IsUserCollectionsAdmin();
                }
            }
        }
        EventArgs.CanExecute = bCanExecute;
    }

    /**
     * Determines whether or not the confirmation prompt for the given type should be shown.
     */
    public virtual bool ShouldShowConfirmationPrompt( ContentBrowser.ConfirmationPromptType InType )
    {
        // InType is used as an array index. A value outside 0 to 3 throws
        // IndexOutOfRangeException.
        return ShowConfirmationPrompt[(int)InType];
    }

    /**
     * Hilights the search edit box.
     */
    public void GoToSearch()
    {
        if( ParentBrowserWindow != null )
        {
            // The docked browser window is shown before focusing the search box, so the box is
            // visible when it gets focus.
            Native.ShowBrowserWindow( Native.GetBrowserManager( Native.GUnrealEd ), Native.GetDockID( (WxBrowser*)ParentBrowserWindow ), 1u );
        }
        ContentBrowserCtrl.FilterPanel.GoToSearchBox();
    }

    /**
     * Called when the window for the content browser is resized
     *
     * @param   hWndParent  The handle to the content browser window
     * @param   x           The new x position
     * @param   y           The new y position
     * @param   Width       The new width of the window
     * @param   Height      The new height of the window
     */
    public void Resize( HWND__* hWndParent, int x, int y, int Width, int Height )
    {
        // InteropWindow must already exist. hWndParent, x and y are ignored, and only the size
        // changes.
        IntPtr hWnd = InteropWindow.Handle;
        Native.SetWindowPos( (HWND__*)hWnd.ToPointer(), null, 0, 0, Width, Height, SWP_NOMOVE | SWP_NOZORDER );
    }

    /**
     * Tick the content Browser, currently used for updating the SCC info
     */
    public void Tick()
    {
        // All Tick work is skipped while a play-in-editor world is running. Pending request flags
        // stay set until it ends.
        if( Native.GIsPlayInEditorWorld == 0u )
        {
            // The order matters: ConditionalUpdateAssetView may start a query, and
            // UpdateAssetQuery then begins it in the same Tick.
            ConditionalUpdateCollections();
            ConditionalUpdatePackages();
            if( bIsSCCStateDirty )
            {
                bIsSCCStateDirty = false;
            }
            ConditionalUpdateAssetView();
            UpdateAssetQuery();

            bool bQueryInProgress = QueryEngineState != EContentBrowserQueryState.Idle;
            ContentBrowserCtrl.AssetView.FilterRefreshTick( bQueryInProgress );
            ContentBrowserCtrl.AssetView.AssetCanvas.UpdateAssetCanvas();
            // Deferred selection waits until no view update is pending and the query is idle, so
            // the assets it targets are in the view.
            if( !bAssetViewUpdateRequested && QueryEngineState == EContentBrowserQueryState.Idle )
            {
                ContentBrowserCtrl.AssetView.SelectDeferredAssetsIfNeeded();
            }
        }
    }

    /**
     * Called when the editor is about to begin garbage collection.
     */
    public void OnPendingGarbageCollection()
    {
        // An in-progress query is restarted rather than continued across garbage collection. Its
        // gathered lists are cleared and gathered again.
        if( QueryEngineState != EContentBrowserQueryState.Idle )
        {
            AssetQuery_RestartQuery();
        }
    }

    /**
     * Called when the editor has modified an object, but does not provide the option of which flags should be updated.
     */
    public void OnObjectModification( UObject* InObject )
    {
        // With no flags given, the thumbnail is invalidated.
        OnObjectModification( InObject, ContentBrowser.AssetStatusUpdateFlags.InvalidateThumbnail );
    }

    /**
     * Requests that the content browser updates the SCC state.  SCC updates
     * are always deferred until the next Tick(), so that multiple updates can
     * be grouped together
     */
    public void RequestSCCStateUpdate()
    {
        bIsSCCStateDirty = true;
    }

    /**
     * Requests that the content browser updates the list of collection.  Updates
     * are always deferred until the next Tick(), so that multiple updates can
     * be grouped together.  The list may be updated either immediately (on the next
     * backend Tick), or lazily (UI update on a separate Tick).
     *
     * @param   bUpdateUIOnly       Whether or not only the collection list UI should be updated
     */
    public void RequestCollectionListUpdate( bool bUpdateUIOnly )
    {
        // The UI flag is always set. The data flag is set only when more than the UI must change.
        bCollectionListUpdateUIRequested = true;
        if( !bUpdateUIOnly )
        {
            bCollectionListUpdateRequested = true;
        }
    }

    /**
     * Updates the asset query from one frame to the next, ticking the query forward by a frame.
     */
    public void UpdateAssetQuery()
    {
        // StartTime is taken once per Tick and handed to each phase step.
        double StartTime = Native.appSeconds();
        QueryUpdateMode UpdateMode = bDoFullAssetViewUpdate
            ? QueryUpdateMode.Default
            : QueryUpdateMode.Default | QueryUpdateMode.QuickUpdate;

        // Phases fall through within a single call, so a phase that finishes lets the next one
        // start in the same Tick. A step returning false resumes on a later Tick from
        // CachedQueryIteratorIndex.
        if( QueryEngineState != EContentBrowserQueryState.Idle )
        {
            if( QueryEngineState == EContentBrowserQueryState.StartNewQuery )
            {
                QueryEngineState = EContentBrowserQueryState.GatherObjects;
                ContentBrowserCtrl.OnAssetPopulationStarted( ( UpdateMode & QueryUpdateMode.QuickUpdate ) == QueryUpdateMode.QuickUpdate );
            }

            if( QueryEngineState == EContentBrowserQueryState.GatherObjects && AssetQuery_GatherPackagesAndObjects() )
            {
                QueryEngineState = EContentBrowserQueryState.AddLoadedAssets;
                CachedQueryIteratorIndex = 0;
                // A full update empties MyAssets and rebuilds it. A quick update only removes
                // assets that are no longer present.
                if( ( UpdateMode & QueryUpdateMode.QuickUpdate ) == 0 )
                {
                    ContentBrowserCtrl.MyAssets.Clear();
                }
                else
                {
                    AssetQuery_RemoveMissingAssets( QueryUpdateMode.QuickUpdate );
                }
            }

            // Progress counts loaded objects first, then GAD names. With 200 objects, 800 names
            // and index 300 in the non-loaded phase, it shows (200 + 300) * 100 / 1000 = 50%.
            int TotalAssetCount = Native.GetNameTableCount( (NativeNameTable*)CachedQueryAssetFullNameFNamesFromGAD.Get() )
                + Native.GetObjectCount( CachedQueryObjects.Get() );

            if( QueryEngineState == EContentBrowserQueryState.AddLoadedAssets )
            {
                if( AssetQuery_AddLoadedAssets( StartTime, UpdateMode ) )
                {
                    QueryEngineState = EContentBrowserQueryState.AddNonLoadedAssets;
                    CachedQueryIteratorIndex = 0;
                }
                else
                {
                    ContentBrowserCtrl.SetAssetUpdateProgress( CachedQueryIteratorIndex * 100.0 / TotalAssetCount );
                }
            }

            if( QueryEngineState == EContentBrowserQueryState.AddNonLoadedAssets )
            {
                if( AssetQuery_AddNonLoadedAssets( StartTime, UpdateMode ) )
                {
                    // This returns the engine to Idle. bDoFullAssetViewUpdate is cleared so the
                    // next query is a quick one unless a full one is requested.
                    AssetQuery_ClearQuery();
                    bDoFullAssetViewUpdate = false;
                    ContentBrowserCtrl.RequestFilterRefresh( ContentBrowser.RefreshFlags.Default );
                    ContentBrowserCtrl.OnAssetPopulationComplete( ( UpdateMode & QueryUpdateMode.QuickUpdate ) == QueryUpdateMode.QuickUpdate );
                }
                else
                {
                    ContentBrowserCtrl.SetAssetUpdateProgress( ( Native.GetObjectCount( CachedQueryObjects.Get() ) + CachedQueryIteratorIndex ) * 100.0 / TotalAssetCount );
                }
            }

            ContentBrowserCtrl.UpdateAssetCount();
        }
    }

    /**
     * Cleans up the cached query data and lookup lists and returns the query engine to idle.
     */
    public void AssetQuery_ClearQuery()
    {
        CachedQueryData.Reset( null );

        // The last-query tables are created once and then kept across queries, since
        // IsCapableOfQuickUpdate needs both tables.
        if( !LastQueryAssetFullNameFNamesFromGAD.IsValid() )
        {
            // The raw block is freed only if ConstructFNameTable throws. Otherwise ownership
            // passes to the handle. A null allocation leaves the handle reset to null, and the
            // table is rebuilt on the next clear.
            NativeFNameTable* NameTable = (NativeFNameTable*)Native.Allocate( 88 );
            NativeFNameTable* ConstructedNameTable = null;
            bool bNameTableConstructed = false;
            try
            {
                if( NameTable != null )
                {
                    ConstructedNameTable = Native.ConstructFNameTable( NameTable );
                }
                bNameTableConstructed = true;
            }
            finally
            {
                if( !bNameTableConstructed )
                {
                    Native.Free( NameTable );
                }
            }
            LastQueryAssetFullNameFNamesFromGAD.Reset( ConstructedNameTable );
        }

        CachedQueryObjects.Reset( null );

        if( !LastQueryLoadedAssetFullNames.IsValid() )
        {
            // This follows the same rule as the name table: the block is freed only when
            // construction throws, and the handle owns the result.
            NativeStringTable* StringTable = (NativeStringTable*)Native.Allocate( 72 );
            NativeStringTable* ConstructedStringTable = null;
            bool bStringTableConstructed = false;
            try
            {
                if( StringTable != null )
                {
                    ConstructedStringTable = Native.ConstructStringTable( StringTable );
                }
                bStringTableConstructed = true;
            }
            finally
            {
                if( !bStringTableConstructed )
                {
                    Native.Free( StringTable );
                }
            }
            LastQueryLoadedAssetFullNames.Reset( ConstructedStringTable );
        }

        // Modification events that are still pending are dropped along with the query.
        if( CallbackEventObjects.IsValid() )
        {
            Native.EmptyObjectList( CallbackEventObjects.Get(), 0 );
        }

        CachedQueryIteratorIndex = 0;
        QueryEngineState = EContentBrowserQueryState.Idle;
    }

    /**
     * Restarts a query from the beginning.
     */
    public void AssetQuery_RestartQuery()
    {
        if( QueryEngineState != EContentBrowserQueryState.Idle )
        {
            // SavedQueryData holds the query's selection data while AssetQuery_ClearQuery resets
            // CachedQueryData. Release then hands it back, so the restarted query runs against the
            // same selection.
            using( ManagedReferenceHandle SavedQueryData = new ManagedReferenceHandle( CachedQueryData ) )
            {
                AssetQuery_ClearQuery();
                CachedQueryData.Reset( SavedQueryData.Release() );
                QueryEngineState = EContentBrowserQueryState.StartNewQuery;
                StartAssetQuery();
            }
        }
    }

    /**
     * Clears a pending request to update the SCC state of the packages list.
     *
     * @param   PackageList     Packages whose state needs to be updated.
     */
    protected void ConditionalUpdateSCC( NativePackageList* PackageList )
    {
        if( bIsSCCStateDirty )
        {
            bIsSCCStateDirty = false;
        }
    }

    /**
     *  If packages are pending updates, propogate updates to the relevant tree items so that the
     * UI can be updated properly.
     */
    protected void ConditionalUpdatePackages()
    {
        if( bPackageListUpdateRequested )
        {
            // Each flag is cleared before its update runs, so requests raised during the update
            // wait for the next Tick.
            bPackageListUpdateRequested = false;
            if( CallbackEventPackages.IsValid() && Native.GetPackageCount( CallbackEventPackages.Get() ) > 0 )
            {
                Native.EmptyPackageList( CallbackEventPackages.Get(), 0 );
                bPackageListUpdateUIRequested = true;
            }
            UpdatePackagesTree();
        }

        if( bPackageListUpdateUIRequested )
        {
            bPackageListUpdateUIRequested = false;
            if( CallbackEventPackages.IsValid() && Native.GetPackageCount( CallbackEventPackages.Get() ) > 0 )
            {
                NativePackageList* Packages = CallbackEventPackages.Get();
                for( int PackageIndex = 0; PackageIndex < Native.GetPackageCount( Packages ); PackageIndex++ )
                {
                    UPackage* Package = *Native.GetPackageAt( Packages, PackageIndex );
                    UpdatePackagesTreeUI( UPackageToPackage( Package ), Package );
                }
            }
            else
            {
                UpdatePackagesTreeUI();
            }
        }

        // Callback packages are emptied at the end of every Tick, whether or not an update ran.
        if( CallbackEventPackages.IsValid() && Native.GetPackageCount( CallbackEventPackages.Get() ) > 0 )
        {
            Native.EmptyPackageList( CallbackEventPackages.Get(), 0 );
        }
    }

    /**
     * Updates the collection lists.
     * Only does updates if a requested update is pending.
     */
    protected void ConditionalUpdateCollections()
    {
        if( bCollectionListUpdateRequested )
        {
            // A data update always implies a UI update.
            bCollectionListUpdateRequested = false;
            UpdateCollectionsList();
            bCollectionListUpdateUIRequested = true;
        }

        if( bCollectionListUpdateUIRequested )
        {
            bCollectionListUpdateUIRequested = false;
            UpdateCollectionsListUI();
        }
    }

    /**
     * Updates the asset view in response to object notifications.
     */
    protected void ConditionalUpdateAssetView()
    {
        if( bAssetViewSyncRequested )
        {
            // A sync takes priority. It turns into a query request for the next Tick and drops any
            // pending UI-only refresh, which the new query replaces.
            bAssetViewSyncRequested = false;
            bAssetViewUpdateRequested = true;
            bAssetViewUpdateUIRequested = false;
            if( CallbackEventSyncObjects.IsValid() && Native.GetObjectCount( CallbackEventSyncObjects.Get() ) > 0 )
            {
                bool bSyncNeedsFullUpdate = SyncToObjects( CallbackEventSyncObjects.Get() );
                // The full-update flag is only ever raised here, never lowered, so an earlier full
                // request is kept.
                bDoFullAssetViewUpdate = bDoFullAssetViewUpdate || bSyncNeedsFullUpdate;
                Native.EmptyObjectList( CallbackEventSyncObjects.Get(), 0 );
            }
        }
        else if( bAssetViewUpdateRequested )
        {
            bAssetViewUpdateRequested = false;
            bAssetViewUpdateUIRequested = false;
            StartAssetQuery();
        }
        else if( bAssetViewUpdateUIRequested )
        {
            bAssetViewUpdateUIRequested = false;
            if( CallbackEventObjects.IsValid() )
            {
                NativeObjectHandleList* ModifiedObjects = CallbackEventObjects.Get();
                // Objects are popped until the list is empty. A null entry stops the loop and
                // leaves the remaining entries for a later pass.
                while( Native.GetObjectCount( ModifiedObjects ) > 0 )
                {
                    UObject* ModifiedObject = Native.PopObject( ModifiedObjects );
                    if( ModifiedObject == null )
                    {
                        break;
                    }
                    OnObjectModification( ModifiedObject, (ContentBrowser.AssetStatusUpdateFlags)AssetUpdateFlags );
                }
            }
            // The flags are reset after the replay so the next batch of modifications accumulates
            // from zero.
            AssetUpdateFlags = 0u;
        }
    }

    /**
     * Retrieves/refreshes the map of package groups.
     */
    protected void GetFilteredPackageList( NativeObjectTypeList* ObjectTypes, NativeFilteredPackageMap* OutFilteredPackageMap, NativeGroupPackageList* OutGroupPackages, NativePackageList* OutPackageList )
    {
        Native.GetFilteredPackageList( ObjectTypes, OutFilteredPackageMap, OutGroupPackages, OutPackageList );
    }

    /**
     * Refreshes a single tree node's UI.
     *
     * @param   UnrealPackage   the package whose tree item should be updated.
     */
    protected void UpdatePackagesTreeUI( UPackage* UnrealPackage )
    {
        UpdatePackagesTreeUI( UPackageToPackage( UnrealPackage ), UnrealPackage );
    }

    /** Refreshes the tree's items so that they display the correct text string in accordance with the state or name of the package/package group. */
    public virtual void UpdatePackagesTreeUI()
    {
        List<ContentBrowser.ObjectContainerNode> PackageNodes = new List<ContentBrowser.ObjectContainerNode>();
        ContentBrowserCtrl.MySources.GetChildNodes<ContentBrowser.ObjectContainerNode>( PackageNodes );
        foreach( ContentBrowser.ObjectContainerNode PackageNode in PackageNodes )
        {
            UpdatePackagesTreeUI( PackageNode );
        }
    }

    public void OnBecameSelectionAuthority()
    {
        SyncSelectedObjectsWithGlobalSelectionSet();
        ContentBrowserCtrl.AssetView.AssetCanvas.SetSelectionAppearsAuthoritative( true );
    }

    public void OnYieldSelectionAuthority()
    {
        ContentBrowserCtrl.AssetView.AssetCanvas.SetSelectionAppearsAuthoritative( false );
    }

    /**
     * @return True if it is valid to perform a quick update using CachedQueryAssetFullNameFNamesFromGAD.
     */
    protected bool IsCapableOfQuickUpdate()
    {
        // A quick update compares the current GAD name table with the last one, so both must
        // exist.
        return CachedQueryAssetFullNameFNamesFromGAD.IsValid() && LastQueryAssetFullNameFNamesFromGAD.IsValid();
    }

    /**
     * Converts the ESourceControlState enum value to a TreeNodeIconType
     */
    protected void UpdatePackageSCCState( ContentBrowser.ObjectContainerNode PackageItem, ESourceControlState PackageSCCState )
    {
        // A null node is ignored.
        if( PackageItem != null )
        {
            switch( PackageSCCState )
            {
                case ESourceControlState.SCC_DontCare:
                    PackageItem.NodeIcon = ContentBrowser.ObjectContainerNode.TreeNodeIconType.Default;
                    break;
                case ESourceControlState.SCC_CheckedOut:
                    PackageItem.NodeIcon = ContentBrowser.ObjectContainerNode.TreeNodeIconType.CheckedOut;
                    break;
                case ESourceControlState.SCC_ReadOnly:
                    PackageItem.NodeIcon = ContentBrowser.ObjectContainerNode.TreeNodeIconType.ReadOnly;
                    break;
                case ESourceControlState.SCC_NotCurrent:
                    PackageItem.NodeIcon = ContentBrowser.ObjectContainerNode.TreeNodeIconType.NotCurrent;
                    break;
                case ESourceControlState.SCC_NotInDepot:
                    PackageItem.NodeIcon = ContentBrowser.ObjectContainerNode.TreeNodeIconType.NotInDepot;
                    break;
                case ESourceControlState.SCC_CheckedOutOther:
                    PackageItem.NodeIcon = ContentBrowser.ObjectContainerNode.TreeNodeIconType.CheckedOutOther;
                    break;
                // Any state not listed here shows the Unknown icon.
                default:
                    PackageItem.NodeIcon = ContentBrowser.ObjectContainerNode.TreeNodeIconType.Unknown;
                    break;
            }
        }
    }

    /**
     * Determines the specified package's source control state and updates
     * the icon of the corresponding tree node.
     *
     * @param   UnrealPackage   The package whose SCC state may have changed.
     */
    protected void UpdatePackageSCCState( ContentBrowser.ObjectContainerNode PackageItem, UPackage* UnrealPackage )
    {
        if( PackageItem != null && UnrealPackage != null )
        {
            ESourceControlState PackageSCCState = Native.GetSCCState( UnrealPackage );
            UpdatePackageSCCState( PackageItem, PackageSCCState );
        }
    }

    /**
     * Updates the SCC state of all tree objects in the specified UPackage list.
     *
     * @param   UnrealPackages    An array of packages whose SCC states should be synchronized.
     */
    protected void UpdatePackageSCCState( NativePackageList* UnrealPackages )
    {
        for( int PackageIndex = 0; PackageIndex < Native.GetPackageCount( UnrealPackages ); PackageIndex++ )
        {
            UPackage* Package = *Native.GetPackageAt( UnrealPackages, PackageIndex );
            ContentBrowser.ObjectContainerNode PackageItem = UPackageToPackage( Package );
            UpdatePackageSCCState( PackageItem, Package );
        }
    }

    /** hook function for WM_GETDLGCODE and WM_GETOBJECT */
    protected IntPtr MessageHookFunction( IntPtr HWnd, int Msg, IntPtr WParam, IntPtr LParam, ref bool OutHandled )
    {
        IntPtr Result = IntPtr.Zero;
        // Other messages stay unhandled and go on to default processing.
        OutHandled = false;
        if( Msg == WM_GETDLGCODE )
        {
            OutHandled = true;
            Result = new IntPtr( DLGC_WANTALLKEYS );
        }
        else if( Msg == WM_GETOBJECT )
        {
            // WM_GETOBJECT is marked handled with a zero result.
            OutHandled = true;
            Result = IntPtr.Zero;
        }
        return Result;
    }

    /**
     * @return Returns True if it is okay to load the asset specified.
     */
    public virtual bool IsAssetValidForLoading( string AssetPathName )
    {
        return Native.IsAssetValidForLoading( AssetPathName );
    }

    /**
     * @return Returns True if it is okay to place the asset specified.
     */
    public virtual bool IsAssetValidForPlacing( string AssetPathName )
    {
        return Native.IsAssetValidForPlacing( AssetPathName );
    }

    /**
     * @return Returns True if it is okay to export the tags associated with the asset.
     */
    public virtual bool IsAssetValidForTagging( string AssetFullName )
    {
        // A null or empty name cannot be tagged.
        return AssetFullName != null && AssetFullName.Length > 0;
    }

    protected virtual void Dispose( bool InDisposing )
    {
        // Only the explicit dispose path releases anything. A call with false does nothing.
        if( InDisposing )
        {
            try
            {
                // ReleaseBrowser runs inside try so the native handles are still disposed if it
                // throws.
                ReleaseBrowser();
            }
            finally
            {
                // Not need to handle ContentBrowserCtrl member here, since it's a framework element
                DisposeInOrder( new IDisposable[]
                {
                    CallbackEventSyncObjects,
                    CallbackEventPackages,
                    CallbackEventObjects,
                    LastQueryLoadedAssetFullNames,
                    CachedQueryLoadedAssetFullNames,
                    CachedQueryObjects,
                    LastQueryAssetFullNameFNamesFromGAD,
                    CachedQueryAssetFullNameFNamesFromGAD,
                    CachedQueryData,
                    ReferencedObjects,
                    ClassToBrowsableObjectTypeMap,
                    BrowsableObjectTypeToClassMap,
                    ObjectFactoryClasses,
                    SharedThumbnailClasses,
                    BrowsableObjectTypeList
                }, 0 );
            }
        }
    }

    /**
     * Disposes each item from the given index onwards, continuing even if an earlier item throws.
     */
    private static void DisposeInOrder( IDisposable[] Items, int StartIndex )
    {
        // Each item is disposed inside the finally of the one before it, so a throw never skips
        // the rest. If several throw, the last exception is the one that propagates. The recursion
        // depth equals the item count.
        if( StartIndex >= Items.Length )
        {
            return;
        }
        try
        {
            Items[StartIndex].Dispose();
        }
        finally
        {
            DisposeInOrder( Items, StartIndex + 1 );
        }
    }

    public void Dispose()
    {
        Dispose( true );
        GC.SuppressFinalize( this );
    }
}
