// Stand-in for the native meshing engine's interop runtime (Melmedex.JIDL.Runtime.*): COM objects are plain
// managed objects, and an implementation pointer is a GCHandle to the object.
using System;
using System.Runtime.InteropServices;
using Melmedex.JIDL.Runtime.InteropServices.Generation.Base;

namespace Melmedex.JIDL.Runtime.InteropServices
{
    /// <summary>Creates stand-in COM objects and resolves implementation pointers back to them.</summary>
    public static class AnsCommonInterop
    {
        private const int NoInterface = unchecked((int)0x80004002);

        /// <summary>Creates a new stand-in object.</summary>
        public static T CreateComObject<T>() where T : new()
        {
            return new T();
        }

        /// <summary>Gives back the object behind a pointer handed out by GetImplementationPointer.</summary>
        /// <exception cref="COMException">The object is not a <typeparamref name="T"/>.</exception>
        public static T GetComObject<T>(IntPtr pointer)
        {
            return GetComObject<T>(GCHandle.FromIntPtr(pointer).Target);
        }

        /// <summary>Casts a stand-in object to one of its interfaces.</summary>
        /// <exception cref="COMException">The object is not a <typeparamref name="T"/>.</exception>
        public static T GetComObject<T>(object comObject)
        {
            if (comObject is T result)
            {
                return result;
            }

            throw new COMException($"The object does not implement {typeof(T).Name}", NoInterface);
        }
    }
}

namespace Melmedex.JIDL.Runtime.InteropServices.Generation
{
    /// <summary>An object of the engine that can hand out its implementation pointer.</summary>
    public interface IComEntity
    {
        /// <summary>Gets a pointer that <see cref="AnsCommonInterop.GetComObject{T}(IntPtr)"/> resolves to this object.</summary>
        IntPtr GetImplementationPointer<T>();

        /// <summary>Gets this object as another of its interfaces.</summary>
        T GetImplementation<T>();
    }

    /// <summary>Shared base of the stand-in's objects: one GCHandle per object, freed on Dispose.</summary>
    public abstract class ComEntity : IDispatch, IDisposable
    {
        private GCHandle _handle;

        /// <inheritdoc />
        public IntPtr GetImplementationPointer<T>()
        {
            lock (this)
            {
                if (!_handle.IsAllocated)
                {
                    _handle = GCHandle.Alloc(this);
                }

                return GCHandle.ToIntPtr(_handle);
            }
        }

        /// <inheritdoc />
        public T GetImplementation<T>()
        {
            return AnsCommonInterop.GetComObject<T>(this);
        }

        /// <summary>Frees the implementation pointer.</summary>
        public virtual void Dispose()
        {
            lock (this)
            {
                if (_handle.IsAllocated)
                {
                    _handle.Free();
                }
            }
        }
    }
}

namespace Melmedex.JIDL.Runtime.InteropServices.Generation.Base
{
    /// <summary>An engine object that can be stored in a control field.</summary>
    public interface IDispatch : IComEntity
    {
    }
}

namespace Melmedex.JIDL.Runtime.InteropServices.Native.Marshalling
{
    /// <summary>The kinds of value a <see cref="Variant"/> holds.</summary>
    public enum VariantType
    {
        Empty,
        Int32,
        Double,
        InterfacePointer,
    }

    /// <summary>One field of a mesh control.</summary>
    public readonly struct Variant
    {
        private readonly object _value;

        /// <summary>Initializes a variant holding a number.</summary>
        public Variant(VariantType dataType, object value)
        {
            DataType = dataType;
            _value = value;
            DataPTR = IntPtr.Zero;
        }

        /// <summary>Initializes a variant holding an interface pointer.</summary>
        public Variant(IntPtr pointer)
        {
            DataType = VariantType.InterfacePointer;
            _value = null;
            DataPTR = pointer;
        }

        /// <summary>Gets the kind of value held.</summary>
        public VariantType DataType { get; }

        /// <summary>Gets the interface pointer held, if any.</summary>
        public IntPtr DataPTR { get; }

        /// <summary>Gets the value held: the number, the pointer, or null when empty.</summary>
        public object GetValue()
        {
            return DataType == VariantType.InterfacePointer ? DataPTR : _value;
        }
    }
}
