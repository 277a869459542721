/*
 * Three cooperating pieces live here: a scanner that pulls typed binary records and readable text
 * out of two metadata regions of a byte array, a GDK search listener that drives a remote
 * recorded-playback session and streams its frames to an exporter, and a probe that test-decodes a
 * limited number of video key frames. The search source is driven by callbacks. A connection leads
 * to a spot list request, the chosen spot or scope is located, playback starts, and frames are
 * forwarded until the requested end time or the end of the scope. Every outcome funnels through
 * Complete or Fail, which set one wait handle that Export polls. The probe receives each written
 * frame from the source and keeps its own running counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace tester_app_mp4_exporter
{
    /// <summary>
    /// One decoded metadata record; which value fields are filled depends on RecordType, as set by
    /// TryReadRecord.
    /// </summary>
    internal sealed class G2MetadataRecord
    {
        /// <summary>
        /// Index of the record's first byte (the field id) within the scanned byte array.
        /// </summary>
        public int Offset;
        public byte FieldId;
        /// <summary>
        /// Second byte of the record; records whose type byte matches none of the four handled
        /// kinds are never produced.
        /// </summary>
        public G2MetadataRecordType RecordType;
        /// <summary>
        /// Total bytes the record occupies: 12 for Reference, 14 for Integer and Float, and 10 plus
        /// BlobLength for Blob.
        /// </summary>
        public int Length;
        public uint ArgumentA;
        /// <summary>
        /// For Integer and Float this is the declared value size, always 4; for Reference it is the
        /// raw word at +6; Blob records leave it at 0.
        /// </summary>
        public uint ArgumentB;
        public ushort ArgumentC16;
        public uint ValueUInt32;
        public float ValueFloat;
        public int BlobLength;
        /// <summary>
        /// Blob payload as ASCII with trailing NULs removed, or null when the payload holds any
        /// non-printable byte other than NUL.
        /// </summary>
        public string PrintableText;
        public string SemanticName;
        public string SemanticValue;

        /// <summary>
        /// Builds a one-line description: the offset as six hex digits, the field id and the type
        /// byte, then a type-specific part and the optional semantic suffix.
        /// </summary>
        public string ToSummary()
        {
            var prefix = string.Format(CultureInfo.InvariantCulture, "0x{0:X6} field={1} type=0x{2:X2}", Offset, FieldId, (byte)RecordType);
            // The suffix is " [Name=Value]" when both are present, " [Name]" when only the name is
            // set, and empty when the name is blank.
            var semantic = string.IsNullOrWhiteSpace(SemanticName) ? string.Empty : string.Format(CultureInfo.InvariantCulture, " [{0}{1}]", SemanticName, string.IsNullOrWhiteSpace(SemanticValue) ? string.Empty : "=" + SemanticValue);
            switch (RecordType)
            {
                case G2MetadataRecordType.Reference:
                    return string.Format(CultureInfo.InvariantCulture, "{0} ref(a=0x{1:X}, b={2}, c={3}){4}", prefix, ArgumentA, ArgumentB, ArgumentC16, semantic);
                case G2MetadataRecordType.Integer:
                    return string.Format(CultureInfo.InvariantCulture, "{0} int(a=0x{1:X}, size={2}, value={3}){4}", prefix, ArgumentA, ArgumentB, ValueUInt32, semantic);
                case G2MetadataRecordType.Float:
                    // Floats print with at most three decimals and no trailing zeros, so 1.5
                    // prints "1.5" and 2.0 prints "2".
                    return string.Format(CultureInfo.InvariantCulture, "{0} float(a=0x{1:X}, size={2}, value={3}){4}", prefix, ArgumentA, ArgumentB, ValueFloat.ToString("0.###", CultureInfo.InvariantCulture), semantic);
                case G2MetadataRecordType.Blob:
                    // Blobs without decodable text report only their length; text blobs also quote
                    // the decoded string.
                    if (string.IsNullOrWhiteSpace(PrintableText))
                    {
                        return string.Format(CultureInfo.InvariantCulture, "{0} blob(len={1}){2}", prefix, BlobLength, semantic);
                    }
                    return string.Format(CultureInfo.InvariantCulture, "{0} blob(len={1}, text=\"{2}\"){3}", prefix, BlobLength, PrintableText, semantic);
                default:
                    // Reached only for records not built by TryReadRecord, since that method
                    // produces just the four handled types.
                    return prefix + " unknown" + semantic;
            }
        }
    }

    /// <summary>
    /// Result of parsing one region: its clamped bounds, the optional magic header and the records
    /// and text found in it.
    /// </summary>
    internal sealed class G2MetadataSectionInfo
    {
        public string Name;
        public int StartOffset;
        public int EndOffset;
        public string Magic;
        /// <summary>
        /// Stays -1 when neither magic marker was located, which also skips reading the header
        /// words.
        /// </summary>
        public int HeaderOffset = -1;
        public uint HeaderValueA;
        public uint HeaderValueB;
        /// <summary>
        /// Records after trimming to the neighbourhood of readable text, not every record the scan
        /// found.
        /// </summary>
        public G2MetadataRecord[] Records;
        /// <summary>
        /// Distinct non-blank texts from Records in the order they first appear.
        /// </summary>
        public string[] TextValues;
        public G2ExportMetadata ExportMetadata;
    }

    /// <summary>
    /// Stateless parser; both entry points share the same scan, trim and text extraction steps and
    /// differ only in bounds and in how much text they keep.
    /// </summary>
    internal sealed class G2MetadataSectionParser
    {
        /// <summary>
        /// Scans the given range for records and keeps the stretch around the first four readable
        /// text records.
        /// </summary>
        public G2MetadataSectionInfo ParseProductSection(byte[] data, int startOffset, int endOffset)
        {
            var section = new G2MetadataSectionInfo();
            section.Name = "ProductMetadata";
            // Both bounds are clamped to the array so an out-of-range request scans only what
            // exists; an inverted range yields no records.
            section.StartOffset = Math.Max(0, startOffset);
            section.EndOffset = Math.Min(data.Length, endOffset);
            // Up to four interesting texts define the kept cluster, plus two records of context on
            // either side.
            section.Records = TrimToTextCluster(ScanRecords(data, section.StartOffset, section.EndOffset), 4);
            section.TextValues = ExtractTextValues(section.Records);
            return section;
        }

        /// <summary>
        /// Builds the aux section from whichever magic offset is non-negative, preferring the PZ
        /// marker for the header position and the ClipAuxInfo marker for the scan start.
        /// </summary>
        public G2MetadataSectionInfo ParseAuxSection(byte[] data, int pzMagicOffset, int clipAuxMagicOffset)
        {
            var section = new G2MetadataSectionInfo();
            section.Name = "ClipAuxInfo";
            // A negative offset means the marker was not found; with both negative the section
            // starts at 0 and has no header.
            section.HeaderOffset = pzMagicOffset >= 0 ? pzMagicOffset : clipAuxMagicOffset;
            section.StartOffset = section.HeaderOffset >= 0 ? section.HeaderOffset : 0;
            // The aux section spans at most AuxSectionSize bytes from its start.
            section.EndOffset = Math.Min(data.Length, section.StartOffset + G2FDbHeaderParser.AuxSectionSize);
            // The label names the ClipAuxInfo marker whenever its offset was found, and the PZ
            // label in every other case, including when neither was found.
            section.Magic = clipAuxMagicOffset >= 0 ? "ClipAuxInfoMagic" : "This is PZ Magic";

            // The two header words sit at +4 and +8 after the 16-byte magic text, so 28 bytes must
            // be available from the magic before reading them.
            if (section.HeaderOffset >= 0 && section.HeaderOffset + 28 <= data.Length)
            {
                section.HeaderValueA = ReadUInt32LE(data, section.HeaderOffset + 16 + 4);
                section.HeaderValueB = ReadUInt32LE(data, section.HeaderOffset + 16 + 8);
            }

            // Scanning begins just past the magic text so its characters are not read as record
            // bytes; both markers are 16 ASCII characters.
            int scanStart = section.StartOffset;
            if (clipAuxMagicOffset >= 0)
            {
                scanStart = clipAuxMagicOffset + Encoding.ASCII.GetByteCount("ClipAuxInfoMagic");
            }
            else if (pzMagicOffset >= 0)
            {
                scanStart = pzMagicOffset + Encoding.ASCII.GetByteCount("This is PZ Magic");
            }

            // Only the first interesting text anchors the trim here, so the kept slice is at most
            // five records long.
            section.Records = TrimToTextCluster(ScanRecords(data, scanStart, section.EndOffset), 1);
            section.TextValues = ExtractTextValues(section.Records);
            return section;
        }

        /// <summary>
        /// Walks the range byte by byte: a successful read jumps past the whole record, a failed
        /// one moves forward by a single byte to resynchronise.
        /// </summary>
        private static G2MetadataRecord[] ScanRecords(byte[] data, int startOffset, int endOffset)
        {
            var records = new List<G2MetadataRecord>();
            int limit = Math.Min(data.Length, endOffset);
            int offset = Math.Max(0, startOffset);
            // The loop needs at least three bytes left; with limit 10 the last offset tried is 7.
            while (offset < limit - 2)
            {
                G2MetadataRecord record;
                int recordLength;
                if (TryReadRecord(data, offset, limit, out record, out recordLength))
                {
                    records.Add(record);
                    offset += recordLength;
                    continue;
                }

                // Advancing one byte lets the scan recover from garbage or misaligned data, at the
                // cost of possibly accepting a false match inside other data.
                offset++;
            }

            return records.ToArray();
        }

        /// <summary>
        /// Reads one record at offset without going past endOffset. The layout is: field id byte,
        /// type byte, 32-bit ArgumentA at +2, a 32-bit word at +6, then the type's payload. All
        /// multi-byte integers are little-endian.
        /// </summary>
        private static bool TryReadRecord(byte[] data, int offset, int endOffset, out G2MetadataRecord record, out int recordLength)
        {
            record = null;
            recordLength = 0;
            // Both header bytes must lie inside the range before anything is read.
            if (offset < 0 || offset + 2 > endOffset)
            {
                return false;
            }

            byte fieldId = data[offset];
            G2MetadataRecordType recordType = (G2MetadataRecordType)data[offset + 1];
            // Field ids outside 1..0x40 reject the position, which keeps the byte-wise scan from
            // matching most random data.
            if (fieldId == 0 || fieldId > 0x40)
            {
                return false;
            }

            // Reference: ArgumentA at +2, ArgumentB at +6 and a 16-bit ArgumentC16 at +10, for 12
            // bytes in all.
            if (recordType == G2MetadataRecordType.Reference)
            {
                if (offset + 12 > endOffset)
                {
                    return false;
                }

                record = new G2MetadataRecord();
                record.Offset = offset;
                record.FieldId = fieldId;
                record.RecordType = G2MetadataRecordType.Reference;
                record.ArgumentA = ReadUInt32LE(data, offset + 2);
                record.ArgumentB = ReadUInt32LE(data, offset + 6);
                record.ArgumentC16 = ReadUInt16LE(data, offset + 10);
                record.Length = 12;
                recordLength = 12;
                return true;
            }

            // Integer: the word at +6 is a size that must be exactly 4, followed by the 32-bit
            // value at +10, for 14 bytes.
            if (recordType == G2MetadataRecordType.Integer)
            {
                if (offset + 14 > endOffset)
                {
                    return false;
                }

                uint size = ReadUInt32LE(data, offset + 6);
                // Any other size is treated as a non-record, and the scan then moves on by one
                // byte.
                if (size != 4)
                {
                    return false;
                }

                record = new G2MetadataRecord();
                record.Offset = offset;
                record.FieldId = fieldId;
                record.RecordType = G2MetadataRecordType.Integer;
                record.ArgumentA = ReadUInt32LE(data, offset + 2);
                record.ArgumentB = size;
                record.ValueUInt32 = ReadUInt32LE(data, offset + 10);
                record.Length = 14;
                recordLength = 14;
                return true;
            }

            // Float shares the Integer layout, but the four bytes at +10 are read as a
            // single-precision value.
            if (recordType == G2MetadataRecordType.Float)
            {
                if (offset + 14 > endOffset)
                {
                    return false;
                }

                uint size = ReadUInt32LE(data, offset + 6);
                if (size != 4)
                {
                    return false;
                }

                record = new G2MetadataRecord();
                record.Offset = offset;
                record.FieldId = fieldId;
                record.RecordType = G2MetadataRecordType.Float;
                record.ArgumentA = ReadUInt32LE(data, offset + 2);
                record.ArgumentB = size;
                record.ValueFloat = BitConverter.ToSingle(data, offset + 10);
                record.Length = 14;
                recordLength = 14;
                return true;
            }

            // Blob: the word at +6 is the payload length, and the payload follows at +10; for
            // example a length of 5 gives a 15-byte record.
            if (recordType == G2MetadataRecordType.Blob)
            {
                if (offset + 10 > endOffset)
                {
                    return false;
                }

                uint blobLength = ReadUInt32LE(data, offset + 6);
                // Empty payloads, payloads over 64 KiB and payloads running past the range are
                // rejected; the int plus uint sum is computed as long, so it cannot wrap.
                if (blobLength == 0 || blobLength > 65536 || offset + 10 + blobLength > endOffset)
                {
                    return false;
                }

                record = new G2MetadataRecord();
                record.Offset = offset;
                record.FieldId = fieldId;
                record.RecordType = G2MetadataRecordType.Blob;
                record.ArgumentA = ReadUInt32LE(data, offset + 2);
                record.BlobLength = (int)blobLength;
                record.PrintableText = TryDecodePrintableText(data, offset + 10, (int)blobLength);
                record.Length = 10 + (int)blobLength;
                recordLength = record.Length;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects the distinct non-blank blob texts, comparing ordinally and keeping first-seen
        /// order; a null array yields an empty array.
        /// </summary>
        private static string[] ExtractTextValues(G2MetadataRecord[] records)
        {
            var values = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (records == null)
            {
                return values.ToArray();
            }

            for (int i = 0; i < records.Length; i++)
            {
                string value = records[i].PrintableText;
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                // HashSet.Add returns false for a repeat, so only the first copy of each text is
                // kept.
                if (seen.Add(value))
                {
                    values.Add(value);
                }
            }

            return values.ToArray();
        }

        /// <summary>
        /// Keeps the records from two before the first interesting text to two after the last one
        /// counted, stopping once maxTextCount texts have been seen. Example: ten records with
        /// interesting text at 3 and 5 and a limit of 4 keeps indexes 1..7.
        /// </summary>
        private static G2MetadataRecord[] TrimToTextCluster(G2MetadataRecord[] records, int maxTextCount)
        {
            if (records == null || records.Length == 0)
            {
                return records;
            }

            int firstText = -1;
            int lastText = -1;
            int textCount = 0;
            for (int i = 0; i < records.Length; i++)
            {
                if (!IsInterestingMetadataText(records[i].PrintableText))
                {
                    continue;
                }

                if (firstText < 0)
                {
                    firstText = i;
                }

                lastText = i;
                textCount++;
                // Stopping here makes lastText the maxTextCount-th match, so later text records
                // fall outside the slice unless they are within two records of it.
                if (textCount >= maxTextCount)
                {
                    break;
                }
            }

            // With no interesting text the full, untrimmed array is returned.
            if (firstText < 0 || lastText < 0)
            {
                return records;
            }

            // The margins are clamped to the array bounds, so a text at index 0 keeps indexes
            // 0..2.
            int start = Math.Max(0, firstText - 2);
            int end = Math.Min(records.Length - 1, lastText + 2);
            int count = end - start + 1;
            G2MetadataRecord[] trimmed = new G2MetadataRecord[count];
            Array.Copy(records, start, trimmed, 0, count);
            return trimmed;
        }

        /// <summary>
        /// Accepts a trimmed length of 3..80 made only of letters, digits and " _-.()/", with at
        /// least one letter or digit.
        /// </summary>
        private static bool IsInterestingMetadataText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim();
            if (trimmed.Length < 3 || trimmed.Length > 80)
            {
                return false;
            }

            bool hasLetterOrDigit = false;
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                if (char.IsLetterOrDigit(ch))
                {
                    hasLetterOrDigit = true;
                    continue;
                }

                if (ch == ' ' || ch == '_' || ch == '-' || ch == '.' || ch == '(' || ch == ')' || ch == '/')
                {
                    continue;
                }

                return false;
            }

            return hasLetterOrDigit;
        }

        /// <summary>
        /// Returns the payload as ASCII only when every non-NUL byte is printable (0x20..0x7E) and
        /// at least one such byte exists. Otherwise it returns null.
        /// </summary>
        private static string TryDecodePrintableText(byte[] data, int offset, int length)
        {
            if (offset < 0 || length <= 0 || offset + length > data.Length)
            {
                return null;
            }

            bool seenPrintable = false;
            for (int i = 0; i < length; i++)
            {
                byte b = data[offset + i];
                // NUL bytes are tolerated anywhere during validation; only trailing ones are
                // stripped later, so inner NULs remain in the returned string.
                if (b == 0)
                {
                    continue;
                }

                // A single control or high byte rejects the whole payload rather than being
                // skipped.
                if (b < 0x20 || b > 0x7E)
                {
                    return null;
                }

                seenPrintable = true;
            }

            // A payload made only of NULs is not text.
            if (!seenPrintable)
            {
                return null;
            }

            // Trailing padding is dropped, so the bytes 'A','B',0,0 decode to "AB".
            int end = offset + length;
            while (end > offset && data[end - 1] == 0)
            {
                end--;
            }

            if (end <= offset)
            {
                return null;
            }

            return Encoding.ASCII.GetString(data, offset, end - offset);
        }

        /// <summary>
        /// Assembles four bytes in little-endian order; the bytes 01 02 00 00 give 0x201 (513). The
        /// caller must guarantee that offset+3 is in range.
        /// </summary>
        private static uint ReadUInt32LE(byte[] data, int offset)
        {
            return (uint)data[offset]
                | ((uint)data[offset + 1] << 8)
                | ((uint)data[offset + 2] << 16)
                | ((uint)data[offset + 3] << 24);
        }

        /// <summary>
        /// Two-byte little-endian read; the bytes 34 12 give 0x1234.
        /// </summary>
        private static ushort ReadUInt16LE(byte[] data, int offset)
        {
            return (ushort)(data[offset] | (data[offset + 1] << 8));
        }
    }

    /// <summary>
    /// Listener for one recorded-playback session at a time. Export starts it and blocks, while the
    /// GDK callbacks advance the session and decide how it ends.
    /// </summary>
    internal sealed class GdkSearchFrameSource : GDK.g2search_g2_listener, IDisposable
    {
        private GDK.g2search_g2 _search;
        /// <summary>
        /// Channel returned by connect_ras; -1 until then, and callbacks for other channels are
        /// ignored.
        /// </summary>
        private int _channel = -1;
        /// <summary>
        /// Signalled exactly once per export, by Complete or by Fail, and waited on by Export.
        /// </summary>
        private ManualResetEvent _completed;
        private ExportRequest _request;
        private IMediaExporter _exporter;
        private IVideoDecodeProbe _decodeProbe;
        private ExportSessionSummary _summary;
        /// <summary>
        /// Set by Fail and rethrown from Export, so errors raised inside callbacks surface to the
        /// caller.
        /// </summary>
        private Exception _failure;
        /// <summary>
        /// Set when the end of the requested window or scope is reached, so a disconnect after that
        /// counts as completion rather than failure.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Once true, Complete and Fail do nothing and most callbacks return at once, so the first
        /// outcome wins.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Last progress label; it is printed to the console and appended to failure and timeout
        /// messages.
        /// </summary>
        private string _stage;
        private GDK.g2channel_set _channels;
        /// <summary>
        /// Prevents a second play request when further move commands end after playback has begun.
        /// </summary>
        private bool _playbackStarted;
        /// <summary>
        /// Allows a single scope-list fallback; a second need for one ends the export with a
        /// failure.
        /// </summary>
        private bool _fallbackToScopeListRequested;
        private bool _spotListRequested;

        /// <summary>
        /// Resets all per-export state, connects, then waits until a callback completes or fails
        /// the export or CompletionTimeout expires. It returns the summary or throws the stored
        /// failure.
        /// </summary>
        public ExportSessionSummary Export(ExportRequest request, IMediaExporter exporter, IVideoDecodeProbe decodeProbe)
        {
            // Disconnects and releases the search session of an earlier call.
            Dispose();
            _request = request;
            _exporter = exporter;
            _decodeProbe = decodeProbe;
            _summary = new ExportSessionSummary();
            _summary.Request = request;
            _failure = null;
            _stopRequested = false;
            _channel = -1;
            _finished = false;
            _playbackStarted = false;
            _fallbackToScopeListRequested = false;
            _spotListRequested = false;
            _stage = "initializing";
            // The channel set built from the requested camera is reused for the interest list, the
            // camera list and both list requests.
            _channels = new GDK.g2channel_set(_request.Camera);
            if (_completed != null)
            {
                _completed.Dispose();
            }
            _completed = new ManualResetEvent(false);

            // The listener must be attached before connecting so the connection callback reaches
            // this instance.
            _search = new GDK.g2search_g2();
            _search.set_listener(this);
            _search.startup(1);

            GDK.G2NETWORK_INFO info = new GDK.G2NETWORK_INFO();
            info._address = request.Host;
            info._user_id = request.Username;
            info._password = request.Password ?? string.Empty;
            info.set_port(GDK.G2NETWORK_INFO.PORT_TYPE.SEARCH_PORT, request.SearchPort);

            SetStage("connecting");

            GDK.G2CONNECT_RES connectRes;
            // A negative channel means the connection attempt failed; the result structure
            // supplies the error text.
            _channel = _search.connect_ras(ref info, request.PortUnity, out connectRes);
            if (_channel < 0)
            {
                throw new InvalidOperationException(BuildConnectError(connectRes));
            }

            // The deadline covers the whole export, from connection to the last frame.
            DateTime deadline = DateTime.UtcNow + request.CompletionTimeout;
            // Waiting in 100 ms slices lets pending Windows messages be pumped with DoEvents and
            // the deadline be checked between waits.
            while (!_completed.WaitOne(100))
            {
                Application.DoEvents();
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException(string.Format("Timed out while waiting for recorded frame export. Last stage: {0}", _stage));
                }
            }

            // A failure reported by a callback is rethrown here on the calling thread.
            if (_failure != null)
            {
                throw _failure;
            }

            return _summary;
        }

        /// <summary>
        /// Disconnects if the session allows it, releases the search object and the wait handle,
        /// and can be called repeatedly.
        /// </summary>
        public void Dispose()
        {
            if (_search != null)
            {
                // Disconnect errors are swallowed so cleanup still runs.
                try
                {
                    if (_channel >= 0 && _search.is_disconnectable(_channel))
                    {
                        _search.disconnect(_channel);
                    }
                }
                catch
                {
                }

                _search.cleanup();
                _search = null;
            }

            if (_completed != null)
            {
                _completed.Dispose();
                _completed = null;
            }
        }

        public void on_g2search_g2_connected(int handle, int channel)
        {
            // Connections on any other channel are dropped. Only the channel returned by
            // connect_ras is served; before that call has returned the channel is not known yet,
            // and the connection is this source's own.
            if (_channel >= 0 && channel != _channel)
            {
                _search.disconnect(channel);
                return;
            }

            // Registers the camera for search and requests the spot list; any step that fails ends
            // the export with a message.
            try
            {
                SetStage("connected");
                GDK.G2ROLLBACK_INFO rollbackInfo = new GDK.G2ROLLBACK_INFO(_request.Camera);
                if (!_search.set_camera_list_interest(channel, _channels))
                {
                    Fail("Failed to set search camera interest list.");
                    return;
                }

                bool configChanged;
                // The rollback info targets the requested camera, and configChanged is not used
                // afterwards.
                if (!_search.set_camera_list(channel, _channels, rollbackInfo, false, out configChanged))
                {
                    Fail("Failed to set search camera list.");
                    return;
                }

                // Repeated connection callbacks do not issue a second spot list request.
                EnsureSpotListRequested(channel);
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
        }

        /// <summary>
        /// A disconnect before the export has finished counts as success only if a stop was already
        /// requested; otherwise it fails with the device's reason text.
        /// </summary>
        public void on_g2search_g2_disconnected(int handle, int channel, GDK.G2DISCONNECT_REASON.TYPE reason)
        {
            if (_finished)
            {
                return;
            }

            if (_stopRequested)
            {
                SetStage("disconnected-after-stop");
                Complete();
                return;
            }

            Fail(string.Format("Disconnected while exporting: {0}", GDK.g2foundation.get_string_disconnect_reason(reason)));
        }

        public void on_g2search_g2_query_options_search_base(int handle, int channel, ref GDK.G2SEARCH_G2_OPTIONS_SEARCH_BASE options)
        {
        }

        public void on_g2search_g2_query_options_player(int handle, int channel, ref GDK.G2SEARCH_G2_OPTIONS_PLAYER options)
        {
        }

        public void on_g2search_g2_receive_record_time_info_load(int handle, int channel, ref GDK.G2RECORD_TIME_INFO rti)
        {
        }

        public void on_g2search_g2_receive_record_time_info_load_end(int handle, int channel, GDK.G2RECORD_TIME_INFO.RESOLUTION resolution, GDK.G2RECORD_TIME_INFO.COMMAND command)
        {
            if (_finished)
            {
                return;
            }

            if (channel != _channel)
            {
                return;
            }
        }

        /// <summary>
        /// Accepts only non-empty frames for the requested camera on the active channel. It copies
        /// each payload and drops frames before From, writes the rest to the exporter and probe,
        /// and updates the summary.
        /// </summary>
        public void on_g2search_g2_receive_frame_data(int handle, int channel, ref GDK.G2FRAME frame)
        {
            if (_finished || channel != _channel)
            {
                return;
            }

            if (frame.channel != _request.Camera)
            {
                return;
            }

            if (frame.data_size == 0 || frame._data == IntPtr.Zero)
            {
                return;
            }

            try
            {
                SetStage("receiving-frames");
                CapturedFrame captured = new CapturedFrame();
                captured.Channel = frame.channel;
                captured.StreamId = frame.stream_id;
                captured.FrameType = frame.type;
                captured.DecoderType = frame.decoder;
                captured.DeviceTime = frame.local_time;
                captured.Spot = frame.spot;
                // The template keeps the frame's metadata for the decode probe; clearing its data
                // pointer and setting its size to the managed copy's length lets it be used after
                // the callback returns.
                captured.FrameTemplate = frame;
                captured.Width = frame._width;
                captured.Height = frame._height;
                captured.Payload = CopyPayload(ref frame);
                captured.FrameTemplate._data = IntPtr.Zero;
                captured.FrameTemplate._index._data_size = (uint)captured.Payload.Length;

                DateTime deviceDateTime = captured.DeviceDateTime;
                // Frames earlier than From are discarded without being counted; with From 10:00:00
                // a frame at 09:59:58 is skipped.
                if (deviceDateTime < _request.From)
                {
                    return;
                }

                // The exporter receives the frame before the probe, so a probe failure cannot stop
                // the frame from being written.
                _exporter.WriteFrame(captured);
                if (_decodeProbe != null)
                {
                    _decodeProbe.Observe(captured);
                }
                _summary.TotalFrames++;
                if (captured.IsVideo)
                {
                    _summary.VideoFrames++;
                    _summary.VideoBytes += captured.Payload.Length;
                }
                else if (captured.IsAudio)
                {
                    _summary.AudioFrames++;
                    _summary.AudioBytes += captured.Payload.Length;
                }

                // EffectiveFrom is the time of the first written frame and EffectiveTo the time of
                // the latest one.
                if (!_summary.EffectiveFrom.HasValue)
                {
                    _summary.EffectiveFrom = deviceDateTime;
                }

                _summary.EffectiveTo = deviceDateTime;

                // The frame that reaches To is still written before the stop; with To 10:05:00 a
                // frame at exactly 10:05:00 is exported and ends the session.
                if (deviceDateTime >= _request.To && !_stopRequested)
                {
                    SetStage("stopping-at-requested-end");
                    _stopRequested = true;
                    _search.request_stop(_channel);
                    Complete();
                }
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
        }

        public void on_g2search_g2_receive_text_in(int handle, int channel, ref GDK.G2EVENT ei)
        {
        }

        public void on_g2search_g2_receive_event(int handle, int channel, ref GDK.G2EVENT ei)
        {
        }

        public void on_g2search_g2_receive_anpr(int handle, int channel, ref GDK.G2EVENT ei)
        {
        }

        public void on_g2search_g2_receive_notify_command_begin(int handle, int channel, GDK.G2PLAYER.COMMAND_AND_SPEED command)
        {
            if (_finished || channel != _channel)
            {
                return;
            }
            SetStage("command-begin:" + command.ToString());
        }

        public void on_g2search_g2_receive_notify_command_end(int handle, int channel, GDK.G2PLAYER.COMMAND_AND_SPEED command)
        {
            if (_finished || channel != _channel)
            {
                return;
            }

            // The end of the first move command, issued after a spot or scope was located, is what
            // starts playback.
            if (!_playbackStarted && GDK.G2PLAYER.is_command_move(command))
            {
                try
                {
                    RequestPlay(channel);
                }
                catch (Exception ex)
                {
                    Fail(ex.Message);
                }
            }
        }

        public void on_g2search_g2_receive_notify_play_speed_changed(int handle, int channel, GDK.G2PLAYER.COMMAND_AND_SPEED speed)
        {
            if (_finished || channel != _channel)
            {
                return;
            }
            SetStage("play-speed:" + speed.ToString());
        }

        public void on_g2search_g2_receive_notify_frame_not_found(int handle, int channel, GDK.G2SPOT spot, GDK.G2PLAYER.PRECISION precision)
        {
            if (_finished || channel != _channel)
            {
                return;
            }
            SetStage("frame-not-found:" + precision.ToString());
        }

        /// <summary>
        /// Reaching the end of the scope, whether or not it was played, completes the export
        /// normally.
        /// </summary>
        public void on_g2search_g2_receive_notify_out_of_scope(int handle, int channel, GDK.G2PLAYER.OUT_OF_SCOPE status)
        {
            if (_finished || channel != _channel)
            {
                return;
            }
            SetStage("out-of-scope:" + status.ToString());
            if (status == GDK.G2PLAYER.OUT_OF_SCOPE.END_OF_SCOPE || status == GDK.G2PLAYER.OUT_OF_SCOPE.END_OF_SCOPE_PLAYED)
            {
                _stopRequested = true;
                Complete();
            }
        }

        /// <summary>
        /// Any rollback request from the library is answered with info for the requested camera.
        /// </summary>
        public void on_g2search_g2_receive_notify_get_rollback_info(int handle, int channel, ref GDK.G2ROLLBACK_INFO rbi)
        {
            rbi = new GDK.G2ROLLBACK_INFO(_request.Camera);
        }

        /// <summary>
        /// Player errors and "no recorded data" fail without a channel check; Fail ignores them
        /// once the export has finished.
        /// </summary>
        public void on_g2search_g2_receive_notify_player_error(int handle, int channel, GDK.G2PLAYER.PLAYER_ERROR error)
        {
            Fail(string.Format("Player error during export: {0}", error));
        }

        public void on_g2search_g2_receive_event_log_load_end(int handle, int channel, GDK.G2EVENT[] list)
        {
        }

        public void on_g2search_g2_receive_event_log_load_stop(int handle, int channel, GDK.G2EVENT[] list)
        {
        }

        public void on_g2search_g2_receive_text_in_log_load_end(int handle, int channel, GDK.G2EVENT[] list)
        {
        }

        public void on_g2search_g2_receive_text_in_log_load_stop(int handle, int channel, GDK.G2EVENT[] list)
        {
        }

        public void on_g2search_g2_receive_anpr_record_load_end(int handle, int channel, GDK.G2EVENT[] list)
        {
        }

        public void on_g2search_g2_receive_anpr_record_load_stop(int handle, int channel, GDK.G2EVENT[] list)
        {
        }

        public void on_g2search_g2_receive_gps_data_record_load_end(int handle, int channel, GDK.G2EVENT[] list)
        {
        }

        public void on_g2search_g2_receive_gps_data_record_load_stop(int handle, int channel, GDK.G2EVENT[] list)
        {
        }

        public void on_g2search_g2_receive_scope_list(int handle, int channel, GDK.G2SCOPE[] scopes, int type)
        {
            if (_finished || channel != _channel)
            {
                return;
            }

            try
            {
                HandleScopeList(channel, scopes, type);
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
        }

        public void on_g2search_g2_receive_spot_list(int handle, int channel, GDK.G2SPOT[] spots)
        {
            if (_finished || channel != _channel)
            {
                return;
            }

            try
            {
                HandleSpotList(channel, spots);
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
        }

        public void on_g2search_g2_receive_no_recorded_data(int handle, int channel)
        {
            Fail("The device reported no recorded data for the requested window.");
        }

        public void on_g2search_g2_receive_db_info(int handle, int channel, ref GDK.G2SEARCH_G2_REMOTE_DB di)
        {
        }

        public void on_g2search_g2_receive_db_info_external(int handle, int channel, GDK.G2SEARCH_EXTERNAL_DISK[] dis)
        {
        }

        public void on_g2search_g2_receive_db_selected(int handle, int channel, uint id, GDK.G2SEARCH_G2_REMOTE_DB.DB_SELECT_RESULT result)
        {
        }

        public void on_g2search_g2_receive_virtual_channelmap(int handle, int channel)
        {
        }

        public void on_g2search_g2_require_prepare_rollback(int handle, int channel, bool prepare)
        {
        }

        public void on_g2search_g2_probe_session_profile(int handle, int channel, ref GDK.G2PROBE_SESSION_PROFILE probe)
        {
        }

        /// <summary>
        /// Issues the spot list request at From once; a refused request fails the export.
        /// </summary>
        private void EnsureSpotListRequested(int channel)
        {
            if (_spotListRequested)
            {
                return;
            }

            _spotListRequested = true;
            SetStage("requesting-spot-list");
            if (!_search.request_spot_list(channel, (GDK.G2TIME)_request.From, _channels, true))
            {
                Fail("Failed to request recorded spot list.");
            }
        }

        /// <summary>
        /// Asks for the GOTO scopes covering From..To when no usable spot exists; if the fallback
        /// was already used, it fails instead.
        /// </summary>
        private void RequestScopeListFallback(int channel)
        {
            if (_fallbackToScopeListRequested)
            {
                Fail("No recorded spot or scope was found for the requested window.");
                return;
            }

            _fallbackToScopeListRequested = true;
            SetStage("requesting-scope-list-goto");
            if (!_search.request_scope_list(channel, (GDK.G2TIME)_request.From, (GDK.G2TIME)_request.To, _channels, (int)GDK.G2PLAY_SCOPE_TYPE.TYPE.GOTO))
            {
                Fail("Failed to request recorded scope list.");
            }
        }

        /// <summary>
        /// An empty list or one without a valid spot switches to the scope-list fallback; otherwise
        /// playback moves to the chosen spot at second precision.
        /// </summary>
        private void HandleSpotList(int channel, GDK.G2SPOT[] spots)
        {
            if (spots == null || spots.Length == 0)
            {
                RequestScopeListFallback(channel);
                return;
            }

            GDK.G2SPOT selected = SelectBestSpot(spots);
            if (!selected.valid)
            {
                RequestScopeListFallback(channel);
                return;
            }

            SetStage("moving-to-spot");
            if (!_search.request_move_to_spot(channel, selected, GDK.G2PLAYER.PRECISION.SECOND, true))
            {
                Fail("Failed to move playback to the requested spot.");
                return;
            }

            // The move command is recorded so that its end notification triggers RequestPlay.
            _search.set_play_control_command(channel, GDK.G2PLAYER.COMMAND_AND_SPEED.COMMAND_MOVE);
        }

        /// <summary>
        /// Uses the first returned scope: it sets it as the player scope and moves to its start at
        /// frame precision. An empty list or an invalid start fails the export.
        /// </summary>
        private void HandleScopeList(int channel, GDK.G2SCOPE[] scopes, int type)
        {
            if (scopes == null || scopes.Length == 0)
            {
                Fail("No recorded scope found for the requested window.");
                return;
            }

            GDK.G2SCOPE selected = scopes[0];
            if (!selected._begin.valid)
            {
                Fail("The device returned an invalid recorded scope.");
                return;
            }

            if (!_search.set_player_scope(channel, selected))
            {
                Fail("Failed to set the selected playback scope.");
                return;
            }

            SetStage("moving-to-scope-begin");
            if (!_search.request_move_to_spot(channel, selected._begin, GDK.G2PLAYER.PRECISION.FRAME, true))
            {
                Fail("Failed to move playback to the selected recorded scope.");
                return;
            }

            _search.set_play_control_command(channel, GDK.G2PLAYER.COMMAND_AND_SPEED.COMMAND_MOVE);
        }

        /// <summary>
        /// Requests normal-speed playback with rollback info for the camera; only a successful
        /// request marks playback as started.
        /// </summary>
        private void RequestPlay(int channel)
        {
            GDK.G2ROLLBACK_INFO rollbackInfo = new GDK.G2ROLLBACK_INFO(_request.Camera);
            GDK.G2PLAYBACK_COMMAND command = new GDK.G2PLAYBACK_COMMAND();
            command._rbi = rollbackInfo;
            command.speed = GDK.G2PLAYER.COMMAND_AND_SPEED.PLAY_NORMAL;
            SetStage("starting-playback");
            if (!_search.request_play(channel, command))
            {
                Fail("Failed to start playback.");
                return;
            }

            _search.set_play_control_command(channel, command.speed);
            _playbackStarted = true;
        }

        /// <summary>
        /// Returns the first valid spot at or after From, else the first valid spot, else
        /// INVALID_SPOT. Example: with From 10:00, valid spots at 09:58 and 10:02 yield 10:02, and
        /// a lone 09:58 spot yields 09:58.
        /// </summary>
        private GDK.G2SPOT SelectBestSpot(GDK.G2SPOT[] spots)
        {
            GDK.G2SPOT fallback = GDK.G2SPOT.INVALID_SPOT;
            foreach (GDK.G2SPOT spot in spots)
            {
                if (!spot.valid)
                {
                    continue;
                }

                if (!fallback.valid)
                {
                    fallback = spot;
                }

                DateTime spotTime = (DateTime)spot._time;
                if (spotTime >= _request.From)
                {
                    return spot;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Marks a successful finish and releases Export; it does nothing if the export already
        /// finished.
        /// </summary>
        private void Complete()
        {
            if (_finished)
            {
                return;
            }

            SetStage("completed");
            _finished = true;
            _completed.Set();
        }

        /// <summary>
        /// Stores the message with the last stage, for example "Failed to start playback. Last
        /// stage: starting-playback", then releases Export.
        /// </summary>
        private void Fail(string message)
        {
            if (_finished)
            {
                return;
            }

            _failure = new InvalidOperationException(string.Format("{0} Last stage: {1}", message, _stage));
            _finished = true;
            _completed.Set();
        }

        /// <summary>
        /// Repeated identical stages, such as one per received frame, are logged only once.
        /// </summary>
        private void SetStage(string stage)
        {
            if (string.Equals(_stage, stage, StringComparison.Ordinal))
            {
                return;
            }

            _stage = stage;
            Console.WriteLine("[export] " + stage);
        }

        /// <summary>
        /// Copies data_size bytes from the native frame buffer into a new managed array.
        /// </summary>
        private static byte[] CopyPayload(ref GDK.G2FRAME frame)
        {
            byte[] payload = new byte[frame.data_size];
            Marshal.Copy(frame._data, payload, 0, payload.Length);
            return payload;
        }

        /// <summary>
        /// Prefers the library's text for a nonzero DVRNS error and otherwise uses a generic
        /// message.
        /// </summary>
        private static string BuildConnectError(GDK.G2CONNECT_RES res)
        {
            if (res._err_dvrns != 0)
            {
                return GDK.g2foundation.get_string_dvrns_error(res._err_dvrns);
            }

            return "Failed to connect to the search_g2 endpoint.";
        }
    }

    /// <summary>
    /// Test-decodes video key frames with a GDK decoder to report whether the stream can be
    /// decoded, without keeping the images.
    /// </summary>
    internal sealed class GdkVideoDecodeProbe : IVideoDecodeProbe, IDisposable
    {
        /// <summary>
        /// Cap on decode attempts; once reached, further key frames are only counted as skipped,
        /// and a cap of 0 or less skips all of them.
        /// </summary>
        private readonly int _maxAttempts;
        private readonly GDK.g2decoder _decoder;
        /// <summary>
        /// Output buffer, resized when the required picture size changes and pinned only during
        /// each decode call.
        /// </summary>
        private byte[] _decodedBuffer;

        public GdkVideoDecodeProbe(int maxAttempts)
        {
            _maxAttempts = maxAttempts;
            _decoder = new GDK.g2decoder();
            _decoder.startup(1);
            Summary = new VideoDecodeProbeSummary();
        }

        public VideoDecodeProbeSummary Summary { get; private set; }

        /// <summary>
        /// Counts every video frame and decodes key frames only, up to the cap. Example: a cap of 3
        /// with five key frames gives 3 attempted and 2 skipped.
        /// </summary>
        public void Observe(CapturedFrame frame)
        {
            if (frame == null || !frame.IsVideo)
            {
                return;
            }

            Summary.ObservedVideoFrames++;
            if (!frame.IsKeyFrame)
            {
                return;
            }

            if (Summary.AttemptedKeyFrames >= _maxAttempts)
            {
                Summary.SkippedKeyFrames++;
                return;
            }

            Summary.AttemptedKeyFrames++;
            try
            {
                EnsureDecodeBuffer(frame);

                GDK.G2DECODER_VIDEO_PARAM_V3 param = new GDK.G2DECODER_VIDEO_PARAM_V3();
                // The decoder receives the frame's metadata template together with the managed
                // payload copy taken by the search source.
                param._frame = frame.FrameTemplate;
                param._decoder_id = 0;
                param._threads = 0;

                GDK.G2DECODER_VIDEO_RESULT_V3 result;
                // Pinning fixes the buffer's address while native code writes into it; the finally
                // block always releases the pin.
                GCHandle pinned = GCHandle.Alloc(_decodedBuffer, GCHandleType.Pinned);
                try
                {
                    param._buf = pinned.AddrOfPinnedObject();
                    param._buf_len = (uint)_decodedBuffer.Length;
                    if (_decoder.decompress(ref param, ref frame.Payload, out result))
                    {
                        Summary.SuccessfulKeyFrames++;
                        // Width 0 means no success has been recorded yet, so only the first
                        // successful decode's size and decoder type are kept.
                        if (Summary.FirstSuccessWidth == 0)
                        {
                            Summary.FirstSuccessWidth = result._res.cx;
                            Summary.FirstSuccessHeight = result._res.cy;
                            Summary.FirstSuccessDecoder = frame.DecoderType.ToString();
                        }
                    }
                    else
                    {
                        Summary.FailedKeyFrames++;
                        Summary.LastFailure = ((GDK.G2DECODER_VIDEO_RESULT_V3.RESULT_TYPE)result._result).ToString();
                        if (result._result == (int)GDK.G2DECODER_VIDEO_RESULT_V3.RESULT_TYPE.RESULT_NOT_ENOUGH_BUFFER)
                        {
                            Summary.NotEnoughBuffer++;
                        }
                        if (result._result == (int)GDK.G2DECODER_VIDEO_RESULT_V3.RESULT_TYPE.RESULT_REINIT)
                        {
                            Summary.NeedsReinit++;
                        }
                    }
                }
                finally
                {
                    pinned.Free();
                }
            }
            catch (Exception ex)
            {
                // Exceptions count as failed attempts instead of propagating into the frame
                // callback.
                Summary.FailedKeyFrames++;
                Summary.LastFailure = ex.Message;
            }
        }

        /// <summary>
        /// Closes the decoder and then releases it; the constructor's startup must have run first.
        /// </summary>
        public void Dispose()
        {
            _decoder.close();
            _decoder.cleanup();
        }

        /// <summary>
        /// Sizes the output buffer from the frame, at least 720x576. Example: a 640x480 frame uses
        /// 720x576, while 1920x1080 stays as is.
        /// </summary>
        private void EnsureDecodeBuffer(CapturedFrame frame)
        {
            int width = Math.Max(720, frame.Width > 0 ? frame.Width : 720);
            int height = Math.Max(576, frame.Height > 0 ? frame.Height : 576);
            // An implausibly large dimension falls back to 1920x1088.
            if (width >= 65535 || height >= 65535)
            {
                width = 1920;
                height = 1088;
            }

            int required = GDK.g2decoder.picture_buf_len(width, height, 0);
            // The buffer is reallocated only when the required length differs, so a stream at one
            // resolution reuses a single array.
            if (_decodedBuffer == null || _decodedBuffer.Length != required)
            {
                _decodedBuffer = new byte[required];
            }
        }
    }
}
