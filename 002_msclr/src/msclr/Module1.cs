using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;


namespace msclr {
    namespace interop
    {            
        // base class for marshaling context nodes
        internal class context_node_base
        {   
            /// <summary>
            /// Shared static flag read by all derived holders.
            /// </summary>
            public static Boolean _Needs_Context = true;
        }

        internal class marshal_context : IDisposable
        {    
            /// <summary>
            /// Nodes added here are disposed in insertion order when the context is disposed;
            /// non-disposable entries are skipped.
            /// </summary>
            internal readonly LinkedList<Object> _clean_up_list = new LinkedList<Object>();

            public marshal_context()
            {
            }

            /// <summary>
            /// A null inner pointer yields null rather than an empty string.
            /// </summary>
            public unsafe String ToManagedString(char** _from)
            {
                char* native = *_from;
                if (native == null) { return null; }

                return new String(native);
            }

            private void CleanUp()
            {
                LinkedList<Object>.Enumerator iter = _clean_up_list.GetEnumerator();
                // MoveNext is checked first so an empty list disposes nothing.
                if (iter.MoveNext())
                {
                    do
                    {
                        IDisposable cleanup = iter.Current as IDisposable;
                        if (cleanup != null)
                        {
                            cleanup.Dispose();
                        }
                    } while (iter.MoveNext());
                }                
            }

            protected virtual void Dispose(Boolean disposing)
            { 
                if (disposing)
                {
                    CleanUp();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            public class StringMarshaller
            {            
                /// <summary>
                /// _clean_up_list is unused because the result is a managed copy that needs no
                /// cleanup.
                /// </summary>
                public static unsafe String marshal_as(char** _from, LinkedList<Object> _clean_up_list)
                {
                    // avoid passing null to string
                    char* native = *_from;
                    if (native == null) { return null; }
                    
                    return new String(native);
                }            
            }        
            
            public class EmptyScope
            {
            }
        }


        // holds a native buffer released through the module's allocator
        internal class NativeBufferHolder : context_node_base, IDisposable
        {
            /// <summary>
            /// Both dispose paths free this through Module1.free, so it must come from that
            /// allocator.
            /// </summary>
            private unsafe sbyte* _ptr;

            private unsafe void Release()
            {
                Module1.free(_ptr);
            }

            [HandleProcessCorruptedStateExceptions]
            protected virtual unsafe void Dispose(Boolean disposing)
            {
                if (disposing)
                {
                    Module1.free(_ptr);
                }
                else
                {
                    Release();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }


        // holds a copy of a managed string in unmanaged Unicode memory
        internal class UnicodeStringHolder : context_node_base, IDisposable
        {
            private IntPtr _ip;

            public unsafe UnicodeStringHolder(char** _to_object, String _from_object)
            {
                // A null string gives IntPtr.Zero, which Release skips.
                _ip = Marshal.StringToHGlobalUni(_from_object);
                *_to_object = (char*)_ip.ToPointer();
            }

            private void Release()
            {
                if (_ip != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_ip);
                }
            }

            [HandleProcessCorruptedStateExceptions]
            protected virtual void Dispose(Boolean disposing)
            {
                // _ip is reset once freed, so disposing twice frees the buffer once.
                if (disposing)
                {
                    if (_ip != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(_ip);
                        _ip = IntPtr.Zero;
                    }
                }
                else
                {
                    Release();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    } //interop
} //msclr


// the module's native helpers, in the global namespace so that both parts see them
internal static class Module1
{
    /// <summary>
    /// Copies the NUL-terminated src into dest, which holds size wide chars, as C's wcscpy_s does:
    /// 0 on success; a source that does not fit leaves dest empty and returns ERANGE.
    /// </summary>
    public static unsafe Int32 wcscpy_s(char* dest, UInt32 size, char* src)
    {
        if (dest == null || size == 0) { return 22; /* EINVAL */ }
        if (src == null) { dest[0] = '\0'; return 22; }

        for (UInt32 i = 0; i < size; i++)
        {
            dest[i] = src[i];
            if (src[i] == '\0') { return 0; }
        }

        dest[0] = '\0';
        return 34; // ERANGE
    }

    /// <summary>
    /// Frees a native buffer from the module's allocator.
    /// </summary>
    public static unsafe void free(sbyte* ptr)
    {
        Marshal.FreeHGlobal((IntPtr)ptr);
    }
}
