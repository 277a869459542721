/*
 * Holds the parameters for firing an external event in managed types and turns them into the
 * native G2EXTERNAL_EVENT_FIRE_PARAM. toParam allocates unmanaged BSTRs for the three strings and
 * pins a UTF-8 buffer for the additional data. The caller must keep the returned struct and the
 * GCHandle until the native call finishes, then pass both to releaseParam once. The constructors
 * set every string to "", so toParam's Length checks do not throw. Setting any of these strings to
 * null makes toParam throw NullReferenceException.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using GDK;

namespace GDK
{
    public class G2ExternalEventFireParam
    {
        public Source _source;
        public G2EVENT_INFO.TYPE_LEVEL1 _typeLevel1;
        public G2EVENT_INFO.TYPE_LEVEL2 _typeLevel2;
        public String _label;
        public G2TIME _localTime;
        public ExternalElement _externalElement;

        /// <summary>
        /// Starts with both type levels unknown, empty strings, a G2TIME.create() time and
        /// GUID-type source defaults.
        /// </summary>
        public G2ExternalEventFireParam()
        {
            _source = new Source();
            _typeLevel1 = G2EVENT_INFO.TYPE_LEVEL1.L1_UNKNOWN_TYPE;
            _typeLevel2 = G2EVENT_INFO.TYPE_LEVEL2.L2_UNKNOWN_TYPE;
            _label = "";
            _localTime = G2TIME.create();
            _externalElement = new ExternalElement();
        }

        /// <summary>
        /// Non-empty strings become BSTRs and empty ones become IntPtr.Zero. gch pins the UTF-8
        /// bytes of _additionalData, ended by a zero byte. Pass both the result and gch to
        /// releaseParam after the native call.
        /// </summary>
        public G2EXTERNAL_EVENT_FIRE_PARAM toParam(out GCHandle gch)
        {
            G2EXTERNAL_EVENT_FIRE_PARAM param = new G2EXTERNAL_EVENT_FIRE_PARAM();

            // The native struct stores the type as a signed byte, so the enum value is narrowed.
            param._source._type = (SByte)_source._type;
            if (_source._source.Length == 0)
                param._source._source = IntPtr.Zero;
            else
                param._source._source = Marshal.StringToBSTR(_source._source);

            // _ni is copied only for network-type sources. For any other type the native field
            // keeps its default from new.
            if (_source._type == G2EXTERNAL_EVENT_FIRE_PARAM.SOURCE.TYPE.TYPE_NI) {
                param._source._ni = _source._ni;
            }
            param._source._num = _source._num;
            // Narrowed to a signed byte like _type.
            param._source._guidLevel3 = (SByte)_source._guidLevel3;
            param._source._matchCase = _source._matchCase;

            param._typeLevel1 = (Int32)_typeLevel1;
            param._typeLevel2 = (Int32)_typeLevel2;
            if (_label.Length == 0)
                param._label = IntPtr.Zero;
            else
                param._label = Marshal.StringToBSTR(_label);
            param._localTime = _localTime;

            if (_externalElement._sourceID.Length == 0)
                param._externalElement._sourceID = IntPtr.Zero;
            else
                param._externalElement._sourceID = Marshal.StringToBSTR(_externalElement._sourceID);
            param._externalElement._localMsec = _externalElement._localMsec;
            // The two version bytes go into a new array, low byte at index 0 and high byte at
            // index 1.
            param._externalElement._version = new SByte[2] { _externalElement._versionL, _externalElement._versionH };

            if (_externalElement._additionalData.Length == 0) {
                // An unallocated handle makes releaseParam's IsAllocated check skip the Free call.
                gch = new GCHandle();
                param._externalElement._additionalData = IntPtr.Zero;
            }
            else {
                // The native side gets no length, so a trailing zero byte ends the data.
                byte[] buff = UTF8Encoding.UTF8.GetBytes(_externalElement._additionalData + "\0");
                gch = GCHandle.Alloc(buff, GCHandleType.Pinned);
                param._externalElement._additionalData = gch.AddrOfPinnedObject();
            }

            return param;
        }

        /// <summary>
        /// Frees each non-zero BSTR that toParam made and unpins the buffer. It does not reset
        /// param's pointers, so call it once for each toParam result.
        /// </summary>
        static public void releaseParam(ref G2EXTERNAL_EVENT_FIRE_PARAM param, ref GCHandle gch)
        {
            if (param._source._source != IntPtr.Zero) {
                Marshal.FreeBSTR(param._source._source);
            }

            if (param._label != IntPtr.Zero) {
                Marshal.FreeBSTR(param._label);
            }

            if (param._externalElement._sourceID != IntPtr.Zero) {
                Marshal.FreeBSTR(param._externalElement._sourceID);
            }

            // gch is passed by ref, so after Free the caller's handle reports IsAllocated false.
            if (gch.IsAllocated) {
                gch.Free();
            }
        }

        /// <summary>
        /// The source fields that toParam copies into param._source.
        /// </summary>
        public class Source
        {
            public G2EXTERNAL_EVENT_FIRE_PARAM.SOURCE.TYPE _type;
            public string _source;
            public G2NETWORK_INFO _ni;          ///< Source IP, 0 if cert GUID
            public UInt32 _num;                 ///< Source number or serial number, depends on Type
            public G2GUID.GUIDLEVEL3 _guidLevel3;	///< Which level3 of a GUID type source it is
            public bool _matchCase;        ///< Do case sensitive source matching

            public Source()
            {
                _type = G2EXTERNAL_EVENT_FIRE_PARAM.SOURCE.TYPE.TYPE_GUID;
                _source = "";
                _ni = new G2NETWORK_INFO();
                _num = 0;
                _guidLevel3 = G2GUID.GUIDLEVEL3.GUID_NO_LEVEL3;
                _matchCase = false;
            }
        }

        /// <summary>
        /// Version bytes, source id, local milliseconds and additional data, sent in the native
        /// _externalElement.
        /// </summary>
        public class ExternalElement
        {
            public SByte _versionL;
            public SByte _versionH;
            public string _sourceID;
            public Int64 _localMsec;
            public string _additionalData;

            public ExternalElement()
            {
                _versionL = 0;
                _versionH = 0;
                _sourceID = "";
                _localMsec = 0;
                _additionalData = "";
            }
        }
    }
}
