using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Globalization;//for DateTime Convertion
using System.Collections.Generic;//.NET 2.0 : for generics
/// @brief Lorrono Namespace
namespace Lorrono
{
/// @brief Lorrono API Namespace
namespace API
{
/// @namespace Lorrono.API.Filter
/// @brief Filter API Namespace
namespace Filter
{

/// <summary>
/// Wraps one native filter context. The context is created lazily by InitFilterSession, so the
/// constructors never call the native library. Every operation and every option setter starts the
/// session if it is not running.
/// </summary>
public  class Filter : System.IDisposable
{
	/// Interface revision and configuration types passed to the native filter.
	/// Values must be kept in sync with the native header file.
	internal const int KVFLTINTERFACE_REVISION = 6;
	internal const ushort KeyviewVersion = 10220;
	/// <summary>
	/// Option codes passed as nType to fpFilterConfig. The first three are also the only types
	/// SetConfigOption accepts.
	/// </summary>
	internal const int KVFLT_SETOOPSRCFILE = 0;
	internal const int KVFLT_SETTEMPDIRECTORY = 2;
	internal const int KVFLT_SETXMLCONFIGINFO = 3;
	internal const int KVFLT_SETSRCPASSWORD = 4;
	internal const int KVFLT_LOGICALPDF = 5;
	internal const int KVFLT_INCLREVISIONMARK = 6;
	internal const int KVFLT_NOEMBEDDEDOBJECT = 7;
	internal const int KVFLT_SHOWHIDDENTEXT = 8;
	internal const int KVFLT_NOCOMMENTS = 9;
	internal const int KVFLT_SHOWDATEFIELDCODE = 10;
	internal const int KVFLT_SKIPEMBEDDEDFONT = 11;
	internal const int KVFLT_SHOWFILENAMEFIELDCODE = 12;
	internal const int KVFLT_KEEPSOFTHYPHEN = 13;
	internal const int KVFLT_EXPORTALLMETADATA = 15;
	internal const int KVFLT_EXPORTTAGGEDCONTENT = 16;
	internal const int KVFLT_FILTERLOGICALORDER = 17;

	// Delegate type definitions. Needed to properly marshal managed/unmanaged pointers
	// (some/all should be kept in sync with changes to the API)
	[DllImport("kvfilter", EntryPoint="KV_GetFilterInterfaceEx")]
    private extern static ErrorCode KV_GetFilterInterfaceEx([Out] KVFltInterfaceEx pInterfaceEx,int version);

	/// <summary>
	/// Frees the text buffers that fpFilterStream returns in KVFilterOutput.pcText.
	/// </summary>
	[DllImport("filterfordotnet", EntryPoint="FilterFreeMemory")]
	private extern static Int32 FilterFreeMemory(IntPtr poutputByte);

	/// <summary>
	/// Reads the INI sections used by XMLConfigInfo.
	/// </summary>
	[DllImport("kernel32", EntryPoint="GetPrivateProfileString", CharSet=CharSet.Unicode)]
	private extern static uint GetPrivateProfileString(string lpAppName,  string lpKeyName,  string lpDefault,  StringBuilder lpReturnedString,  uint nSize,  string lpFileName);

	/// <summary>
	/// The field order must match the native interface table slot for slot, because sequential
	/// layout places each function pointer by its position. The del_void entries are placeholders:
	/// they keep the offsets of unused slots so that every later pointer still lines up. Removing,
	/// adding or reordering any field shifts everything after it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
    private  class KVFltInterfaceEx
	{
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpInit   fpInit;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpShutdown   fpShutdown;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpOpenStream   fpOpenStream;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpOpenStreamEx2;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpCloseStream   fpCloseStream;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpCanFilterCharMap;//legacy
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpCanFilterFile   fpCanFilterFile;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpCanFilterStream   fpCanFilterStream;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpFilterStream   fpFilterStream;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpFilterFile   fpFilterFile;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpAutoRecFile;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpAutoRecStream;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpGetOLESummaryInfo   fpGetOLESummaryInfo;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpGetOLESummaryInfoFile   fpGetOLESummaryInfoFile;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpFreeOLESummaryInfo   fpFreeOLESummaryInfo;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpGetTrgCharSet   fpGetTrgCharSet;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpSetTimeout   fpSetTimeout;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpSetSrcCharSet   fpSetSrcCharSet;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpSetReplacementChar   fpSetReplacementChar;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpGetDocInfoStream   fpGetDocInfoStream;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpGetDocInfoFile   fpGetDocInfoFile;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpIsArchiveFile;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpIsArchiveFileSupported;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpOpenArchiveFile;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpGetNumFilesInArchiveFile;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpGetArchiveFileInfo;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpExtractArchiveFile;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpCloseArchiveFile;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpFileToInputStreamCreate;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpFileToInputStreamFree;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpCanFilterAsContainer;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpOpenContainerStream;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpCloseContainerStream;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpGetNumFilesInContainer;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpGetContainerSubFileInfo;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpSetExtractionPath;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpSetExtractionOverwrite;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpExtractContainerSubFile;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpGetContainerContent;//not implemented
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpGetKvErrorCodeEx   fpGetKvErrorCodeEx;
        [MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpFilterConfig   fpFilterConfig;
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpGetSubFileMetadata;//not implemented
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpFreeSubFileMetadata;//not implemented
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_fpRefreshFilterKVOOP   fpRefreshFilterKVOOP;
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public del_fpGetXmpInfo fpGetXmpInfo;
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public del_fpGetXmpInfoFile fpGetXmpInfoFile;
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public del_fpFreeXmpInfo fpFreeXmpInfo;
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpFilterVirtualFile;//not implemented
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpIsVirtualFile;//not implemented
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpGetDocInfoVirtualFile;//not implemented
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpOpenVirtualStream;//not implemented
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpCloseVirtualStream;//not implemented
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public   del_void   fpSetExtractionTimeout;//not implemented
	}

    /// @brief Generic void function pointer to represent yet to be implemented or legacy functionality (kvFltInterfaceEx field purposes only)
    ///
    /// Generic void function pointer to represent yet to be implemented or legacy functionality (kvFltInterfaceEx field purposes only)
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void del_void();
    /// fpInit delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr del_fpInit(IntPtr pMemAllocator, IntPtr pDynLink,[ MarshalAs(UnmanagedType.CustomMarshaler,MarshalType="Lorrono.API.Filter.UTF8StringMarshaler")] String keyViewDir ,Charset outputCharSet , UInt32 flags);
    /// fpShutdown delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void del_fpShutdown(HandleRef pContext); 
    /// fpOpenStream delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr del_fpOpenStream(HandleRef pContext , IntPtr pInput);
    /// fpCloseStream delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool del_fpCloseStream(HandleRef pContext , HandleRef pStreamContext);
    /// fpCanFilterFile delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ErrorCode del_fpCanFilterFile(HandleRef pContext , [ MarshalAs(UnmanagedType.CustomMarshaler,MarshalType="Lorrono.API.Filter.UTF8StringMarshaler")] String file);
    /// fpCanFilterStream delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ErrorCode del_fpCanFilterStream(HandleRef pContext , HandleRef pStreamContext);
    /// fpFilterStream delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ErrorCode del_fpFilterStream(HandleRef pContext , HandleRef pStreamContext, [Out]KVFilterOutput pFilterOutput , IntPtr pSummaryInfo);
    /// fpFilterFile delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ErrorCode del_fpFilterFile(HandleRef pContext , [ MarshalAs(UnmanagedType.CustomMarshaler,MarshalType="Lorrono.API.Filter.UTF8StringMarshaler")] String inputFile , [ MarshalAs(UnmanagedType.CustomMarshaler,MarshalType="Lorrono.API.Filter.UTF8StringMarshaler")] String outputFile , IntPtr pSummaryInfo);
    /// fpGetOLESummaryInfo delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ErrorCode del_fpGetOLESummaryInfo(HandleRef pContext , IntPtr pInput, [Out] KVSummaryInfoEx pSummaryInfoEx);
    /// fpGetOLESummaryInfoFile delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ErrorCode del_fpGetOLESummaryInfoFile(HandleRef pContext ,  [ MarshalAs(UnmanagedType.CustomMarshaler,MarshalType="Lorrono.API.Filter.UTF8StringMarshaler")] String file, [Out] KVSummaryInfoEx pSummaryInfoEx);
    /// fpFreeOLESummaryInfo delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool del_fpFreeOLESummaryInfo(HandleRef pContext , KVSummaryInfoEx pSummaryInfo);
    /// fpGetTrgCharSet delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate Charset del_fpGetTrgCharSet(HandleRef pContext);
    /// fpSetTimeout delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool del_fpSetTimeout(HandleRef pContext , long lTimeout);
    /// fpSetSrcCharSet delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool del_fpSetSrcCharSet(HandleRef pContext , Charset eCharSet);
    /// fpSetReplacementChar delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool del_fpSetReplacementChar(HandleRef pContext , sbyte c);
    /// fpGetDocInfoStream delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool del_fpGetDocInfoStream(HandleRef pContext, IntPtr pInput, [Out] DocFormatInfo ADDocInfo);
    /// fpGetDocInfoFile delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool del_fpGetDocInfoFile(HandleRef pContext , [ MarshalAs(UnmanagedType.CustomMarshaler,MarshalType="Lorrono.API.Filter.UTF8StringMarshaler")] String file, [Out] DocFormatInfo ADDocInfo);
    /// fpGetKvErrorCodeEx delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ErrorCode del_fpGetKvErrorCodeEx(HandleRef pContext);
    /// fpFilterConfig delegate
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool del_fpFilterConfig(HandleRef pContext , Int32 nType,Int32 nValue, IntPtr p);
	/// fpRefreshFilterKVOOP delegate
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate ErrorCode del_fpRefreshFilterKVOOP(HandleRef pContext); 
	/// fpGetXmpInfo delegate
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate ErrorCode del_fpGetXmpInfo(HandleRef pContext ,IntPtr pInput, [Out] KVXmpInfo pXmpInfo , UInt32 dwXmpOption); 
	/// fpGetXmpInfoFile delegate
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate ErrorCode del_fpGetXmpInfoFile(HandleRef pContext , [ MarshalAs(UnmanagedType.CustomMarshaler,MarshalType="Lorrono.API.Filter.UTF8StringMarshaler")] String szInputFile, [Out] KVXmpInfo pXmpInfo ,UInt32 dwXmpOption);  
	/// fpFreeXmpInfo delegate
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate bool del_fpFreeXmpInfo(HandleRef pContext , KVXmpInfo pXmpInfo);

