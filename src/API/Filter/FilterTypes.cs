using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorrono.API.Filter
{
    /// <summary>
    /// Result codes of the native filter and extraction calls. Numeric values are shared with the
    /// native library; never renumber existing members.
    /// </summary>
    public enum ErrorCode
    {
        KVERR_Success = 0,
        KVERR_General = 1,
        KVERR_AutoDetFail = 2,
        KVERR_badInputStream = 3,
        KVERR_badOutputType = 4,
        KVERR_Unknown_Error = 5,
        KVERR_Api_Usage_Error = 6,
        /// <summary>
        /// The format was recognised but cannot be filtered.
        /// </summary>
        KVERR_FormatNotSupported = 7
    };

    /// <summary>
    /// Character sets known to the native library. Numeric values are shared with it.
    /// </summary>
    public enum Charset
    {
        KVCS_UNKNOWN = 0,
        KVCS_UTF8 = 1,
        KVCS_UNICODE = 2,
        KVCS_UTF16 = 3
    };

    /// <summary>
    /// Document formats the native library recognises. Numeric values are shared with it.
    /// </summary>
    public enum DocFormat
    {
        Unknown_Fmt = 0,
        /// <summary>
        /// Plain text.
        /// </summary>
        Text_Fmt = 1,
        /// <summary>
        /// A ustar (tar) archive.
        /// </summary>
        TAR_Fmt = 2,
        MS_Word_XML_Fmt = 3,
        MS_Excel_XML_Fmt = 4,
        MS_Visio_XML_Fmt = 5,
        SO_Text_XML_Fmt = 6,
        SO_Spreadsheet_XML_Fmt = 7,
        SO_Presentation_XML_Fmt = 8
    };

    /// <summary>
    /// Document classes the native library reports with a format. Numeric values are shared with it.
    /// </summary>
    public enum DocClass
    {
        /// <summary>
        /// The input could not be read or was empty.
        /// </summary>
        AutoDetFail = 0,
        /// <summary>
        /// The input was read but no format matched.
        /// </summary>
        AutoDetNoFormat = 1,
        WordProcessor = 2,
        Spreadsheet = 3,
        Presentation = 4,
        Drawing = 5,
        Text = 6,
        Archive = 7
    };

    /// <summary>
    /// Data types of extracted metadata elements. Numeric values are shared with the native library.
    /// </summary>
    public enum KVMetadataType
    {
        KVMetadata_Unknown = 0,
        KVMetadata_Bool = 1,
        KVMetadata_Int4 = 2,
        KVMetadata_DateTime = 3,
        KVMetadata_String = 4,
        KVMetadata_Binary = 5,
        KVMetadata_Unicode = 6,
        KVMetadata_Float = 7,
        KVMetadata_Double = 8
    };

    /// <summary>
    /// Thrown by Filter when an operation fails; ErrorCode tells why.
    /// </summary>
    public class FilterException : Exception
    {
        private ErrorCode m_errorCode;

        /// <summary>
        /// A failure with no native code; ErrorCode is KVERR_General.
        /// </summary>
        public FilterException(String message) : this(message, ErrorCode.KVERR_General)
        {
        }

        /// <summary>
        /// A failure with the given code.
        /// </summary>
        public FilterException(String message, ErrorCode errorCode) : base(message)
        {
            m_errorCode = errorCode;
        }

        /// <summary>
        /// The code of the failure.
        /// </summary>
        public ErrorCode ErrorCode
        {
            get { return m_errorCode; }
        }
    }

    /// <summary>
    /// Filled by the native side through an [Out] parameter. Native layout: int class, int format.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DocFormatInfo
    {
        private DocClass eClass;
        private DocFormat eFormat;

        /// <summary>
        /// The document class.
        /// </summary>
        public DocClass DocumentClassEN
        {
            get { return eClass; }
        }

        /// <summary>
        /// The document format.
        /// </summary>
        public DocFormat DocumentFormatEN
        {
            get { return eFormat; }
        }
    }

    /// <summary>
    /// One valid element of a document's OLE summary information.
    /// </summary>
    public class SummaryInfoElement
    {
        /// <summary>
        /// True when the native element was valid.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// The native element type (SummaryInfoType values).
        /// </summary>
        public int SumInfoType { get; set; }
        /// <summary>
        /// The name of the property, such as Title.
        /// </summary>
        public String ElementName { get; set; }
        /// <summary>
        /// The value as text.
        /// </summary>
        public String Data { get; set; }
        /// <summary>
        /// The value as the bytes read from the native element.
        /// </summary>
        public byte[] DataByteArray { get; set; }
    }

    /// <summary>
    /// The XMP packet of a document and its text elements.
    /// </summary>
    public class XMPInfo
    {
        private List<XMPInfoElement> m_elements = new List<XMPInfoElement>();

        /// <summary>
        /// Keeps the packet bytes as given; a null packet means the document has none.
        /// </summary>
        public XMPInfo(bool isLittleEndian, Charset charset, Encoding encoding, byte[] xpacket)
        {
            IsLittleEndian = isLittleEndian;
            Charset = charset;
            XPacket = xpacket;
            if (xpacket != null && encoding != null)
            {
                XPacketString = encoding.GetString(xpacket);
            }
        }

        /// <summary>
        /// The byte order of the packet and element text.
        /// </summary>
        public bool IsLittleEndian { get; private set; }
        /// <summary>
        /// The charset of the packet and element text.
        /// </summary>
        public Charset Charset { get; private set; }
        /// <summary>
        /// The packet bytes, or null when there is none.
        /// </summary>
        public byte[] XPacket { get; private set; }
        /// <summary>
        /// The packet text, or null when there is none or the charset has no .NET encoding.
        /// </summary>
        public String XPacketString { get; private set; }
        /// <summary>
        /// The elements, in the order the native side reported them.
        /// </summary>
        public List<XMPInfoElement> Elements
        {
            get { return m_elements; }
        }

        /// <summary>
        /// Appends an element.
        /// </summary>
        public void AddXMPInfoElement(XMPInfoElement element)
        {
            m_elements.Add(element);
        }
    }

    /// <summary>
    /// One XMP element: its path from the packet's root element and its text.
    /// </summary>
    public class XMPInfoElement
    {
        /// <summary>
        /// Decodes the path and value with the packet's encoding; both stay null without one.
        /// </summary>
        public XMPInfoElement(byte[] xPath, byte[] value, Encoding encoding)
        {
            if (encoding != null)
            {
                XPath = encoding.GetString(xPath);
                Value = encoding.GetString(value);
            }
        }

        /// <summary>
        /// The path of qualified names, such as /x:xmpmeta/rdf:RDF/rdf:Description/dc:format.
        /// </summary>
        public String XPath { get; private set; }
        /// <summary>
        /// The element's text.
        /// </summary>
        public String Value { get; private set; }
    }

    /// <summary>
    /// A filter option for SetConfigOption: the option type and its value.
    /// </summary>
    public class ConfigOption
    {
        /// <summary>
        /// Keeps the type and value as given.
        /// </summary>
        public ConfigOption(int type, object data)
        {
            ConfigOptionType = type;
            ConfigOptionData = data;
        }

        /// <summary>
        /// The option type (KVFLT_SETOOPSRCFILE, KVFLT_SETTEMPDIRECTORY or KVFLT_SETXMLCONFIGINFO).
        /// </summary>
        public int ConfigOptionType { get; private set; }
        /// <summary>
        /// The option value; a String for the accepted types.
        /// </summary>
        public object ConfigOptionData { get; private set; }
    }

    /// <summary>
    /// One XML config section, passed to the native filter with StructureToPtr. Native layout:
    /// int eKVFormat, then six UTF-8 C strings szRoot, szInMetaElement, szExMetaElement,
    /// szInContentElement, szExContentElement, szInAttribute.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class XMLConfigInfo
    {
        private DocFormat eKVFormat;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        private String szRoot;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        private String szInMetaElement;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        private String szExMetaElement;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        private String szInContentElement;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        private String szExContentElement;
        [MarshalAs(UnmanagedType.LPUTF8Str)]
        private String szInAttribute;

        /// <summary>
        /// The XML format the section applies to.
        /// </summary>
        public DocFormat DocFormat
        {
            get { return eKVFormat; }
            set { eKVFormat = value; }
        }

        /// <summary>
        /// The root element.
        /// </summary>
        public String Root
        {
            get { return szRoot; }
            set { szRoot = value; }
        }

        /// <summary>
        /// Metadata elements to include, comma-separated.
        /// </summary>
        public String IncludeMeta
        {
            get { return szInMetaElement; }
            set { szInMetaElement = value; }
        }

        /// <summary>
        /// Metadata elements to exclude, comma-separated.
        /// </summary>
        public String ExcludeMeta
        {
            get { return szExMetaElement; }
            set { szExMetaElement = value; }
        }

        /// <summary>
        /// Content elements to include, comma-separated.
        /// </summary>
        public String IncludeContent
        {
            get { return szInContentElement; }
            set { szInContentElement = value; }
        }

        /// <summary>
        /// Content elements whose text is left out, comma-separated.
        /// </summary>
        public String ExcludeContent
        {
            get { return szExContentElement; }
            set { szExContentElement = value; }
        }

        /// <summary>
        /// Attributes to include, comma-separated.
        /// </summary>
        public String IncludeAttribute
        {
            get { return szInAttribute; }
            set { szInAttribute = value; }
        }
    }
}
