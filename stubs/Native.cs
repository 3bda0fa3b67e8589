// Stand-in for the native Unreal editor behind Native.* (a host program, not rebuilt): a small in-memory
// editor in unmanaged memory, filled by the example, with the classes, browsable types, packages, loaded
// objects, game asset database names, collections and selection set that MContentBrowserControl asks for.
// It holds only the members that this project's code calls. Every list, table and map is a NativeArray of
// pointers, a map's keys and values taking turns; every named native object starts with its interned name.
// Its objects carry no thumbnails, and it has no docked windows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

/** Source control states of a package */
public enum ESourceControlState
{
    SCC_DontCare,
    SCC_CheckedOut,
    SCC_ReadOnly,
    SCC_NotCurrent,
    SCC_NotInDepot,
    SCC_CheckedOutOther
}

/** Limits of the game asset database */
public static class GADDefs
{
    public const int MaxTagLength = 64;
}

/** A growable array of pointers in unmanaged memory */
public unsafe struct NativeArray
{
    public void** Data;
    public int Count;
    public int Capacity;
}

public unsafe struct FString { public char* Chars; public int Length; }
public unsafe struct UClass { public FString* Name; }
public unsafe struct NativeBrowsableType { public FString* Name; public uint BorderColor; }
public unsafe struct UPackage { public FString* Name; public uint bFullyLoaded; public ESourceControlState SCCState; }
public unsafe struct UObject { public FString* PathName; public UClass* Class; public uint bArchetype; }
public unsafe struct NativeThumbnailData { public byte* Bytes; public int Count; }
public struct FObjectThumbnail { public int Width; public int Height; public NativeThumbnailData ImageData; }
public struct WxBrowser { public int DockID; }
public struct WxContentBrowserHost { public WxBrowser Browser; }
public struct FContentBrowser { }
public struct HWND__ { }

public struct NativePackageList { public NativeArray Items; }
public struct NativePackageNameList { public NativeArray Items; }
public struct NativeObjectHandleList { public NativeArray Items; }
public struct NativeObjectTypeList { public NativeArray Items; }
public struct NativeGroupPackageList { public NativeArray Items; }
public struct NativeFilteredPackageMap { public NativeArray Items; }
public struct NativeNameTable { public NativeArray Items; }
public struct NativeFNameTable { public NativeArray Items; }
public struct NativeStringTable { public NativeArray Items; }
public struct NativeBrowsableTypeList { public NativeArray Items; }
public struct NativeClassList { public NativeArray Items; }
public struct NativeBrowsableTypeToClassMap { public NativeArray Items; }
public struct NativeClassToBrowsableTypeMap { public NativeArray Items; }

public static unsafe class Native
{
    /** A collection of the game asset database: its assets' full names, its name, shared or private */
    private struct NativeCollection { public NativeArray AssetFullNames; public FString* Name; public uint bShared; }

    /** Set while a play-in-editor session runs */
    public static uint GIsPlayInEditorWorld;
    /** The editor engine; the stand-in has no browser manager of its own */
    public static void* GUnrealEd;
    /** The editor's setting that lets this user rename and destroy shared collections */
    public static uint bIsUserCollectionsAdmin;

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly Dictionary<string, IntPtr> Names = new Dictionary<string, IntPtr>();
    private static readonly NativeClassList* SharedThumbnailClasses = New<NativeClassList>();
    private static readonly NativeClassList* FactoryClasses = New<NativeClassList>();
    private static readonly NativeBrowsableTypeList* BrowsableTypes = New<NativeBrowsableTypeList>();
    private static readonly NativeClassToBrowsableTypeMap* ClassToBrowsableTypes = New<NativeClassToBrowsableTypeMap>();
    private static readonly NativePackageList* Packages = New<NativePackageList>();
    private static readonly NativeObjectHandleList* Objects = New<NativeObjectHandleList>();
    private static readonly NativeFNameTable* AssetDatabase = New<NativeFNameTable>();
    private static readonly NativeArray* Collections = New<NativeArray>();
    private static readonly NativeObjectHandleList* SelectedObjects = New<NativeObjectHandleList>();

    public static void* Allocate( int Size )
    {
        return Marshal.AllocHGlobal( Size ).ToPointer();
    }

    public static void Free( void* Memory )
    {
        Marshal.FreeHGlobal( new IntPtr( Memory ) );
    }

    /** @return a zeroed T: for a list, table or map, an empty one */
    public static T* New<T>() where T : unmanaged
    {
        T* Object = (T*)Allocate( sizeof( T ) );
        *Object = default( T );
        return Object;
    }