	// Instance variables and functions for the  Filter class
	private KVFltInterfaceEx m_KVFltInterfaceEx;
	/// <summary>
	/// A zero handle means no session exists; InitFilterSession and Dispose both test for it.
	/// </summary>
	private HandleRef m_filterCtx;
    private UInt32 m_filterFlags;
	private Charset m_outputCharSet;
	private String m_filterDirectory;
    private String m_inputFile;
	/// <summary>
	/// Keyed by option type, so the last option of each type wins.
	/// </summary>
	private Hashtable m_configOptions;
	private Stream m_inputStream;
	/// <summary>
	/// A zero handle means not opened yet. The context is opened lazily and reused across calls
	/// until the source changes.
	/// </summary>
	private HandleRef m_inputStreamCtx;
	private KVFilterMode m_inputMethod;
	/// <summary>
	/// Used only for FILE input in DoFilterChunk. This class opens and closes it.
	/// </summary>
	private Stream m_inputStreamChunk;
	private HandleRef m_inputStreamChunkCtx;
	private Int32 m_inputStreamChunkKey;
	ExtractSubFileMetaConfig m_metaConfig;
	private IntPtr m_OOPSrcFile_cstr;        // Buffer used to hold a C-string representation of an C# string to be passed down to the C driver

	//New in Stream API: Registration key/mapping for C callback set

	private Int32 m_inStreamKey;
	internal StreamIO m_streamIO;
	/// <summary>
	/// Created lazily by InitExtractAPI.
	/// </summary>
	private Extract m_extractAPI;

	/// @brief Default constructor. 
	///
	/// Default constructor for the Filter class. The object can not be used until the input file and/or stream has been set.
	public Filter() : this(Lorrono.API.Filter.Charset.KVCS_UNKNOWN, 0x10008000u)
{}

	/// @copydoc Filter()
	/// The String version of the constructor.
	/// Only the character encoding matters. 
	public Filter(String outputCharSet,UInt32 filterFlags): this(FilterUtil.GetCharset(outputCharSet),filterFlags) 
	{}

	/// @copydoc Filter()
	/// The enum Charset version of the constructor
	/// Only the character encoding matters.
	public Filter(Charset outputCharSet,UInt32 filterFlags)
	{
		m_filterCtx = new HandleRef(this, IntPtr.Zero);
		// The relative "." is resolved by the native side when the session starts.
		m_filterDirectory  = ".";
		m_configOptions = Hashtable.Synchronized(new Hashtable());
		m_inputFile  = null;
		m_filterFlags = filterFlags;
		m_metaConfig = new ExtractSubFileMetaConfig();
		m_inputMethod= KVFilterMode.UNKNOWN;
		m_OOPSrcFile_cstr = IntPtr.Zero;
        m_outputCharSet = outputCharSet;
		m_inputStreamCtx = new HandleRef(this,IntPtr.Zero);//input stream 
		m_streamIO = new StreamIO(); // Stream IO support 
	}

