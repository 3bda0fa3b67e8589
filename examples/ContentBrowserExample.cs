// Example: the editor's part, on Windows. Fills the editor stand-in with a few packages, loaded objects,
// assets that are not loaded and a collection, creates the content browser in a window, asks it for the
// assets in view and ticks it, as the editor does.
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

/// <summary>
/// Registers three classes as browsable types and seeds packages, objects, database entries and a
/// collection through Native, then hosts an MContentBrowserControl in a WPF window. The window is
/// shown first because its native handle exists only after that. The handle goes to the constructor
/// and to each Resize call. Size changes go to Resize, closing disposes the control, and a
/// dispatcher timer calls Tick while Run pumps messages.
/// </summary>
internal static unsafe class ContentBrowserExample
{
    /// <summary>
    /// WPF requires a single-threaded apartment; without it, creating the Application throws.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        UClass* Texture = Native.AddClass( "Texture2D", 1u, 0u );
        UClass* Material = Native.AddClass( "Material", 1u, 1u );
        UClass* Sound = Native.AddClass( "SoundCue", 0u, 1u );
        Native.AddBrowsableType( "Textures", 0xFFC04040u, Texture );
        Native.AddBrowsableType( "Materials", 0xFF40C040u, Material );
        Native.AddBrowsableType( "Sounds", 0xFF4040C0u, Sound );

        Native.AddPackage( "EngineMaterials", 1u, ESourceControlState.SCC_CheckedOut );
        Native.AddPackage( "EngineMaterials.Default", 1u, ESourceControlState.SCC_CheckedOut );
        Native.AddObject( "EngineMaterials.DefaultDiffuse", Texture, 0u );
        Native.AddObject( "EngineMaterials.Default.WorldGridMaterial", Material, 0u );
        Native.AddPackage( "EditorSounds", 0u, ESourceControlState.SCC_ReadOnly );
        Native.AddObject( "EditorSounds.Click", Sound, 1u );
        // Entries join class name and path, so Click matches the object added above, while Beep
        // and Logo have no loaded object.
        Native.AddAssetToDatabase( "SoundCue EditorSounds.Click" );
        Native.AddAssetToDatabase( "SoundCue EditorSounds.Beep" );
        Native.AddAssetToDatabase( "Texture2D UI_Textures.Logo" );
        Native.AddToCollection( "Favourites", 1u, "Material EngineMaterials.Default.WorldGridMaterial" );

        Application EditorApplication = new Application();
        Window EditorWindow = new Window { Title = "Content Browser", Width = 640, Height = 480 };
        EditorWindow.Show();
        IntPtr WindowHandle = new WindowInteropHelper( EditorWindow ).Handle;
        MContentBrowserControl Browser = new MContentBrowserControl( null, null, (HWND__*)WindowHandle.ToPointer() );
        EditorWindow.SizeChanged += ( Sender, Args ) => Browser.Resize( (HWND__*)WindowHandle.ToPointer(), 0, 0, (int)Args.NewSize.Width, (int)Args.NewSize.Height );
        EditorWindow.Closed += ( Sender, Args ) => Browser.Dispose();
        // The size events raised during Show came before the handler above was attached, so the
        // first size is passed by hand.
        Browser.Resize( (HWND__*)WindowHandle.ToPointer(), 0, 0, 640, 480 );
        Browser.UpdateAssetsInView();

        // At 30 ms this ticks about 33 times a second on the UI thread, starting once Run begins
        // the message loop.
        DispatcherTimer TickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds( 30 ) };
        TickTimer.Tick += ( Sender, Args ) => Browser.Tick();
        TickTimer.Start();
        EditorApplication.Run( EditorWindow );
    }
}
