/*
 * Wraps the native extraction interface of the kvxtract library. The record of function pointers
 * is fetched on the first document open, kept, and used by every later call. A caller opens a
 * document from a path or a .NET stream, gets back a long that is the native file handle, and
 * passes that handle to the main-file, subfile-info, subfile-extract and metadata calls until it
 * closes the document. Each call builds its argument records in unmanaged memory, copies the
 * native result into managed objects, and then frees its own buffers and the library's result
 * struct in a finally block. Native error codes are passed through the parent filter's
 * HandleKVErrorCode and raised as FilterException. For stream input, the stream context created at
 * open is kept in a map keyed by the handle and released at close.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorrono.API.Filter
{
    /// <summary>
    /// One instance can serve several open documents at a time. Per-document state is only the
    /// native handle the caller holds and that handle's entry in the stream-context map.
    /// </summary>
    internal class Extract
    {
        /// <summary>
        /// Null until InitExtractSession succeeds. The close, info and extract methods call through
        /// it directly, so a document must have been opened through this instance before any of
        /// them is used.
        /// </summary>
        private KVExtractInterfaceRec m_KVExtractInterfaceRec;
        /// <summary>
        /// Used only to turn native error codes into the code placed in each FilterException.
        /// </summary>
        private Filter m_fltParent;
        /// <summary>
        /// Initialization context handed both to KVGetExtractInterface and to fpOpenFile. Later
        /// calls use the per-document handle instead.
        /// </summary>
        private HandleRef m_fpInitCtx;
        /// <summary>
        /// Maps each open document handle to the stream context created for it. A document opened
        /// from a file path is stored with context 0, because streamContextID is never set in that
        /// mode.
        /// </summary>
        private Dictionary<long, int> m_allExtStreamContexts = new Dictionary<long, int>();
        private StreamIO m_streamIO;

        /// <summary>
        /// Only stores its arguments. The native interface is not fetched until the first
        /// ExtractOpenDocument.
        /// </summary>
        public Extract(Filter fltParent, HandleRef ctx, StreamIO streams)
        {
            m_fltParent = fltParent;
            m_fpInitCtx = ctx;
            m_streamIO = streams;
        }

        /// <summary>
        /// Opens by path. The stream argument is null, and FILE mode makes the private overload
        /// marshal the path as UTF-8.
        /// </summary>
        public long ExtractOpenDocument(String inFile, ExtractOpenDocConfig oExtConfig)
        {
            return ExtractOpenDocument(inFile, null, KVFilterMode.FILE, oExtConfig);
        }

        /// <summary>
        /// Opens from a managed stream. The path is null, and STREAM mode makes the private
        /// overload wrap the stream in a KVInputStream callback record.
        /// </summary>
        public long ExtractOpenDocument(System.IO.Stream inStream, ExtractOpenDocConfig oExtConfig)
        {
            return ExtractOpenDocument(null, inStream, KVFilterMode.STREAM, oExtConfig);
        }

        /// <summary>
        /// Turns the long back into the native handle pointer that ExtractOpenDocument produced
        /// with ToInt64.
        /// </summary>
        public void ExtractCloseDocument(long docContextID)
        {
            IntPtr ctx = new IntPtr(docContextID);
            int error = m_KVExtractInterfaceRec.fpCloseFile(ctx);
            // The stream context is released after fpCloseFile returns, whether or not the close
            // failed. A failed close therefore still drops the map entry, and the handle must not
            // be reused afterward.
            if (m_allExtStreamContexts.ContainsKey(docContextID))
            {
                m_streamIO.KVStreamFree(m_allExtStreamContexts[docContextID]);
                m_allExtStreamContexts.Remove(docContextID);
            }
            
            // The error is checked only after the cleanup above, so the exception never leaves a
            // stale stream context behind.
            if (error != (int)ErrorCode.KVERR_Success)
            {
                error = m_fltParent.HandleKVErrorCode(error);
                throw new FilterException("ExtractCloseDocument Error: fpCloseFile failed. Error number " + error + " .  " + (ErrorCode)error, (ErrorCode)error);
            }
        }

        /// <summary>
        /// Returns null when the library reports success but hands back no struct. A non-success
        /// code always ends in a FilterException.
        /// </summary>
        public ExtractMainFileInfo ExtractGetMainFileInfo(long docContextID)
        {

            IntPtr ctx = new IntPtr(docContextID);
            ExtractMainFileInfo MainFileInfo = null;
            int ret = (int)ErrorCode.KVERR_Success;
            // A one-element array receives the pointer the native call writes, because the
            // delegate declares this parameter as an out array of size one.
            IntPtr[] ppMainFileInfo = { IntPtr.Zero };
            try
            {
                ret = m_KVExtractInterfaceRec.fpGetMainFileInfo(ctx, ppMainFileInfo);

                if (ppMainFileInfo[0] != IntPtr.Zero)
                {
                    MainFileInfo = new ExtractMainFileInfo();
                    // The native record is copied into the managed object here, inside try,
                    // because the finally block below frees the native struct before the method
                    // returns.
                    Marshal.PtrToStructure(ppMainFileInfo[0], MainFileInfo);
                }
            }
            finally
            {
                // The library's struct is freed even when the call reported an error but still
                // returned a pointer. Freeing happens before the error is raised.
                if (ppMainFileInfo[0] != IntPtr.Zero)
                    m_KVExtractInterfaceRec.fpFreeStruct(ctx, ppMainFileInfo[0]);
                if (ret != (int)ErrorCode.KVERR_Success)
                {
                    ret = m_fltParent.HandleKVErrorCode(ret);
                    throw new FilterException("ExtractGetMainFileInfo Error: fpGetMainFileInfo failed. Error number " + ret + " .  " + (ErrorCode)ret, (ErrorCode)ret);
                }
            }

            return MainFileInfo;

        }

        /// <summary>
        /// nSubFileIndex is passed unchanged to the library, which selects the subfile or the main
        /// file from it. A null result means success with no struct returned.
        /// </summary>
        public ExtractSubFileInfo ExtractGetSubFileInfo(long docContextID, int nSubFileIndex)
        {
            IntPtr ctx = new IntPtr(docContextID);
            KVSubFileInfoRec SubFileInfoRec = null;
            ExtractSubFileInfo SubFileInfo = null;
            int ret = (int)ErrorCode.KVERR_Success;
            IntPtr[] ppSubFileInfo = { IntPtr.Zero };

            try
            {
                ret = m_KVExtractInterfaceRec.fpGetSubFileInfo(ctx, nSubFileIndex, ppSubFileInfo);
                if (ppSubFileInfo[0] != IntPtr.Zero)
                {
                    SubFileInfoRec = new KVSubFileInfoRec();
                    Marshal.PtrToStructure(ppSubFileInfo[0], SubFileInfoRec);
                    // The child list is an unmanaged array of 32-bit ints. Each element is read at
                    // a 4-byte stride, so a childCount of 3 reads offsets 0, 4 and 8. A count of 0
                    // gives an empty array.
                    int[] childArray = new int[SubFileInfoRec.childCount];
                    for (int i = 0, offset = 0; i < SubFileInfoRec.childCount; i++, offset += 4)
                    {
                        childArray[i] = System.Runtime.InteropServices.Marshal.ReadInt32(SubFileInfoRec.childArray, offset);
                    }
                    // The name is decoded from UTF-8 while the native struct is still alive. The
                    // finally block frees that struct, and the pointer is not valid after that.
                    UTF8StringMarshaler SubFileNameMarshaler = new UTF8StringMarshaler();
                    string subFileName = (String)SubFileNameMarshaler.MarshalNativeToManaged(SubFileInfoRec.subFileName);
                    SubFileInfo = new ExtractSubFileInfo(
                        subFileName,
                        SubFileInfoRec.subFileType,
                        SubFileInfoRec.subFileSize,
                        SubFileInfoRec.infoFlag,
                        SubFileInfoRec.charset,
                        SubFileInfoRec.isMSBLSB,
                        SubFileInfoRec.fileTime,
                        SubFileInfoRec.parentIndex,
                        childArray);
                }
            }
            finally
            {
                if (ppSubFileInfo[0] != IntPtr.Zero)
                    m_KVExtractInterfaceRec.fpFreeStruct(ctx, ppSubFileInfo[0]);
                if (ret != (int)ErrorCode.KVERR_Success)
                {
                    ret = m_fltParent.HandleKVErrorCode(ret);
                    throw new FilterException("ExtractGetSubFileInfo Error: fpGetSubFileInfo failed. Error number " + ret + " .  " + (ErrorCode)ret, (ErrorCode)ret);
                }
            }

            return SubFileInfo;
        }

        /// <summary>
        /// Builds a KVExtractSubFileArgRec from extConfig, runs fpExtractSubFile, and returns the
        /// decoded extraction info. It returns null when the library returns no info struct.
        /// </summary>
        public ExtractSubFileExtractInfo ExtractSubFile(long docContextID, int nSubFileIndex, ExtractSubFileExtractConfig extConfig)
        {
            IntPtr ctx = new IntPtr(docContextID);
            ExtractSubFileExtractInfo subFileInfo = null;
            int ret = (int)ErrorCode.KVERR_Success;
            IntPtr[] ppInfo = { IntPtr.Zero };
            IntPtr extractArgument = IntPtr.Zero;
            IntPtr stream = IntPtr.Zero;
            int streamContextID = 0;
            IntPtr extractDir = IntPtr.Zero;
            IntPtr filePath = IntPtr.Zero;
            try
            {
                // The output stream is optional. When it is null, the stream pointer stays
                // IntPtr.Zero in the argument record and no stream context is created.
                if (extConfig.OutputStream != null)
                {
                    KVOutputStream oStream = m_streamIO.KVOutputStreamCreate(extConfig.OutputStream, out streamContextID);
                    // The KVOutputStream callback record is copied into unmanaged memory so its
                    // address can be placed in the argument struct. The finally block frees this
                    // copy together with its stream context.
                    stream = Marshal.AllocHGlobal(Marshal.SizeOf(oStream));
                    Marshal.StructureToPtr(oStream, stream, false);
                }
                KVExtractSubFileArgRec ExtractSubFileStruct = new KVExtractSubFileArgRec();
                UTF8StringMarshaler stringMarshaler = new UTF8StringMarshaler();
                // Both strings are converted to UTF-8 in unmanaged memory. The record carries only
                // their pointers, so each one is freed separately in the finally block.
                extractDir = stringMarshaler.MarshalManagedToNative(extConfig.ExtractDirectory);
                filePath = stringMarshaler.MarshalManagedToNative(extConfig.FilePath);
                ExtractSubFileStruct.index = nSubFileIndex;
                ExtractSubFileStruct.filePath = filePath;
                ExtractSubFileStruct.extractDir = extractDir;
                ExtractSubFileStruct.extractionFlag = extConfig.ExtractFlag;
                ExtractSubFileStruct.srcCharset = extConfig.SourceCharsetEN;
                ExtractSubFileStruct.trgCharset = extConfig.TargetCharsetEN;
                // The native flag is the inverse of LittleEndian: 0 for little-endian output and 1
                // otherwise.
                ExtractSubFileStruct.isMSBLSB = extConfig.LittleEndian ? 0 : 1;
                ExtractSubFileStruct.stream = stream;

                extractArgument = Marshal.AllocHGlobal(Marshal.SizeOf(ExtractSubFileStruct));
                Marshal.StructureToPtr(ExtractSubFileStruct, extractArgument, false);
                ret = m_KVExtractInterfaceRec.fpExtractSubFile(ctx, extractArgument, ppInfo);

                if (ppInfo[0] != IntPtr.Zero)
                {
                    KVSubFileExtractInfoRec infoRec = new KVSubFileExtractInfoRec();
                    Marshal.PtrToStructure(ppInfo[0], infoRec);
                    // Both names are decoded before the finally block hands ppInfo[0] back to
                    // fpFreeStruct.
                    string fileName = (String)stringMarshaler.MarshalNativeToManaged(infoRec.fileName);
                    string itemPath = (String)stringMarshaler.MarshalNativeToManaged(infoRec.filePath);
                    subFileInfo = new ExtractSubFileExtractInfo(itemPath, fileName, infoRec.infoFlag, infoRec.docInfo);
                }
            }
            finally
            {
                if (filePath != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(filePath);
                }
                if (extractDir != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(extractDir);
                }
                if (ppInfo[0] != IntPtr.Zero)
                    m_KVExtractInterfaceRec.fpFreeStruct(ctx, ppInfo[0]);
                if (extractArgument != IntPtr.Zero)
                {
                    // DestroyStructure releases any memory the marshaler allocated for fields of
                    // the record. FreeHGlobal then frees the block itself.
                    Marshal.DestroyStructure(extractArgument, typeof(KVExtractSubFileArgRec));
                    Marshal.FreeHGlobal(extractArgument);
                }
                // The stream context is freed only when an output stream was wrapped, so
                // streamContextID is never released when no stream was given.
                if (stream != IntPtr.Zero)
                {
                    m_streamIO.KVStreamFree(streamContextID);
                    Marshal.FreeHGlobal(stream);
                }
                if (ret != (int)ErrorCode.KVERR_Success)
                {
                    ret = m_fltParent.HandleKVErrorCode(ret);
                    throw new FilterException("ExtractSubFile Error: fpExtractSubFile failed. Error number " + ret + " .  " + (ErrorCode)ret, (ErrorCode)ret);
                }
            }

            return subFileInfo;
        }

        /// <summary>
        /// Passes no name filters. The internal overload then sends a count of 0 and a null name
        /// array.
        /// </summary>
        public ExtractSubFileMetadata ExtractGetSubFileMetadata(long docContextID, int sIndex, ExtractSubFileMetaConfig metaConfig)
        {

            return ExtractGetSubFileMetadata(docContextID, sIndex, null, null, metaConfig);
        }

        /// <summary>
        /// Asks by numeric metadata IDs only.
        /// </summary>
        public ExtractSubFileMetadata ExtractGetSubFileMetadata(long docContextID, int sIndex, int[] metadataID, ExtractSubFileMetaConfig metaConfig)
        {
            return ExtractGetSubFileMetadata(docContextID, sIndex, metadataID, null, metaConfig);
        }

        /// <summary>
        /// Asks by metadata names only.
        /// </summary>
        public ExtractSubFileMetadata ExtractGetSubFileMetadata(long docContextID, int sIndex, String[] metaDataName, ExtractSubFileMetaConfig metaConfig)
        {
            return ExtractGetSubFileMetadata(docContextID, sIndex, null, metaDataName, metaConfig);
        }

        /// <summary>
        /// Fills the caller-allocated record with the interface's function pointers. The record is
        /// marshaled both in and out, so its header goes in and the delegate fields come back set.
        /// </summary>
        [DllImport("kvxtract", CallingConvention = CallingConvention.StdCall, SetLastError = false)]
        private static extern                                       /// if successful, otherwise returns error code
            ErrorCode KVGetExtractInterface(
                HandleRef pContext,                                     /// [in] initialize context
                [MarshalAs(UnmanagedType.LPStruct), In, Out]
            KVExtractInterfaceRec pIextract);                     /// [in/out] extract interface record */

        /// <summary>
        /// Fetches the interface only once per instance, and every document open calls this first.
        /// A successful fetch is kept for all later documents.
        /// </summary>
        private void InitExtractSession()
        {
            if (m_KVExtractInterfaceRec == null)
            {
                m_KVExtractInterfaceRec = new KVExtractInterfaceRec();
                // If the call fails, the record is dropped, so a later open tries again.
                if (KVGetExtractInterface(m_fpInitCtx, m_KVExtractInterfaceRec) != ErrorCode.KVERR_Success)
                {
                    m_KVExtractInterfaceRec = null;
                    throw new FilterException("Error retrieving extract interface function.");
                }
            }
        }


        //
        //
        //
        //  INTERNAL FUNCTIONS
        //
        //
        //
        private long ExtractOpenDocument(String inFile, System.IO.Stream inStream, KVFilterMode inMode, ExtractOpenDocConfig oExtConfig)
        {
            // Must run before any use of m_KVExtractInterfaceRec below. On failure it throws
            // before any unmanaged memory is allocated.
            InitExtractSession();
            long docContextID = 0;
            int ret = (int)ErrorCode.KVERR_Success;
            IntPtr openArgument = IntPtr.Zero;
            IntPtr[] retDocPtr = { IntPtr.Zero };
            IntPtr extrDir = IntPtr.Zero;
            IntPtr filePath = IntPtr.Zero;
            IntPtr credObjPtr = IntPtr.Zero;
            IntPtr credCompObjsPtr = IntPtr.Zero;
            IntPtr stream = IntPtr.Zero;
            // Collects the credential records and their UTF-8 strings separately, so the finally
            // block can free every allocation even if an exception occurs partway through.
            List<IntPtr> credComponentObjPtrs = new List<IntPtr>();
            List<IntPtr> strToFree = new List<IntPtr>();
            int streamContextID = 0;
            try
            {
                KVCredentialComponent_string passwdKeyStruct;
                

                // Each non-empty credential field becomes one record that holds a key type and a
                // pointer to a UTF-8 copy of the value. Password, user-ID file and user name are
                // added in that order. Empty or null fields add nothing.
                if (oExtConfig != null)
                {
                    if (!String.IsNullOrEmpty(oExtConfig.Password))
                    {
                        passwdKeyStruct = new KVCredentialComponent_string();
                        UTF8StringMarshaler stringMarshaler = new UTF8StringMarshaler();
                        passwdKeyStruct.keytype = KVCredKeyType.KVCredKeyType_Password;
                        passwdKeyStruct.keyobj_skey = stringMarshaler.MarshalManagedToNative(oExtConfig.Password);
                        strToFree.Add(passwdKeyStruct.keyobj_skey);
                        IntPtr passwdKeyStructPtr = Marshal.AllocHGlobal(Marshal.SizeOf(passwdKeyStruct));
                        Marshal.StructureToPtr(passwdKeyStruct, passwdKeyStructPtr, false);
                        credComponentObjPtrs.Add(passwdKeyStructPtr);
                    }
                    if (!String.IsNullOrEmpty(oExtConfig.UserIDFile))
                    {
                        KVCredentialComponent_string userIDKeyStruct = new KVCredentialComponent_string();
                        UTF8StringMarshaler stringMarshaler = new UTF8StringMarshaler();
                        userIDKeyStruct.keytype = KVCredKeyType.KVCredKeyType_UserIdFile;
                        userIDKeyStruct.keyobj_skey = stringMarshaler.MarshalManagedToNative(oExtConfig.UserIDFile);
                        strToFree.Add(userIDKeyStruct.keyobj_skey);
                        IntPtr userIDKeyStructPtr = Marshal.AllocHGlobal(Marshal.SizeOf(userIDKeyStruct));
                        Marshal.StructureToPtr(userIDKeyStruct, userIDKeyStructPtr, false);
                        credComponentObjPtrs.Add(userIDKeyStructPtr);
                    }
                    if (!String.IsNullOrEmpty(oExtConfig.UserName))
                    {
                        KVCredentialComponent_string userNameKeyStruct = new KVCredentialComponent_string();
                        UTF8StringMarshaler stringMarshaler = new UTF8StringMarshaler();
                        userNameKeyStruct.keytype = KVCredKeyType.KVCredKeyType_UserName;
                        userNameKeyStruct.keyobj_skey = stringMarshaler.MarshalManagedToNative(oExtConfig.UserName);
                        strToFree.Add(userNameKeyStruct.keyobj_skey);
                        IntPtr userNameKeyStructPtr = Marshal.AllocHGlobal(Marshal.SizeOf(userNameKeyStruct));
                        Marshal.StructureToPtr(userNameKeyStruct, userNameKeyStructPtr, false);
                        credComponentObjPtrs.Add(userNameKeyStructPtr);
                    }
                }

                // Builds a native array of record pointers and a KVCredential that holds its count
                // and address. With a password and a user name set, for example, two records are
                // made, the array takes 2 * IntPtr.Size bytes, and itemCount is 2. With no
                // credentials, cred stays IntPtr.Zero.
                if (credComponentObjPtrs.Count > 0)
                {
                    credObjPtr = Marshal.AllocHGlobal(Marshal.SizeOf(credObjPtr) * credComponentObjPtrs.Count);
                    for (int i = 0; i < credComponentObjPtrs.Count; i++)
                    {
                        // The offset is i times the size of an IntPtr, so the pointers are packed
                        // back to back.
                        Marshal.WriteIntPtr(credObjPtr, i * Marshal.SizeOf(credComponentObjPtrs[i]), credComponentObjPtrs[i]);
                    }
                    KVCredential credStruct = new KVCredential();
                    credStruct.itemCount = credComponentObjPtrs.Count;
                    credStruct.items = credObjPtr;
                    credCompObjsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(credStruct));
                    Marshal.StructureToPtr(credStruct, credCompObjsPtr, false);
                }

                KVOpenFileArg fileInfoStruct = new KVOpenFileArg();
                // With a null config, extractDir stays zero and openFlag keeps its default value.
                if (oExtConfig != null)
                {
                    UTF8StringMarshaler stringMarshaler = new UTF8StringMarshaler();
                    extrDir = stringMarshaler.MarshalManagedToNative(oExtConfig.ExtractDirectory);
                    fileInfoStruct.extractDir = extrDir;
                    fileInfoStruct.openFlag = oExtConfig.OpenFlag;
                }
                fileInfoStruct.cred = credCompObjsPtr;
                // In stream mode, both the path and the extract directory are sent as zero, so a
                // directory given in the config is not passed to the library for streamed input.
                if (inMode == KVFilterMode.STREAM)
                {
                    // The stream context created here outlives this call. It is stored in
                    // m_allExtStreamContexts on success and released on failure below.
                    KVInputStream iStream = m_streamIO.KVInputStreamCreate(inStream, out streamContextID);
                    stream = Marshal.AllocHGlobal(Marshal.SizeOf(iStream));
                    Marshal.StructureToPtr(iStream, stream, false);
                    fileInfoStruct.stream = stream;
                    fileInfoStruct.filePath = IntPtr.Zero;
                    fileInfoStruct.extractDir = IntPtr.Zero;
                }
                else if (inMode == KVFilterMode.FILE)
                {
                    UTF8StringMarshaler stringMarshaler = new UTF8StringMarshaler();
                    filePath = stringMarshaler.MarshalManagedToNative(inFile);
                    fileInfoStruct.filePath = filePath;
                    fileInfoStruct.stream = IntPtr.Zero;
                }

                openArgument = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfoStruct));
                Marshal.StructureToPtr(fileInfoStruct, openArgument, false);
                // The library writes the new document handle into retDocPtr[0] only through this
                // call.
                ret = m_KVExtractInterfaceRec.fpOpenFile(m_fpInitCtx, openArgument, retDocPtr);
            }
            finally
            {
                // Every buffer built for the open call is freed once fpOpenFile returns, whether
                // it succeeded or not. Only the stream context stays alive.
                if (filePath != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(filePath);
                }
                if (extrDir != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(extrDir);
                }
                if (openArgument != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(openArgument);
                }
                if (stream != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(stream);
                }
                if (credCompObjsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(credCompObjsPtr);
                }
                if (credObjPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(credObjPtr);
                }
                foreach (IntPtr str in strToFree)
                {
                    if (str != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(str);
                    }
                }
                foreach (IntPtr str in credComponentObjPtrs)
                {
                    if (str != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(str);
                    }
                }
                // On a failed open, the stream context is released here, because no map entry will
                // exist for ExtractCloseDocument to find.
                if (ret != (int)ErrorCode.KVERR_Success)
                {
                    m_streamIO.KVStreamFree(streamContextID);
                    ret = m_fltParent.HandleKVErrorCode(ret);
                    throw new FilterException("ExtractOpenDocument Error: fpOpenFile failed. Error number " + ret + " .  " + (ErrorCode)ret, (ErrorCode)ret);
                }
            }

            // The native handle pointer becomes the caller's document ID, and later calls turn it
            // back into an IntPtr.
            docContextID = retDocPtr[0].ToInt64();
            // Dictionary.Add throws if the same handle value is already registered, so a handle
            // must be closed before the library can hand it out again.
            m_allExtStreamContexts.Add(docContextID, streamContextID);
            return docContextID;

        }

        /// <summary>
        /// Collects the requested metadata names into native records, calls fpGetSubFileMetaData,
        /// and converts each valid element into a MetadataInfo. Null elements and elements flagged
        /// invalid are skipped, so the result may hold fewer entries than the library's element
        /// count.
        /// </summary>
        internal ExtractSubFileMetadata ExtractGetSubFileMetadata(long docContextID, int nSubFileIndex, int[] metaNameIntArray, String[] metaNameStringArray, ExtractSubFileMetaConfig config)
        {
            IntPtr ctx = new IntPtr(docContextID);
            KVGetSubFileMetaArgRec metaArg = new KVGetSubFileMetaArgRec();
            KVSubFileMetaDataRec subFileMetaData = null;
            int ret = (int)ErrorCode.KVERR_Success;
            IntPtr[] metadataRecPtr = { IntPtr.Zero };
            IntPtr metadataArgumentsPtr = IntPtr.Zero;
            IntPtr metadataNamePtr = IntPtr.Zero;
            List<IntPtr> metadataNameObjs = new List<IntPtr>();
            // Keeps each native name record with its kind, because the cleanup for string records
            // differs from the cleanup for integer records.
            List<MetaNameTypePair> metadataPtrTypes = new List<MetaNameTypePair>();
            // This object is returned even when the library gives back no metadata struct. In that
            // case it has no entries.
            ExtractSubFileMetadata subFileMetadataManageEnv = new ExtractSubFileMetadata();
            try
            {
                // String names are added before integer IDs, so in the native name array all
                // string records come first.
                if (metaNameStringArray != null)
                {
                    for (int i = 0; i < metaNameStringArray.Length; i++)
                    {
                        KVMetaNameRec_string stringMetaNameStruct = new KVMetaNameRec_string();
                        stringMetaNameStruct.type = KVMetaNameType.KVMetaNameType_String;
                        // StructureToPtr marshals this managed string into native memory owned by
                        // the record. That is why cleanup calls DestroyStructure for string
                        // records.
                        stringMetaNameStruct.sname = metaNameStringArray[i];
                        IntPtr stringMetaNameStructPtr = Marshal.AllocHGlobal(Marshal.SizeOf(stringMetaNameStruct));
                        Marshal.StructureToPtr(stringMetaNameStruct, stringMetaNameStructPtr, false);
                        MetaNameTypePair tp = new MetaNameTypePair(stringMetaNameStructPtr, KVMetaNameType.KVMetaNameType_String);
                        metadataPtrTypes.Add(tp);
                    }
                }
                if (metaNameIntArray != null)
                {
                    for (int i = 0; i < metaNameIntArray.Length; i++)
                    {
                        // The integer record is chosen to match the process's pointer width. On a
                        // 32-bit process the 32-bit layout is used, and on a 64-bit process the
                        // 64-bit layout. An ID is added only for one of these two sizes.
                        if (IntPtr.Size == 4)
                        {
                            KVMetaNameRec_int_32 intMetaNameStruct = new KVMetaNameRec_int_32();
                            intMetaNameStruct.type = KVMetaNameType.KVMetaNameType_Integer;
                            intMetaNameStruct.iname = metaNameIntArray[i];
                            IntPtr intMetaNameStructPtr = Marshal.AllocHGlobal(Marshal.SizeOf(intMetaNameStruct));
                            Marshal.StructureToPtr(intMetaNameStruct, intMetaNameStructPtr, false);
                            MetaNameTypePair tp = new MetaNameTypePair(intMetaNameStructPtr, KVMetaNameType.KVMetaNameType_Integer);
                            metadataPtrTypes.Add(tp);
                        }
                        else if (IntPtr.Size == 8)
                        {
                            KVMetaNameRec_int_64 intMetaNameStruct = new KVMetaNameRec_int_64();
                            intMetaNameStruct.type = KVMetaNameType.KVMetaNameType_Integer;
                            intMetaNameStruct.iname = metaNameIntArray[i];
                            IntPtr intMetaNameStructPtr = Marshal.AllocHGlobal(Marshal.SizeOf(intMetaNameStruct));
                            Marshal.StructureToPtr(intMetaNameStruct, intMetaNameStructPtr, false);
                            MetaNameTypePair tp = new MetaNameTypePair(intMetaNameStructPtr, KVMetaNameType.KVMetaNameType_Integer);
                            metadataPtrTypes.Add(tp);
                        }


                    }
                }

                if (metadataPtrTypes.Count > 0)
                {
                    // A packed array of record pointers, IntPtr.Size bytes each. With no names, it
                    // stays zero and metaNameCount is 0.
                    metadataNamePtr = Marshal.AllocHGlobal(IntPtr.Size * metadataPtrTypes.Count);
                    for (int i = 0; i < metadataPtrTypes.Count; i++)
                    {
                        Marshal.WriteIntPtr(metadataNamePtr, (i * IntPtr.Size), metadataPtrTypes[i].ptr);
                    }
                }
                metaArg.index = nSubFileIndex;
                metaArg.metaNameCount = metadataPtrTypes.Count;
                metaArg.metaNameArray = metadataNamePtr;
                metaArg.srcCharset = config.SourceCharsetEN;
                metaArg.trgCharset = config.TargetCharsetEN;
                // Same inverse mapping as in ExtractSubFile. The value is read again below to
                // choose the decoder for String elements.
                metaArg.isMSBLSB = config.LittleEndian ? 0 : 1;
                metadataArgumentsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(metaArg));
                Marshal.StructureToPtr(metaArg, metadataArgumentsPtr, false);
                ret = m_KVExtractInterfaceRec.fpGetSubFileMetaData(ctx, metadataArgumentsPtr, metadataRecPtr);

                if (metadataRecPtr[0] != IntPtr.Zero)
                {

                    subFileMetaData = new KVSubFileMetaDataRec();
                    Marshal.PtrToStructure(metadataRecPtr[0], subFileMetaData);
                    subFileMetadataManageEnv.InfoFlag = subFileMetaData.infoFlag;
                    
                    // ppElem is an array of element pointers read at pointer-size strides. For
                    // example, with nElem of 3 on a 64-bit process, the reads happen at offsets 0,
                    // 8 and 16.
                    for (int i = 0; i < subFileMetaData.nElem; i++)
                    {
                        IntPtr dataElement = Marshal.ReadIntPtr(subFileMetaData.ppElem, i * Marshal.SizeOf(subFileMetaData.ppElem));
                        if (dataElement == IntPtr.Zero)
                        {
                            continue;
                        }
                        KVMetadataElem metaElemStruct = new KVMetadataElem();
                        Marshal.PtrToStructure(dataElement, metaElemStruct);
                        if (metaElemStruct.isDataValid == 0) continue;

                        byte[] buffer = null;
                        string valueText = null;
                        bool valueBool = false;
                        int valueInt32 = 0;
                        DateTime valueDate = DateTime.MinValue;
                        float valueFloat = 0;
                        double valueDouble = 0;
                        // Int4 and Bool values are carried in the data pointer field itself, so a
                        // zero pointer is a valid 0 or false. Every other type needs a non-zero
                        // data pointer before it can be read.
                        if (metaElemStruct.data != IntPtr.Zero || metaElemStruct.dataType == KVMetadataType.KVMetadata_Int4 || metaElemStruct.dataType == KVMetadataType.KVMetadata_Bool)
                        {
                            switch (metaElemStruct.dataType)
                            {
                                case KVMetadataType.KVMetadata_Unknown:
                                    if (metaElemStruct.dataSize > 0 && metaElemStruct.data != IntPtr.Zero)
                                    {
                                        buffer = new byte[metaElemStruct.dataSize];
                                        Marshal.Copy(metaElemStruct.data, buffer, 0, metaElemStruct.dataSize);
                                    }
                                    break;
                                case KVMetadataType.KVMetadata_Bool:
                                    {
                                        buffer = new byte[1];
                                        // Any non-zero pointer value means true. The buffer holds
                                        // the single byte 1 or 0.
                                        buffer[0] = metaElemStruct.data == IntPtr.Zero ? (byte)0 : (byte)1;
                                        valueBool = metaElemStruct.data != IntPtr.Zero;
                                    }
                                    break;
                                case KVMetadataType.KVMetadata_Binary:
                                    // A data size of 0 leaves the buffer null, and the element is
                                    // still added.
                                    if (metaElemStruct.dataSize > 0)
                                    {
                                        buffer = new byte[metaElemStruct.dataSize];
                                        Marshal.Copy(metaElemStruct.data, buffer, 0, metaElemStruct.dataSize);
                                    }
                                    break;

                                case KVMetadataType.KVMetadata_Int4:
                                    {
                                        // The integer is the pointer value. For example, a data
                                        // field of 42 gives valueInt32 42, the text "42", and a
                                        // buffer of the two UTF-8 bytes of that text.
                                        valueInt32 = metaElemStruct.data.ToInt32();
                                        buffer = System.Text.Encoding.UTF8.GetBytes(valueInt32.ToString());
                                        valueText = valueInt32.ToString();
                                    }
                                    break;
                                case KVMetadataType.KVMetadata_DateTime:
                                    {
                                        // The eight bytes at data are a Windows FILETIME count.
                                        // FromFileTime converts them to local time, and the text
                                        // uses the pattern weekday, month, day, time, year.
                                        Int64 timeStamp = Marshal.ReadInt64(metaElemStruct.data);
                                        valueDate = DateTime.FromFileTime(timeStamp);
                                        valueText = valueDate.ToString("ddd MMM dd HH:mm:ss yyyy", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                        // The CultureInfo tells the time string abbreviated day and month names.
                                    }
                                    break;
                                case KVMetadataType.KVMetadata_String:
                                    {
                                        if (metaElemStruct.dataSize > 0)
                                        {
                                            buffer = new byte[metaElemStruct.dataSize];
                                            Marshal.Copy(metaElemStruct.data, buffer, 0, metaElemStruct.dataSize);
                                            // Decodes with the target charset the request asked
                                            // for, together with its byte-order flag, so the text
                                            // matches the encoding the library was told to
                                            // produce.
                                            Encoding sysCharset = FilterUtil.KeyviewToDotNetEncoding(metaArg.trgCharset, metaArg.isMSBLSB == 1);
                                            valueText = sysCharset.GetString(buffer);
                                        }
                                    }
                                    break;
                                case KVMetadataType.KVMetadata_Unicode:
                                    {
                                        if (metaElemStruct.dataSize > 0)
                                        {

                                            buffer = new byte[metaElemStruct.dataSize];
                                            Marshal.Copy(metaElemStruct.data, buffer, 0, metaElemStruct.dataSize);
                                            // Encoding.Unicode is little-endian UTF-16. Each pair
                                            // of bytes becomes one UTF-16 code unit.
                                            Encoding sysCharset = Encoding.Unicode;
                                            valueText = sysCharset.GetString(buffer);
                                        }
                                    }
                                    break;
                                case KVMetadataType.KVMetadata_Float:
                                    {
                                        // Copies exactly four bytes. BitConverter reads them in
                                        // the process's byte order.
                                        buffer = new byte[4];
                                        Marshal.Copy(metaElemStruct.data, buffer, 0, 4);
                                        valueFloat = BitConverter.ToSingle(buffer, 0);
                                        valueText = valueFloat.ToString();
                                    }
                                    break;
                                case KVMetadataType.KVMetadata_Double:
                                    {
                                        // Copies exactly eight bytes, read the same way as the
                                        // float case.
                                        buffer = new byte[8];
                                        Marshal.Copy(metaElemStruct.data, buffer, 0, 8);
                                        valueDouble = BitConverter.ToDouble(buffer, 0);
                                        valueText = valueDouble.ToString();
                                    }
                                    break;
                                // Other types get no buffer or text, but an entry is still added
                                // with its ID, type and default values.
                                default:
                                    break;
                            }
                        } //ends data !=
                        // isDataValid is always non-zero at this point, because invalid elements
                        // were skipped above.
                        MetadataInfo info = new MetadataInfo(
                            buffer,
                            metaElemStruct.dataID,
                            metaElemStruct.strType,
                            valueText,
                            metaElemStruct.dataType,
                            metaElemStruct.isDataValid != 0,
                            valueBool,
                            valueInt32,
                            valueDate,
                            valueFloat,
                            valueDouble);
                        subFileMetadataManageEnv.AddMetaInfo(info);
                    } //ends for
                }
            }
            catch (Exception e)
            {
                // Any managed exception raised while building names or decoding elements is
                // rewrapped with its message only. The finally block still frees all native
                // memory.
                throw new FilterException("ExtractGetSubFileMetadata Error: " + e.Message);
            }
            finally
            {
                // The library's metadata struct is freed only after every element has been copied
                // out.
                if (metadataRecPtr[0] != IntPtr.Zero)
                    m_KVExtractInterfaceRec.fpFreeStruct(ctx, metadataRecPtr[0]);
                foreach (MetaNameTypePair metanametype in metadataPtrTypes)
                {
                    if (metanametype.ptr != IntPtr.Zero)
                    {
                        if (metanametype.type == KVMetaNameType.KVMetaNameType_String)
                        {
                            // String records own marshaled string memory, which must be released
                            // before the block itself. Integer records own none.
                            Marshal.DestroyStructure(metanametype.ptr, typeof(KVMetaNameRec_string));
                        }
                        Marshal.FreeHGlobal(metanametype.ptr);
                    }
                }
                if (metadataArgumentsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(metadataArgumentsPtr);
                }
                if (metadataNamePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(metadataNamePtr);
                }
            }


            // The native error code is checked outside the try block, after all cleanup, so this
            // FilterException is not rewrapped by the catch above. Any metadata gathered from a
            // failed call is discarded.
            if (ret != (int)ErrorCode.KVERR_Success)
            {
                ret = m_fltParent.HandleKVErrorCode(ret);
                throw new FilterException("ExtractGetSubFileMetadata Error: return error number " + ret + " .  Detail Information: fpGetSubFileMetaData failed. " + (ErrorCode)ret, (ErrorCode)ret);
            }

            return subFileMetadataManageEnv;
        }

        //
        //
        //
        //  END INTERNAL FUNCTIONS
        //
        //
        //


        /*
            * KVProharchExtractInterface - a structure of function pointers
            * that OutsideIn developers can use to extract info from files
            * without using the raw-filters interface.
            */
        [StructLayout(LayoutKind.Sequential)]
        private class KVExtractInterfaceRec
        {
            /// <summary>
            /// Sequential layout means the field order must match the native interface record: the
            /// header first, then the seven function pointers in this order.
            /// </summary>
            [MarshalAs(UnmanagedType.Struct)]
            public KVStructHeader kvHead;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public del_fpOpenFile fpOpenFile;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public del_fpCloseFile fpCloseFile;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public del_fpGetMainFileInfo fpGetMainFileInfo;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public del_fpGetSubFileInfo fpGetSubFileInfo;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public del_fpGetSubFileMetaData fpGetSubFileMetaData;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public del_fpExtractSubFile fpExtractSubFile;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public del_fpFreeStruct fpFreeStruct;

            public KVExtractInterfaceRec()
            {
                // The header carries the library version and the record's marshaled size. Both are
                // set before the record is passed to KVGetExtractInterface.
                this.kvHead.version = Filter.KeyviewVersion;
                this.kvHead.size = (ushort)(System.Runtime.InteropServices.Marshal.SizeOf(this));
                this.kvHead.reserved = 0;
                this.kvHead.internal_reserved = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Each output parameter in these delegates is a one-element IntPtr array. The native
        /// function writes its result pointer into element 0, which the callers then read.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int del_fpOpenFile
            //// Parameters: 1. Input: pContext     - initialize context
            ////             2. Input: pArg         - a structure with input file info
            ////             3. Output: ppFile      - a file handle
            (
            HandleRef pContext,   ///  [in] initialize context
            IntPtr openArg,     ///  [in] a structure with input file info
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1), Out]
            IntPtr[] pFile          /// [out] a file handle
            );

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int del_fpCloseFile
             // Parameters: 1. Input: pFile    - a file handle @see fpOpenFile
            //// Return: @see kverrors and @see KVExtractError::ExtractErrorGroup
            (
            IntPtr pFile          /// [in] a file handle @see fpOpenFile
            );
        //*********************************************************************
        //  overview:  get mian file info (file type, file size)
        //*********************************************************************

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int del_fpGetMainFileInfo
            //// Parameters: 1. Input: pFile            - a file handle @see fpOpenFile
            ////             2. Output: ppFileInfo      - information structure @see KVMainFileInfoRec
             //// Return: @see kverrors and @see KVExtractError::ExtractErrorGroup
             (
            IntPtr pFile,         /// [in] a file handle @see fpOpenFile
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1), Out]
            IntPtr[] fileInfo       /// [out] information structure @see KVMainFileInfoRec
            );

        /*
         * fpGetSubFileInfo - retrieve a subfile info structure (file type,
         * file size). Set a subfile current. It means all pertinent
         * information will be relative to this sub file.
         */
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int del_fpGetSubFileInfo
             //// Parameters: 1. Input: pFile           - a file handle @see fpOpenFile
            ////             2. Input: uFileIndex      - The index of information about the subfile information. To indicate the main file use KVEX_MAIN_FILE_INDEX flag. If index gets out of range, the function returns error code.
            ////             3. Output:ppSub           - information structure @see KVSubFileInfo
            ////             note:    - the total count of subfiles could be taken from supplimentary information (metadata)
            ////                      - to identify the embedded files (message attachment, compressed)
            ////                        the parent-child relation could be used (there is a structure @see
            ///                             KVSubFileInfo member: parent-child relation)
             ////             - return @see errors and @see KVExtractError::ExtractErrorGroup
             (
            IntPtr pFile,         /// [in] a file handle @see fpOpenFile
            int index,            /// [in] uFileIndex      - The index of information about the subfile information. To indicate the main file use KVEX_MAIN_FILE_INDEX flag. If index gets out of range, the function returns error code.
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1), Out]
            IntPtr[] subFileInfo  /// [out] information structure @see KVSubFileInfo
             );
        /*
         * fpGetSubFileMetaData - retrieve a subfile metadata structure
         * (or the main file metedata, if nIndex == KVEX_MAIN_FILE_INDEX)
         */
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int del_fpGetSubFileMetaData
            //// Parameters: 1. Input: pFile     - a file handle @see fpOpenFile
            ////             2. Input: pMetaArg  - information about the subfile information. @see KVGetSubFileMetaArgRec
            ////             3. Output: ppSubMetaData  - metadata @see KVSubFileMetaDataRec
            ////             note: if throws an error the metadata buffer is empty
             ////             - return @see errors and @see KVExtractError::ExtractErrorGroup
             (
            IntPtr pFile,     /// [in] a file handle @see fpOpenFile
            [In] IntPtr metaArg,   /// [in] pMetaArg  - information about the subfile information. @see KVGetSubFileMetaArgRec
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1), Out]
            IntPtr[] metaData /// [out] ppSubMetaData  - metadata @see KVSubFileMetaDataRec
             );
        /*
         * fpExtractSubFile - extract a subfile.
         */
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int del_fpExtractSubFile
            //// Parameters: 1. Input: pFile       - a file handle @see fpOpenFile
            ////             2. Input: pArg        - information about the extraction objects - @see KVExtractSubFileArgRec
            ////             - see flag KVEX_NORMAL, KVEX_SAVE_USER_HTML_COPY;
            ////             -- source charset code page is equal to the file charset code page
            ////                if sourceCharsetCodePage is zero
            ////             -- target charset could stop the extraction if it
            ////                does not contain all character of the source text.
            ////                Use KVEX_OUTPUT_UNICODE or KVEX_OUTPUT_UTF8
            ////                flag to avoid the problem
            ////             2.2 Output: ppInfo   - a structure with extraction info
            ////             - return @see errors and @see KVExtractError::ExtractErrorGroup
             (
            IntPtr pFile,         /// [in] a file handle @see fpOpenFile
            IntPtr extractArg,    /// [in] pArg        - information about the extraction objects - @see KVExtractSubFileArgRec
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1), Out]
            IntPtr[] extractInfo    /// [out] ppInfo   - a structure with extraction info
             );
        /*
	 * fpFreeStruct - frees a memory up that OutsideIn has
	 *              allocated for structures returned through a
	 *              subfile module interface.  Also, it could be
	 *              some other functions in the future.
	 *
	 * parameters:
	 * pFile   -  context instance returned by fpOpenFile
	 * Obj      -  fields of structures returned from extraction functions.
	 *
	 * errors	- KVERR_Success
	 *			- KVERR_Unknown_Error
	 *			- KVERR_Api_Usage_Error
	 *
	 */
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int del_fpFreeStruct
         //// Parameters:  1. Input: pFile  - a file handle @see fpOpenFile
        ////              2. Input: Obj    - pointer to a structure allocated by the library
         ////             - Return: @see KVExtractError::ExtractErrorGroup
        (
            IntPtr pFile, /// [in] a file handle @see fpOpenFile
            IntPtr obj    /// [in] pointer to a structure allocated by the library
        );



        /// <summary>
        /// Lets cleanup decide, for each native name record, whether DestroyStructure must run
        /// before FreeHGlobal.
        /// </summary>
        private struct MetaNameTypePair
        {
            public IntPtr ptr;
            public KVMetaNameType type;
            /*
             * Constructor function
             */
            public MetaNameTypePair(IntPtr p, KVMetaNameType t)
            {
                ptr = p;
                type = t;
            }
        }
    }
}