    /// @brief Shutdown the Filter
    ///
    /// Shutdown the Filter and release the Filter resources
    public void Dispose()
    {
        // Both stream contexts are closed before fpShutdown because fpCloseStream is called with
        // the filter context, which must still be live.
        CloseInputStream(ref m_inputStreamCtx, ref m_inStreamKey);
        CloseInputStream(ref m_inputStreamChunkCtx, ref m_inputStreamChunkKey);
        m_inputStreamChunk?.Close();
        m_inputStreamChunk = null;
        if (m_filterCtx.Handle != IntPtr.Zero)
        {
            m_KVFltInterfaceEx.fpShutdown.Invoke(m_filterCtx);
            // Zeroing the handle lets a later call start a new session through InitFilterSession.
            // It also makes a second Dispose do nothing native. The extract object holds the old
            // context, so a later extract call makes a new one.
            m_filterCtx = new HandleRef(this, IntPtr.Zero);
            m_extractAPI = null;
        }
        if (m_OOPSrcFile_cstr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(m_OOPSrcFile_cstr);
            m_OOPSrcFile_cstr = IntPtr.Zero;
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// .NET Destructor that calls the explicit destructor, as C# apps may
    /// never explicitly call it.
    /// </summary>
    ~Filter()
    {
        Dispose();
    }
	
	/// @brief Shutdown the filter.
	/// @lang cs
	/// @code
	///		// Create new Filter.
	///		Filter filter = new Filter();
	///		
	///		filter.SetInputSource(@"C:\examples\testfile.doc");
	///
	///		// Call the method that performs the filtering.
	///		filter.DoFilter(@"C:\tmp\testfile.doc.html");
	///
	///		// Shutdown the filter. This will also close the input and output files.
	///		filter.ShutdownFilter();
	/// @endcode
	public void ShutdownFilter()
	{
		Dispose();
	}

    /// @brief The actual filter flags sent to internal c/interface
    public UInt32 FilterFlags
    {
        get
		{
            return(m_filterFlags);
		}
       // Read only when a session is created; see InitFilterSession.
       set
		{ m_filterFlags = value;
		}
	}

    /// @brief Keyview directory
    public String FilterDirectory
    {
        get
		{
            return(m_filterDirectory);
		}
		set
		{
			// The value is stored as given, not as the resolved full path.
			FileInfo dir = new FileInfo(value);
			if(Directory.Exists(dir.FullName))
			{
				m_filterDirectory = value;
			}
			else
			{
				throw new FilterException("Filter Error: The input Filter directory - "+value+" does not exist or is not a valid directory.");
			}
		}
	}


	/// @brief Set filter input source from a stream.
	///
	/// Set filter input source from a stream.
	///
	/// @param input
	/// Input stream to be filtered.
	///
	/// This method sets the filter input source from a given input stream.
	/// The input source has to be assigned before it can be filtered 
	/// by DoFilter method. 
	/// If this method is called again after a different input stream has been filtered, 
	/// it will assume that the given input stream is for the new filter session.
	public void SetInputSource(Stream input)
	{
		// Contexts from the previous source are closed so that the new source starts a fresh
		// filtering session.
		CloseInputStream(ref m_inputStreamCtx, ref m_inStreamKey);
		CloseInputStream(ref m_inputStreamChunkCtx, ref m_inputStreamChunkKey);
		m_inputStreamChunk?.Close();
		m_inputStreamChunk = null;
		// The stream is not closed by this class. Null is accepted here, and AssertInput rejects
		// it on the next use.
		m_inputStream = input;
		m_inputFile  = null; 
		m_inputMethod = KVFilterMode.STREAM; // stream output mode
	}

	/// @brief Set filter input source from a file.
	///
	/// Set filter input source from a file.
	///
	/// @param inFile
	/// Full name of file to be filtered.
	///
	/// This method sets the filter input source from a given input file.
	/// The input source has to be assigned before it can be filtered 
	/// by DoFilter method. 
	/// If this method is called again after a different file has been filtered, 
	/// it will assume that the given input file is for the new filter session.
	public void SetInputSource(String inFile)
	{
		CloseInputStream(ref m_inputStreamCtx, ref m_inStreamKey);
		CloseInputStream(ref m_inputStreamChunkCtx, ref m_inputStreamChunkKey);
		m_inputStreamChunk?.Close();
		m_inputStreamChunk = null;
		m_inputStream = null;
		m_inputFile  = null;
		// The mode is FILE even when inFile is null; m_inputFile stays null and AssertInput throws
		// on the next use.
		m_inputMethod = KVFilterMode.FILE; // file output mode
		if (inFile != null)
		{
			// The existence check resolves relative names against the current directory, but the
			// name is stored as given.
			FileInfo fi = new FileInfo(inFile);
			if(File.Exists(fi.FullName))
			{
				m_inputFile  = inFile;
			}
			else
			{
				throw new FilterException("Filter Error: The input file - "+inFile+" does not exist or is not valid.");
			}
		}

	}

	/// @brief Filter an input to a file .
	///
	/// @param outFile
	/// Full name of the filtered output file.
	///
	/// Filter an input using the current input source. 
	/// If the input source has been set to a file name, then the corresponding output will be
	/// filtered to a file, with name specified by the output source file name.
	///
	public void FilterTo(String outFile) 
	{ 
		// The input is checked before a native session is created.
		AssertInput();
		InitFilterSession();
		if ( this.m_inputMethod == KVFilterMode.FILE )
		{
			// File-to-file filtering is done wholly by the native side; stream input is pumped
			// chunk by chunk below.
			FilterInputFile(outFile);
		}
		else if ( this.m_inputMethod == KVFilterMode.STREAM )
		{
			// Filter to outFile....
			FilterInputStream(outFile, null, KVFilterMode.FILE);
		}
	}

	/// @brief Filter an input to a stream .
	///
	/// @param output
	/// Output stream, filtered objects of the input will be streamed to this stream.
	/// @exception DirectoryNotFoundException
	/// if the path is invalid, such as being on an unmapped drive.
	/// @exception IOException
	/// if the input file can not be opened.
	///
	/// Filter an input using the current input source. 
	///
	public void FilterTo(Stream output)
	{
		AssertInput();
		InitFilterSession();
		if ( this.m_inputMethod == KVFilterMode.FILE )
		{
			// Open the input file
			FileStream infs = null;
			// SetInputSource(infs) switches to STREAM mode and clears m_inputFile, so the file
			// name is saved here and restored in the finally block.
			String previnFile  = m_inputFile;
			try
			{
				infs =  new FileStream(m_inputFile, FileMode.Open,  FileAccess.Read);
				SetInputSource(infs);
				FilterInputStream(null, output, KVFilterMode.STREAM);
			}
			finally
			{
				// Restoring the file source first closes the native stream context opened on infs
				// before infs itself is closed below.
				SetInputSource(previnFile);
				if (infs != null)
					infs.Close();
			}
		}
		else if ( this.m_inputMethod == KVFilterMode.STREAM )
		{
			// Filter to outFile....
			FilterInputStream(null, output, KVFilterMode.STREAM);			
		}
	}

	/// @brief Filter the input source and return the next chunk of output.
	///
	/// @return
	/// The next chunk of filtered output, or null when the input has been completely filtered.
	///
	public byte[] DoFilterChunk() 
	{ 
		// Callers loop until null is returned.
		AssertInput();
		InitFilterSession();
		byte[] pfilterOutput=null;
		if (m_inputMethod == KVFilterMode.FILE)
		{
			try
			{
				// The first call opens the file and a native context; later calls reuse both, so
				// each call continues where the last one stopped.
				if (this.m_inputStreamChunkCtx.Handle == IntPtr.Zero)
				{
					m_inputStreamChunk = new FileStream(m_inputFile, FileMode.Open, FileAccess.Read ); 
					OpenInputStream(m_inputStreamChunk, ref m_inputStreamChunkCtx, ref m_inputStreamChunkKey);
				}
				pfilterOutput = FilterInputToChunk(m_inputStreamChunkCtx);
			}
			finally
			{
				// pfilterOutput is still null both at the end of output and when filtering throws.
				// In either case the chunk context and file are released, so the next call starts
				// again from the beginning of the file.
				if ( pfilterOutput == null )
				{
					CloseInputStream(ref m_inputStreamChunkCtx, ref m_inputStreamChunkKey);
					m_inputStreamChunk?.Close();
					m_inputStreamChunk = null;
				}
			}
		}
		else if ( this.m_inputMethod == KVFilterMode.STREAM )
		{
			// Unlike FILE mode, the stream context is not closed when output ends. It stays open
			// until SetInputSource or Dispose and is shared with FilterTo and CanFilterEx.
			if (this.m_inputStreamCtx.Handle == IntPtr.Zero)
			{
				OpenInputStream(m_inputStream, ref m_inputStreamCtx, ref m_inStreamKey);
			}
			pfilterOutput = FilterInputToChunk(m_inputStreamCtx);
		}
		return pfilterOutput;
	}

	/// @brief Filter an input to an output file .
	///
	/// @param inFile
	/// Full name of an input file.
	/// @param outFile
	/// Full name of an output file.
	///
	/// This method will override the input source with input file name in the methods parameters.
	///
	public void DoFilter(String inFile, String outFile) 
	{ 
		// The new source stays set after the call.
		SetInputSource(inFile);
		FilterTo(outFile);
	}

	/// @brief Filter an input file to an output stream.
	///
	/// @param inFile
	/// Full name of an input file.
	/// @param outputData
	/// The filtered output for the input file.
	///
	/// This method will override the input source with input file name in the methods parameters.
	///
	public void DoFilter(String inFile, Stream outputData)
	{ 
		SetInputSource(inFile);
		FilterTo(outputData);
	}

	/// @brief Filter an input stream to an output file.
	///
	/// @param inputData
	/// An input data stream. i.e could be a string data stream.
	/// @param outFile
	/// Full name of an output file.
	///
	/// This method will override the input source with input stream in the method's parameters.
	///
	public void DoFilter(Stream inputData, String outFile) 
	{ 
		SetInputSource(inputData);
		FilterTo(outFile);
	}

	/// @brief Filter the given input and output steams directly.
	///
	/// @param inputData
	/// Input data stream to be filtered, i.e could be a string data stream.
	/// @param outputData
	/// The real filtered ouput data of the input.
	///
	/// This method will override the input source with input stream in the method's parameters.
	///
	public void DoFilter(Stream inputData, Stream outputData) 
	{ 
		SetInputSource(inputData); 
		FilterTo(outputData);
	}

	/// @brief Check if the input source can be filtered. Returns true if it can be filtered else returns false.
	///
	/// @return
	/// Returns true if the input source can be filtered else returns false.
	///
	/// @see
	/// #CanFilterEx method.
	public bool CanFilter() 
	{ 
		return(CanFilterEx()== ErrorCode.KVERR_Success);
	}

	/// @brief Check if the input source can be filtered.
	///
	/// @return
	/// Returns ErrorCode.KVERR_Success if the input source can be filtered.
	///
	/// @see
	///ErrorCode
	public ErrorCode CanFilterEx() 
	{
		AssertInput();
		InitFilterSession();
		// KVERR_General is returned only if neither mode matches.
		ErrorCode ret_val = ErrorCode.KVERR_General;
		if ( this.m_inputMethod == KVFilterMode.FILE)
		{
			ret_val = m_KVFltInterfaceEx.fpCanFilterFile.Invoke(m_filterCtx,m_inputFile);
		}
		else if ( this.m_inputMethod == KVFilterMode.STREAM )
		{
			// The context opened here is left open, so a following FilterTo or DoFilterChunk
			// reuses it rather than opening a fresh one.
			if (this.m_inputStreamCtx.Handle == IntPtr.Zero)
			{
				OpenInputStream(m_inputStream, ref m_inputStreamCtx, ref m_inStreamKey);
			}
			ret_val = m_KVFltInterfaceEx.fpCanFilterStream.Invoke(m_filterCtx,m_inputStreamCtx);
		}
		return ret_val;
	}

	/// @brief Check if the input file can be filtered. Returns true if it can be filtered else returns false.
	///
	/// @return
	/// Returns true if the input source can be filtered else returns false.
	///
	public bool CanFilter(String inFile)
	{
		SetInputSource(inFile);
		return(CanFilter());
	}

	/// Check if the input file can be filtered.
	///
	/// @return
	/// Returns ErrorCode.KVERR_Success if the input source can be filtered.
	///
	/// @see
	///ErrorCode
	public ErrorCode CanFilterEx(String inFile)
	{
		SetInputSource(inFile);
		return(CanFilterEx());
	}

	/// @brief Check if the input stream can be filtered. Returns true if it can be filtered else returns false.
	///
	/// @return
	/// Returns true if the input source can be filtered else returns false.
	///
	public bool CanFilter(Stream inputData)
	{
		SetInputSource(inputData);
		return(CanFilter());
	}

	/// @brief Check if the input stream can be filtered.
	///
	/// @return
	/// Returns ErrorCode.KVERR_Success if the input source can be filtered.
	public ErrorCode CanFilterEx(Stream inputData)
	{
		SetInputSource(inputData);
		return(CanFilterEx());
	}

	/// @brief Get detailed document format information of the input source.
	///
	/// @return
	/// Detailed document format information, in DocFormatInfo/KVDocInfo, format of the input source.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// DocFormatInfo,ErrorCode/KVErrorCode
	public DocFormatInfo GetDocFormatInfo() 
	{ 
		AssertInput();
		InitFilterSession();
		DocFormatInfo stADDocInfo=new DocFormatInfo();
		bool bRc=false;
		if ( this.m_inputMethod == KVFilterMode.FILE)
		{
			bRc = m_KVFltInterfaceEx.fpGetDocInfoFile.Invoke(m_filterCtx, m_inputFile, stADDocInfo);
		}
		else if ( this.m_inputMethod == KVFilterMode.STREAM )
		{
			IntPtr inputStream = IntPtr.Zero;
			KVInputStream inputStreamAD = null;
			try
			{
				inputStreamAD = m_streamIO.KVInputStreamCreate(this.m_inputStream);
				inputStream = Marshal.AllocHGlobal(Marshal.SizeOf(inputStreamAD));
				// The stream variants use a throwaway wrapper instead of m_inputStreamCtx; it is
				// freed in the finally block.
				Marshal.StructureToPtr(inputStreamAD, inputStream, fDeleteOld);
				bRc = m_KVFltInterfaceEx.fpGetDocInfoStream.Invoke(m_filterCtx, inputStream, stADDocInfo);
			}
			finally
			{
				if (inputStream != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(inputStream);
				}
				if (inputStreamAD != null)
				{
					m_streamIO.KVInputStreamFree(inputStreamAD);
				}
			}
		}
		// A failure that reports AutoDetNoFormat is not an error; the info is returned with that
		// class. AutoDetFail maps to KVERR_AutoDetFail and any other failure maps to
		// KVERR_General.
		if (!bRc)
		{
			if (stADDocInfo.DocumentClassEN != DocClass.AutoDetNoFormat)
			{
				ErrorCode pEC = ErrorCode.KVERR_General;
				if (stADDocInfo.DocumentClassEN== DocClass.AutoDetFail)
				{
					pEC = ErrorCode.KVERR_AutoDetFail;
				}
				if ( this.m_inputMethod == KVFilterMode.FILE)
				{
					throw new FilterException("GetDocFormatInfo Error:  fpGetDocInfoFile failed.",pEC);
				}
				else if ( this.m_inputMethod == KVFilterMode.STREAM )
				{
					throw new FilterException("GetDocFormatInfo Error:  fpGetDocInfoStream failed.", pEC);
				}
			}
		}
		return stADDocInfo;
	}

	/// @brief Get detailed document format information of the input source file.
	///
	/// @return
	/// Detailed document format information, in DocFormatInfo/KVDocInfo, format of the input source file.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// DocFormatInfo, ErrorCode/KVErrorCode
	public DocFormatInfo GetDocFormatInfo(String inFile)
	{
		this.SetInputSource(inFile);
		return(this.GetDocFormatInfo());
	}

	/// @brief Get detailed document format information of the input source stream.
	///
	/// @return
	/// Detailed document format information, in DocFormatInfo/KVDocInfo, format of the input source stream.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// DocFormatInfo, ErrorCode/KVErrorCode
	public DocFormatInfo GetDocFormatInfo(Stream inputData)
	{
		this.SetInputSource(inputData);
		return(GetDocFormatInfo());
	}

	/// @brief Get OLE summary information of the input source.
	///
	/// @return
	/// OLE summary information, SummaryInfoElement list, of the input source.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public List<SummaryInfoElement> GetSummaryInfo() 
	{ 
		AssertInput();
		InitFilterSession();
		ErrorCode rc = ErrorCode.KVERR_General;
		KVSummaryInfoEx stSummaryInfo = new KVSummaryInfoEx();
		if ( this.m_inputMethod == KVFilterMode.FILE)
		{
			rc = m_KVFltInterfaceEx.fpGetOLESummaryInfoFile.Invoke(m_filterCtx ,m_inputFile, stSummaryInfo);
		}
		else if ( this.m_inputMethod == KVFilterMode.STREAM )
		{
			IntPtr inputStream = IntPtr.Zero;
			KVInputStream inputStreamAD = null;
			try
			{
				inputStreamAD = m_streamIO.KVInputStreamCreate(this.m_inputStream);
				inputStream = Marshal.AllocHGlobal(Marshal.SizeOf(inputStreamAD));
				Marshal.StructureToPtr(inputStreamAD, inputStream, fDeleteOld);
				rc = m_KVFltInterfaceEx.fpGetOLESummaryInfo.Invoke(m_filterCtx, inputStream, stSummaryInfo);
			}
			finally
			{
				if (inputStream != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(inputStream);
				}
				if (inputStreamAD != null)
				{
					m_streamIO.KVInputStreamFree(inputStreamAD);
				}
			}
		}
		// The native block is freed here because the exception below leaves before the finally
		// further down is reached.
		if (rc != ErrorCode.KVERR_Success)
		{
			m_KVFltInterfaceEx.fpFreeOLESummaryInfo.Invoke(m_filterCtx, stSummaryInfo);
			rc = (ErrorCode) HandleKVErrorCode ((int) rc);
			if ( this.m_inputMethod == KVFilterMode.FILE)
			{
				throw new FilterException("GetSummaryInfo Error: Error Number is " + (int) rc + ". Error Detail: fpGetOLESummaryInfoFile failed. " + rc, rc);
			}
			else if ( this.m_inputMethod == KVFilterMode.STREAM )
			{
				throw new FilterException("GetSummaryInfo Error: Error Number is " + (int) rc + ". Error Detail: fpGetOLESummaryInfo failed. " + rc, rc);
			}
		}

		List<SummaryInfoElement> oleSummaryInfoArray = new List<SummaryInfoElement>();
		// Encoded once, before the loop, because every string element shares the session's target
		// charset.
		Encoding  targetEN = FilterUtil.KeyviewToDotNetEncoding(this.TargetCharSetEN, false);//Can't be littleendian on a null-terminated output
		try
		{
			for(int i=0; i<stSummaryInfo.nElem; i++)
			{
				KVSumInfoElemEx elem= new KVSumInfoElemEx();
				// Element i sits at pElem plus i times the marshalled size; with a 24-byte
				// element, element 3 starts at offset 72.
				IntPtr current = new System.IntPtr(stSummaryInfo.pElem.ToInt64() + i*Marshal.SizeOf(elem));
				elem = (KVSumInfoElemEx)Marshal.PtrToStructure(current, typeof(KVSumInfoElemEx));
				// Invalid elements are skipped, so list positions can differ from native element
				// indexes.
				if(elem.isValid == 0)
					continue;
				SummaryInfoElement  stSummaryInfoElement= new SummaryInfoElement();
				stSummaryInfoElement.IsValid = (elem.isValid != 0);
				stSummaryInfoElement.SumInfoType = (int)elem.type;
				stSummaryInfoElement.ElementName = elem.pcType;
				switch (elem.type)
				{
					// Wide target charsets are read as two-byte units up to a 0x00 0x00 pair;
					// other charsets are read byte by byte up to a zero byte. The terminator is
					// never copied.
					case SummaryInfoType.KV_String://SVTP_WSTRING 
						{
							MemoryStream data = new MemoryStream(32);
							if (TargetCharSetEN == Charset.KVCS_UNICODE || TargetCharSetEN == Charset.KVCS_UTF16) 
							{
								// marshal as two byte strings, no endian swapping performed
								byte bu = Marshal.ReadByte(elem.data);
								byte bl = Marshal.ReadByte(elem.data, 1);
								// Bytes are copied without swapping. For example, 41 00 42 00 00
								// 00 gives a DataByteArray of 41 00 42 00.
								for(int j=2; bu !=0 || bl != 0; j+=2)
								{
									data.WriteByte(bu);
									data.WriteByte(bl);
									bu = Marshal.ReadByte(elem.data, j); 
									bl = Marshal.ReadByte(elem.data, j+1);
								}
								stSummaryInfoElement.DataByteArray = data.ToArray();
								// When no .NET encoding matches, only DataByteArray is filled and
								// Data stays unset.
								if (targetEN != null)
								{
									stSummaryInfoElement.Data = targetEN.GetString(stSummaryInfoElement.DataByteArray);
								}
							}
							else
							{
								byte b = Marshal.ReadByte(elem.data);
								for(int j=1; b != 0; j++)
								{
									data.WriteByte(b); 
									b = Marshal.ReadByte(elem.data, j);
								}
								stSummaryInfoElement.DataByteArray = data.ToArray();
								if (targetEN != null)
								{
									stSummaryInfoElement.Data = targetEN.GetString(stSummaryInfoElement.DataByteArray);
								}
							}
						}
						break;
					case SummaryInfoType.KV_Int4:		//SVTP_I4 
						{
							// For this type the value is held in the data field itself, not behind
							// it, and it is cut to 32 bits.
							Int64 i64Data = (Int64)elem.data;
							stSummaryInfoElement.Data = Convert.ToString((int)i64Data);
							stSummaryInfoElement.DataByteArray = System.Text.ASCIIEncoding.ASCII.GetBytes(stSummaryInfoElement.Data);
						}
						break; 
					case SummaryInfoType.KV_DateTime:	//SVTP_FILETIME
						{
							Int64 fd = Marshal.ReadInt64(elem.data);
							stSummaryInfoElement.DataByteArray =BitConverter.GetBytes( fd);
							// The element at loop index 9 is reported as a duration rather than a
							// date. The index counts native elements, including the invalid ones
							// skipped above. FILETIME ticks are 100 ns, so 600,000,000 ticks is
							// one minute; for example 1,800,000,000,000 ticks gives "3000
							// Minutes". Integer division drops any remainder.
							if(i == 9)
							{
								fd = fd / 600000000;
								stSummaryInfoElement.Data = fd.ToString() + " Minutes";
							}
							else
							{
								DateTime dt = DateTime.FromFileTime(fd);
								// The en-US culture is fixed so the text does not change with the
								// thread culture. FromFileTime converts to local time.
								stSummaryInfoElement.Data = dt.ToString("ddd MMM dd HH:mm:ss yyyy",CultureInfo.CreateSpecificCulture("en-US"));
							}
						}
						break;
					case SummaryInfoType.KV_ClipBoard: //SVTP_BLOB
						{
							stSummaryInfoElement.Data = "";
						}
						break;
					case SummaryInfoType.KV_Bool:	//SVTP_BOOL 
						{
							// The boolean is also held in the data field itself; any non-zero
							// value gives "1".
							bool boolean = (elem.data != IntPtr.Zero);
							stSummaryInfoElement.Data = (boolean ? "1":"0");
						}
						break;
					case SummaryInfoType.KV_Unicode://SVTP_STRING 
						{
							// This type is always read as two-byte units ending in a zero pair,
							// whatever the target charset.
							MemoryStream data = new MemoryStream(32);
							byte bu = Marshal.ReadByte(elem.data);
							byte bl = Marshal.ReadByte(elem.data, 1);
							for(int j=2; bu != 0 || bl != 0; j += 2)
							{
								data.WriteByte(bu);
								data.WriteByte(bl);
								bu = Marshal.ReadByte(elem.data, j);
								bl = Marshal.ReadByte(elem.data, j+1);
							}
							stSummaryInfoElement.DataByteArray = data.ToArray();
							if (targetEN != null)
							{
								stSummaryInfoElement.Data = targetEN.GetString(stSummaryInfoElement.DataByteArray);
							}
						}
						break;
					case SummaryInfoType.KV_IEEE8:	//SVTP_UI4
						{
						// Read as 64 bits through the pointer; the text is the full 64-bit value.
						Int64 fd = Marshal.ReadInt64(elem.data);
						stSummaryInfoElement.DataByteArray =BitConverter.GetBytes( fd);
						stSummaryInfoElement.Data = fd.ToString();
						}
						break;

					case SummaryInfoType.KV_Other:	//SVTP_CLSID
						{
							stSummaryInfoElement.Data = "";
						}
						break;
				}
				oleSummaryInfoArray.Add(stSummaryInfoElement);
			}
		}
		catch (Exception e)
		{
			// A failure while decoding is thrown as a FilterException; the native block is still
			// freed below.
			throw new FilterException("GetSummaryInfo Error: " + e.Message);
		}
		finally
		{
			// Frees the native summary block on every path that gets this far, after all data has
			// been copied into managed arrays.
			m_KVFltInterfaceEx.fpFreeOLESummaryInfo.Invoke(m_filterCtx, stSummaryInfo);
		}
		return oleSummaryInfoArray; 
	}

	/// @brief Get OLE summary information of the input file.
	///
	/// @param
	/// inFile - input file.
	/// @return
	/// OLE summary information, SummaryInfoElement list, of the input source.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public List<SummaryInfoElement> GetSummaryInfo(String inFile)
	{
		this.SetInputSource(inFile);
		return(GetSummaryInfo());
	}

	/// @brief Get OLE summary information of the input stream.
	///
	/// @return
	/// OLE summary information, SummaryInfoElement list, of the input source.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public List<SummaryInfoElement> GetSummaryInfo(Stream inputData)
	{
		this.SetInputSource(inputData);
		return(GetSummaryInfo());
	}

	/// @brief Get XMP info of the input source.
	///
	/// @return
	/// XMP info, XMPInfo, of the input source.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public  XMPInfo GetXMPInfo()
	{
		
		AssertInput();
		InitFilterSession();
		ErrorCode rc = ErrorCode.KVERR_General;
		KVXmpInfo pXmpInfo = new KVXmpInfo();

		if ( this.m_inputMethod == KVFilterMode.FILE)
		{
			rc = m_KVFltInterfaceEx.fpGetXmpInfoFile.Invoke(m_filterCtx, m_inputFile, pXmpInfo, 1);
		}
		else if ( this.m_inputMethod == KVFilterMode.STREAM )
		{
			IntPtr inputStream = IntPtr.Zero;
			KVInputStream inputStreamAD = null;
			try
			{
				inputStreamAD = m_streamIO.KVInputStreamCreate(this.m_inputStream);
				inputStream = Marshal.AllocHGlobal(Marshal.SizeOf(inputStreamAD));
				Marshal.StructureToPtr(inputStreamAD, inputStream, fDeleteOld);
				rc = m_KVFltInterfaceEx.fpGetXmpInfo.Invoke(m_filterCtx, inputStream, pXmpInfo, 1);
			}
			finally
			{
				if (inputStream != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(inputStream);
				}
				if (inputStreamAD != null)
				{
					m_streamIO.KVInputStreamFree(inputStreamAD);
				}
			}
		}
		if (rc != ErrorCode.KVERR_Success)
		{
			// Freed before throwing, for the same reason as in GetSummaryInfo.
			m_KVFltInterfaceEx.fpFreeXmpInfo.Invoke(m_filterCtx, pXmpInfo);
			rc = (ErrorCode) HandleKVErrorCode ((int) rc);
			if ( this.m_inputMethod == KVFilterMode.FILE)
			{
				throw new FilterException("GetXMPInfo Error: Error Number is " + (int) rc + ". Error Detail: fpGetXmpInfoFile failed. " + rc, rc);
			}
			else if ( this.m_inputMethod == KVFilterMode.STREAM )
			{
				throw new FilterException("GetXMPInfo Error: Error Number is " + (int) rc + ". Error Detail: fpGetXmpInfo failed. " + rc, rc);
			}
		}
		XMPInfo xmpInfo = null;

		try{
			// One encoding serves the packet and every element.
			Encoding encoding = FilterUtil.KeyviewToDotNetEncoding(pXmpInfo.encoding, !pXmpInfo.bIsLittleEndian);
			byte[] xpacket = null;
			// An empty packet leaves xpacket null rather than a zero-length array.
			if (pXmpInfo.usXpacketData.cbSize > 0){
				xpacket = new byte [pXmpInfo.usXpacketData.cbSize];
				Marshal.Copy(pXmpInfo.usXpacketData.pcString, xpacket, 0, pXmpInfo.usXpacketData.cbSize);
			}
			xmpInfo = new XMPInfo(pXmpInfo.bIsLittleEndian, pXmpInfo.encoding, encoding, xpacket);

			for(long i=0; i<pXmpInfo.nNoOfElements ;i++)
			{
				KVXmpInfoElem xmpInfoElem = new KVXmpInfoElem();
				IntPtr current = new System.IntPtr(pXmpInfo.pXmpInfoElems.ToInt64() + i*Marshal.SizeOf(xmpInfoElem));
				xmpInfoElem = (KVXmpInfoElem)Marshal.PtrToStructure(current, typeof(KVXmpInfoElem));

				// Both values are copied by their byte counts, not read up to a terminator.
				byte[] xPath = new byte [xmpInfoElem.usXPathToElement.cbSize];
				byte[] valueBytes = new byte [xmpInfoElem.usValue.cbSize];
				Marshal.Copy(xmpInfoElem.usXPathToElement.pcString, xPath, 0, xmpInfoElem.usXPathToElement.cbSize);
				Marshal.Copy(xmpInfoElem.usValue.pcString, valueBytes, 0, xmpInfoElem.usValue.cbSize);
					
				XMPInfoElement xmpInfoElement = new XMPInfoElement(xPath, valueBytes, encoding);
				xmpInfo.AddXMPInfoElement(xmpInfoElement);
			}
		}
		finally
		{
			// All path and value bytes have been copied by now, so the native block can be
			// released.
			m_KVFltInterfaceEx.fpFreeXmpInfo.Invoke(m_filterCtx, pXmpInfo);
		}
		return xmpInfo;
	}

	/// @brief Get XMP information of the input source file.
	///
	/// @return
	/// XMP information, XMPInfo, of the input source.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public XMPInfo GetXMPInfo(String inFile)
	{
		this.SetInputSource(inFile);
		return(GetXMPInfo());
	}

	/// @brief Get XMP information of the input source stream.
	///
	/// @return
	/// XMP information, XMPInfo, of the input source.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public XMPInfo GetXMPInfo(Stream inputData)
	{
		this.SetInputSource(inputData);
		return(GetXMPInfo());
	}

	/// @brief Set PDF logical order.
	///
	/// @param
	/// order - PDF order flag (0 to 3).
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public Int32 PDFLogicalOrder { 
		set 
		{ 
			// The range is checked before the session starts, so an invalid value never creates
			// one.
			if ((value != 0) && (value != 1) && (value != 2) && (value != 3))
			{
				throw new FilterException("PDFLogicalOrder Error: Invalid order flag.");
			}
			// Option setters start the session, so they may be called before an input source is
			// set. Doing so fixes the directory, flags and charset for that session.
			InitFilterSession();
			if (m_filterCtx.Handle != IntPtr.Zero){
				bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_LOGICALPDF , value, IntPtr.Zero);
				if(!bRC)
					throw new FilterException("Failed to set flag KVFLT_LOGICALPDF.");
			}
		}
	}

	/// @brief Skip embedded font.
	///
	/// @param
	/// skip - True to skip, and false not to skip. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool SkipEmbeddedFont {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					// Flags are sent as 1 or 0 in nValue with no pointer; all the boolean setters
					// below do the same.
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_SKIPEMBEDDEDFONT , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_SKIPEMBEDDEDFONT.");
				}
		}
	}

