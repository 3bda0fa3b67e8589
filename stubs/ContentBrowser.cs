// Stand-in for the editor's WPF ContentBrowser assembly (a host program, not rebuilt): the members that
// MContentBrowserControl calls, and a main control that lists the asset view's items under a search box.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ContentBrowser
{
    /** The backend members that the content browser's UI calls */
    public interface IContentBrowserBackendInterface
    {
        void UpdateAssetsInView();
        TagUtils.EngineTagDefs GetTagDefs();
        string MarshalAssetItems( ICollection<AssetItem> InAssetItems );
        bool IsAssetAnyOfBrowsableTypes( AssetItem ItemToCheck, ICollection<string> BrowsableTypeNames );
        void OnAssetSelectionChanged( object Sender, AssetView.AssetSelectionChangedEventArgs Args );
        List<string> GetObjectTypeFilterList();
        UnrealEd.NameSet GetAssetTypeNames();
        Color GetAssetVisualBorderColorForObjectTypeName( string InObjectTypeName );
        bool ShouldShowConfirmationPrompt( ConfirmationPromptType InType );
        void UpdatePackagesTreeUI();
        bool IsAssetValidForLoading( string AssetPathName );
        bool IsAssetValidForPlacing( string AssetPathName );
        bool IsAssetValidForTagging( string AssetFullName );
    }

    public enum EBrowserCollectionType { Shared, Private }

    public enum ConfirmationPromptType { DeleteAssets, MoveAssets, UnloadPackages, SavePackages }

    [Flags]
    public enum AssetStatusUpdateFlags { InvalidateThumbnail = 1 }

    public enum RefreshFlags { Default }

    public static class PackageCommands
    {
        public static readonly RoutedCommand FullyLoadPackage = new RoutedCommand( "FullyLoadPackage", typeof( PackageCommands ) );
        public static readonly RoutedCommand UnloadPackage = new RoutedCommand( "UnloadPackage", typeof( PackageCommands ) );
        public static readonly RoutedCommand CheckErrors = new RoutedCommand( "CheckErrors", typeof( PackageCommands ) );
    }

    public static class CollectionCommands
    {
        public static readonly RoutedCommand Rename = new RoutedCommand( "Rename", typeof( CollectionCommands ) );
        public static readonly RoutedCommand CreateSharedCopy = new RoutedCommand( "CreateSharedCopy", typeof( CollectionCommands ) );
        public static readonly RoutedCommand CreatePrivateCopy = new RoutedCommand( "CreatePrivateCopy", typeof( CollectionCommands ) );
        public static readonly RoutedCommand Destroy = new RoutedCommand( "Destroy", typeof( CollectionCommands ) );
    }

    public static class ObjectFactoryCommands
    {
        public static readonly RoutedCommand NewObject = new RoutedCommand( "NewObject", typeof( ObjectFactoryCommands ) );
    }

    public static class TagUtils
    {
        /** The characters and lengths of the game asset database's tags */
        public class EngineTagDefs
        {
            public readonly int MaxTagLength;
            public readonly char SystemTagPreDelimiter;
            public readonly char SystemTagPostDelimiter;

            public EngineTagDefs( int InMaxTagLength, char InSystemTagPreDelimiter, char InSystemTagPostDelimiter )
            {
                MaxTagLength = InMaxTagLength;
                SystemTagPreDelimiter = InSystemTagPreDelimiter;
                SystemTagPostDelimiter = InSystemTagPostDelimiter;
            }
        }

        public static bool AnyElementsInCommon( ICollection<string> InFirst, ICollection<string> InSecond )
        {
            return InFirst.Any( InSecond.Contains );
        }
    }

    public class AssetItem
    {
        public string AssetType { get; private set; }
        public string FullyQualifiedPath { get; private set; }
        public bool IsArchetype { get; private set; }
        /** Set when the thumbnail no longer shows the asset */
        public bool IsThumbnailStale { get; set; }

        public AssetItem( string InAssetType, string InFullyQualifiedPath, bool bInIsArchetype )
        {
            AssetType = InAssetType;
            FullyQualifiedPath = InFullyQualifiedPath;
            IsArchetype = bInIsArchetype;
        }

        /** @return the asset's full name: its type and path */
        public override string ToString()
        {
            return AssetType + " " + FullyQualifiedPath;
        }
    }

    /** A package or group node of the sources tree, named by its full path */
    public class ObjectContainerNode
    {
        public enum TreeNodeIconType { Default, CheckedOut, ReadOnly, NotCurrent, NotInDepot, CheckedOutOther, Unknown }

        public string Name { get; private set; }
        public TreeNodeIconType NodeIcon { get; set; }
        public bool IsLoaded { get; set; }
        public bool IsSelected { get; set; }

        public ObjectContainerNode( string InName )
        {
            Name = InName;
        }
    }

    /** The sources tree: its package and group nodes */
    public class SourcesTree
    {
        public readonly List<ObjectContainerNode> Nodes = new List<ObjectContainerNode>();

        public void GetChildNodes<T>( List<T> OutNodes ) where T : ObjectContainerNode
        {
            OutNodes.AddRange( Nodes.OfType<T>() );
        }
    }

    /** The sources panel: the collections it lists and those selected, by collection type */
    public class SourcesPanel
    {
        public readonly Dictionary<EBrowserCollectionType, List<string>> CollectionNames = new Dictionary<EBrowserCollectionType, List<string>>();
        public readonly Dictionary<EBrowserCollectionType, List<string>> SelectedCollectionNames = new Dictionary<EBrowserCollectionType, List<string>>();

        public SourcesPanel()
        {
            foreach( EBrowserCollectionType CollectionType in Enum.GetValues( typeof( EBrowserCollectionType ) ) )
            {
                CollectionNames[CollectionType] = new List<string>();
                SelectedCollectionNames[CollectionType] = new List<string>();
            }
        }

        public List<string> GetSelectedCollectionNames( EBrowserCollectionType InType )
        {
            return new List<string>( SelectedCollectionNames[InType] );
        }

        /** Lists the given collections; a selected collection that is gone is no longer selected */
        public void SetCollectionNames( EBrowserCollectionType InType, List<string> InNames )
        {
            CollectionNames[InType] = InNames;
            SelectedCollectionNames[InType].RemoveAll( Name => !InNames.Contains( Name ) );
        }
    }

    /** The search box above the asset view */
    public class FilterPanel : TextBox
    {
        public void GoToSearchBox()
        {
            Focus();
            SelectAll();
        }
    }

    /** The asset canvas: here a plain list of the asset view's items */
    public class AssetCanvas : ListBox
    {
        public void UpdateAssetCanvas()
        {
            InvalidateVisual();
        }

        public void SetSelectionAppearsAuthoritative( bool bAppearsAuthoritative )
        {
            Resources[SystemColors.HighlightBrushKey] = bAppearsAuthoritative ? SystemColors.HighlightBrush : SystemColors.InactiveSelectionHighlightBrush;
        }
    }

    public class AssetView : UserControl
    {
        public class AssetSelectionChangedEventArgs : EventArgs
        {
        }

        public event EventHandler<AssetSelectionChangedEventArgs> AssetSelectionChanged;
        public readonly AssetCanvas AssetCanvas = new AssetCanvas();
        internal bool bFilterRefreshRequested;
        private readonly List<string> DeferredSelection = new List<string>();

        public AssetView()
        {
            AssetCanvas.SelectionMode = SelectionMode.Extended;
            AssetCanvas.SelectionChanged += ( Sender, Args ) => AssetSelectionChanged?.Invoke( this, new AssetSelectionChangedEventArgs() );
            ContextMenu = new ContextMenu();
            Content = AssetCanvas;
        }

        public List<AssetItem> SelectedAssets
        {
            get { return AssetCanvas.SelectedItems.Cast<AssetItem>().ToList(); }
        }

        /** Applies a requested filter refresh once no query is filling the view */
        public void FilterRefreshTick( bool bQueryInProgress )
        {
            if( bFilterRefreshRequested && !bQueryInProgress )
            {
                bFilterRefreshRequested = false;
                AssetCanvas.Items.Refresh();
            }
        }

        /** Has the assets of the given full names selected once the view is filled */
        public void SetDeferredSelection( List<string> InAssetFullNames )
        {
            DeferredSelection.Clear();
            DeferredSelection.AddRange( InAssetFullNames );
        }

        public void SelectDeferredAssetsIfNeeded()
        {
            if( DeferredSelection.Count > 0 )
            {
                AssetCanvas.SelectedItems.Clear();
                foreach( AssetItem Item in AssetCanvas.Items.Cast<AssetItem>().Where( Item => DeferredSelection.Contains( Item.ToString() ) ) )
                {
                    AssetCanvas.SelectedItems.Add( Item );
                }
                DeferredSelection.Clear();
            }
        }
    }

    public class MainControl : UserControl
    {
        public readonly AssetView AssetView = new AssetView();
        public readonly FilterPanel FilterPanel = new FilterPanel();
        public readonly ObservableCollection<AssetItem> MyAssets = new ObservableCollection<AssetItem>();
        public readonly SourcesTree MySources = new SourcesTree();
        public readonly SourcesPanel MySourcesPanel = new SourcesPanel();
        private readonly TextBlock AssetCountText = new TextBlock();
        private readonly ProgressBar AssetUpdateProgress = new ProgressBar { Width = 200, Visibility = Visibility.Collapsed };

        public MainControl()
        {
            AssetView.AssetCanvas.ItemsSource = MyAssets;
            AssetView.AssetCanvas.Items.Filter = Item => Item.ToString().IndexOf( FilterPanel.Text, StringComparison.OrdinalIgnoreCase ) >= 0;
            FilterPanel.TextChanged += ( Sender, Args ) => RequestFilterRefresh( RefreshFlags.Default );
            StackPanel StatusBar = new StackPanel { Orientation = Orientation.Horizontal };
            StatusBar.Children.Add( AssetCountText );
            StatusBar.Children.Add( AssetUpdateProgress );
            DockPanel Layout = new DockPanel();
            DockPanel.SetDock( FilterPanel, Dock.Top );
            DockPanel.SetDock( StatusBar, Dock.Bottom );
            Layout.Children.Add( FilterPanel );
            Layout.Children.Add( StatusBar );
            Layout.Children.Add( AssetView );
            Content = Layout;
        }

        public void OnAssetPopulationStarted( bool bIsQuickUpdate )
        {
            AssetUpdateProgress.Value = 0.0;
            AssetUpdateProgress.Visibility = Visibility.Visible;
        }

        public void SetAssetUpdateProgress( double InPercentComplete )
        {
            AssetUpdateProgress.Value = InPercentComplete;
        }

        public void OnAssetPopulationComplete( bool bIsQuickUpdate )
        {
            AssetUpdateProgress.Visibility = Visibility.Collapsed;
        }

        public void RequestFilterRefresh( RefreshFlags InFlags )
        {
            AssetView.bFilterRefreshRequested = true;
        }

        public void UpdateAssetCount()
        {
            AssetCountText.Text = MyAssets.Count + " assets";
        }
    }
}
