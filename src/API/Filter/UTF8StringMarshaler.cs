using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorrono.API.Filter
{
    /// <summary>
    /// Marshals strings as NUL-terminated UTF-8 in AllocHGlobal memory; null maps to IntPtr.Zero
    /// both ways. Callers that marshal by hand free the result with Marshal.FreeHGlobal.
    /// </summary>
    internal class UTF8StringMarshaler : ICustomMarshaler
    {
        private static UTF8StringMarshaler s_instance = new UTF8StringMarshaler();

        /// <summary>
        /// Called by the runtime for MarshalType="Lorrono.API.Filter.UTF8StringMarshaler".
        /// </summary>
        public static ICustomMarshaler GetInstance(String cookie)
        {
            return s_instance;
        }

        /// <summary>
        /// Copies the string into a new NUL-terminated UTF-8 buffer.
        /// </summary>
        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null)
            {
                return IntPtr.Zero;
            }
            byte[] bytes = Encoding.UTF8.GetBytes((String)managedObj);
            IntPtr native = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, native, bytes.Length);
            Marshal.WriteByte(native, bytes.Length, 0);
            return native;
        }

        /// <summary>
        /// Reads a NUL-terminated UTF-8 string.
        /// </summary>
        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
            {
                return null;
            }
            return Marshal.PtrToStringUTF8(pNativeData);
        }

        /// <summary>
        /// Frees a buffer made by MarshalManagedToNative.
        /// </summary>
        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pNativeData);
            }
        }

        /// <summary>
        /// Nothing to free on the managed side.
        /// </summary>
        public void CleanUpManagedData(object managedObj)
        {
        }

        /// <summary>
        /// -1: the native data is a pointer, not a value type.
        /// </summary>
        public int GetNativeDataSize()
        {
            return -1;
        }
    }
}
