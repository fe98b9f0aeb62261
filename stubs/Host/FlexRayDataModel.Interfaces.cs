// Stand-in for the host program's FlexRay data model enumerations
// (namespace torneTec.FlexRayMM.FlexRayDataModel.Interfaces).
// Only the members the importer uses are declared. Where the importer spells one meaning in
// several ways, the first-declared member is the canonical one and the other spellings are
// aliases with the same value. Spellings that appear as separate case labels of one switch keep
// separate values.
// ToString() of an aliased value is not specified by .NET. The current runtime returns the
// first-declared name for enums with at most 32 names (linear search) but any of the names for
// larger enums (binary search). The only enum whose name the importer prints is ESubPDUType
// (5 names), so its canonical names print.

namespace torneTec.FlexRayMM.FlexRayDataModel.Interfaces
{
    /// <summary>Content type of a frame, sub-frame or LPDU.</summary>
    public enum EFrameContentType
    {
        Application = 0,
        Different = 1,
        Dynamic = 2,
        GlobalTimeSyncFrame = 3,
        Identical = 4,
        Multiplex = 5,
        MultiplexerContainer = 6,

        // Network management. Written as NM/Nm (CBDIAdapter.Helpers/.ElementProperties, FIBEX 2.0 "NM" frame type);
        // NM_Frame is the frame type the FIBEX 2.0 post check drops together with UDS frames
        // ("both UDS diagnostic and NM frames"), NetworkManagement is the type exempt from the
        // several-senders warning ("network management frames").
        NM = 7,
        Nm = NM,
        NM_Frame = NM,
        NetworkManagement = NM,

        NMDataAndPiggybackIco = 8,
        NMRoutingFrame = 9,
        NetworkManagement_Compatibility = 10,
        NmOrIso = 11,
        NmPlusData = 12,
        None = 13,

        // Null frame: written as Null (CBDIAdapter.Helpers, EPDUType.Null), removed as NULLFrame
        // (FIBEX 1.2 post check, PR_NULL_FRAME).
        Null = 14,
        NULLFrame = Null,

        Other = 15,
        SIGNAL_I_PDU = 16,
        ST = 17,
        STARTUP = 18,
        STARTUPSYNCFRAME = 19,
        SYM = 20,
        Service = 21,
        Standard = 22,
        Static = 23,
        StaticFixedPriority = 24,
        Stretchable = 25,
        TP = 26,
        Tpl = 27,
        UDS_Diag = 28,
        Undefined = 29,
        Unknown = 30,
        XCPPreConfigured = 31,
        XCPRuntimeConfigured = 32,
        ZeroPayload = 33,
    }

    /// <summary>Coded or physical data type of a coding.</summary>
    public enum EDataTypes
    {
        // Signed 8 bit.
        Int8 = 0,
        INT8 = Int8,
        SByte = Int8,
        Signed8 = Int8,
        sint8 = Int8,
        DT_S_INT8 = Int8,
        DATA_SINT8 = Int8,
        A_INT8 = Int8,

        // Signed 16 bit.
        Int16 = 1,
        INT16 = Int16,
        Signed16 = Int16,
        sint16 = Int16,
        DT_S_INT16 = Int16,
        DATA_SINT16 = Int16,
        A_INT16 = Int16,

        // Signed 32 bit.
        Int32 = 2,
        INT32 = Int32,
        Signed32 = Int32,
        sint32 = Int32,
        DT_S_INT32 = Int32,
        DATA_SINT32 = Int32,
        A_INT32 = Int32,

        // Signed 64 bit. sint64 and A_INT64 are separate case labels of one switch
        // (ECUNetworkFIBEX1_2Importer.ValueCorrectness.cs CheckValueCorrectness), so signed 64 bit needs two
        // values: sint64 keeps its own value together with DT_S_INT64, which is what the
        // FIBEX 1.2 importer writes and then checks as sint64.
        Int64 = 3,
        INT64 = Int64,
        Signed64 = Int64,
        A_INT64 = Int64,
        sint64 = 4,
        DT_S_INT64 = sint64,

        // Unsigned 8 bit.
        UInt8 = 5,
        UINT8 = UInt8,
        UByte = UInt8,
        Unsigned8 = UInt8,
        uint8 = UInt8,
        DT_U_INT8 = UInt8,
        DATA_UINT8 = UInt8,
        A_UINT8 = UInt8,

        // Unsigned 16 bit.
        UInt16 = 6,
        UINT16 = UInt16,
        Unsigned16 = UInt16,
        uint16 = UInt16,
        DT_U_INT16 = UInt16,
        DATA_UINT16 = UInt16,
        A_UINT16 = UInt16,

        // Unsigned 32 bit.
        UInt32 = 7,
        UINT32 = UInt32,
        Unsigned32 = UInt32,
        uint32 = UInt32,
        DT_U_INT32 = UInt32,
        DATA_UINT32 = UInt32,
        A_UINT32 = UInt32,