	/// @brief Set flag to include document revision marks.
	///
	/// @param
	/// showTxt - True to include revision marks, or false not to include. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// IncludeRevisionMark, ExcludeRevisionMark, ErrorCode/KVErrorCode
	public bool ShowDeletedText {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_INCLREVISIONMARK , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_INCLREVISIONMARK.");
				}
		}
	}

	/// @brief Include document revision marks.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// #ExcludeRevisionMark, ErrorCode/KVErrorCode
	public void IncludeRevisionMark()
	{	ShowDeletedText = true;	}

	/// @brief No embedded object.
	///
	/// @param
	/// excludeObj - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool NoEmbeddedObject {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_NOEMBEDDEDOBJECT , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_NOEMBEDDEDOBJECT.");
				}
		}
	}

	/// @brief No comments.
	///
	/// @param
	/// excludeComments - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool NoComments {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_NOCOMMENTS , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_NOCOMMENTS.");
				}
		}
	}

	/// @brief Show hidden text.
	///
	/// @param
	/// showHiddenText - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool ShowHiddenText {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_SHOWHIDDENTEXT , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_SHOWHIDDENTEXT.");
				}
		}
	}

	/// @brief Show date field code.
	///
	/// @param
	/// showDateFieldCode - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool ShowDateFieldCode {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_SHOWDATEFIELDCODE , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_SHOWDATEFIELDCODE.");
				}
		}
	}

	/// @brief Show file name field code.
	///
	/// @param
	/// showFileNameFieldCode - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool ShowFileNameFieldCode {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_SHOWFILENAMEFIELDCODE , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_SHOWFILENAMEFIELDCODE.");
				}
		}
	}

	/// @brief Keep soft-hyphen.
	///
	/// @param
	/// keepSoftHyphen - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool KeepSoftHyphen {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_KEEPSOFTHYPHEN , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_KEEPSOFTHYPHEN.");
				}
		}
	}

	/// @brief Get tagged content.
	///
	/// @param
	/// tagContent - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool GetTaggedContent {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC= m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_EXPORTTAGGEDCONTENT , value? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_EXPORTTAGGEDCONTENT.");
				}
		}
	}

	/// @brief Get all metadata.
	///
	/// @param
	/// getAll - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool GetAllMetadata {
		set 
		{ 
				InitFilterSession();
				if (m_filterCtx.Handle != IntPtr.Zero){
					bool bRC = m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_EXPORTALLMETADATA  , value ? 1 : 0, IntPtr.Zero);
					if(!bRC)
						throw new FilterException("Failed to set flag KVFLT_EXPORTALLMETADATA.");
				}
		}
	}

	/// @brief Filter Logical Order.
	///
	/// @param
	/// logical - True, and false. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public bool FilterLogicalOrder {
		set 
		{ 
			InitFilterSession();
			if (m_filterCtx.Handle != IntPtr.Zero){
				bool bRC = m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_FILTERLOGICALORDER, value ? 1 : 0, IntPtr.Zero);
				if(!bRC)
					throw new FilterException("Failed to set flag KVFLT_FILTERLOGICALORDER.");
			}
		}
	}

	/// @brief Exclude document revision marks.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// #IncludeRevisionMark, ErrorCode/KVErrorCode
	public void ExcludeRevisionMark()
	{	ShowDeletedText = false;	}

	/// @brief Path to source document.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public String OOPSrcFile 
	{ 
		set 
		{
			InitFilterSession();
			if (m_filterCtx.Handle != IntPtr.Zero)
			{
				// The previous buffer is released only when a new path replaces it.
				if (m_OOPSrcFile_cstr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(m_OOPSrcFile_cstr);
					m_OOPSrcFile_cstr = IntPtr.Zero;
				}
				byte[] strbuf = System.Text.Encoding.UTF8.GetBytes(value);
				// UTF-8 bytes plus one zero byte; "a.doc" needs 6 bytes.
				m_OOPSrcFile_cstr = Marshal.AllocHGlobal(strbuf.Length+1);
				Marshal.Copy(strbuf, 0, m_OOPSrcFile_cstr, strbuf.Length);
				Marshal.WriteByte(m_OOPSrcFile_cstr, strbuf.Length, 0);
				// This buffer is kept until it is replaced or Dispose runs, so the pointer stays
				// valid for the rest of the session.
				bool bRc = m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_SETOOPSRCFILE, 0, m_OOPSrcFile_cstr);
				if(!bRc)
					throw new FilterException("Failed to set flag KVFLT_SETOOPSRCFILE.");
			}
		}
	}

	/// @brief The property to set temp directory to be used internally.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public String TempDirectory 
	{ 
		set 
		{
			InitFilterSession();
			IntPtr tempDirectory= IntPtr.Zero;
			if (m_filterCtx.Handle != IntPtr.Zero)
			{
				try
				{
					byte[] strbuf = System.Text.Encoding.UTF8.GetBytes(value);
					// Unlike OOPSrcFile, this buffer is freed right after the call.
					tempDirectory= Marshal.AllocHGlobal(strbuf.Length+1);
					Marshal.Copy(strbuf, 0, tempDirectory, strbuf.Length);
					Marshal.WriteByte(tempDirectory, strbuf.Length, 0);
					bool bRc = m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_SETTEMPDIRECTORY, 0, tempDirectory);
					if(!bRc)
						throw new FilterException("Failed to set flag KVFLT_SETTEMPDIRECTORY.");
				}
				finally
				{
					if (tempDirectory != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(tempDirectory);
					}
				}
			}
		}
	}

	/// @brief Set XML config file.
	///
	/// @param
	/// xmlConfigFileName - XML config file name. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public String XMLConfigInfo
	{
		set 
		{
			InitFilterSession();
			String xmlConfigFileName;
			// The path is made absolute because GetPrivateProfileString looks in the Windows
			// directory for a bare file name.
			if(File.Exists(value))
			{
				xmlConfigFileName= Path.GetFullPath(value);
			}
			else
			{
				throw new FilterException("XMLConfigInfo Error: XML config ini file not found.");
			}
			List<XMLConfigInfo> xmlConfigInfoArray= new List<XMLConfigInfo>();
			// Reads sections config0 to config99 in order and stops at the first missing one.
			for(int n=0; n<100; n++)
			{
				XMLConfigInfo xmlconfig = this.GetKVXMLConfigInfo (xmlConfigFileName, n);
				if (xmlconfig != null) { 
					xmlConfigInfoArray.Add (xmlconfig);
				}
				else {
					break; //No further config sections
				}
			}
			// The second scan always starts at config100, so sections from 100 up are still read
			// after a gap below 100.
			for(int n=100; n<=int.MaxValue; n++)
			{
				XMLConfigInfo xmlconfig = this.GetKVXMLConfigInfo (xmlConfigFileName, n);
				if (xmlconfig !=  null) {
					xmlConfigInfoArray.Add (xmlconfig);
				}
				else {
					break; //No further config sections
				}
			}
			if (m_filterCtx.Handle != IntPtr.Zero)
			{
				foreach (XMLConfigInfo xmlConfigInfo in xmlConfigInfoArray) {
					IntPtr pXMLConfigInfo= IntPtr.Zero;
					try
					{
						pXMLConfigInfo = Marshal.AllocHGlobal(Marshal.SizeOf(xmlConfigInfo));
						Marshal.StructureToPtr(xmlConfigInfo, pXMLConfigInfo, fDeleteOld);
						// Each section is sent separately. A failure throws and skips the rest,
						// but earlier sections stay applied.
						bool bRc = m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_SETXMLCONFIGINFO, 0, pXMLConfigInfo);
						if(!bRc)
							throw new FilterException("Failed to set flag KVFLT_SETXMLCONFIGINFO.");
					}
					finally
					{
						if (pXMLConfigInfo != IntPtr.Zero)
						{
							// DestroyStructure frees the strings marshalled into the block before
							// the block itself is released.
							Marshal.DestroyStructure(pXMLConfigInfo, typeof(XMLConfigInfo));
							Marshal.FreeHGlobal(pXMLConfigInfo);
						}
					}
				}
			}
		}
	}

	/// @brief File (source document) password.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public String Password 
	{ 
		set 
		{
			InitFilterSession();
			if (m_filterCtx.Handle != IntPtr.Zero)
			{
				IntPtr password = IntPtr.Zero;
				try
				{
					if (value == null)
					{
						// A null password is sent as a zero pointer with length 0.
						bool  bRc = m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, KVFLT_SETSRCPASSWORD, 0, IntPtr.Zero);
						if(!bRc)
							throw new FilterException("Failed to set flag KVFLT_SETSRCPASSWORD.");
					}
					else
					{
						byte[] strbuf = System.Text.Encoding.UTF8.GetBytes(value);
						int u8len;
						// Truncation counts UTF-8 bytes. A 300-byte password is sent as 255 bytes
						// plus a terminator, with nValue 256.
						if (strbuf.Length > 255)
						{
							u8len= 255;
						}
						else
						{
							u8len = strbuf.Length;
						}
						password= Marshal.AllocHGlobal(u8len+1);
						Marshal.Copy(strbuf, 0, password, u8len);
						Marshal.WriteByte(password, u8len, 0);
						bool bRc = m_KVFltInterfaceEx.fpFilterConfig.Invoke(m_filterCtx, 
							KVFLT_SETSRCPASSWORD,
							u8len+1, password);
						if(!bRc)
							throw new FilterException("Failed to set flag KVFLT_SETSRCPASSWORD.");
					}
				}
				finally
				{
					if (password != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(password);
					}
				}
			}
		}
	}

	/// @brief Set filter configuration.
	///
	/// @param
	/// config - configuration option (OOP source file, temp directory or XML config file). 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public void SetConfigOption(ConfigOption config) 
	{
		// Only the three string-valued options are accepted here.
		if ((config.ConfigOptionType != KVFLT_SETOOPSRCFILE) &&
			(config.ConfigOptionType != KVFLT_SETTEMPDIRECTORY) &&
			(config.ConfigOptionType != KVFLT_SETXMLCONFIGINFO))
		{
			throw new FilterException("SetConfigOption Error: Invalid option type.");
		}
		// Stored before it is applied, so GetConfigOption returns it even if applying it throws.
		m_configOptions[config.ConfigOptionType]=config;
		switch(config.ConfigOptionType)
		{
			case KVFLT_SETOOPSRCFILE:
				// ConfigOptionData must be a String for all three option types.
				OOPSrcFile = (String) config.ConfigOptionData;
				break;
			case KVFLT_SETTEMPDIRECTORY:
				TempDirectory = (String) config.ConfigOptionData;
				break;
			case KVFLT_SETXMLCONFIGINFO:
				this.XMLConfigInfo = (String) config.ConfigOptionData;
				break;
		}
	}

	/// @brief Set filter configurations using an array of ConfigOption.
	///
	/// @param
	/// configs - array of ConfigOption. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public void SetConfigOption(ConfigOption[] configs)
	{
		// Options are applied in order; a failure stops the rest and leaves earlier ones applied.
		for (int i=0; i<configs.Length; i++)
		{
			SetConfigOption(configs[i]);
		}
	}

	/// @brief Get filter configuration.
	///
	/// @param
	/// type - ConfigOption type. 
	///
	/// @return
	/// The ConfigOption last set for the type, or null.
	public ConfigOption GetConfigOption(int type)
	{
		// A type never set returns null.
		return (ConfigOption) m_configOptions[type];
	}

	/// @brief The property to set the source character set by name.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public String SourceCharSet
	{
		set 
		{ 
			// A null name is ignored and nothing is sent.
			if(value != null) 
			{
				Charset charset = FilterUtil.GetCharset(value);
				this.SourceCharSetEN = charset;
			}
		}
	}

	/// @brief The property to set the source character set.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public Charset SourceCharSetEN
	{
		set 
		{ 
			InitFilterSession();
			if (m_filterCtx.Handle != IntPtr.Zero)
			{
				bool bRc = m_KVFltInterfaceEx.fpSetSrcCharSet.Invoke(m_filterCtx, value);
				if(!bRc)
					throw new FilterException("SourceCharSet Error: fpSetSrcCharSet failed.");
			}
		}
	}

	/// @brief Get target character set name.
	///
	/// @return
	/// String, target characterset name.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public String TargetCharSet
	{
		get {
			return this.TargetCharSetEN.ToString();
		}
	}

	/// @brief Get target character set.
	///
	/// @return
	/// Charset, target characterset.
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public Charset TargetCharSetEN
	{
		get {
			// Reading the target charset starts the session if none exists.
			InitFilterSession();
			Charset targetCharSet= Charset.KVCS_UNKNOWN;
			if (m_filterCtx.Handle != IntPtr.Zero)
			{
				targetCharSet= m_KVFltInterfaceEx.fpGetTrgCharSet.Invoke(m_filterCtx);
			}
			else
			{
				throw new FilterException("Filter session has not yet been set up.");
			}
			return targetCharSet;
		}
	}

	/// @brief Set filter runtime timeout.
	///
	/// @param
	/// timeoutInSeconds - timeout in seconds. 
	///
	/// @exception FilterException
	/// if operation fails. Error message and ErrorCode will be given.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public UInt32 TimeOut 
	{
		set 
		{ 
			InitFilterSession();
			if (m_filterCtx.Handle != IntPtr.Zero)
			{
				// The value is widened to the native long parameter.
				bool bRc = m_KVFltInterfaceEx.fpSetTimeout.Invoke(m_filterCtx, value);
				if(!bRc)
					throw new FilterException("TimeOut Error: fpSetTimeout failed.");
			}
		}
	}

	/// @brief Refresh filter out-of-process settings.
	///
	/// @see
	/// ErrorCode/KVErrorCode
	public void RefreshFilterKVOOP() 
	{ 
		InitFilterSession();
		ErrorCode rc = ErrorCode.KVERR_General;
		if (m_filterCtx.Handle != IntPtr.Zero)
		{
			rc = m_KVFltInterfaceEx.fpRefreshFilterKVOOP.Invoke(m_filterCtx);
		}
		if (rc != ErrorCode.KVERR_Success)
		{
			rc = (ErrorCode) HandleKVErrorCode ((int) rc);
			throw new FilterException("RefreshFilterKVOOP Error: Failed to refresh Filter OOP.", rc);
		}
	}

	/// @brief Open a document for sub-file extraction. 
	///
	/// @return
	/// The docContextID
	///
	/// @param inFile
	///
	/// @param oExtConfig
	///
	/// @exception FilterException
	/// if operation fails.
	///
	public UInt32 ExtractOpenDocument(String inFile, ExtractOpenDocConfig oExtConfig)
	{
		InitFilterSession();
		InitExtractAPI();
		// The UInt32 overloads cast the Int64 context id down, so only its low 32 bits are
		// returned; the Ex overloads return it unchanged.
		return (UInt32) this.m_extractAPI.ExtractOpenDocument(inFile, oExtConfig);
	}

	/// @brief Open a document for sub-file extraction. 
	///
	/// @return
	/// The docContextID
	///
	/// @param inFile
	///
	/// @param oExtConfig
	///
	/// @exception FilterException
	/// if operation fails.
	///
	public Int64 ExtractOpenDocumentEx(String inFile, ExtractOpenDocConfig oExtConfig)
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractOpenDocument(inFile, oExtConfig);
	}

	/// @brief Open a document stream for sub-file extraction. 
	///
	/// @return
	/// The docContextID
	///
	/// @param inStream
	///
	/// @param oExtConfig
	///
	/// @exception FilterException
	/// if operation fails.
	///
	public UInt32 ExtractOpenDocument(Stream inStream, ExtractOpenDocConfig oExtConfig)
	{
		InitFilterSession();
		InitExtractAPI();
		return (UInt32) this.m_extractAPI.ExtractOpenDocument(inStream, oExtConfig);
	}

	/// @brief Open a document stream for sub-file extraction. 
	///
	/// @return
	/// The docContextID
	///
	/// @param inStream
	///
	/// @param oExtConfig
	///
	/// @exception FilterException
	/// if operation fails.
	///
	public Int64 ExtractOpenDocumentEx(Stream inStream, ExtractOpenDocConfig oExtConfig)
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractOpenDocument(inStream, oExtConfig);
	}

	/// @brief Close extract document handle.
	///
	/// @return void
	///
	/// @param docContextID
	///
	/// @exception FilterException
	/// if operation fails.
	///
	public void ExtractCloseDocument(UInt32 docContextID)
	{
		InitFilterSession();
		InitExtractAPI();
		this.m_extractAPI.ExtractCloseDocument(docContextID);
	}

	/// @brief Close extract document handle.
	///
	/// @return void
	///
	/// @param docContextID
	///
	/// @exception FilterException
	/// if operation fails.
	///
	public void ExtractCloseDocument(Int64 docContextID)
	{
		InitFilterSession();
		InitExtractAPI();
		this.m_extractAPI.ExtractCloseDocument(docContextID);
	}

	/// @brief Get main file information.
	///
	/// @return
	/// ExtractMainFileInfo object.
	///
	/// @param docContextID
	///
	/// @exception FilterException
	/// if operation fails.
	public ExtractMainFileInfo ExtractGetMainFileInfo(Int32 docContextID)
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetMainFileInfo(docContextID);
	} 

	/// @brief Get main file information.
	///
	/// @return
	/// ExtractMainFileInfo object.
	///
	/// @param docContextID
	///
	/// @exception FilterException
	/// if operation fails.
	public ExtractMainFileInfo ExtractGetMainFileInfo(Int64 docContextID)
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetMainFileInfo(docContextID);
	}

	/// @brief Get sub file information.
	///
	/// @return
	/// ExtractSubFileInfo object.
	///
	/// @param docContextID
	///
	/// @param nSubFileIndex
	///
	/// @exception FilterException
	/// if operation fails.
	///
	public ExtractSubFileInfo ExtractGetSubFileInfo(Int32 docContextID, Int32 nSubFileIndex)
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetSubFileInfo(docContextID, nSubFileIndex);
	}

	/// @brief Get sub file information.
	///
	/// @return
	/// ExtractSubFileInfo object.
	///
	/// @param docContextID
	///
	/// @param nSubFileIndex
	///
	/// @exception FilterException
	/// if operation fails.
	///
	public ExtractSubFileInfo ExtractGetSubFileInfo(Int64 docContextID, Int32 nSubFileIndex)
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetSubFileInfo(docContextID, nSubFileIndex);
	}

	/// @brief Extract sub file.
	///
	/// @return
	/// ExtractSubFileExtractInfo object.
	///
	/// @param docContextID
	/// Document context id.
	///
	/// @param nSubFileIndex
	/// Sub file index.
	///
	/// @throws FilterException
	/// if operation fails.
	public ExtractSubFileExtractInfo ExtractSubFile(Int32 docContextID, Int32 nSubFileIndex, ExtractSubFileExtractConfig extConfig)
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractSubFile(docContextID, nSubFileIndex, extConfig);
	}

	/// @brief Extract sub file.
	///
	/// @return
	/// ExtractSubFileExtractInfo object.
	///
	/// @param docContextID
	/// Document context id.
	///
	/// @param nSubFileIndex
	/// Sub file index.
	///
	/// @throws FilterException
	/// if operation fails.
	public ExtractSubFileExtractInfo ExtractSubFile(Int64 docContextID, Int32 nSubFileIndex, ExtractSubFileExtractConfig extConfig)
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractSubFile(docContextID, nSubFileIndex, extConfig);
	}


	/// @brief Set metadata config.
	///
	/// Resets the metadata config to unknown charsets and big-endian.
	///
	public void SetMetaConfig() 
	{
		// Resets both charsets to the name of KVCS_UNKNOWN and selects big-endian.
		m_metaConfig.SourceCharset = Charset.KVCS_UNKNOWN.ToString();
		m_metaConfig.TargetCharset = Charset.KVCS_UNKNOWN.ToString();
		m_metaConfig.LittleEndian = false;
	}

	/// @brief Set metadata config.
	///
	/// @param sCharset
	/// Source charset.
	///
	/// @param tCharset
	/// Target charset.
	///
	/// @param bLittleEndian
	/// To set the little-endian property 
	public void SetMetaConfig(String sCharset, String tCharset, Boolean bLittleEndian) 
	{
		m_metaConfig.SourceCharset = sCharset;
		m_metaConfig.TargetCharset = tCharset;
		m_metaConfig.LittleEndian = bLittleEndian;
	}

	/// @brief Set metadata config
	///
	/// @param config
	/// ExtractSubFileMetaConfig.
	///
	/// @see
	/// ExtractSubFileMetaConfig
	public void  SetMetaConfig(ExtractSubFileMetaConfig config)
	{
		m_metaConfig = config;
	}

	/// @brief Get metadata.
	///
	/// @param docContextID
	///
	/// @param sIndex
	///
	/// @return
	/// ExtractSubFileMetadata.
	public ExtractSubFileMetadata ExtractGetSubFileMetadata(Int32 docContextID, Int32 sIndex) 
	{
		InitFilterSession();
		InitExtractAPI();
		// Every metadata call uses the metadata config as it stands at the time of the call.
		return this.m_extractAPI.ExtractGetSubFileMetadata(docContextID, sIndex, m_metaConfig);
	}

	/// @brief Get metadata.
	///
	/// @param docContextID
	///
	/// @param sIndex
	///
	/// @return
	/// ExtractSubFileMetadata.
	public ExtractSubFileMetadata ExtractGetSubFileMetadata(Int64 docContextID, Int32 sIndex) 
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetSubFileMetadata(docContextID, sIndex, m_metaConfig);
	}

	/// @brief Get metadata.
	///
	/// @param docContextID
	///
	/// @param sIndex
	///
	/// @param metadataID
	///
	/// @return
	/// ExtractSubFileMetadata.
	public ExtractSubFileMetadata ExtractGetSubFileMetadata(Int32 docContextID, Int32 sIndex, Int32[] metadataID) 
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetSubFileMetadata(docContextID, sIndex, metadataID, m_metaConfig);
	}

	/// @brief Get metadata.
	///
	/// @param docContextID
	///
	/// @param sIndex
	///
	/// @param metadataID
	///
	/// @return
	/// ExtractSubFileMetadata.
	public ExtractSubFileMetadata ExtractGetSubFileMetadata(Int64 docContextID, Int32 sIndex, Int32[] metadataID) 
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetSubFileMetadata(docContextID, sIndex, metadataID, m_metaConfig);
	}

	/// @brief Get metadata.
	///
	/// @param docContextID
	///
	/// @param sIndex
	///
	/// @param metaDataName
	///
	/// @return
	/// ExtractSubFileMetadata.
	public ExtractSubFileMetadata ExtractGetSubFileMetadata(Int32 docContextID, Int32 sIndex, String[] metaDataName) 
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetSubFileMetadata(docContextID, sIndex, metaDataName, m_metaConfig);
	}

	/// @brief Get metadata.
	///
	/// @param docContextID
	///
	/// @param sIndex
	///
	/// @param metaDataName
	///
	/// @return
	/// ExtractSubFileMetadata.
	public ExtractSubFileMetadata ExtractGetSubFileMetadata(Int64 docContextID, Int32 sIndex, String[] metaDataName) 
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetSubFileMetadata(docContextID, sIndex, metaDataName, m_metaConfig);
	}

	/// @brief Get metadata.
	///
	/// @param docContextID
	///
	/// @param sIndex
	///
	/// @param metadataID
	///
	/// @param metaDataName
	///
	/// @return
	/// ExtractSubFileMetadata.
	public ExtractSubFileMetadata ExtractGetSubFileMetadata(Int32 docContextID, Int32 sIndex, Int32[] metadataID, String[] metaDataName) 
	{
		InitFilterSession();
		InitExtractAPI();
		return this.m_extractAPI.ExtractGetSubFileMetadata(docContextID, sIndex, metadataID, metaDataName, m_metaConfig);
	}

	/// KVErrorCode wrapper, if the errorcode==KVERR_General, this wrapper
	/// attempts to retrieve the more detailed error code from the filter,
	/// and returns it instead of KVERR_General. Undefined codes are mapped
	/// to KVERR_General.
	internal int HandleKVErrorCode (int ec)
	{
		int retval;
		if (Enum.IsDefined (typeof(ErrorCode), ec)) {
			if (ec == (int) ErrorCode.KVERR_General) {
				//see if we can get the returned value from the filter
				retval = (int) m_KVFltInterfaceEx.fpGetKvErrorCodeEx (m_filterCtx);
				// A native Success is never substituted, so a failed call is not reported as
				// success.
				if (Enum.IsDefined (typeof(ErrorCode), retval) && retval != (int) ErrorCode.KVERR_Success) {
					ec = retval;
				}
			}
		}
		else {
			// Codes unknown to ErrorCode become KVERR_General, so callers casting the result
			// always get a defined value.
			ec = (int) ErrorCode.KVERR_General;
		}
		return ec;
	}

	/// Private, open an input stream ready to be filtered
	private void  OpenInputStream(Stream inputStream, 
			ref HandleRef inputStreamCtx, 
			ref Int32 inputStreamKey)
	{
		KVInputStream inputStreamAD =null;
		IntPtr inputStream_ipd = IntPtr.Zero;
		try
		{
			// The key registers the stream with m_streamIO. CloseInputStream must drop it with
			// KVStreamFree, or the registration outlives the context.
			inputStreamAD = m_streamIO.KVInputStreamCreate (inputStream, out inputStreamKey);//procures streamIO assigned key
			inputStream_ipd = Marshal.AllocHGlobal(Marshal.SizeOf(inputStreamAD));
			// fpOpenStream receives the wrapper through a temporary block that is freed right
			// after the call.
			Marshal.StructureToPtr(inputStreamAD, inputStream_ipd, fDeleteOld);
			IntPtr inputStreamCtxp = m_KVFltInterfaceEx.fpOpenStream.Invoke(m_filterCtx, inputStream_ipd);
			inputStreamCtx = new HandleRef(this, inputStreamCtxp);
		}
		finally
		{
			if (inputStream_ipd != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(inputStream_ipd);
			}
		}
		// On failure the wrapper is freed here and the context stays zero, so later calls try to
		// open it again.
		if (inputStreamCtx.Handle == IntPtr.Zero)
		{
			m_streamIO.KVInputStreamFree(inputStreamAD);
			throw new FilterException("Filter Error: OpenInputStream return error number " + (int) ErrorCode.KVERR_badInputStream + " . Detail Information: fpOpenStream failed. " + ErrorCode.KVERR_badInputStream , ErrorCode.KVERR_badInputStream);
		}

	}

	/// Private, destructor to deallocate memory used by an input stream ready to be filtered
	private void  CloseInputStream(ref HandleRef inputStreamCtx,
									ref Int32 inputStreamKey)
	{
		Boolean bRc = true;
		if (inputStreamCtx.Handle != IntPtr.Zero)
		{
			try
			{
				bRc = m_KVFltInterfaceEx.fpCloseStream.Invoke(m_filterCtx, inputStreamCtx);
				// The key is dropped only after the native side has closed the stream that used
				// it.
				m_streamIO.KVStreamFree(inputStreamKey);// drops the key assigned for this instance
			}
			finally
			{
				// Zeroed in finally so a throwing close is never followed by a second close of the
				// same handle.
				inputStreamCtx = new HandleRef(this, IntPtr.Zero);
			}
		}
		if (!bRc)
		{
			throw new FilterException("Filter Error: CloseInputFile return error number " + (int) ErrorCode.KVERR_General + " . Detail Information: fpCloseStream failed. " + ErrorCode.KVERR_General , ErrorCode.KVERR_General);
		}
	}
	/// <summary>
	/// Stays false: every StructureToPtr call here targets a freshly allocated block with no old
	/// contents to destroy.
	/// </summary>
	private static Boolean fDeleteOld = false;


	/// Wrapper  for API functionality FilterFile
	private  void FilterInputFile(String outFile)
	{
		ErrorCode rc = m_KVFltInterfaceEx.fpFilterFile.Invoke(m_filterCtx, m_inputFile, outFile, IntPtr.Zero);
		if (rc != ErrorCode.KVERR_Success)
		{
			rc = (ErrorCode) HandleKVErrorCode ((int) rc);
			throw new FilterException("Filter Error: FilterInputFile return error number " + (int) rc + " . Detail Information: fpFilterFile failed. " + rc , rc);
		}
	}

	/// Wrapper  for API functionality FilterStream
	/// Filter to the selected destination, file or stream
	private  void FilterInputStream(String outFile, Stream outStream, KVFilterMode outMode)
	{
		// Output must match the mode: a non-empty file name for FILE, a non-null stream for
		// STREAM.
		if ((outMode == KVFilterMode.UNKNOWN) || (outMode == KVFilterMode.FILE && String.IsNullOrEmpty(outFile)) || (outMode == KVFilterMode.STREAM && outStream == null))
		{
			throw new FilterException("Filter Error: No input stream or invalid output file or stream specified.", ErrorCode.KVERR_badOutputType);
		}
		FileStream outfs = null;

		try
		{
			KVFilterOutput pFilterOutput = new KVFilterOutput();

			// Open output stream, if output is to file
			if (outMode == KVFilterMode.FILE)
			{
				// FileMode.Create truncates an existing file. It is opened before the input
				// context, so a bad output path fails first.
				outfs = new FileStream(outFile, FileMode.Create,  FileAccess.Write); 
			}
			// Open input stream
			if (m_inputStreamCtx.Handle == IntPtr.Zero)
			{
				// A context already opened by CanFilterEx or DoFilterChunk is reused as is.
				OpenInputStream(m_inputStream, ref m_inputStreamCtx, ref m_inStreamKey);
			}
			while(true)
			{
				ErrorCode rc = m_KVFltInterfaceEx.fpFilterStream.Invoke(m_filterCtx, m_inputStreamCtx, pFilterOutput, IntPtr.Zero);
				if (rc != ErrorCode.KVERR_Success)
				{
					rc = (ErrorCode) HandleKVErrorCode ((int) rc);
					throw new FilterException("Filter Error: FilterInputStream return error number " + (int) rc + " . Detail Information: fpFilterStream failed. " + rc , rc);
				}
				// A zero byte count marks the end of output; the same output object is reused for
				// each chunk.
				if (pFilterOutput.cbText == 0)
					break;
				try
				{
					byte[] outputByte = new byte[pFilterOutput.cbText];
					Marshal.Copy(pFilterOutput.pcText, outputByte, 0, pFilterOutput.cbText);
					if (outMode == KVFilterMode.FILE)
					{
						outfs.Write(outputByte, 0, outputByte.Length);
					}
					else if (outMode == KVFilterMode.STREAM)
					{
						outStream.Write(outputByte, 0, outputByte.Length);
					}
				}
				finally
				{
					// Each chunk is returned to the native allocator even if the write throws.
					FilterFreeMemory(pFilterOutput.pcText);
				}
			}
		}
		finally
		{
			// Only the file this method opened is closed; a caller's output stream stays open.
			if (outfs != null)
			{
				outfs.Close();
			}
		}
	}

	private byte[] FilterInputToChunk(HandleRef inputStreamCtx)
	{
		// A zero context gives null, the same signal as end of output.
		if (inputStreamCtx.Handle == IntPtr.Zero){
			return null;
		}
		byte[] pfilterOutput = null;
		KVFilterOutput filterOutput;
		ErrorCode rc;

		filterOutput= new KVFilterOutput();
		rc = m_KVFltInterfaceEx.fpFilterStream.Invoke(m_filterCtx, inputStreamCtx, filterOutput, IntPtr.Zero);
		if (rc != ErrorCode.KVERR_Success)
		{
			rc = (ErrorCode) HandleKVErrorCode ((int) rc);
			throw new FilterException("Filter Error: FilterInputToChunk return error number " + (int) rc + " . Detail Information: fpFilterStream failed. " + rc , rc);
		}
			
		try{
			// A null pointer or a zero count both give null, which DoFilterChunk treats as end
			// of output.
			if ((filterOutput.pcText != IntPtr.Zero) && (filterOutput.cbText > 0))
			{
				pfilterOutput = new byte[filterOutput.cbText]; 
				Marshal.Copy(filterOutput.pcText, pfilterOutput, 0, filterOutput.cbText);
			}
		}
		finally
		{
			// Called even when no text was copied.
			FilterFreeMemory(filterOutput.pcText);
		}
		return pfilterOutput;
	}

	private XMLConfigInfo GetKVXMLConfigInfo(String xmlConfigFileName, int n)
	{
		XMLConfigInfo xmlConfigInfo = null;
		String szApp = "config" + n;

		// Values longer than the 2048-character buffer come back truncated.
		StringBuilder szBuffer = new StringBuilder(2048);
		// "Not found" is the sentinel for a missing section, so an eKVFormat value with exactly
		// that text also counts as missing.
		GetPrivateProfileString(szApp, "eKVFormat", "Not found", szBuffer,(uint)szBuffer.Capacity, xmlConfigFileName);
		if(!(szBuffer.ToString().Equals("Not found")))
		{
			xmlConfigInfo = new XMLConfigInfo();
			xmlConfigInfo.DocFormat = FilterUtil.GetDocFormat(szBuffer.ToString());
			// Only the six XML formats are kept. Any other format becomes Unknown_Fmt, but the
			// section is still returned and sent.
			if((xmlConfigInfo.DocFormat != DocFormat.MS_Word_XML_Fmt) && (xmlConfigInfo.DocFormat != DocFormat.MS_Excel_XML_Fmt) && (xmlConfigInfo.DocFormat != DocFormat.MS_Visio_XML_Fmt) && (xmlConfigInfo.DocFormat != DocFormat.SO_Text_XML_Fmt) && (xmlConfigInfo.DocFormat != DocFormat.SO_Spreadsheet_XML_Fmt) && (xmlConfigInfo.DocFormat != DocFormat.SO_Presentation_XML_Fmt))
			{
				xmlConfigInfo.DocFormat = DocFormat.Unknown_Fmt;//Format not supported
			}
			// The buffer is reused; each read overwrites it, and a missing key gives an empty
			// string.
			GetPrivateProfileString(szApp, "szRoot", "", szBuffer, (uint)szBuffer.Capacity, xmlConfigFileName);
			xmlConfigInfo.Root = szBuffer.ToString();
			GetPrivateProfileString(szApp, "szInMetaElement", "", szBuffer, (uint)szBuffer.Capacity, xmlConfigFileName);
			xmlConfigInfo.IncludeMeta = szBuffer.ToString();
			GetPrivateProfileString(szApp, "szExMetaElement", "", szBuffer, (uint)szBuffer.Capacity, xmlConfigFileName);
			xmlConfigInfo.ExcludeMeta = szBuffer.ToString();
			GetPrivateProfileString(szApp, "szInContentElement", "", szBuffer, (uint)szBuffer.Capacity, xmlConfigFileName);
			xmlConfigInfo.IncludeContent = szBuffer.ToString();
			GetPrivateProfileString(szApp, "szExContentElement", "", szBuffer, (uint)szBuffer.Capacity, xmlConfigFileName);
			xmlConfigInfo.ExcludeContent = szBuffer.ToString();
			GetPrivateProfileString(szApp, "szInAttribute", "", szBuffer, (uint)szBuffer.Capacity, xmlConfigFileName);
			xmlConfigInfo.IncludeAttribute = szBuffer.ToString();
		}
		return xmlConfigInfo;
	}
	/// @brief Initializes the Filter if necessary.
	/// 
	/// Retrieves the filter interface and creates a filter context if not already active.
	private void InitFilterSession()
	{
		if (m_filterCtx.Handle == IntPtr.Zero)
		{
			// Get KV function pointers
			m_KVFltInterfaceEx = new KVFltInterfaceEx();

			// The revision asked for here must describe the same table layout as KVFltInterfaceEx.
			// The interface is fetched again each time a session has to be created.
			if( KV_GetFilterInterfaceEx(m_KVFltInterfaceEx, KVFLTINTERFACE_REVISION) != ErrorCode.KVERR_Success)
			{
				throw new FilterException("Error retrieving filter interface function.");
			}

			// The directory, output charset and flags are read only here. Changing FilterDirectory
			// or FilterFlags after the session exists has no effect until a new session is created
			// after Dispose. No custom allocator or dynamic-link table is passed.
			IntPtr filterCtxp = m_KVFltInterfaceEx.fpInit(IntPtr.Zero, IntPtr.Zero, this.m_filterDirectory, this.m_outputCharSet, this.m_filterFlags);
			m_filterCtx = new HandleRef(this, filterCtxp);
		}
		// If fpInit returns zero, the handle stays zero and the next call retries from the start.
		if (m_filterCtx.Handle == IntPtr.Zero)
		{
			throw new FilterException("Error initializing filter session.");
		}
	}
	private void AssertInput()
	{
		// Rejects an unset mode, a FILE source without a name and a STREAM source without a
		// stream.
		if ( (this.m_inputMethod == KVFilterMode.UNKNOWN) || ( this.m_inputMethod == KVFilterMode.FILE && String.IsNullOrEmpty(this.m_inputFile) ) || (this.m_inputMethod == KVFilterMode.STREAM && this.m_inputStream == null) ) 
		{
			throw new FilterException("AssertInput Error: Input source not set. You can use SetInputSource() method to set input.", ErrorCode.KVERR_badInputStream);
		}
	}
	private   void InitExtractAPI() 
	{
		if (m_extractAPI == null) {
			// Created once a session, with the context that exists at this moment; every caller
			// runs InitFilterSession first.
			m_extractAPI = new Extract(this, m_filterCtx, m_streamIO);
		}
	}
}

}
}
}
