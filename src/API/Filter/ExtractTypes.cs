using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Lorrono.API.Filter
{
    /// <summary>
    /// Settings for opening a document for extraction.
    /// </summary>
    public class ExtractOpenDocConfig
    {
        /// <summary>
        /// The document password, or null.
        /// </summary>
        public String Password { get; set; }
        /// <summary>
        /// The user ID file, or null.
        /// </summary>
        public String UserIDFile { get; set; }
        /// <summary>
        /// The user name, or null.
        /// </summary>
        public String UserName { get; set; }
        /// <summary>
        /// The default folder that subfiles are extracted into (file input only).
        /// </summary>
        public String ExtractDirectory { get; set; }
        /// <summary>
        /// Flags passed to the native open.
        /// </summary>
        public int OpenFlag { get; set; }
    }

    /// <summary>
    /// Information on an opened container, read straight from the native record. Native layout:
    /// int numSubFiles, int docFormat, int infoFlag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class ExtractMainFileInfo
    {
        private int numSubFiles;
        private DocFormat docFormat;
        private int infoFlag;

        /// <summary>
        /// The number of subfiles.
        /// </summary>
        public int NumSubFiles
        {
            get { return numSubFiles; }
        }

        /// <summary>
        /// The container's format.
        /// </summary>
        public DocFormat DocFormat
        {
            get { return docFormat; }
        }

        /// <summary>
        /// The native info flag.
        /// </summary>
        public int InfoFlag
        {
            get { return infoFlag; }
        }
    }

    /// <summary>
    /// Information on one subfile of an opened container.
    /// </summary>
    public class ExtractSubFileInfo
    {
        /// <summary>
        /// Keeps the values copied from the native record.
        /// </summary>
        public ExtractSubFileInfo(String name, DocFormat type, Int64 size, int infoFlag, Charset charset, int isMSBLSB, Int64 fileTime, int parentIndex, int[] children)
        {
            Name = name;
            Type = type;
            Size = size;
            InfoFlag = infoFlag;
            Charset = charset;
            IsMSBLSB = isMSBLSB;
            FileTime = fileTime;
            ParentIndex = parentIndex;
            Children = children;
        }

        /// <summary>
        /// The subfile's name.
        /// </summary>
        public String Name { get; private set; }
        /// <summary>
        /// The subfile's format.
        /// </summary>
        public DocFormat Type { get; private set; }
        /// <summary>
        /// The subfile's size in bytes.
        /// </summary>
        public Int64 Size { get; private set; }
        /// <summary>
        /// The native info flag.
        /// </summary>
        public int InfoFlag { get; private set; }
        /// <summary>
        /// The subfile's charset.
        /// </summary>
        public Charset Charset { get; private set; }
        /// <summary>
        /// The native byte-order flag.
        /// </summary>
        public int IsMSBLSB { get; private set; }
        /// <summary>
        /// The modification time as a FILETIME.
        /// </summary>
        public Int64 FileTime { get; private set; }
        /// <summary>
        /// The index of the subfile that holds this one, or -1.
        /// </summary>
        public int ParentIndex { get; private set; }
        /// <summary>
        /// The indexes of the subfiles this one holds.
        /// </summary>
        public int[] Children { get; private set; }
    }

    /// <summary>
    /// Where and how a subfile is extracted: OutputStream when set, else FilePath, else a file in
    /// ExtractDirectory.
    /// </summary>
    public class ExtractSubFileExtractConfig
    {
        /// <summary>
        /// A stream that receives the subfile's bytes; it is not closed.
        /// </summary>
        public Stream OutputStream { get; set; }
        /// <summary>
        /// The folder to extract into.
        /// </summary>
        public String ExtractDirectory { get; set; }
        /// <summary>
        /// The path to extract to.
        /// </summary>
        public String FilePath { get; set; }
        /// <summary>
        /// Flags passed to the native extraction.
        /// </summary>
        public int ExtractFlag { get; set; }
        /// <summary>
        /// The source charset.
        /// </summary>
        public Charset SourceCharsetEN { get; set; }
        /// <summary>
        /// The target charset.
        /// </summary>
        public Charset TargetCharsetEN { get; set; }
        /// <summary>
        /// True for little-endian output.
        /// </summary>
        public bool LittleEndian { get; set; }
    }

    /// <summary>
    /// The result of extracting a subfile.
    /// </summary>
    public class ExtractSubFileExtractInfo
    {
        /// <summary>
        /// Keeps the values copied from the native record.
        /// </summary>
        public ExtractSubFileExtractInfo(String itemPath, String fileName, int infoFlag, DocFormatInfo docInfo)
        {
            ItemPath = itemPath;
            FileName = fileName;
            InfoFlag = infoFlag;
            DocInfo = docInfo;
        }

        /// <summary>
        /// The path written, or null when the subfile went to a stream.
        /// </summary>
        public String ItemPath { get; private set; }
        /// <summary>
        /// The subfile's name.
        /// </summary>
        public String FileName { get; private set; }
        /// <summary>
        /// The native info flag.
        /// </summary>
        public int InfoFlag { get; private set; }
        /// <summary>
        /// The format detected from the subfile's bytes.
        /// </summary>
        public DocFormatInfo DocInfo { get; private set; }
    }

    /// <summary>
    /// Charsets and byte order for metadata strings. The charsets are set by name.
    /// </summary>
    public class ExtractSubFileMetaConfig
    {
        /// <summary>
        /// The source charset name.
        /// </summary>
        public String SourceCharset { get; set; }
        /// <summary>
        /// The target charset name.
        /// </summary>
        public String TargetCharset { get; set; }
        /// <summary>
        /// True for little-endian strings.
        /// </summary>
        public bool LittleEndian { get; set; }

        /// <summary>
        /// The Charset named by SourceCharset.
        /// </summary>
        public Charset SourceCharsetEN
        {
            get { return FilterUtil.GetCharset(SourceCharset); }
        }

        /// <summary>
        /// The Charset named by TargetCharset.
        /// </summary>
        public Charset TargetCharsetEN
        {
            get { return FilterUtil.GetCharset(TargetCharset); }
        }
    }

    /// <summary>
    /// The metadata of a subfile.
    /// </summary>
    public class ExtractSubFileMetadata
    {
        private List<MetadataInfo> m_metaInfos = new List<MetadataInfo>();

        /// <summary>
        /// The native info flag.
        /// </summary>
        public int InfoFlag { get; set; }

        /// <summary>
        /// The metadata items, in the order the native side reported them.
        /// </summary>
        public List<MetadataInfo> MetaInfos
        {
            get { return m_metaInfos; }
        }

        /// <summary>
        /// Appends an item.
        /// </summary>
        public void AddMetaInfo(MetadataInfo info)
        {
            m_metaInfos.Add(info);
        }
    }

    /// <summary>
    /// One metadata item of a subfile.
    /// </summary>
    public class MetadataInfo
    {
        /// <summary>
        /// Keeps the values decoded from the native element.
        /// </summary>
        public MetadataInfo(byte[] data, int id, String name, String text, KVMetadataType type, bool isValid, bool boolValue, int intValue, DateTime dateValue, float floatValue, double doubleValue)
        {
            Data = data;
            ID = id;
            Name = name;
            Text = text;
            Type = type;
            IsValid = isValid;
            BoolValue = boolValue;
            IntValue = intValue;
            DateValue = dateValue;
            FloatValue = floatValue;
            DoubleValue = doubleValue;
        }

        /// <summary>
        /// The raw value bytes, or null.
        /// </summary>
        public byte[] Data { get; private set; }
        /// <summary>
        /// The metadata id.
        /// </summary>
        public int ID { get; private set; }
        /// <summary>
        /// The metadata name.
        /// </summary>
        public String Name { get; private set; }
        /// <summary>
        /// The value as text.
        /// </summary>
        public String Text { get; private set; }
        /// <summary>
        /// The value's type.
        /// </summary>
        public KVMetadataType Type { get; private set; }
        /// <summary>
        /// True when the native element was valid.
        /// </summary>
        public bool IsValid { get; private set; }
        /// <summary>
        /// The value of a Bool item.
        /// </summary>
        public bool BoolValue { get; private set; }
        /// <summary>
        /// The value of an Int4 item.
        /// </summary>
        public int IntValue { get; private set; }
        /// <summary>
        /// The value of a DateTime item, in local time.
        /// </summary>
        public DateTime DateValue { get; private set; }
        /// <summary>
        /// The value of a Float item.
        /// </summary>
        public float FloatValue { get; private set; }
        /// <summary>
        /// The value of a Double item.
        /// </summary>
        public double DoubleValue { get; private set; }
    }
}
