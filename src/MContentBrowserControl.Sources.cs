using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;

internal unsafe partial class MContentBrowserControl
{
    /** The shared collection names last read from the game asset database */
    protected List<string> SharedCollectionNames = new List<string>();
    /** The private collection names last read from the game asset database */
    protected List<string> PrivateCollectionNames = new List<string>();

    /**
     * Refreshes the sources tree's package and group nodes from the editor's packages and from the packages that the
     * game asset database names, then their UI.
     */
    protected void UpdatePackagesTree()
    {
        // The package names come from loaded packages, group packages and the outermost packages
        // that database names point to. This way, packages that are not loaded still get a node.
        UnrealEd.NameSet PackageNames = new UnrealEd.NameSet();
        using( PackageList Packages = new PackageList( Native.New<NativePackageList>() ) )
        using( PackageList GroupPackages = new PackageList( Native.New<NativePackageList>() ) )
        {
            GetFilteredPackageList( null, null, (NativeGroupPackageList*)GroupPackages.Get(), Packages.Get() );
            foreach( PackageList List in new PackageList[] { Packages, GroupPackages } )
            {
                for( int PackageIndex = 0; PackageIndex < Native.GetPackageCount( List.Get() ); PackageIndex++ )
                {
                    PackageNames.Add( ToManagedString( Native.ResolveString( *Native.GetPackageAt( List.Get(), PackageIndex ) ) ) );
                }
            }
        }
        using( FNameList AssetFullNames = new FNameList( Native.New<NativeFNameTable>() ) )
        {
            Native.GetAssetDatabaseNames( AssetFullNames.Get() );
            foreach( string AssetFullName in GetNames( (NativeNameTable*)AssetFullNames.Get() ) )
            {
                // Database names give only the outermost package, so an unloaded package appears
                // without its groups.
                PackageNames.Add( GetOutermostPackageName( AssetFullName.Substring( AssetFullName.IndexOf( ' ' ) + 1 ) ) );
            }
        }

        // The tree's own node list is edited in place.
        List<ContentBrowser.ObjectContainerNode> PackageNodes = ContentBrowserCtrl.MySources.Nodes;
        // Nodes whose package is in neither source are removed.
        PackageNodes.RemoveAll( PackageNode => !PackageNames.Contains( PackageNode.Name ) );
        // Only names without a node remain, so no package gets a second node.
        PackageNames.ExceptWith( PackageNodes.ConvertAll( PackageNode => PackageNode.Name ) );
        foreach( string PackageName in PackageNames )
        {
            PackageNodes.Add( new ContentBrowser.ObjectContainerNode( PackageName ) );
        }
        UpdatePackagesTreeUI();
    }

    /**
     * @return Returns the sources tree node of the given package, or null.
     */
    protected ContentBrowser.ObjectContainerNode UPackageToPackage( UPackage* UnrealPackage )
    {
        if( UnrealPackage == null )
        {
            return null;
        }
        string PackageName = ToManagedString( Native.ResolveString( UnrealPackage ) );
        // The first node whose name matches exactly is returned. A package without a node gives
        // null.
        return GetPackageNodes().Find( PackageNode => PackageNode.Name == PackageName );
    }

    /**
     * Refreshes a tree node's display from its package: its source control icon, and whether the package is loaded.
     *
     * @param   PackageItem     the tree node to refresh
     * @param   UnrealPackage   the node's package, or null when it is not loaded
     */
    protected void UpdatePackagesTreeUI( ContentBrowser.ObjectContainerNode PackageItem, UPackage* UnrealPackage )
    {
        if( PackageItem != null )
        {
            UpdatePackageSCCState( PackageItem, UnrealPackage );
            // IsLoaded follows whether a package was given, so a null package shows the node as
            // not loaded.
            PackageItem.IsLoaded = UnrealPackage != null;
        }
    }

    /**
     * Refreshes a tree node's display from the package of its name.
     */
    protected void UpdatePackagesTreeUI( ContentBrowser.ObjectContainerNode PackageItem )
    {
        UpdatePackagesTreeUI( PackageItem, Native.FindPackage( PackageItem.Name ) );
    }

