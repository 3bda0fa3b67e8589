using System;

/**
 * Owns a pointer to a native list, table or map, and frees what it holds when it is reset to another or disposed.
 */
internal unsafe class NativePointerHandle<T> : IDisposable where T : unmanaged
{
    /// <summary>
    /// The owned pointer, or null for none. Only Reset or Dispose frees it, since the class has no
    /// finalizer.
    /// </summary>
    private T* Pointer;

    /// <summary>
    /// Takes ownership of the pointer. A null pointer gives a handle whose IsValid is false.
    /// </summary>
    public NativePointerHandle( T* InPointer )
    {
        Pointer = InPointer;
    }

    public T* Get()
    {
        return Pointer;
    }

    public bool IsValid()
    {
        return Pointer != null;
    }

    /** Frees what is held, and holds the given pointer instead. */
    public void Reset( T* InPointer )
    {
        // Resetting to the pointer already held must not destroy it, or the handle would go on
        // holding freed memory.
        if( Pointer != InPointer )
        {
            Native.Destroy( Pointer );
        }
        Pointer = InPointer;
    }

    /** @return Returns the held pointer, which is no longer held or freed. */
    public T* Release()
    {
        // After this the caller owns the pointer, and a later Dispose or Reset no longer frees it.
        T* ReleasedPointer = Pointer;
        Pointer = null;
        return ReleasedPointer;
    }

    public void Dispose()
    {
        // A second Dispose destroys nothing more, since the held pointer is then null and equals
        // the argument.
        Reset( null );
    }
}

internal unsafe sealed class BrowsableTypeList : NativePointerHandle<NativeBrowsableTypeList>
{
    public BrowsableTypeList( NativeBrowsableTypeList* InPointer ) : base( InPointer )
    {
    }
}

internal unsafe sealed class ClassList : NativePointerHandle<NativeClassList>
{
    public ClassList( NativeClassList* InPointer ) : base( InPointer )
    {
    }
}

internal unsafe sealed class BrowsableTypeToClassMap : NativePointerHandle<NativeBrowsableTypeToClassMap>
{
    public BrowsableTypeToClassMap( NativeBrowsableTypeToClassMap* InPointer ) : base( InPointer )
    {
    }
}

internal unsafe sealed class ClassToBrowsableTypeMap : NativePointerHandle<NativeClassToBrowsableTypeMap>
{
    public ClassToBrowsableTypeMap( NativeClassToBrowsableTypeMap* InPointer ) : base( InPointer )
    {
    }
}

internal unsafe sealed class ObjectHandleList : NativePointerHandle<NativeObjectHandleList>
{
    public ObjectHandleList( NativeObjectHandleList* InPointer ) : base( InPointer )
    {
    }
}

internal unsafe sealed class FNameList : NativePointerHandle<NativeFNameTable>
{
    public FNameList( NativeFNameTable* InPointer ) : base( InPointer )
    {
    }
}

internal unsafe sealed class StringList : NativePointerHandle<NativeStringTable>
{
    public StringList( NativeStringTable* InPointer ) : base( InPointer )
    {
    }
}

internal unsafe sealed class PackageList : NativePointerHandle<NativePackageList>
{
    public PackageList( NativePackageList* InPointer ) : base( InPointer )
    {
    }
}

/**
 * Holds the cached query data of the content browser, as the native handles hold their pointers.
 */
internal sealed class ManagedReferenceHandle : IDisposable
{
    private MContentBrowserControl.CachedQueryDataType Value;

    public ManagedReferenceHandle()
    {
    }

    /** Takes over the value of the given handle, which then holds none. */
    public ManagedReferenceHandle( ManagedReferenceHandle InOther )
    {
        Value = InOther.Release();
    }

    public MContentBrowserControl.CachedQueryDataType Get()
    {
        return Value;
    }

    /// <summary>
    /// Unlike the native handle, replacing the value frees nothing; the old value is simply no
    /// longer referenced.
    /// </summary>
    public void Reset( MContentBrowserControl.CachedQueryDataType InValue )
    {
        Value = InValue;
    }

    /** @return Returns the held value, which is no longer held. */
    public MContentBrowserControl.CachedQueryDataType Release()
    {
        MContentBrowserControl.CachedQueryDataType ReleasedValue = Value;
        Value = null;
        return ReleasedValue;
    }

    public void Dispose()
    {
        Reset( null );
    }
}
