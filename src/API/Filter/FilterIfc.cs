/*
 * Declares structs with sequential, 1-byte-packed layouts for marshaling to native code, and
 * numbered tags for summary value kinds; KVXmpInfoElem holds two KV_I18NSTR values.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorrono.API.Filter{
    #region STRUCTURE
    /// <summary>
    /// Pack = 1 removes padding, so the pointer field follows the eight bytes of ushort, ushort and
    /// uint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)] 
    internal  struct KVStructHeader
    { 
        internal ushort version; 
        internal ushort size; 
        internal uint reserved;
        internal IntPtr internal_reserved;
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    internal struct KVXmpInfoElem 
    { 
        internal KV_I18NSTR usXPathToElement; 
        internal KV_I18NSTR usValue; 
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct KV_I18NSTR 
    { 
        /// <summary>
        /// Pointer plus Int32 length, paired for each string.
        /// </summary>
        internal IntPtr pcString; 
        internal Int32 cbSize; 
    };

    public enum SummaryInfoType
    {
        /// <summary>
        /// Explicit numbers fix each tag's value, starting at 1.
        /// </summary>
        KV_String = 1,
        KV_Int4 = 2,
        KV_DateTime = 3,
        KV_ClipBoard = 4,
        KV_Bool = 5,
        KV_Unicode = 6,
        KV_IEEE8 = 7,
        KV_Other = 8
    };
    
    #endregion

}