    /**
     * Adds the packages of the selected tree nodes to the list and, where bIncludeGroupChildren is set, every package
     * under a selected group.  A package that is not loaded goes in as null, with its name at the same index of the
     * name list.
     */
    public void GetSelectedRootPackages( NativePackageList* OutPackageList, NativePackageNameList* OutPackageNames, uint bIncludeGroupChildren )
    {
        List<ContentBrowser.ObjectContainerNode> PackageNodes = GetPackageNodes();
        UnrealEd.NameSet AddedPackageNames = new UnrealEd.NameSet();
        foreach( ContentBrowser.ObjectContainerNode SelectedNode in PackageNodes.FindAll( Node => Node.IsSelected ) )
        {
            foreach( ContentBrowser.ObjectContainerNode PackageNode in PackageNodes )
            {
                // The trailing '.' keeps selected "Pkg" from taking "PkgOther" as a child.
                bool bIsUnderSelectedNode = bIncludeGroupChildren != 0u && PackageNode.Name.StartsWith( SelectedNode.Name + "." );
                // AddedPackageNames lets a package reached from several selected nodes go in only
                // once. This keeps the package list and the name list the same length.
                if( ( PackageNode == SelectedNode || bIsUnderSelectedNode ) && AddedPackageNames.Add( PackageNode.Name ) )
                {
                    // An unloaded package goes in as whatever FindPackage returns. This keeps its
                    // index in step with its name.
                    Native.AddElement( OutPackageList, Native.FindPackage( PackageNode.Name ) );
                    if( OutPackageNames != null )
                    {
                        Native.AddElement( OutPackageNames, Native.FindName( PackageNode.Name ) );
                    }
                }
            }
        }
    }

    /**
     * Decides whether a package command can execute for the selected packages.
     */
    protected void OnCanExecutePackageCommand( object Sender, CanExecuteRoutedEventArgs EvtArgs )
    {
        using( PackageList Packages = new PackageList( Native.New<NativePackageList>() ) )
        using( StringList PackageNames = new StringList( Native.New<NativeStringTable>() ) )
        {
            // 1u includes group children, so the command sees every package under a selected
            // group.
            GetSelectedRootPackages( Packages.Get(), (NativePackageNameList*)PackageNames.Get(), 1u );
            OnCanExecutePackageCommand( Sender, EvtArgs, Packages.Get(), (NativePackageNameList*)PackageNames.Get() );
        }
    }

    /**
     * Reads the shared and private collection names from the editor's game asset database.
     */
    protected void UpdateCollectionsList()
    {
        SharedCollectionNames = GetCollectionNames( 1u );
        PrivateCollectionNames = GetCollectionNames( 0u );
    }

    private static List<string> GetCollectionNames( uint bShared )
    {
        using( StringList CollectionNames = new StringList( Native.New<NativeStringTable>() ) )
        {
            Native.GetCollectionNames( bShared, CollectionNames.Get() );
            return GetNames( (NativeNameTable*)CollectionNames.Get() );
        }
    }

    /**
     * Hands the collection names to the sources panel.
     */
    protected void UpdateCollectionsListUI()
    {
        ContentBrowserCtrl.MySourcesPanel.SetCollectionNames( ContentBrowser.EBrowserCollectionType.Shared, SharedCollectionNames );
        ContentBrowserCtrl.MySourcesPanel.SetCollectionNames( ContentBrowser.EBrowserCollectionType.Private, PrivateCollectionNames );
    }

    /**
     * @return Returns True if the editor lets this user rename and destroy shared collections.
     */
    protected bool IsUserCollectionsAdmin()
    {
        return Native.bIsUserCollectionsAdmin != 0u;
    }

    /**
     * Fills the asset view's context menu with a New item for each class that can be created via right-click -> new.
     */
    protected void OnAssetViewContextMenuOpening( object Sender, ContextMenuEventArgs EventArgs )
    {
        // The menu is rebuilt at each opening, so it always matches ObjectFactoryClasses.
        ContextMenu FactoryMenu = new ContextMenu();
        for( int ClassIndex = 0; ClassIndex < Native.GetClassCount( ObjectFactoryClasses.Get() ); ClassIndex++ )
        {
            MenuItem NewObjectItem = new MenuItem();
            NewObjectItem.Header = "New " + ToManagedString( Native.ResolveString( *Native.GetClassAt( ObjectFactoryClasses.Get(), ClassIndex ) ) );
            NewObjectItem.Command = ContentBrowser.ObjectFactoryCommands.NewObject;
            // Parameters count up from 14762 in ObjectFactoryClasses order, so class index 2 gives
            // 14764.
            NewObjectItem.CommandParameter = 14762 + ClassIndex;
            NewObjectItem.CommandTarget = ContentBrowserCtrl.AssetView;
            FactoryMenu.Items.Add( NewObjectItem );
        }
        FactoryMenu.Closed += OnObjectFactoryContextMenuClosed;
        AddCanExecuteBinding( ContentBrowserCtrl.AssetView, ContentBrowser.ObjectFactoryCommands.NewObject, CanExecuteNewObjectCommand );
        ContentBrowserCtrl.AssetView.ContextMenu = FactoryMenu;
    }
}