        // Unsigned 64 bit; split like signed 64 bit (uint64 and A_UINT64 share one switch).
        UInt64 = 8,
        UINT64 = UInt64,
        Unsigned64 = UInt64,
        A_UINT64 = UInt64,
        uint64 = 9,
        DT_U_INT64 = uint64,

        // 32 bit floating point.
        Single = 10,
        Float = Single,
        FLOAT32 = Single,
        float32 = Single,
        DT_FLOAT32 = Single,
        DATA_FLOAT32 = Single,

        // 64 bit floating point.
        Double = 11,
        FLOAT64 = Double,
        float64 = Double,
        DT_FLOAT64 = Double,
        DATA_FLOAT64 = Double,
        A_FLOAT64 = Double,

        // Integers of any length up to 64 bit (own cases next to Signed64/Unsigned64).
        IntA = 12,
        UIntA = 13,

        // ASCII / UTF-8 string: A_ASCIISTRING is mapped to UTF8STRING (FIBEX 2.0) and to
        // DT_ASCIISTRING (FIBEX 1.2); CBDI maps ASCII and UTF8 to String; the FIBEX 2.0 importer
        // keeps its string types by testing ecuNwAsciString.
        String = 14,
        UTF8STRING = String,
        ecuNwAsciString = String,
        DT_ASCIISTRING = String,
        DATA_ASCII = String,
        A_ASCIISTRING = String,
        eString = String,

        // Wide / Unicode string (CBDI maps WChar to WString; separate case from String).
        WString = 15,
        ecuNwUnicode = WString,
        DATA_UNICODE_STRING = WString,

        // Raw binary data: A_BYTEFIELD, A_BITFIELD, A_UNICODE2STRING and unknown names become
        // DATAAREA (FIBEX 2.0) and DT_BIT_ARRAY (FIBEX 1.2); codings wider than 64 bit become
        // ecuNwBinary (FIBEX 2.0) and eOctetBuffer (CBDI); byte fields and byte arrays are the
        // non-numeric types the FIBEX 1.2 importer keeps without a value probe.
        DATAAREA = 16,
        DT_BIT_ARRAY = DATAAREA,
        ecuNwBinary = DATAAREA,
        eOctetBuffer = DATAAREA,
        DATA_BYTE_ARRAY = DATAAREA,
        TYPE_BYTEARRAY = DATAAREA,
        TYPE_BYTEFIELD = DATAAREA,

        DATA_UNICODE_ARRAY = 17,

        Boolean = 18,
        eBoolean = Boolean,

        // Unknown type.
        Unknown = 19,
        UNKNOWN = Unknown,
        DATA_UNKNOWN = Unknown,

        // ASAM "OTHER" (FIBEX 2.0 writes OTHER, FIBEX 1.2 writes DT_OTHER for the same input).
        OTHER = 20,
        DT_OTHER = OTHER,

        None = 21,
        Opaque = 22,
        Table = 25,
        Text = 26,
    }

    /// <summary>Conversion from coded to physical value.</summary>
    public enum ECodedToPhysConversionType
    {
        // Linear conversion. LinearResolution is the FIBEX 2.0 test for the LINEAR value it
        // writes; eLinearConversion is the CBDI test for the Linear value it writes.
        Linear = 0,
        LINEAR = Linear,
        linear = Linear,
        CPCT_LINEAR = Linear,
        eLinearConversion = Linear,
        LinearResolution = Linear,

        // Identical conversion (no conversion).
        Identical = 1,
        IDENTICAL = Identical,
        CPCT_IDENTICAL = Identical,
        ecuNwIdentical = Identical,
        eNoConversion = Identical,

        // Text table ("TEXTTABLE").
        Texttable = 2,
        TEXTTABLE = Texttable,
        TEXT_TABLE = Texttable,
        CPCT_TEXTTABLE = Texttable,
        ecuNwTable = Texttable,

        Formula = 3,
        CPCT_FORMULA = Formula,

        // "SCALE-LINEAR-TEXTTABLE".
        ScaleLinearTexttable = 4,
        CPCT_SCALE_LINEAR_TEXTTABLE = ScaleLinearTexttable,
        TEXT_TABLE_PARTITIONED_BY_LINEAR_SCALE = ScaleLinearTexttable,

        Rational = 5,
        OTHER = 6,
    }

    /// <summary>Byte order.</summary>
    public enum EEndianessType
    {
        // Little endian (Intel byte order).
        Intel = 0,
        INTEL = Intel,
        LittleEndian = Intel,
        LITTLE = Intel,
        IntelLsbMsb = Intel,
        LittleEndianType = Intel,

        // Big endian (Motorola byte order).
        Motorola = 1,
        MOTOROLA = Motorola,
        BigEndian = Motorola,
        BIG = Motorola,
        MotorolaMsbLsb = Motorola,
        BigEndianType = Motorola,
    }

    /// <summary>Bit counting policy of a cluster.</summary>
    public enum EBitCountingPolicyType
    {
        // Monotone counting (FIBEX "MONOTONE").
        Monotone = 0,
        MONOTONE = Monotone,
        Monotonic = Monotone,
        MonotonicIncreasing = Monotone,