    /** Frees a list, table or map and its storage; the objects it points at stay */
    public static void Destroy<T>( T* List ) where T : unmanaged
    {
        if( List != null )
        {
            Free( ( (NativeArray*)List )->Data );
            Free( List );
        }
    }

    public static NativeFNameTable* ConstructFNameTable( NativeFNameTable* Table )
    {
        *Table = default( NativeFNameTable );
        return Table;
    }

    public static NativeStringTable* ConstructStringTable( NativeStringTable* Table )
    {
        *Table = default( NativeStringTable );
        return Table;
    }

    /** Appends an element to any list, table or map */
    public static void AddElement( void* List, void* Element )
    {
        NativeArray* Array = (NativeArray*)List;
        if( Array->Count == Array->Capacity )
        {
            Array->Capacity = Math.Max( 4, Array->Capacity * 2 );
            IntPtr Size = new IntPtr( Array->Capacity * sizeof( void* ) );
            Array->Data = (void**)( Array->Data == null ? Marshal.AllocHGlobal( Size ) : Marshal.ReAllocHGlobal( new IntPtr( Array->Data ), Size ) ).ToPointer();
        }
        Array->Data[Array->Count++] = Element;
    }

    private static int Count( void* List )
    {
        return List == null ? 0 : ( (NativeArray*)List )->Count;
    }

    private static void** At( void* List, int Index )
    {
        return ( (NativeArray*)List )->Data + Index;
    }

    private static void Append( void* OutList, void* List )
    {
        for( int Index = 0; Index < Count( List ); Index++ )
        {
            AddElement( OutList, *At( List, Index ) );
        }
    }

    /** Empties a list, freeing its storage when that holds more than Slack elements */
    private static void Empty( void* List, int Slack )
    {
        NativeArray* Array = (NativeArray*)List;
        Array->Count = 0;
        if( Array->Capacity > Slack )
        {
            Free( Array->Data );
            Array->Data = null;
            Array->Capacity = 0;
        }
    }

    public static int GetPackageCount( NativePackageList* List ) { return Count( List ); }
    public static UPackage** GetPackageAt( NativePackageList* List, int Index ) { return (UPackage**)At( List, Index ); }
    public static void EmptyPackageList( NativePackageList* List, int Slack ) { Empty( List, Slack ); }
    public static FString* GetPackageNameAt( NativePackageNameList* List, int Index ) { return (FString*)*At( List, Index ); }
    public static int GetObjectCount( NativeObjectHandleList* List ) { return Count( List ); }
    public static UObject* GetObjectAt( NativeObjectHandleList* List, int Index ) { return (UObject*)*At( List, Index ); }
    public static void EmptyObjectList( NativeObjectHandleList* List, int Slack ) { Empty( List, Slack ); }
    public static int GetNameTableCount( NativeNameTable* Table ) { return Count( Table ); }
    public static FString* GetNameAt( NativeNameTable* Table, int Index ) { return (FString*)*At( Table, Index ); }
    public static int GetStringArrayCount( NativeBrowsableTypeList* List ) { return Count( List ); }
    public static NativeBrowsableType** GetStringArrayElement( NativeBrowsableTypeList* List, int Index ) { return (NativeBrowsableType**)At( List, Index ); }
    public static int GetClassCount( NativeClassList* List ) { return Count( List ); }
    public static UClass** GetClassAt( NativeClassList* List, int Index ) { return (UClass**)At( List, Index ); }
    public static int GetMapPairCount( NativeClassToBrowsableTypeMap* Map ) { return Count( Map ) / 2; }

    public static void GetMapPair( NativeClassToBrowsableTypeMap* Map, int PairIndex, out UClass* OutClass, out NativeBrowsableType* OutType )
    {
        OutClass = (UClass*)*At( Map, PairIndex * 2 );
        OutType = (NativeBrowsableType*)*At( Map, PairIndex * 2 + 1 );
    }

    /** Removes and returns the last object of the list, or null when it is empty */
    public static UObject* PopObject( NativeObjectHandleList* List )
    {
        return Count( List ) == 0 ? null : (UObject*)*At( List, --List->Items.Count );
    }

    /** @return the interned name: one FString for each distinct string, kept for the editor's life */
    public static FString* FindName( string Name )
    {
        IntPtr Found;
        if( !Names.TryGetValue( Name, out Found ) )
        {
            FString* NewName = New<FString>();
            NewName->Chars = (char*)Marshal.StringToHGlobalUni( Name ).ToPointer();
            NewName->Length = Name.Length;
            Found = new IntPtr( NewName );
            Names.Add( Name, Found );
        }
        return (FString*)Found.ToPointer();
    }

