using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal unsafe partial class MContentBrowserControl
{
    /// <summary>
    /// These are the Win32 window styles that make the host a child of the parent window, shown as
    /// soon as it is created.
    /// </summary>
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;

    /**
     * Creates the content browser as a child window of the editor's browser window.
     *
     * @param   InParentBrowserWindow   the editor window that hosts the content browser
     * @param   InNativeBrowserPtr      the native content browser
     * @param   InParentWindowHandle    the window to place the content browser in
     */
    public MContentBrowserControl( WxContentBrowserHost* InParentBrowserWindow, FContentBrowser* InNativeBrowserPtr, HWND__* InParentWindowHandle )
    {
        ParentBrowserWindow = InParentBrowserWindow;
        NativeBrowserPtr = InNativeBrowserPtr;

        BrowsableObjectTypeList = new BrowsableTypeList( Native.New<NativeBrowsableTypeList>() );
        SharedThumbnailClasses = new ClassList( Native.New<NativeClassList>() );
        ObjectFactoryClasses = new ClassList( Native.New<NativeClassList>() );
        BrowsableObjectTypeToClassMap = new BrowsableTypeToClassMap( Native.New<NativeBrowsableTypeToClassMap>() );
        ClassToBrowsableObjectTypeMap = new ClassToBrowsableTypeMap( Native.New<NativeClassToBrowsableTypeMap>() );
        // This one call fills all four native tables, which must be allocated first.
        Native.GetBrowsableTypes( BrowsableObjectTypeList.Get(), SharedThumbnailClasses.Get(), BrowsableObjectTypeToClassMap.Get(), ClassToBrowsableObjectTypeMap.Get() );
        Native.GetObjectFactoryClasses( ObjectFactoryClasses.Get() );

        ClassNameToBrowsableTypeNameMap = new Dictionary<string, List<string>>();
        ClassNameToBorderColorMap = new Dictionary<string, Color>();
        // A class can map to several browsable types, so each class name collects a list of type
        // names.
        for( int PairIndex = 0; PairIndex < Native.GetMapPairCount( ClassToBrowsableObjectTypeMap.Get() ); PairIndex++ )
        {
            UClass* Class;
            NativeBrowsableType* BrowsableType;
            Native.GetMapPair( ClassToBrowsableObjectTypeMap.Get(), PairIndex, out Class, out BrowsableType );
            string ClassName = ToManagedString( Native.ResolveString( Class ) );
            List<string> TypeNames;
            if( !ClassNameToBrowsableTypeNameMap.TryGetValue( ClassName, out TypeNames ) )
            {
                TypeNames = new List<string>();
                ClassNameToBrowsableTypeNameMap.Add( ClassName, TypeNames );
            }
            TypeNames.Add( ToManagedString( Native.ResolveString( BrowsableType ) ) );
            uint BorderColor = Native.GetBorderColor( BrowsableType );
            // The value is packed as ARGB from the high byte down. For example, 0xFF804020 gives A
            // 255, R 128, G 64, B 32. When a class has several types, the last pair read sets its
            // border color.
            ClassNameToBorderColorMap[ClassName] = Color.FromArgb( (byte)( BorderColor >> 24 ), (byte)( BorderColor >> 16 ), (byte)( BorderColor >> 8 ), (byte)BorderColor );
        }

        MemCountLabelRenderer = new MemoryCountLabelRenderer();
        AssetTypeNames = new UnrealEd.NameSet();
        // These lists begin without native storage. The asset query gives them tables when it
        // runs.
        ReferencedObjects = new ObjectHandleList( null );
        CachedQueryData = new ManagedReferenceHandle();
        CachedQueryAssetFullNameFNamesFromGAD = new FNameList( null );
        LastQueryAssetFullNameFNamesFromGAD = new FNameList( null );
        CachedQueryObjects = new ObjectHandleList( null );
        CachedQueryLoadedAssetFullNames = new StringList( null );
        LastQueryLoadedAssetFullNames = new StringList( null );
        // The callback lists get storage now, because the Request methods may add to them before
        // any Tick.
        CallbackEventObjects = new ObjectHandleList( Native.New<NativeObjectHandleList>() );
        CallbackEventPackages = new PackageList( Native.New<NativePackageList>() );
        CallbackEventSyncObjects = new ObjectHandleList( Native.New<NativeObjectHandleList>() );

        ContentBrowserCtrl = new ContentBrowser.MainControl();
        // Every package command shares one handler, which checks the selected packages and their
        // group children.
        foreach( RoutedCommand Command in new RoutedCommand[] { ContentBrowser.PackageCommands.FullyLoadPackage, ContentBrowser.PackageCommands.UnloadPackage, ApplicationCommands.Save, ContentBrowser.PackageCommands.CheckErrors } )
        {
            AddCanExecuteBinding( ContentBrowserCtrl, Command, OnCanExecutePackageCommand );
        }
        foreach( RoutedCommand Command in new RoutedCommand[] { ContentBrowser.CollectionCommands.Rename, ContentBrowser.CollectionCommands.CreateSharedCopy, ContentBrowser.CollectionCommands.CreatePrivateCopy, ContentBrowser.CollectionCommands.Destroy } )
        {
            AddCanExecuteBinding( ContentBrowserCtrl, Command, CanExecuteCollectionCommand );
        }
        ContentBrowserCtrl.AssetView.ContextMenuOpening += OnAssetViewContextMenuOpening;
        ContentBrowserCtrl.AssetView.AssetSelectionChanged += OnAssetSelectionChanged;

        // HwndSource hosts the WPF control inside the native parent window.
        HwndSourceParameters WindowParameters = new HwndSourceParameters( "ContentBrowser" );
        WindowParameters.ParentWindow = new IntPtr( InParentWindowHandle );
        WindowParameters.WindowStyle = WS_CHILD | WS_VISIBLE;
        InteropWindow = new HwndSource( WindowParameters );
        InteropWindow.RootVisual = ContentBrowserCtrl;
        InteropWindow.AddHook( MessageHookFunction );

        // Passing false asks for full updates, so the first Tick fills both the packages tree and
        // the collection list.
        RequestPackageListUpdate( null, false );
        RequestCollectionListUpdate( false );
    }

    /** Has the given handler decide whether the command can execute on the element */
    private static void AddCanExecuteBinding( UIElement InElement, ICommand InCommand, CanExecuteRoutedEventHandler InCanExecuteHandler )
    {
        CommandBinding Binding = new CommandBinding( InCommand );
        Binding.CanExecute += InCanExecuteHandler;
        InElement.CommandBindings.Add( Binding );
    }

    /**
     * Requests that the content browser updates the packages tree.  Updates are always deferred until the next Tick(),
     * so that multiple updates can be grouped together.
     *
     * @param   InPackage           the package whose tree item should be updated, or null for all of them
     * @param   bUpdateUIOnly       Whether or not only the tree's UI should be updated
     */
    public void RequestPackageListUpdate( UPackage* InPackage, bool bUpdateUIOnly )
    {
        // A null package still requests a refresh of the whole tree.
        if( InPackage != null )
        {
            Native.AddElement( CallbackEventPackages.Get(), InPackage );
        }
        // A UI refresh is always requested. A full update is requested as well unless only the UI
        // was asked for.
        bPackageListUpdateUIRequested = true;
        if( !bUpdateUIOnly )
        {
            bPackageListUpdateRequested = true;
        }
    }

    /**
     * Requests that the content browser updates the asset view for a modified object.  Updates are always deferred
     * until the next Tick(), so that multiple updates can be grouped together.
     *
     * @param   InObject            the object that was modified
     * @param   bUpdateUIOnly       Whether or not only the object's item should be updated, rather than the whole query
     * @param   InUpdateFlags       what about the object's item should be updated
     */
    public void RequestAssetViewUpdate( UObject* InObject, bool bUpdateUIOnly, ContentBrowser.AssetStatusUpdateFlags InUpdateFlags )
    {
        if( InObject != null )
        {
            Native.AddElement( CallbackEventObjects.Get(), InObject );
        }
        // Flags are ORed together until a Tick uses them, so requests made between Ticks are
        // merged.
        AssetUpdateFlags |= (uint)InUpdateFlags;
        bAssetViewUpdateUIRequested = true;
        if( !bUpdateUIOnly )
        {
            bAssetViewUpdateRequested = true;
        }
    }

    /**
     * Requests that the content browser shows and selects the given object on the next Tick().
     */
    public void RequestSyncAssetView( UObject* InObject )
    {
        Native.AddElement( CallbackEventSyncObjects.Get(), InObject );
        bAssetViewSyncRequested = true;
    }

    /**
     * Puts the loaded objects of the asset view's selected items into the editor's selection set, in place of what it held.
     */
    protected void SyncSelectedObjectsWithGlobalSelectionSet()
    {
        using( ObjectHandleList SelectedObjects = new ObjectHandleList( Native.New<NativeObjectHandleList>() ) )
        {
            foreach( ContentBrowser.AssetItem Item in ContentBrowserCtrl.AssetView.SelectedAssets )
            {
                // Items whose objects are not loaded are left out of the selection set.
                UObject* Object = Native.FindObject( Item.FullyQualifiedPath );
                if( Object != null )
                {
                    Native.AddElement( SelectedObjects.Get(), Object );
                }
            }
            Native.SelectObjects( SelectedObjects.Get() );
        }
    }

    /**
     * Selects the packages of the given objects in the sources tree, and has the asset view select the objects once it is filled.
     *
     * @return Returns True if the package selection changed, so that the asset view needs a full update.
     */
    protected bool SyncToObjects( NativeObjectHandleList* InObjects )
    {
        UnrealEd.NameSet PackageNames = new UnrealEd.NameSet();
        List<string> AssetFullNames = new List<string>();
        for( int ObjectIndex = 0; ObjectIndex < Native.GetObjectCount( InObjects ); ObjectIndex++ )
        {
            UObject* Object = Native.GetObjectAt( InObjects, ObjectIndex );
            PackageNames.Add( GetOutermostPackageName( ToManagedString( Native.ResolveString( Object ) ) ) );
            AssetFullNames.Add( GetAssetFullName( Object ) );
        }

        bool bSelectionChanged = false;
        foreach( ContentBrowser.ObjectContainerNode PackageNode in GetPackageNodes() )
        {
            // Every node is set, so nodes that hold none of the objects are deselected.
            bool bSelectNode = PackageNames.Contains( PackageNode.Name );
            bSelectionChanged = bSelectionChanged || PackageNode.IsSelected != bSelectNode;
            PackageNode.IsSelected = bSelectNode;
        }
        // The selection is deferred because the items exist only after the query has filled the
        // view.
        ContentBrowserCtrl.AssetView.SetDeferredSelection( AssetFullNames );
        return bSelectionChanged;
    }

    /**
     * Called when the editor has modified an object: updates the asset view's item for it as the flags say.
     */
    public void OnObjectModification( UObject* InObject, ContentBrowser.AssetStatusUpdateFlags InUpdateFlags )
    {
        string PathName = ToManagedString( Native.ResolveString( InObject ) );
        foreach( ContentBrowser.AssetItem Item in ContentBrowserCtrl.MyAssets )
        {
            // Only InvalidateThumbnail is acted on. Every item with a matching path is marked.
            if( Item.FullyQualifiedPath == PathName && ( InUpdateFlags & ContentBrowser.AssetStatusUpdateFlags.InvalidateThumbnail ) != 0 )
            {
                Item.IsThumbnailStale = true;
            }
        }
    }

    /**
     * Writes the pixels of the given thumbnail into the bitmap.
     */
    protected void CopyThumbnailToWriteableBitmap( FObjectThumbnail* InThumbnail, WriteableBitmap OutBitmap )
    {
        NativeThumbnailData* ImageData = Native.GetUncompressedImageData( InThumbnail );
        // Empty image data leaves the bitmap untouched.
        if( Native.GetByteCount( ImageData ) > 0 )
        {
            Int32Rect Area = new Int32Rect( 0, 0, Native.GetImageWidth( InThumbnail ), Native.GetImageHeight( InThumbnail ) );
            // The stride assumes 4 bytes per pixel, so a width of 256 gives 1024 bytes per row.
            OutBitmap.WritePixels( Area, new IntPtr( Native.GetByteAddress( ImageData, 0 ) ), Native.GetByteCount( ImageData ), Area.Width * 4 );
        }
    }

    private static string ToManagedString( FString* InString )
    {
        return new string( Native.GetChars( InString ), 0, Native.GetLength( InString ) );
    }

    /** @return Returns the name of the package that the given path starts in. */
    private static string GetOutermostPackageName( string InPathName )
    {
        // The package is the text before the first '.', or the whole path if there is none. For
        // example, "Pkg.Grp.Tex" gives "Pkg".
        int PackageNameLength = InPathName.IndexOf( '.' );
        return PackageNameLength < 0 ? InPathName : InPathName.Substring( 0, PackageNameLength );
    }

    /** @return Returns the full name of a loaded object: its class name and its path. */
    private static string GetAssetFullName( UObject* InObject )
    {
        // This builds the same "Class Path" form as the overload for items, so sets built from
        // objects, items and database names can be compared.
        return ToManagedString( Native.ResolveString( Native.GetObjectClass( InObject ) ) ) + " " + ToManagedString( Native.ResolveString( InObject ) );
    }

    private static string GetAssetFullName( ContentBrowser.AssetItem InItem )
    {
        return InItem.AssetType + " " + InItem.FullyQualifiedPath;
    }

    /// <summary>
    /// A new list is built on each call. Adding to it or removing from it leaves the tree alone,
    /// but changes to the nodes themselves, such as IsSelected, do reach the tree.
    /// </summary>
    private List<ContentBrowser.ObjectContainerNode> GetPackageNodes()
    {
        List<ContentBrowser.ObjectContainerNode> PackageNodes = new List<ContentBrowser.ObjectContainerNode>();
        ContentBrowserCtrl.MySources.GetChildNodes<ContentBrowser.ObjectContainerNode>( PackageNodes );
        return PackageNodes;
    }
}