        // Sawtooth counting (FIBEX "SAWTOOTH").
        Sawtooth = 1,
        SAWTOOTH = Sawtooth,

        ConstantPerGenerationCycle = 2,
        MacrotickCount = 3,
        MinislotCount = 4,
        Motorola = 5,
        PDU = 6,
        SimpleCounter = 7,
    }

    /// <summary>Triggering type of a frame or sub-frame.</summary>
    public enum EFrameTriggeringType
    {
        // Frame in the static segment: FIBEX 2.0 writes Static for it; the FIBEX 1.2 importer
        // writes CYCLICTIMING for exactly those frames (slot id within the static slots) and
        // then checks them as Static.
        Static = 0,
        CYCLICTIMING = Static,

        // Dynamic segment with cyclic timing (FIBEX 2.0 DynamicCyclic, CBDI Dynamic_Cyclic).
        DynamicCyclic = 1,
        Dynamic_Cyclic = DynamicCyclic,

        ABSOLUTELYSCHEDULEDTIMING = 2,
        APERIODICEVENTTIMING = 3,
        CYCLICEVENTIMING = 4,
        Continuous = 5,
        Cyclic = 6,
        Dynamic = 7,
        DynamicAndFA_Event = 8,
        DynamicCyclicEventControlled = 9,
        DynamicMC = 10,
        DynamicMultipleChannel = 11,
        DynamicSefOnly = 12,
        DynamicSelfOnly = 13,
        Dynamic_Event = 14,
        Event = 15,
        EventSingle = 16,
        FA_Cyclic = 17,
        FA_Mixed = 18,
        FLEXRAY_DOWNLOAD_ONLY = 19,
        FLEXRAY_HIGH_PRIORITY_EVENT = 20,
        FLEXRAY_LOW_PRIORITY_EVENT = 21,
        FLEXRAY_TDMAEVENT_ASYNCHRONOUS = 22,
        FLEXRAY_TDMAEVENT_BOTH = 23,
        FLEXRAY_TDMAEVENT_NODE_MODIFIED = 24,
        MCRepNorm = 25,
        MCRepOnlySingle = 26,
        MCRepSelfOnly = 27,
        NA_Event = 28,
        NA_FA = 29,
        None = 30,
        NotDefined = 31,
        NotTransmitted = 32,
        NotTransmittedButOtherContent = 33,
        PERIODICEVENTTIMING = 34,
        Single = 35,
        SingleOrEvent = 36,
        StaticMCRepOnlySingle = 37,
        StaticNormRepFrames = 38,
        StaticRepOnlySingle = 39,
        StaticRepOverLaid = 40,
        StaticRepWithLaidOver = 41,
        SubFrameContent = 42,
        SubFrameContentAndOtherContent = 43,
        SubFrameOtherContent = 44,
        SubFrameSyncFrame = 45,
        SyncFrame = 46,
        TransmittedContent = 47,
        TransmittedContentAndOtherContent = 48,
        Undefined = 49,
        Unknown = 50,
    }

    /// <summary>
    /// Kind of a sub-frame. The name is part of generated sub-frame ids
    /// (CBDIAdapter.SubPDUsAndLayout ElementSubFrameIdBuilder, ASTOptimizer), so the canonical member of each
    /// value is declared first.
    /// </summary>
    public enum ESubPDUType
    {
        // Value 0 is printed for a sub-frame without a type (ASTOptimizer). Every sub-frame that
        // is not STATIC is handled as a switched (dynamic) sub-PDU (CBDIAdapter.MissingParameters).
        SubPDU = 0,

        // The PDU of the static segment of a multiplexer: CBDI writes PDUOfFrame for it and
        // tests it as STATIC.
        STATIC = 1,
        PDUOfFrame = STATIC,

        DATA = 2,
        FRAME = 3,
    }

    /// <summary>Interval type of a limit.</summary>
    public enum EIntervalType
    {
        // ECUNetworkFIBEX1_2Importer.CodingsAndCompuMethods.cs checks that both limits of an invalid value
        // are closed (CLOSED).
        Closed = 0,
        CLOSED = Closed,

        Open = 1,
        OPEN = Open,

        INFINITE = 2,
        SemiClosedLower = 3,
    }

    /// <summary>Signal type.</summary>
    public enum ESignalType
    {
        Analog = 0,
        Digital = 1,
        Multiplex = 2,
        Text = 3,
        Unknown = 4,
    }

    /// <summary>Type of an ECU diagnostic address.</summary>
    public enum EDiagnosticAddressType
    {
        Functional = 0,
        Other = 1,
        Physical = 2,
        Tester = 3,
    }

    /// <summary>System state (only used as a dictionary key type).</summary>
    public enum ESystemState
    {
    }

    /// <summary>ECU sending behaviour (only used as a dictionary value type).</summary>
    public enum EECUSendingBehavior
    {
    }
}