    /** @return the name of a class, browsable type, package or object */
    public static FString* ResolveString( void* NamedObject ) { return *(FString**)NamedObject; }
    public static char* GetChars( FString* String ) { return String->Chars; }
    public static int GetLength( FString* String ) { return String->Length; }

    private static string ToManagedString( FString* String )
    {
        return new string( String->Chars, 0, String->Length );
    }

    private static void* FindNamed( void* List, string Name )
    {
        FString* InternedName = FindName( Name );
        for( int Index = 0; Index < Count( List ); Index++ )
        {
            if( ResolveString( *At( List, Index ) ) == InternedName )
            {
                return *At( List, Index );
            }
        }
        return null;
    }

    public static NativeThumbnailData* GetUncompressedImageData( FObjectThumbnail* Thumbnail ) { return &Thumbnail->ImageData; }
    public static int GetImageWidth( FObjectThumbnail* Thumbnail ) { return Thumbnail->Width; }
    public static int GetImageHeight( FObjectThumbnail* Thumbnail ) { return Thumbnail->Height; }
    public static int GetByteCount( NativeThumbnailData* ImageData ) { return ImageData->Count; }
    public static byte* GetByteAddress( NativeThumbnailData* ImageData, int Index ) { return ImageData->Bytes + Index; }

    public static UClass* AddClass( string Name, uint bSharedThumbnail, uint bObjectFactory )
    {
        UClass* Class = New<UClass>();
        Class->Name = FindName( Name );
        if( bSharedThumbnail != 0u )
        {
            AddElement( SharedThumbnailClasses, Class );
        }
        if( bObjectFactory != 0u )
        {
            AddElement( FactoryClasses, Class );
        }
        return Class;
    }

    public static void AddBrowsableType( string Name, uint BorderColor, params UClass*[] Classes )
    {
        NativeBrowsableType* BrowsableType = New<NativeBrowsableType>();
        BrowsableType->Name = FindName( Name );
        BrowsableType->BorderColor = BorderColor;
        AddElement( BrowsableTypes, BrowsableType );
        for( int ClassIndex = 0; ClassIndex < Classes.Length; ClassIndex++ )
        {
            AddElement( ClassToBrowsableTypes, Classes[ClassIndex] );
            AddElement( ClassToBrowsableTypes, BrowsableType );
        }
    }

    /** Copies the browsable types, the classes with shared thumbnails and the maps between classes and types */
    public static void GetBrowsableTypes( NativeBrowsableTypeList* OutTypes, NativeClassList* OutSharedThumbnailClasses, NativeBrowsableTypeToClassMap* OutTypeToClasses, NativeClassToBrowsableTypeMap* OutClassToTypes )
    {
        Append( OutTypes, BrowsableTypes );
        Append( OutSharedThumbnailClasses, SharedThumbnailClasses );
        Append( OutClassToTypes, ClassToBrowsableTypes );
        for( int Index = 0; Index < Count( ClassToBrowsableTypes ); Index += 2 )
        {
            AddElement( OutTypeToClasses, *At( ClassToBrowsableTypes, Index + 1 ) );
            AddElement( OutTypeToClasses, *At( ClassToBrowsableTypes, Index ) );
        }
    }

    public static void GetObjectFactoryClasses( NativeClassList* OutClasses ) { Append( OutClasses, FactoryClasses ); }
    public static uint GetBorderColor( NativeBrowsableType* BrowsableType ) { return BrowsableType->BorderColor; }

    /** Adds a loaded package; a name with a dot is a group inside the package that the name starts with */
    public static UPackage* AddPackage( string Name, uint bFullyLoaded, ESourceControlState SCCState )
    {
        UPackage* Package = New<UPackage>();
        Package->Name = FindName( Name );
        Package->bFullyLoaded = bFullyLoaded;
        Package->SCCState = SCCState;
        AddElement( Packages, Package );
        return Package;
    }

    /** Adds a loaded object, named by its path: package, groups and name, joined by dots */
    public static UObject* AddObject( string PathName, UClass* Class, uint bArchetype )
    {
        UObject* Object = New<UObject>();
        Object->PathName = FindName( PathName );
        Object->Class = Class;
        Object->bArchetype = bArchetype;
        AddElement( Objects, Object );
        return Object;
    }

    /** Adds an asset's full name, its class name and path name, to the game asset database */
    public static void AddAssetToDatabase( string AssetFullName ) { AddElement( AssetDatabase, FindName( AssetFullName ) ); }
    public static void GetAssetDatabaseNames( NativeFNameTable* OutAssetFullNames ) { Append( OutAssetFullNames, AssetDatabase ); }

