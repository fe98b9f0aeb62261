/*
 * Reads the single FlexRay cluster of a FIBEX XML document into k-matrix entity objects and maps
 * ASAM text codes onto this library's enums. ExploreBus locates the cluster with XPath over
 * m_XmlRoot, copies its timing parameters onto a newly generated cluster object, and links that
 * object under the first root node. It then follows the cluster's single channel reference to the
 * CHANNEL element, indexes that channel's frame triggerings by ID, and creates a channel object
 * under the cluster. ExploreBus relies on m_XmlRoot and m_XmlNamespaceManager already being set,
 * with the manager defining the fx and xsi prefixes. Each structural error is first reported
 * through m_SendMessage and then raised as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// ECU Network File FIBEX Importer Class
    /// </summary>
    internal partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// XmlElement object representing the FIBEX tag - The Document Object Model(DOM) tree's parent.
        /// </summary>
        private XmlElement m_XmlRoot;

        /// <summary>
        /// XmlNamespaceManager object having the collection of FIBEX namespaces
        /// </summary>
        private XmlNamespaceManager m_XmlNamespaceManager;

        /// <summary>
        /// XmlDocument object having the complete information from the FIBEX file
        /// </summary>
        XmlDocument FibexDoc;

        /// <summary>
        /// Root
        /// </summary>
        IObjectBase Root;

        /// <summary>
        /// StringBld
        /// </summary>
        StringBuilder StringBld;

        /// <summary>
        /// SignalDictionary
        /// </summary>
        Dictionary<string, XmlNode> SignalDictionary;

        /// <summary>
        /// FrameTriggeringDictionary
        /// </summary>
        Dictionary<string, XmlNode> FrameTriggeringDictionary;

        /// <summary>
        /// SubFramesDictionary
        /// </summary>
        Dictionary<string, XmlNode> SubFramesDictionary;

        /// <summary>
        /// CodingDictionary
        /// </summary>
        Dictionary<string, XmlNode> CodingDictionary;

        /// <summary>
        /// UnitDictionary
        /// </summary>
        Dictionary<string, XmlNode> UnitDictionary;

        /// <summary>
        /// SignalInstanceDictionary
        /// </summary>
        Dictionary<string, XmlNode> SignalInstanceDictionary;

        /// <summary>
        /// FrameDictionary
        /// </summary>
        Dictionary<string, XmlNode> FrameDictionary;

        /// <summary>
        /// It Creates a new instance of an ECUNetworkFIBEX1_2Importer class based on the specified SendMessage object
        /// </summary>
        /// <param name="sendMessage">SendMessage object, which is used to queue the warning,information and error message to listbox control.</param>
        public ECUNetworkFIBEX1_2Importer(SendMessage sendMessage) :
            base(sendMessage)
        {
            // Each lookup table starts empty and is keyed by an element ID string; Dictionary.Add
            // throws ArgumentException on a repeated key, so a duplicate ID entered into a table
            // stops the import, as with frame triggerings in ExploreBus.
            FibexDoc = new XmlDocument();
            // The builder is reused to compose XPath queries; users reset Length to 0 before
            // appending, as ExploreBus does, so text from an earlier query is never carried over.
            StringBld = new StringBuilder();
            SignalDictionary = new Dictionary<string, XmlNode>();
            FrameTriggeringDictionary = new Dictionary<string, XmlNode>();
            SubFramesDictionary = new Dictionary<string, XmlNode>();
            CodingDictionary = new Dictionary<string, XmlNode>();
            UnitDictionary = new Dictionary<string, XmlNode>();
            SignalInstanceDictionary = new Dictionary<string, XmlNode>();
            FrameDictionary = new Dictionary<string, XmlNode>();
        }

        /// <summary>
        /// It Explores the FlexRay cluster(of ECU network file) and fill in the detail to KMatrixCluster object.
        /// </summary>
        /// <remarks></remarks>
        void ExploreBus()
        {
            // clustData supplies one accessor per cluster attribute, and each SetValue call below
            // writes one parsed value onto the cluster object generated from the XML.
            IKMatrixClusterData clustData = kMatrixEntities.Cluster.Data;
            IKMatrixChannel kMatrixChannel = kMatrixEntities.Channel;
      
            IObjectBase kMatrixCluster;
            IObjectBase kMatrixChan;


            XmlNode clusterNode;
            XmlNode channelNode;

            // The leading // searches the whole document, and the xsi:type test is a literal
            // string comparison, so only CLUSTER elements typed exactly 'flexray:CLUSTER-TYPE' are
            // found; if the fx or xsi prefix is not defined in the namespace manager, SelectNodes
            // throws instead of returning an empty list.
            XmlNodeList nodeList = m_XmlRoot.SelectNodes("//fx:CLUSTER[@xsi:type = 'flexray:CLUSTER-TYPE']", m_XmlNamespaceManager);

            // Exactly one FlexRay cluster is accepted: none is reported here, and more than one is
            // reported by the next check.
            if (nodeList.Count == 0)
            {
                m_SendMessage(MessageIDList.KEY_ERR_NODE_MISSING, MessagePriority.LEVEL_1, this, null);
                throw (new InvalidDataException());
            }

            if (nodeList.Count > 1)
            {
                m_SendMessage(MessageIDList.KEY_ERR_MORETHAN_ONE_NODE_FOUND, MessagePriority.LEVEL_1, this, null);
                throw (new InvalidDataException());
            }

            clusterNode = nodeList[0];
            // The cluster object is identified by its trimmed ID attribute; when the element has
            // no ID attribute, the indexer returns null and reading InnerText throws
            // NullReferenceException.
            kMatrixCluster = kMatrixEntities.Cluster.Generate(clusterNode.Attributes["ID"].InnerText.Trim());
            // Only the cluster's first child node goes to the shared reader for common element
            // details; the loop below still visits every child, including that one.
            ExploreXmlCommonElementDetails(clusterNode.FirstChild, kMatrixCluster);

            foreach (XmlNode child in clusterNode.ChildNodes)
            {
                // Children whose trimmed text is empty are skipped, so an empty element never
                // reaches Convert and never throws FormatException; children are matched by
                // LocalName regardless of namespace prefix, and unlisted names are ignored.
                // InnerText covers all descendants, so WAKE-UP passes this test when any one of
                // its sub-elements has text.
                if (child.InnerText.Trim().Length != 0)
                {
                    string mString = child.InnerText.Trim();
                    switch (child.LocalName)
                    {
                        case "SHORT-NAME":
                            clustData.ShortName.SetValue(kMatrixCluster, mString);
                            break;
                        case "SPEED":
                            // SPEED is divided by one million before it is stored; for example,
                            // 10000000 is stored as 10.0.
                            double speed = Convert.ToDouble(mString, formatProvider) / (1000 * 1000) ;
                            clustData.Speed.SetValue(kMatrixCluster, speed);
                            break;
                        case "BIT":
                            double bitLen = Convert.ToDouble(mString, formatProvider);
                            clustData.GdBit.SetValue(kMatrixCluster, bitLen);
                            // The bit length must exactly equal the reciprocal of the speed
                            // already stored, so SPEED has to come before BIT in child order. With
                            // SPEED 10000000, the stored value is 10.0 and 1 / 10.0 gives 0.1, so
                            // a BIT value of "0.1" passes. Because the doubles are compared
                            // exactly, a value that differs only by rounding fails.
                            if (bitLen != (1 / Convert.ToDouble(clustData.Speed.GetValue(kMatrixCluster), formatProvider)))
                            {
                                m_SendMessage(MessageIDList.KEY_ERR_BITLEN_NOT_SAME_AS_SPEED, MessagePriority.LEVEL_1, this, null);
                                throw new InvalidDataException();
                            }
                            break;
                        case "MACROTICK":
                            clustData.GdMacrotick.SetValue(kMatrixCluster, Convert.ToDouble(mString, formatProvider));
                            break;
                        case "N-I-T":
                            clustData.GdNIT.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "COLD-START-ATTEMPTS":
                            clustData.GColdStartAttempts.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "ACTION-POINT-OFFSET":
                            clustData.GdActionPointOffset.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "DYNAMIC-SLOT-IDLE-PHASE":
                            clustData.GdDynamicSlotIdlePhase.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "MINISLOT":
                            clustData.GdMinislot.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "NUMBER-OF-MINISLOTS":
                            clustData.GNumberOfMinislots.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "MINISLOT-ACTION-POINT-OFFSET":
                            clustData.GdMinislotActionPointOffset.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "STATIC-SLOT":
                            clustData.GdStaticSlot.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "SYMBOL-WINDOW":
                            clustData.GdSymbolWindow.SetValue(kMatrixCluster,Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "T-S-S-TRANSMITTER":
                            clustData.GdTSSTransmitter.SetValue(kMatrixCluster,Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "WAKE-UP":
                            // The sub-elements are not checked for empty text, so an empty
                            // WAKE-UP-SYMBOL-* element makes Convert.ToUInt32 throw
                            // FormatException; unknown sub-element names are ignored.
                            foreach (XmlNode childchild in child.ChildNodes)
                            {
                                string sString = childchild.InnerText.Trim();
                                switch (childchild.LocalName)
                                {
                                    case "WAKE-UP-SYMBOL-RX-IDLE":
                                        clustData.GdWakeupSymbolRxIdle.SetValue(kMatrixCluster, Convert.ToUInt32(sString, formatProvider));
                                        break;
                                    case "WAKE-UP-SYMBOL-RX-LOW":
                                        clustData.GdWakeupSymbolRxLow.SetValue(kMatrixCluster, Convert.ToUInt32(sString, formatProvider));
                                        break;
                                    case "WAKE-UP-SYMBOL-RX-WINDOW":
                                        clustData.GdWakeupSymbolRxWindow.SetValue(kMatrixCluster, Convert.ToUInt32(sString, formatProvider));
                                        break;
                                    case "WAKE-UP-SYMBOL-TX-IDLE":
                                        clustData.GdWakeupSymbolTxIdle.SetValue(kMatrixCluster, Convert.ToUInt32(sString, formatProvider));
                                        break;
                                    case "WAKE-UP-SYMBOL-TX-LOW":
                                        clustData.GdWakeupSymbolTxLow.SetValue(kMatrixCluster, Convert.ToUInt32(sString, formatProvider));
                                        break;
                                }
                            }
                            break;
                        case "CAS-RX-LOW-MAX":
                            clustData.GdCASRxLowMax.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "MACRO-PER-CYCLE":
                            clustData.GMacroPerCycle.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "MAX-WITHOUT-CLOCK-CORRECTION-PASSIVE":
                            clustData.GMaxWithoutClockCorrectionPassive.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "MAX-WITHOUT-CLOCK-CORRECTION-FATAL":
                            clustData.GMaxWithoutClockCorrectionFatal.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "NETWORK-MANAGEMENT-VECTOR-LENGTH":
                            clustData.GNetworkManagementVectorLength.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "NUMBER-OF-STATIC-SLOTS":
                            clustData.GNumberOfStaticSlots.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "OFFSET-CORRECTION-START":
                            clustData.GOffsetCorrectionStart.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "PAYLOAD-LENGTH-STATIC":
                            clustData.GPayloadLengthStatic.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "SYNC-NODE-MAX":
                            clustData.GSyncNodeMax.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "MEDIUM":
                            // Convert.ToString returns a string argument unchanged, so the medium
                            // text is stored as read, already trimmed.
                            clustData.PhysicalLayer.SetValue(kMatrixCluster, Convert.ToString(mString, formatProvider));
                            break;
                        case "NUMBER-OF-CYCLES":
                            // The cycle count is the one value here parsed as signed Int32; the
                            // other counts are UInt32, and negative text for those throws
                            // OverflowException.
                            clustData.NumberOfCycles.SetValue(kMatrixCluster, Convert.ToInt32(mString, formatProvider));
                            break;
                        case "CYCLE":
                            clustData.GdCycle.SetValue(kMatrixCluster, Convert.ToDouble(mString, formatProvider));
                            break;
                        case "LISTEN-NOISE":
                            clustData.GListenNoise.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "MACRO-INITIAL-OFFSET":
                            clustData.GMacroInitialOffset.SetValue(kMatrixCluster, Convert.ToUInt32(mString, formatProvider));
                            break;
                        case "SAMPLE-CLOCK-PERIOD":
                            clustData.GdSampleClockPeriod.SetValue(kMatrixCluster, Convert.ToDouble(mString, formatProvider));
                            break;
                    }
                }
            }
               // Establishing the relationship between Root and FlexrayCluster : Parent - Child
               (kMatrixEntities.Root.Relations.IsParentOfKMatrixCluster).Add(kMatrixCluster, kMatrixEntities.Root.TopNodes.First());

            // The path is relative to the cluster element, and the cluster must reference exactly
            // one channel; zero or several references stop the import.
            XmlNodeList channelList = clusterNode.SelectNodes("./fx:CHANNEL-REFS/fx:CHANNEL-REF", m_XmlNamespaceManager);

            if (channelList.Count == 0)
            {
                m_SendMessage(MessageIDList.KEY_ERR_CHANNEL_NODE_MISSING, MessagePriority.LEVEL_1, this, null);
                throw (new InvalidDataException());
            }

            if (channelList.Count > 1)
            {
                m_SendMessage(MessageIDList.KEY_ERR_MORETHAN_ONE_CHANNEL_NODE_FOUND, MessagePriority.LEVEL_1, this, null);
                throw (new InvalidDataException());
            }

            channelNode = channelList[0];

            // The builder is cleared and then filled with an absolute query. For example, the
            // ID-REF " CH1 " becomes
            // /fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL[normalize-space(@ID) = 'CH1']. Trim on
            // the reference side and normalize-space on the document side let IDs match despite
            // surrounding blanks.
            StringBld.Length = 0;
            StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL[normalize-space(@ID) = '");
            StringBld.Append(channelNode.Attributes["ID-REF"].InnerText.Trim());
            StringBld.Append("']");

            // SelectSingleNode returns the first CHANNEL in document order whose ID matches, and
            // null when none matches, which the next check reports.
            channelNode = m_XmlRoot.SelectSingleNode(StringBld.ToString(), m_XmlNamespaceManager);

            if (channelNode == null)
            {
                m_SendMessage(MessageIDList.KEY_ERR_CHANNEL_REFERENCE_NOT_FOUND, MessagePriority.LEVEL_1, this, null);
                throw (new InvalidDataException());
            }

            // Only frame triggerings that sit directly under this channel's FRAME-TRIGGERINGS
            // element are collected.
            XmlNodeList FrameTriggeringsList = channelNode.SelectNodes("./fx:FRAME-TRIGGERINGS/fx:FRAME-TRIGGERING", m_XmlNamespaceManager);

            foreach (XmlNode FrameTriggering in FrameTriggeringsList)
            {
                // Triggerings are keyed by their trimmed ID; a repeated ID makes Add throw
                // ArgumentException, and a missing ID attribute throws NullReferenceException.
                FrameTriggeringDictionary.Add(FrameTriggering.Attributes["ID"].Value.Trim(), FrameTriggering);
            }

            //Schnittstelle auslesen

            kMatrixChan = kMatrixEntities.Channel.Generate(channelNode.Attributes["ID"].InnerText.Trim());

            (kMatrixEntities.Cluster.Relations.IsParentOfKMatrixChannel).Add(kMatrixChan, kMatrixCluster);

            // Check for channel type

            if (channelNode.Attributes.GetNamedItem("type", "http://www.w3.org/2001/XMLSchema-instance") != null)
            {
                // The attribute is looked up by the XMLSchema-instance namespace URI rather than
                // by prefix, so any prefix bound to that URI works. The channel object has already
                // been generated and linked to the cluster at this point, and that is why its ID
                // can appear in the error message.
                if (channelNode.Attributes.GetNamedItem("type", "http://www.w3.org/2001/XMLSchema-instance").InnerText.Trim() != "flexray:CHANNEL-TYPE")
                {
                    m_SendMessage(MessageIDList.ERR_INVALID_CHANNEL_TYPE, MessagePriority.LEVEL_1, this, IdAcc.GetValue(kMatrixChan));
                    throw (new InvalidDataException());
                }
            }
            else
            {
                // A channel without any xsi:type attribute is rejected the same way as one with
                // the wrong type.
                m_SendMessage(MessageIDList.ERR_INVALID_CHANNEL_TYPE, MessagePriority.LEVEL_1, this, IdAcc.GetValue(kMatrixChan));
                throw (new InvalidDataException());
              
            }
            ExploreXmlCommonElementDetails(channelNode.FirstChild, kMatrixChan);
            // The FlexRay channel name comes from the text of the channel element's last child,
            // and Convert.ToChar requires exactly one character: "A" gives 'A', while empty or
            // longer text throws FormatException.
            kMatrixChannel.Data.FlexRayChannelName.SetValue(kMatrixChan, Convert.ToChar((channelNode.LastChild).InnerText.Trim(), formatProvider));
        }

        /// <summary>
        /// It Converts the ASAM data types to torneTec data types.
        /// </summary>
        /// <param name="ASAMDataType">represents the ASAM datatype as a string which has to be converted to torneTec datatype.</param>
        /// <remarks></remarks>
        private EDataTypes ConvertASAMtodSPACEDataType(string ASAMDataType)
        {
            // The name is trimmed and matched case-sensitively. Integer and float names map
            // one-to-one, and A_ASCIISTRING is the only name that keeps a string type.
            // A_UNICODE2STRING, A_BYTEFIELD, A_BITFIELD and every unrecognized name all become
            // DT_BIT_ARRAY, so this method never fails on an unknown name; a null argument throws
            // NullReferenceException at Trim.
            switch (ASAMDataType.Trim())
            {
                case "A_UINT8":
                    return EDataTypes.DT_U_INT8;
                case "A_INT8":
                    return EDataTypes.DT_S_INT8;
                case "A_UINT16":
                    return EDataTypes.DT_U_INT16;
                case "A_INT16":
                    return EDataTypes.DT_S_INT16;
                case "A_UINT32":
                    return EDataTypes.DT_U_INT32;
                case "A_INT32":
                    return EDataTypes.DT_S_INT32;
                case "A_UINT64":
                    return EDataTypes.DT_U_INT64;
                case "A_INT64":
                    return EDataTypes.DT_S_INT64;
                case "A_FLOAT32":
                    return EDataTypes.DT_FLOAT32;
                case "A_FLOAT64":
                    return EDataTypes.DT_FLOAT64;
                case "A_ASCIISTRING":
                    return EDataTypes.DT_ASCIISTRING;
                case "A_UNICODE2STRING":
                    return EDataTypes.DT_BIT_ARRAY;
                case "A_BYTEFIELD":
                    return EDataTypes.DT_BIT_ARRAY;
                case "A_BITFIELD":
                    return EDataTypes.DT_BIT_ARRAY;
                case "OTHER":
                    return EDataTypes.DT_OTHER;
                default:
                    return EDataTypes.DT_BIT_ARRAY;
            }
        }

        /// <summary>
        /// It converts the ASAM compu method to torneTec datatype(ECodedToPhysConversionType)
        /// </summary>
        /// <param name="compuMethod">represents the ASAM compu method which has to be converted to torneTec datatype</param>
        /// <remarks></remarks>
        private ECodedToPhysConversionType ConvertCompuMethod(string compuMethod)
        {
            // Matching is exact after trimming. IDENTICAL, LINEAR, TEXTTABLE and
            // SCALE-LINEAR-TEXTTABLE keep their own types, while SCALE-LINEAR, TAB-NOINTP, FORMULA
            // and any unrecognized category all become CPCT_FORMULA.
            switch (compuMethod.Trim())
            {
                case "IDENTICAL":
                    return ECodedToPhysConversionType.CPCT_IDENTICAL;
                case "LINEAR":
                    return ECodedToPhysConversionType.CPCT_LINEAR;
                case "SCALE-LINEAR":
                    return ECodedToPhysConversionType.CPCT_FORMULA;
                case "TEXTTABLE":
                    return ECodedToPhysConversionType.CPCT_TEXTTABLE;
                case "TAB-NOINTP":
                    return ECodedToPhysConversionType.CPCT_FORMULA;
                case "FORMULA":
                    return ECodedToPhysConversionType.CPCT_FORMULA;
                case "SCALE-LINEAR-TEXTTABLE":
                    return ECodedToPhysConversionType.CPCT_SCALE_LINEAR_TEXTTABLE;
                default:
                    return ECodedToPhysConversionType.CPCT_FORMULA;
            }
        }

        /// <summary>
        /// It converts the Xml Node's limit Interval type to torneTec limit Interval type
        /// </summary>
        /// <param name="Limit">Xml Node containing the limit information</param>        
        private EIntervalType ConvertXmlLimitIntervalType(XmlNode Limit)
        {
            // A limit without an INTERVAL-TYPE attribute is treated as CLOSED.
            if (Limit.Attributes["INTERVAL-TYPE"] != null)
            {
                // A present but unrecognized value, including one in different case such as
                // "closed", throws InvalidDataException directly, without first sending a message
                // the way ExploreBus does.
                switch (Limit.Attributes["INTERVAL-TYPE"].Value.Trim())
                {
                    case "OPEN":
                        return EIntervalType.OPEN;
                    case "CLOSED":
                        return EIntervalType.CLOSED;
                    case "INFINITE":
                        return EIntervalType.INFINITE;
                    default:
                        throw new InvalidDataException();
                }
            }
            else
            {
                return EIntervalType.CLOSED;
            }
        }

    }
}
