/*
 * Parses a binary container file of linked objects and walks its object tree, handing each object
 * to a caller-supplied callback. PfcReadin reads a file header whose item map turns item numbers
 * into absolute stream offsets, then walks from the header's root item through sibling links
 * (nNext) and child links (nChild). Every reader type seeks or reads through the one shared
 * BinaryReader in Reader, so each read starts by seeking to an absolute offset. An object's
 * content block is read lazily, on first access to Content, and only while that shared reader is
 * still open.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuavaVex.Models.PfcDb
{
    /// <summary>
    /// Base for records that fill themselves from pfc.Reader at its current position; the caller
    /// must seek first. This default reads nothing and reports success.
    /// </summary>
    public class StreamReadIn
    {
        public virtual bool Readin(ReadPfc pfc)
        {
            return true;
        }
    }

    /// <summary>
    /// Holds the shared reader and header used by all nested record types; one instance handles one
    /// PfcReadin call at a time.
    /// </summary>
    public class ReadPfc
    {
        public enum MailTypes : byte { official = 1, certified = 2, voicemail = 3 }

        private static NLog.Logger _logger = NLog.LogManager.GetLogger("ReadPfc");

        /// <summary>
        /// Fixed widths of the NUL-padded text and tab-list fields in each object record;
        /// PfcObj.Readin uses them both to read those fields and to work out its header length.
        /// </summary>
        private const int OBJ_TEXT_BUFFER_SIZE   = 80;
        private const int OBJ_TAB_BUFFER_SIZE    = 8;
        private const int VM_MAP_GROW_COUNT      = 2048;
        private const int VM_FREE_LIST_SIZE      = 512;
        /// <summary>
        /// Compared with the header's 16-byte signature field once trailing NULs are stripped, so
        /// shorter padded text can still match.
        /// </summary>
        private const string VMF_SIGNATURE       = "AOLVM100";

        /// <summary>
        /// Four-character tag that must follow an end-of-content record for parsing to go on into
        /// another content block.
        /// </summary>
        private const string NEXT_CONTENT_BLOCK  = "AOLH";
        private const int VMI_SIGNATURE          = 0x5352;
        private const int CONTENT_SIGNATURE      = 0x484C4F41;
        private const short CONTENT_END_SIGNATURE    = 0x4F41;

        private const int ITEM_RESERVED          = 0x0001;

        /// <summary>
        /// Strips trailing NUL characters left by fixed-size, zero-padded byte fields after
        /// decoding.
        /// </summary>
        private static Regex _trailingZeros = new Regex(@"\u0000*$", RegexOptions.Compiled);

        /// <summary>
        /// Common 8-byte prefix of every item: 2-byte signature, 2-byte flags, 4-byte payload size.
        /// All three fields are read even when the signature check fails, so the stream has still
        /// moved 8 bytes.
        /// </summary>
        public class PfcItemHeader : StreamReadIn
        {
            protected short wSignature;
            public short wFlags;
            protected int dwSize;

            public override bool Readin(ReadPfc pfc)
            {
                wSignature      = pfc.Reader.ReadInt16();
                wFlags          = pfc.Reader.ReadInt16();
                dwSize          = pfc.Reader.ReadInt32();
                bool success    = (wSignature == VMI_SIGNATURE);
                if (!success)
                {
                    _logger.Error("PfcItemHader.Readin - Bad wSignature was: 0x{0:X}  should have been: 0x{1:X}", wSignature, VMI_SIGNATURE);
                }
                return success;
            }
        }

        /// <summary>
        /// Item whose whole payload is kept as raw bytes; the file header uses it to load the item
        /// map.
        /// </summary>
        private class PfcData : PfcItemHeader
        {
            public byte[] buffer;

            public override bool Readin(ReadPfc pfc)
            {
                bool read_success = true;
                try
                {
                    read_success    = base.Readin(pfc);
                    // The payload of dwSize bytes is read whether or not the signature matched;
                    // success depends only on the signature.
                    buffer          = pfc.Reader.ReadBytes(dwSize);
                    read_success    = wSignature == VMI_SIGNATURE;
                    if (!read_success)
                    {
                        _logger.Error("PfcData.Readin - Bad wSignature was: 0x{0:X}  should have been: 0x{1:X}", wSignature, VMI_SIGNATURE);
                    }
                }
                catch (Exception readEx)
                {
                    _logger.Error(readEx, "PfcData.Readin - Unable to read the PfcObj data.");
                    read_success    = false;
                }

                return read_success;
            }
        }

        /// <summary>
        /// One decoded content record. Records that share a kind id are chained through Next, so
        /// the first record acts as the head of a list.
        /// </summary>
        public class ContentDataItem
        {
            private string _strValue;
            private ContentDataItem _next;

            public short Kind { get; set; }

            public int KindModifier { get; set; }

            public byte Type { get; set; }

            public int Value { get; set; }

            public byte[] BytesValue { get; set; }

            public ContentDataItem Next
            {
                get
                {
                    return _next;
                }
            }
            public string StrValue
            {
                get
                {
                    // Decoded on first read and cached. UTF-8 is used only when KindModifier is
                    // 0x0100 or 0x0103; otherwise the default encoding is used. Setting the value
                    // to null makes the next read decode BytesValue again.
                    if (BytesValue != null && _strValue == null)
                    {
                        _strValue = BytesToString(BytesValue, 0x0100 == KindModifier || 0x0103 == KindModifier);
                    }
                    return _strValue;
                }
                set
                {
                    _strValue = value;
                }
            }

            /// <summary>
            /// Used by PfcContentData.Readin to append a later record with the same kind id to the
            /// end of this chain.
            /// </summary>
            public void SetNext(ContentDataItem next)
            {
                _next = next;
            }

            /// <summary>
            /// Decompresses BytesValue into StrValue and returns true only when non-empty text
            /// results. A null BytesValue throws inside the outer try, which logs the exception and
            /// returns false.
            /// </summary>
            public bool InflateBytes()
            {
                bool success = false;
                try
                {
                    // An empty byte array gives an empty string and false, with no decompression
                    // attempt.
                    if (0 != BytesValue.Length)
                    {
                        try
                        {
                            using (DeflateStream decompressionStream = new DeflateStream(new MemoryStream(BytesValue), CompressionMode.Decompress))
                            {
                                string decompressedText;
                                success = Inflate(decompressionStream, out decompressedText);
                                StrValue = decompressedText;
                            }
                        }
                        catch (InvalidDataException)
                        {
                            // If the bytes are not raw deflate data, this retries after skipping
                            // the first two bytes, which fits data wrapped in a two-byte zlib
                            // header. A failure here too reaches the outer catch.
                            using (DeflateStream decompressionStream = new DeflateStream(new MemoryStream(BytesValue, 2, BytesValue.Length - 2), CompressionMode.Decompress))
                            {
                                string decompressedText;
                                success = Inflate(decompressionStream, out decompressedText);
                                StrValue = decompressedText;
                            }
                        }
                    }
                    else
                    {
                        StrValue = "";
                        success = false;
                    }
                }
                catch (Exception inflateException)
                {
                    _logger.Error(inflateException);
                }
                return success;
            }

            /// <summary>
            /// Joins the StrValue of this record and every record after it in the Next chain, in
            /// chain order; a null StrValue adds nothing.
            /// </summary>
            public string ConcatStrings()
            {
                StringBuilder result = new StringBuilder();
                for (ContentDataItem item = this; null != item; item = item.Next)
                {
                    result.Append(item.StrValue);
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Reads the whole decompressed stream into memory and decodes it as UTF-8 with trailing
        /// NULs removed.
        /// </summary>
        public static bool Inflate(DeflateStream decompressionStream, out string StrValue)
        {
            MemoryStream resultBytes = new MemoryStream();
            decompressionStream.CopyTo(resultBytes);

            resultBytes.Seek(0, SeekOrigin.Begin);
            byte[] resultBufferBytes = new byte[resultBytes.Length];
            resultBytes.Read(resultBufferBytes, 0, (int)resultBytes.Length);

            StrValue = BytesToString(resultBufferBytes, true);
            // Returns false when the output is empty or made only of NULs, since stripping leaves
            // an empty string.
            return 0 < StrValue.Length;
        }

            /// <summary>
            /// Content block of an object: a header, a 4-byte signature, a 4-byte length, and then
            /// a run of typed records. Records are grouped in Items by CreateKindId. Binary
            /// payloads embedded in tagged text are collected in Attachments.
            /// </summary>
            public class PfcContentData : PfcItemHeader
        {
            private int dwSignature;
            private int contentLength;

            public Dictionary<int, ContentDataItem> Items { get; private set; }

            static Regex _binaryDataTag;
            public Dictionary<string, IEnumerable<byte>> Attachments { get; private set; }

            public PfcContentData() :
                base()
            {
                // The regex is shared by all instances and built on first construction. Group 1
                // captures the ID attribute and group 2 captures the DATASIZE attribute of a DATA
                // tag.
                if (null == _binaryDataTag)
                {
                    _binaryDataTag = new Regex(@".*?<DATA\s+ID=""(.*?)""\s+DATASIZE=""(.*?)"">", RegexOptions.Compiled);
                }
            }

            public override bool Readin(ReadPfc pfc)
            {
                bool read_success = true;
                try
                {
                    read_success = base.Readin(pfc);

                    Items = new Dictionary<int, ContentDataItem>();

                    // Both fields are read even after a bad header, but records are parsed only
                    // when the header and this signature both match.
                    dwSignature = pfc.Reader.ReadInt32();
                    contentLength = pfc.Reader.ReadInt32();
                    read_success = read_success && (CONTENT_SIGNATURE == dwSignature);
                    if (read_success)
                    {
                        int stringIndent = 0;
                        // Counts down the bytes left in the current block. Each record subtracts
                        // its own size, and the loop ends at zero or below.
                        int length = contentLength;
                        while (0 < length)
                        {
                            ContentDataItem contentData = new ContentDataItem();
                            
                            contentData.Kind = pfc.Reader.ReadInt16();
                            contentData.Type = pfc.Reader.ReadByte();
                            contentData.KindModifier = 0; // NB: The Kind modifier below is in the opposite order as kind/modifier

                            // Each record starts with a 2-byte kind and a 1-byte type, so 3 bytes
                            // are taken off first.
                            length -= (sizeof(short) + sizeof(byte));
                            // End record: one byte is skipped and a 4-character tag is read. Only
                            // the expected tag continues parsing, and then with the new block
                            // length read next; any other tag ends parsing.
                            if (CONTENT_END_SIGNATURE == contentData.Kind)
                            {
                                pfc.Reader.BaseStream.Seek(1, SeekOrigin.Current);
                                string nextBlockTag = pfc.ReadString(4);
                                if (NEXT_CONTENT_BLOCK != nextBlockTag)
                                {
                                    break;
                                }
                                length = pfc.Reader.ReadInt32();
                            }
                            else
                            {
                                // The type byte sets the value's width. For example a DWORD record
                                // uses 3 + 4 = 7 bytes of the block length.
                                switch ((PfcDataTypes)contentData.Type)
                                {
                                case PfcDataTypes.HDT_BYTE:
                                    contentData.Value = pfc.Reader.ReadByte();
                                    length -= (sizeof(byte));
                                    break;
                                case PfcDataTypes.HDT_WORD:
                                case PfcDataTypes.HDT_BOOL:
                                    contentData.Value = pfc.Reader.ReadInt16();
                                    length -= (sizeof(short));
                                    break;
                                case PfcDataTypes.HDT_DWORD:
                                    contentData.Value = pfc.Reader.ReadInt32();
                                    length -= (sizeof(int));
                                    break;
                                // String, pointer and unknown types all carry a 4-byte length then
                                // that many bytes. A 10-byte string therefore uses 3 + 4 + 10 = 17
                                // bytes of the length.
                                case PfcDataTypes.HDT_LPSTR: // FALLTHROUGH
                                case PfcDataTypes.HDT_STRING:
                                    {
                                        int strLen = pfc.Reader.ReadInt32();
                                        length -= strLen + 4; // skip the length
                                        contentData.BytesValue = pfc.Reader.ReadBytes(strLen);
                                    }
                                    break;
                                case PfcDataTypes.HDT_HPVOID:
                                    {
                                        int byteLen = pfc.Reader.ReadInt32();
                                        length -= byteLen + sizeof(int); // skip the length
                                        contentData.BytesValue = pfc.Reader.ReadBytes(byteLen);
                                    }
                                    break;
                                default:
                                    {
                                        int byteLen = pfc.Reader.ReadInt32();
                                        length -= byteLen + sizeof(int);
                                        contentData.BytesValue = pfc.Reader.ReadBytes(byteLen);
                                    }
                                    break;
                                }

                                // An indent record is not stored. Its value is held only until the
                                // next text record.
                                if ((short)ContentKinds.MIP_DATA_INDENT == contentData.Kind)
                                {
                                    stringIndent = contentData.Value;
                                }
                                else
                                {
                                    if ((short)ContentKinds.MIP_DATA_TEXT == contentData.Kind)
                                    {
                                        // The pending indent becomes this text record's modifier
                                        // and is then reset. Text that follows no indent record
                                        // gets modifier 0.
                                        contentData.KindModifier = stringIndent;
                                        stringIndent = 0;
                                    }
                                    // Tagged text is split into embedded attachments and is not
                                    // added to Items.
                                    if ((short)ContentKinds.MIP_DATA_TEXT == contentData.Kind &&
                                        (short)ExtendedKinds.MIP_DATA_TEXT_TAGGED == contentData.KindModifier)
                                    {
                                        // StrValue decodes the full BytesValue at this point,
                                        // because the lazy value has not been set yet.
                                        Match match = _binaryDataTag.Match(contentData.StrValue);
                                        int matchIndex = 0;
                                        while (match.Success && 2 < match.Groups.Count)
                                        {
                                            string dataId = match.Groups[1].Value;

                                            int dataSize = 0;
                                            if (!int.TryParse(match.Groups[2].Value, out dataSize))
                                            {
                                                break;
                                            }

                                            // matchIndex is advanced by a character count of
                                            // decoded text but then used as a byte offset into
                                            // BytesValue. That needs one byte per character in the
                                            // text before each payload.
                                            matchIndex += match.Groups[0].Value.Length;

                                            if (null == Attachments)
                                            {
                                                Attachments = new Dictionary<string, IEnumerable<byte>>();
                                            }

                                            IEnumerable<byte> existingAttachment;
                                            if (Attachments.TryGetValue(dataId, out existingAttachment))
                                            {
                                                // Repeated IDs append to the earlier bytes.
                                                // Skip/Take/Concat are deferred, so the stored
                                                // sequences keep referring to these byte arrays.
                                                Attachments[dataId] = existingAttachment.Concat(contentData.BytesValue.Skip(matchIndex).Take(dataSize));
                                            }
                                            else
                                            {
                                                Attachments.Add( dataId, contentData.BytesValue.Skip(matchIndex).Take(dataSize));
                                            }

                                            // Skips past the payload. For example a 40-character
                                            // tag followed by DATASIZE="100" moves matchIndex from
                                            // 0 to 140.
                                            matchIndex += dataSize;

                                            // The remaining bytes after matchIndex are decoded and
                                            // searched again, so the next tag is found relative to
                                            // that point. A DATASIZE that does not parse as an
                                            // integer ends the loop.
                                            contentData.StrValue = BytesToString(contentData.BytesValue, false, matchIndex);
                                            match = _binaryDataTag.Match(contentData.StrValue);
                                        }
                                    }
                                    else
                                    {
                                        ContentDataItem kv;
                                        // The key joins kind and modifier, so the same kind with
                                        // different indent modifiers lands in separate entries.
                                        if (Items.TryGetValue(CreateKindId((DataKinds)contentData.Kind, (ExtendedKinds)contentData.KindModifier), out kv))
                                        {
                                            if ((short)ContentKinds.MIP_DATA_TEXT == contentData.Kind &&
                                               ((short)ExtendedKinds.MIP_DATA_TEXT_TAGGED == contentData.KindModifier ||
                                                (short)ExtendedKinds.MIP_DATA_TEXT == contentData.KindModifier))
                                            {
                                                // Repeated plain text pieces are merged into the
                                                // first record's bytes instead of being chained, so
                                                // the text reads as one string.
                                                kv.BytesValue = kv.BytesValue.Concat(contentData.BytesValue).ToArray();
                                                continue;
                                            }

                                            // Other repeated kinds are appended to the end of the
                                            // first record's Next chain and keep their file order.
                                            while (null != kv.Next)
                                            {
                                                kv = kv.Next;
                                            }
                                            kv.SetNext(contentData);
                                        }
                                        else
                                        {
                                            Items[CreateKindId((DataKinds)contentData.Kind, (ExtendedKinds)contentData.KindModifier)] = contentData;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (!read_success)
                    {
                        _logger.Error("PfcData.Readin - Bad wSignature was: 0x{0:X}  should have been: 0x{1:X}", wSignature, VMI_SIGNATURE);
                    }
                }
                catch (Exception readEx)
                {
                    _logger.Error(readEx, "PfcData.Readin - Unable to read the PfcObj data.");
                    read_success = false;
                }
                return read_success;
            }
        }

        /// <summary>
        /// An object record of the tree. Its item numbers nNext, nChild, nParent and nPrev link it
        /// to other map entries, and nContent points to its content block.
        /// </summary>
        public class PfcObj : PfcItemHeader
        {
            public short wClass;
            public int dwFlags;
            private int gidIcon;
            public int dwCustomData;
            public int dwPrivateFlags;
            private byte[] bText;
            private byte[] bTabList;
            private string _text;
            private string _tabList;
            private int nContent;
            private PfcContentData _content;
            private ReadPfc _deferredRead;
            public int nNext;
            private int nPrev;
            public int nParent;
            public int nChild;
            public int chrome;
            private byte[] objData;

            /// <summary>
            /// Decoded from the 80-byte text field on first read and cached; the setter overrides
            /// the cached value.
            /// </summary>
            public string szText {
                get 
                {
                    if (null != bText && null == _text)
                    {
                        _text = BytesToString(bText, false, 0);
                    }
                    return _text;
                }
                set
                {
                    _text = value;
                }
                
            }
            public string szTabList {
                get 
                {
                    if (null != bTabList && null == _tabList)
                    {
                        _tabList = BytesToString(bTabList, false, 0);
                    }
                    return _tabList;
                }
                set
                {
                    _tabList = value;
                }
                
            }
            
            /// <summary>
            /// Reads the content block on first access, through the reader saved by Readin. That
            /// read moves the shared stream, so it must happen while the reader is still open, as
            /// during the walk callback.
            /// </summary>
            public PfcContentData Content
            {
                get
                {
                    if (0 != nContent && null == _content && null != _deferredRead && null != _deferredRead.Reader && null != _deferredRead.Reader.BaseStream)
                    {
                        _content = _deferredRead.PfcContentRead(nContent);
                    }
                    // The deferred reader is cleared after the first access, whatever its result,
                    // so later calls return the cached block or null.
                    _deferredRead = null;
                    return _content;
                }
            }

            // A hook for mid-readin bailout.
            public void DropContent(ReadPfc reader)
            {
                // Keeps the first reader given and throws away the cached block, so the next
                // Content access reads the block again.
                if (null == _deferredRead)
                {
                    _deferredRead = reader;
                }
                _content = null;
            }

            /// <summary>
            /// Nothing in this file assigns Sibling, Child, UserLong or UserObj; they are slots for
            /// callers.
            /// </summary>
            public PfcObj Sibling { get; set; }

            public PfcObj Child { get; set; }

            private long _userLong = 0;
            public long UserLong
            {
                get
                {
                    return _userLong;
                }
                set
                {
                    _userLong = value;
                }
            }

            public object UserObj { get; set; }

            private bool _rejected;
            public bool Rejected
            {
                get
                {
                    return _rejected;
                }
            }

            /// <summary>
            /// Sets the flag (true by default, false to clear it) and returns the new value.
            /// </summary>
            public bool Reject(bool setReject = true)
            {
                _rejected = setReject;
                return _rejected;
            }

            public override bool Readin(ReadPfc pfc)
            {
                bool read_success = true;
                try
                {
                    bool header_ok = base.Readin(pfc);

                    wClass = pfc.Reader.ReadInt16();
                    dwFlags = pfc.Reader.ReadInt32();
                    gidIcon = pfc.Reader.ReadInt32();
                    dwCustomData = pfc.Reader.ReadInt32();
                    dwPrivateFlags = pfc.Reader.ReadInt32();
                    // Keeps the top four bits of the private flags. The shift is arithmetic on an
                    // int, so a set top bit gives a negative value; for example 0xF0000000 yields
                    // -1.
                    chrome = dwPrivateFlags >> 28;
                    bText = pfc.Reader.ReadBytes(OBJ_TEXT_BUFFER_SIZE);
                    bTabList = pfc.Reader.ReadBytes(OBJ_TAB_BUFFER_SIZE);

                    // A non-zero content item number keeps a reference to the reader for the lazy
                    // Content getter.
                    nContent = pfc.Reader.ReadInt32();
                    if (0 != nContent)
                    {
                        _deferredRead = pfc;
                    }
                    nNext = pfc.Reader.ReadInt32();
                    nPrev = pfc.Reader.ReadInt32();
                    nParent = pfc.Reader.ReadInt32();
                    nChild = pfc.Reader.ReadInt32();

                    // Counts the bytes read after the item header: 2 + 16 + 80 + 8 + 20 = 126.
                    // With dwSize 140, for example, the remaining 14 bytes are read as trailing
                    // object data.
                    int objHeaderLen = sizeof(short) + (4 * sizeof(uint)) + OBJ_TEXT_BUFFER_SIZE + OBJ_TAB_BUFFER_SIZE + (5 * sizeof(uint));
                    int objDataLen = dwSize - objHeaderLen;
                    if (0 < objDataLen)
                    {
                        objData = pfc.Reader.ReadBytes(objDataLen);
                    }

                    read_success = header_ok;
                }
                catch (Exception readEx)
                {
                    _logger.Error(readEx, "Unable to read the PFC file header.");
                    read_success = false;
                }
                return read_success;
            }

            /// <summary>
            /// True when any bit of flag is set in the private flags.
            /// </summary>
            public bool CheckFlag(PrivateFlags flag)
            {
                return 0 != (dwPrivateFlags & (int)flag);
            }

            public bool IsFolder()
            {
                return ((int)ItemClassification.FOLDER == wClass || (int)ItemClassification.COMPOUND_DOCUMENT == wClass || (int)ItemClassification.TAB_SET == wClass);
            }
            public bool IsFavorite()
            {
                return ((int)ItemClassification.ITEM == wClass);
            }
            public bool IsEmail()
            {
                return ((int)ItemClassification.MAIL_ITEM == wClass);
            }
            public bool IsAttachment()
            {
                // Archive objects count as attachments too, so IsDownloadedArchive picks out a
                // subset of these.
                return ((int)ItemClassification.DOCUMENT == wClass) || ((int)ItemClassification.ARCHIVE == wClass);
            }
            public bool IsDownloadedArchive()
            {
                return ((int)ItemClassification.ARCHIVE == wClass);
            }
        }

        /// <summary>
        /// File header: signature, map offset and root item number. It also loads the map that
        /// turns item numbers into absolute offsets.
        /// </summary>
        public class PfcFileHeader : StreamReadIn
        {
            private string szSignature;
            private int dwMapOffset;
            private int dwMapGrowCount;
            private short wFreeListCount;
            public int nContaining;
            public int dwType;
            public int[] lpMap;

            public override bool Readin(ReadPfc pfc)
            {
                bool read_success = true;
                try
                {
                    // 16 bytes are read whatever the signature's real length, so the fields after
                    // it start at byte 16.
                    szSignature = pfc.ReadString(16);
                    dwMapOffset = pfc.Reader.ReadInt32();
                    dwMapGrowCount = pfc.Reader.ReadInt32();
                    wFreeListCount = pfc.Reader.ReadInt16();
                    nContaining = pfc.Reader.ReadInt32();
                    dwType = pfc.Reader.ReadInt32();

                    read_success = (szSignature == VMF_SIGNATURE);
                    if (read_success)
                    {
                        PfcData map = new PfcData();

                        // The map is an ordinary data item stored at dwMapOffset, so reading it
                        // moves the stream away from the header.
                        pfc.Reader.BaseStream.Seek(dwMapOffset, SeekOrigin.Begin);
                        map.Readin(pfc);

                        // Map the map.
                        int index = 0;
                        // Each 4-byte group of the map payload becomes one offset, in machine byte
                        // order; a 40-byte payload gives 10 entries. Entries from index to the end
                        // are set to 0, and MapGetItemOffset returns 0 for them, which
                        // IsGoodOffset rejects.
                        lpMap = new int[map.buffer.Count() >> 2];
                        for (int i = 0; i < map.buffer.Count(); i += sizeof(int))
                        {
                            lpMap[index] = BitConverter.ToInt32(map.buffer, i);
                            if (0 == lpMap[0])
                            {
                                index++;
                            }
                        }

                        // Terminate the tail...
                        for (; index < lpMap.Count(); index++)
                        {
                            lpMap[index] = 0;
                        }
                    }
                    else
                    {
                        _logger.Error("Signature: '{0}' does not match '{1}'", szSignature, VMF_SIGNATURE);
                    }
                }
                catch (Exception readEx)
                {
                    _logger.Error(readEx, "Unable to read the PFC file header.");
                    read_success = false;
                }
                return read_success;
            }

            /// <summary>
            /// Item 0 means "no item" and returns 0 quietly. Negative or out-of-range numbers are
            /// logged and also return 0, so callers need only IsGoodOffset to check.
            /// </summary>
            public int MapGetItemOffset(int nItem)
            {
                if (0 == nItem)
                {
                    return 0;
                }
                if (0 > nItem)
                {
                    _logger.Error("ReadPfc.MapGetItemOffset: nItem ({0}) must be >= 0.", nItem);
                    return 0;
                }
                if (nItem >= lpMap.Count())
                {
                    _logger.Error("ReadPfc.MapGetItemOffset: nItem ({0}) must be < the lpMapSize ({1}).", nItem, lpMap.Count());
                    return 0;
                }
                return lpMap[nItem];
            }

            /// <summary>
            /// Offsets 0 and 1 are treated as missing entries.
            /// </summary>
            public bool IsGoodOffset(int offset)
            {
                return (0 != offset && 1 != offset);
            }
        }

        /// <summary>
        /// When set, the walk logs each item's index and class, with one extra '-' of prefix per
        /// tree depth.
        /// </summary>
        public bool VerboseLogging { get; set; }

        public ReadPfc(bool verbose = false)
        {
            VerboseLogging = verbose;
        }

        /// <summary>
        /// Seeks to an absolute offset and reads one object; a failed signature check or exception
        /// gives null.
        /// </summary>
        private PfcObj FileHeapRead(int dwOffset)
        {
            PfcObj pfc = new PfcObj();
            try
            {
                Reader.BaseStream.Seek(dwOffset, SeekOrigin.Begin);
                if (!pfc.Readin(this))
                {
                    pfc = null;
                }
            }
            catch (Exception read_ex)
            {
                _logger.Error(read_ex, "Unable to read a PfcObj.");
                pfc = null;
            }
            return pfc;
        }

        /// <summary>
        /// Shared by every Readin call and by lazy content reads. PfcReadin sets it to a reader it
        /// disposes before returning.
        /// </summary>
        public BinaryReader Reader { get; set; }
        public PfcFileHeader Header { get; set; }

        /// <summary>
        /// Item 0 ends a sibling chain, and an unmapped item also gives null. The walk then stops
        /// that chain.
        /// </summary>
        private PfcObj PfcItemRead(int nItem)
        {
            if (0 == nItem)
            {
                return null;
            }

            int dwOffset = Header.MapGetItemOffset(nItem);
            if (!Header.IsGoodOffset(dwOffset))
            {
                _logger.Error("PfcItemRead:  nItem '{0}' not found.", nItem);
                return null;
            }
            return FileHeapRead(dwOffset);
        }

        private PfcContentData FileContentRead(int dwOffset)
        {
            PfcContentData content = new PfcContentData();
            try
            {
                Reader.BaseStream.Seek(dwOffset, SeekOrigin.Begin);
                if (!content.Readin(this))
                {
                    content = null;
                }
            }
            catch (Exception read_ex)
            {
                _logger.Error(read_ex, "Unable to read the a PfcContentData.");
                content = null;
            }
            return content;
        }

        /// <summary>
        /// Same lookup as PfcItemRead but reads a content block. Called only from PfcObj.Content.
        /// </summary>
        private PfcContentData PfcContentRead(int nItem)
        {
            int dwOffset = Header.MapGetItemOffset(nItem);
            if (!Header.IsGoodOffset(dwOffset))
            {
                _logger.Error("PfcContentRead:  nItem '{0}' not found.", nItem);
                return null;
            }
            return FileContentRead(dwOffset);
        }
        /// <summary>
        /// Called once for each object with its parent (null at the root) and previous sibling, and
        /// once more at the end of each list with obj null. Returning false stops the current
        /// sibling list.
        /// </summary>
        public delegate bool HandlePfcObject(ReadPfc reader, PfcObj parent, ReadPfc.PfcObj previousSibling, ReadPfc.PfcObj obj, object context);

        /// <summary>
        /// Walks one sibling chain and recurses into each object's children before moving to its
        /// next sibling. usedIndices spans the whole walk, so an item seen before stops the chain
        /// it reappears in, which cuts off loops.
        /// </summary>
        private bool PfcWalkObjectsRecursive(int nItem, HandlePfcObject handler, PfcObj parent, ref HashSet<int> usedIndices, object context, string logPrefix)
        {
            bool handlerContinue = true;
            try
            {
                PfcObj pfc = null;
                PfcObj previousPfc = null;

                for (; handlerContinue && 0 != nItem; )
                {
                    pfc = PfcItemRead(nItem);
                    if (null != pfc)
                    {
                        if (VerboseLogging)
                        {
                            _logger.Info("{0} PCF item Index: {1}   Class: {2}", logPrefix, nItem, pfc.wClass);
                        }

                        if (!usedIndices.Add(nItem))
                        {
                            _logger.Warn("ReadPfc.PfcWalkObjectsRecursive item: {0} has already been handled in this tree-walk.", nItem);
                            break;
                        }

                        try
                        {
                            // A handler exception is logged and the walk goes on; handlerContinue
                            // keeps its previous value.
                            handlerContinue = handler(this, parent, previousPfc, pfc, context);
                        }
                        catch (Exception handlerEx)
                        {
                            _logger.Error(handlerEx, "ReadPfc.PfcWalkObjectsRecursive exception from the handler callback.");
                        }

                        if (0 != pfc.nChild)
                        {
                            // The child walk's result is ignored, and a false from the handler
                            // inside it stops only that child list.
                            PfcWalkObjectsRecursive(pfc.nChild, handler, pfc, ref usedIndices, context, (VerboseLogging ? (logPrefix + "-") : logPrefix));
                        }
                        previousPfc = pfc;
                        nItem = pfc.nNext;
                    }
                    else
                    {
                        break;
                    }
                }

                if (VerboseLogging && 0 != nItem)
                {
                    _logger.Info("{0} ReadPfc.PfcWalkObjectsRecursive exiting on non-0 item: {1}", logPrefix, nItem);
                }

                // Handle the last child in this list incase it needs to caching inthe callback.
                if (handlerContinue && null != previousPfc)
                {
                    // Here obj is null and previousSibling is the last object read, even when the
                    // chain ended because of a read failure or a repeated item.
                    handlerContinue = handler(this, parent, previousPfc, null, context);
                }
            }
            catch(Exception walkEx)
            {
                _logger.Error(walkEx, "ReadPfc.PfcWalkObjectsRecursive exception.");
                return false;
            }
            // True unless an exception escaped. A handler returning false does not change the
            // result.
            return true; 
        }

        /// <summary>
        /// A fresh set for each walk, so repeated PfcReadin calls do not share seen items.
        /// </summary>
        private bool PfcWalkObjects(int nItem, HandlePfcObject handler, object context)
        {
            HashSet<int> usedIndices = new HashSet<int>();
            return PfcWalkObjectsRecursive(nItem, handler, null, ref usedIndices, context, "");
        }

        public bool PfcReadin(Stream fileStream, HandlePfcObject handler, object context = null)
        {
            bool success = false;
            Header = new PfcFileHeader();
            // Disposing the BinaryReader also closes fileStream. Any Content not read during the
            // walk cannot be loaded afterwards.
            using (BinaryReader reader = Reader = new BinaryReader(fileStream))
            {
                if (Header.Readin(this))
                {
                    success = PfcWalkObjects(Header.nContaining, handler, context);
                }
            }
            return success;
        }

        /// <summary>
        /// The offset applies only on the default-encoding path; callers here that pass an offset
        /// use that path. Trailing NULs are removed after decoding.
        /// </summary>
        public static string BytesToString(byte[] bytes, bool isUtf8 = false, int offset = 0)
        {
            return _trailingZeros.Replace(isUtf8 ? Encoding.UTF8.GetString(bytes) : Encoding.Default.GetString(bytes, offset, bytes.Count() - offset), "");
        }

        /// <summary>
        /// Reads exactly sourceLen bytes and strips trailing NULs. For example, 4 bytes of a tag
        /// followed by padding compare as the bare tag text.
        /// </summary>
        public string ReadString(int sourceLen, bool isUtf8 = false)
        {
            return BytesToString(Reader.ReadBytes(sourceLen), isUtf8);
        }

        /// <summary>
        /// Packs kind and modifier into one key: kind 7 with modifier 3 gives 7003. Keys stay
        /// distinct only while the modifier is between 0 and 999.
        /// </summary>
        public static int CreateKindId(DataKinds kind, ExtendedKinds extended = ExtendedKinds.MIP_DATA_TEXT)
        {
            return ((int)kind * 1000) + (int)extended;
        }
    }
}
