using System;
using System.Runtime.InteropServices;

namespace Lorrono.API.Filter
{
    /// <summary>
    /// Where an input comes from or an output goes to.
    /// </summary>
    internal enum KVFilterMode
    {
        UNKNOWN,
        FILE,
        STREAM
    };

    /// <summary>
    /// Callbacks through which the native side reads a managed input stream. Each gets the key the
    /// stream was registered under. Open and close return 1 on success, 0 on failure; read returns
    /// the bytes read, 0 at the end and -1 on error; seek (whence 0 start, 1 current, 2 end) returns
    /// 1 on success and 0 when the stream cannot seek; tell returns the position or -1.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int del_kvStreamOpen(int key);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int del_kvStreamRead(int key, IntPtr buffer, int size);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int del_kvStreamWrite(int key, IntPtr buffer, int size);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int del_kvStreamSeek(int key, Int64 offset, int whence);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate Int64 del_kvStreamTell(int key);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int del_kvStreamClose(int key);

    /// <summary>
    /// Native layout: int key, then the function pointers fpOpen, fpRead, fpSeek, fpTell, fpClose.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVInputStream
    {
        internal int key;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamOpen fpOpen;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamRead fpRead;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamSeek fpSeek;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamTell fpTell;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamClose fpClose;
    }

    /// <summary>
    /// Native layout: int key, then the function pointers fpOpen, fpWrite, fpSeek, fpTell, fpClose.
    /// Write returns the bytes written, or -1 on error.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVOutputStream
    {
        internal int key;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamOpen fpOpen;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamWrite fpWrite;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamSeek fpSeek;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamTell fpTell;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        internal del_kvStreamClose fpClose;
    }

    /// <summary>
    /// Native layout: char *pcText, int cbText.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVFilterOutput
    {
        internal IntPtr pcText;
        internal int cbText;
    }

    /// <summary>
    /// Native layout: int nElem, KVSumInfoElemEx *pElem.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVSummaryInfoEx
    {
        internal int nElem;
        internal IntPtr pElem;
    }

    /// <summary>
    /// Native layout: int isValid, int type, void *data, char *pcType (24 bytes on 64-bit).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KVSumInfoElemEx
    {
        internal int isValid;
        internal SummaryInfoType type;
        internal IntPtr data;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        internal String pcType;
    }

    /// <summary>
    /// Native layout: KV_I18NSTR usXpacketData (packed, 12 bytes on 64-bit), int encoding,
    /// int bIsLittleEndian, int nNoOfElements, KVXmpInfoElem *pXmpInfoElems.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVXmpInfo
    {
        internal KV_I18NSTR usXpacketData;
        internal Charset encoding;
        internal bool bIsLittleEndian;
        internal int nNoOfElements;
        internal IntPtr pXmpInfoElems;
    }

    /// <summary>
    /// Kinds of credential component. Numeric values are shared with the native library.
    /// </summary>
    internal enum KVCredKeyType
    {
        KVCredKeyType_Password = 0,
        KVCredKeyType_UserIdFile = 1,
        KVCredKeyType_UserName = 2
    };

    /// <summary>
    /// Native layout: int keytype, char *keyobj_skey.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KVCredentialComponent_string
    {
        internal KVCredKeyType keytype;
        internal IntPtr keyobj_skey;
    }

    /// <summary>
    /// Native layout: int itemCount, KVCredentialComponent **items.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KVCredential
    {
        internal int itemCount;
        internal IntPtr items;
    }

    /// <summary>
    /// Native layout: char *extractDir, int openFlag, KVCredential *cred, KVInputStream *stream,
    /// char *filePath.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KVOpenFileArg
    {
        internal IntPtr extractDir;
        internal int openFlag;
        internal IntPtr cred;
        internal IntPtr stream;
        internal IntPtr filePath;
    }

    /// <summary>
    /// Native layout: char *subFileName, int subFileType, int64 subFileSize, int infoFlag,
    /// int charset, int isMSBLSB, int64 fileTime, int parentIndex, int childCount, int *childArray.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVSubFileInfoRec
    {
        internal IntPtr subFileName;
        internal DocFormat subFileType;
        internal Int64 subFileSize;
        internal int infoFlag;
        internal Charset charset;
        internal int isMSBLSB;
        internal Int64 fileTime;
        internal int parentIndex;
        internal int childCount;
        internal IntPtr childArray;
    }

    /// <summary>
    /// Native layout: int index, char *filePath, char *extractDir, int extractionFlag,
    /// int srcCharset, int trgCharset, int isMSBLSB, KVOutputStream *stream.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KVExtractSubFileArgRec
    {
        internal int index;
        internal IntPtr filePath;
        internal IntPtr extractDir;
        internal int extractionFlag;
        internal Charset srcCharset;
        internal Charset trgCharset;
        internal int isMSBLSB;
        internal IntPtr stream;
    }

    /// <summary>
    /// Native layout: char *fileName, char *filePath, int infoFlag, then the DocFormatInfo record
    /// (int class, int format) embedded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVSubFileExtractInfoRec
    {
        internal IntPtr fileName;
        internal IntPtr filePath;
        internal int infoFlag;
        [MarshalAs(UnmanagedType.Struct)]
        internal DocFormatInfo docInfo;
    }

    /// <summary>
    /// Native layout: int index, int metaNameCount, KVMetaName **metaNameArray, int srcCharset,
    /// int trgCharset, int isMSBLSB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KVGetSubFileMetaArgRec
    {
        internal int index;
        internal int metaNameCount;
        internal IntPtr metaNameArray;
        internal Charset srcCharset;
        internal Charset trgCharset;
        internal int isMSBLSB;
    }

    /// <summary>
    /// Native layout: int infoFlag, int nElem, KVMetadataElem **ppElem.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVSubFileMetaDataRec
    {
        internal int infoFlag;
        internal int nElem;
        internal IntPtr ppElem;
    }

    /// <summary>
    /// Native layout: int dataID, char *strType, int dataType, int isDataValid, int dataSize,
    /// void *data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class KVMetadataElem
    {
        internal int dataID;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        internal String strType;
        internal KVMetadataType dataType;
        internal int isDataValid;
        internal int dataSize;
        internal IntPtr data;
    }

    /// <summary>
    /// How a metadata name record names its item. Numeric values are shared with the native library.
    /// </summary>
    internal enum KVMetaNameType
    {
        KVMetaNameType_Integer = 0,
        KVMetaNameType_String = 1
    };

    /// <summary>
    /// Native layout: int type, then a union of char *sname and int iname.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KVMetaNameRec_string
    {
        internal KVMetaNameType type;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        internal String sname;
    }

    /// <summary>
    /// The integer form of the name record on 32-bit: iname at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    internal struct KVMetaNameRec_int_32
    {
        [FieldOffset(0)]
        internal KVMetaNameType type;
        [FieldOffset(4)]
        internal int iname;
    }

    /// <summary>
    /// The integer form of the name record on 64-bit: iname at offset 8, where the union starts.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct KVMetaNameRec_int_64
    {
        [FieldOffset(0)]
        internal KVMetaNameType type;
        [FieldOffset(8)]
        internal int iname;
    }
}