    private static NativeCollection* FindCollection( string Name, uint bShared, bool bCreate )
    {
        FString* InternedName = FindName( Name );
        for( int Index = 0; Index < Count( Collections ); Index++ )
        {
            NativeCollection* Collection = (NativeCollection*)*At( Collections, Index );
            if( Collection->Name == InternedName && ( Collection->bShared != 0u ) == ( bShared != 0u ) )
            {
                return Collection;
            }
        }
        if( !bCreate )
        {
            return null;
        }
        NativeCollection* NewCollection = New<NativeCollection>();
        NewCollection->Name = InternedName;
        NewCollection->bShared = bShared;
        AddElement( Collections, NewCollection );
        return NewCollection;
    }

    public static void AddToCollection( string CollectionName, uint bShared, string AssetFullName )
    {
        AddElement( &FindCollection( CollectionName, bShared, true )->AssetFullNames, FindName( AssetFullName ) );
    }

    public static void GetCollectionNames( uint bShared, NativeStringTable* OutNames )
    {
        for( int Index = 0; Index < Count( Collections ); Index++ )
        {
            NativeCollection* Collection = (NativeCollection*)*At( Collections, Index );
            if( ( Collection->bShared != 0u ) == ( bShared != 0u ) )
            {
                AddElement( OutNames, Collection->Name );
            }
        }
    }

    public static void GetCollectionAssets( string CollectionName, uint bShared, NativeStringTable* OutAssetFullNames )
    {
        NativeCollection* Collection = FindCollection( CollectionName, bShared, false );
        if( Collection != null )
        {
            Append( OutAssetFullNames, &Collection->AssetFullNames );
        }
    }

    /** Lists the loaded packages, outermost packages and groups apart; this stand-in does not filter by object type and fills no map */
    public static void GetFilteredPackageList( NativeObjectTypeList* ObjectTypes, NativeFilteredPackageMap* OutFilteredPackageMap, NativeGroupPackageList* OutGroupPackages, NativePackageList* OutPackageList )
    {
        for( int Index = 0; Index < Count( Packages ); Index++ )
        {
            UPackage* Package = *GetPackageAt( Packages, Index );
            AddElement( ToManagedString( Package->Name ).Contains( "." ) ? (void*)OutGroupPackages : OutPackageList, Package );
        }
    }

    public static UPackage* FindPackage( string Name ) { return (UPackage*)FindNamed( Packages, Name ); }
    public static UObject* FindObject( string PathName ) { return (UObject*)FindNamed( Objects, PathName ); }
    public static void GetLoadedObjects( NativeObjectHandleList* OutObjects ) { Append( OutObjects, Objects ); }
    public static UClass* GetObjectClass( UObject* Object ) { return Object->Class; }
    public static uint IsArchetype( UObject* Object ) { return Object->bArchetype; }
    public static uint IsFullyLoaded( UPackage* Package ) { return Package->bFullyLoaded; }
    public static ESourceControlState GetSCCState( UPackage* Package ) { return Package->SCCState; }

    public static void CheckOutPackages( NativePackageList* List )
    {
        for( int Index = 0; Index < Count( List ); Index++ )
        {
            ( *GetPackageAt( List, Index ) )->SCCState = ESourceControlState.SCC_CheckedOut;
        }
    }

    /** Puts the given objects into the editor's selection set, in place of what it held */
    public static void SelectObjects( NativeObjectHandleList* InObjects )
    {
        Empty( SelectedObjects, 0 );
        Append( SelectedObjects, InObjects );
    }

    /** @return true when the game asset database holds the asset, or assets inside the package or group of that name */
    public static bool IsAssetValidForLoading( string AssetPathName )
    {
        for( int Index = 0; Index < Count( AssetDatabase ); Index++ )
        {
            string AssetFullName = ToManagedString( (FString*)*At( AssetDatabase, Index ) );
            string PathName = AssetFullName.Substring( AssetFullName.IndexOf( ' ' ) + 1 );
            if( PathName == AssetPathName || PathName.StartsWith( AssetPathName + "." ) )
            {
                return true;
            }
        }
        return false;
    }

    /** @return true when the asset is loaded, so that it can be placed */
    public static bool IsAssetValidForPlacing( string AssetPathName ) { return FindObject( AssetPathName ) != null; }

    public static void* GetBrowserManager( void* Editor ) { return Editor; }
    public static int GetDockID( WxBrowser* Browser ) { return Browser->DockID; }

    /** The stand-in has no docked browser windows to bring forward */
    public static void ShowBrowserWindow( void* BrowserManager, int DockID, uint bFocus ) { }

    [DllImport( "user32.dll" )]
    public static extern int SetWindowPos( HWND__* hWnd, HWND__* hWndInsertAfter, int X, int Y, int Width, int Height, uint Flags );

    public static double appSeconds() { return Clock.Elapsed.TotalSeconds; }
}
