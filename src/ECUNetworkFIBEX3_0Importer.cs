/*
 * Maps parts of a FIBEX 3.0 XML description of a FlexRay network onto elements and parameters of a
 * bus data model held in m_ECUNetworkData. GetCluster and GetChannel create one model element per
 * XML ID, fill its parameters from the child nodes, and connect it under the root or under its
 * cluster. A second call with an ID that is already in the model returns the existing element and
 * leaves it unchanged. Shared helpers read the short name, long names and descriptions, bit
 * layouts, and durations written as PT…S. Number text is parsed with en-US rules. Malformed input
 * is reported through m_SendMessage and then raised as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using System.Globalization;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        private XmlElement m_XmlRoot;
        private XmlNamespaceManager m_XmlNamespaceManager;
        private readonly XmlDocument m_FibexDoc;
        /// <summary>
        /// Target model that both GetCluster and GetChannel query and extend. The constructor does
        /// not set it, so it must be assigned before either of them runs.
        /// </summary>
        private IDataStructureSuperUser m_ECUNetworkData;
        /// <summary>
        /// Model element under which GetCluster connects each new cluster. It must be set before
        /// the first GetCluster call, because that call reads its Id.
        /// </summary>
        private IElementSuperUser m_Root;
        /// <summary>
        /// Reused buffer for the parameter names built in ExploreTimingValueAndTolerance. Each use
        /// resets its Length to zero first, so no text from an earlier name carries over.
        /// </summary>
        private readonly StringBuilder m_StringBld;
        /// <summary>
        /// Lookup tables from string keys to XML nodes. All of them are readonly and are created
        /// empty in the constructor, so each instance lives as long as the importer.
        /// </summary>
        private readonly Dictionary<string, XmlNode> m_AllElementsDictionary;
        private readonly Dictionary<string, XmlNode> m_PDUDictionary;
        private readonly Dictionary<string, XmlNode> m_PDUInstanceDictionary;
        private readonly Dictionary<string, XmlNode> m_CCDictionary;
        private readonly Dictionary<string, XmlNode> m_SignalDictionary;
        private readonly Dictionary<string, XmlNode> m_FrameTriggeringDictionary;
        private readonly Dictionary<string, XmlNode> m_PDUTriggeringDictionary;
        private readonly Dictionary<string, XmlNode> m_CodingDictionary;
        private readonly Dictionary<string, XmlNode> m_UnitDictionary;
        private readonly Dictionary<string, XmlNode> m_SignalInstanceDictionary;
        private readonly Dictionary<string, XmlNode> m_FrameDictionary;
        /// <summary>
        /// Fixed culture for every numeric conversion below. The decimal point is always '.'
        /// whatever the machine culture, so "0.5" reads as one half and not as five.
        /// </summary>
        private readonly IFormatProvider m_formatProvider;
        private uint m_DerivedCodingDataTypesCount;

        /// <summary>
        /// Passes the message callback to the base class and allocates the XML document, the name
        /// builder and the empty lookup tables. The model and the root element are left unset here.
        /// </summary>
        public ECUNetworkFIBEX3_0Importer(SendMessage sendMessage)
            : base(sendMessage)
        {
            m_FibexDoc = new XmlDocument();
            m_StringBld = new StringBuilder();
            m_AllElementsDictionary = new Dictionary<string, XmlNode>();
            
            m_SignalDictionary = new Dictionary<string, XmlNode>();
            m_FrameTriggeringDictionary = new Dictionary<string, XmlNode>();
            m_CodingDictionary = new Dictionary<string, XmlNode>();
            m_UnitDictionary = new Dictionary<string, XmlNode>();
            m_SignalInstanceDictionary = new Dictionary<string, XmlNode>();
            m_FrameDictionary = new Dictionary<string, XmlNode>();
            m_PDUTriggeringDictionary = new Dictionary<string, XmlNode>();
            m_CCDictionary = new Dictionary<string, XmlNode>();
            m_PDUDictionary = new Dictionary<string, XmlNode>();
            m_PDUInstanceDictionary = new Dictionary<string, XmlNode>();

            // GetCultureInfo returns a cached read-only culture, so one shared instance serves all
            // conversions.
            m_formatProvider = CultureInfo.GetCultureInfo("en-US");
        }

        #region Functions that add Bus Data Model Elements and Parameters

        /// <summary>
        /// Creates Cluster Elements and the corresponding Parameters and Directions in the Bus Data Model
        /// </summary>
        /// <param name="XmlCluster"> Xml Cluster Element</param>
        /// <returns>Cluster Element</returns>
        private IElementSuperUser GetCluster(XmlNode XmlCluster)
        {
            IElementSuperUser _Cluster;

            // The trimmed ID attribute is both the model key and the stored FibexId, so two XML
            // clusters with the same ID map to one element.
            string _UniqueClusterID = XmlCluster.Attributes["ID"].InnerText.Trim();

            // Only a new ID is parsed. For a known ID the existing element is returned as it is,
            // and this XML node is not read at all.
            if (!m_ECUNetworkData.ContainsElement(_UniqueClusterID))
            {
                _Cluster = m_ECUNetworkData.CreateElement(_UniqueClusterID, EElementType.Cluster);
                _Cluster.GetParameter("FibexId").Value =
                    XmlCluster.Attributes["ID"].InnerText.Trim();

                #region Mapping of Attributes of Cluster Element, that are describing the Cluster Architecture

                // Sets ShortName from the first child, plus any LONG-NAME and DESC siblings that
                // directly follow it. The SHORT-NAME case in the loop below writes ShortName again
                // from the child that carries that name.
                ExploreXmlCommonElementDetails(XmlCluster.FirstChild, _Cluster);

                // Each child is matched by its local name, so a namespace prefix does not matter.
                // Names not listed are ignored. A child whose trimmed text is empty is skipped
                // before the switch, so an empty tag leaves its parameter untouched instead of
                // failing to convert.
                foreach (XmlNode XmlConnection in XmlCluster.ChildNodes)
                {
                    if (XmlConnection.InnerText.Trim().Length != 0)
                    {
                        switch (XmlConnection.LocalName)
                        {
                            case "SHORT-NAME":
                                _Cluster.GetParameter("ShortName").Value =
                                    XmlConnection.InnerText.Trim();
                                break;
                            case "BIT-COUNTING-POLICY":
                                // Only MONOTONE, trimmed and compared after upper-casing, gives
                                // Monotone. Any other text, including an unknown one, gives
                                // Cyclic.
                                if (XmlConnection.InnerText.Trim().ToUpper().Equals("MONOTONE"))
                                {
                                    _Cluster.GetParameter("BitCountingPolicy").Value =
                                        EBitCountingPolicyType.Monotone;
                                }
                                else
                                {
                                    _Cluster.GetParameter("BitCountingPolicy").Value =
                                        EBitCountingPolicyType.Cyclic;
                                }
                                break;
                            case "SPEED":
                                // The SPEED value is divided by one million before it is stored.
                                // For example, 10000000 becomes 10.
                                double dspeed = Convert.ToDouble(XmlConnection.InnerText.Trim(), m_formatProvider) / (1000000);
                                _Cluster.GetParameter("Speed").Value = dspeed;
                                break;
                            case "BIT":
                                double dBit = Convert.ToDouble(XmlConnection.InnerText.Trim(), m_formatProvider);
                                _Cluster.GetParameter("gdBit").Value = dBit;
                                // BIT must equal exactly the reciprocal of the Speed parameter as
                                // it stands at this point. For example, Speed 10 needs BIT 0.1.
                                // The check therefore relies on SPEED being handled before BIT in
                                // the child order. On a mismatch the inconsistency message is sent
                                // and InvalidDataException is raised.
                                if (dBit != (1 / Convert.ToDouble(_Cluster.GetParameter("Speed").Value, m_formatProvider)))
                                {
                                    m_SendMessage(MessageIDList.Error_KMatrixImp_Formula_Inconsistency,
                                        MessagePriority.Default, this);
                                    throw (new InvalidDataException());
                                }
                                break;
                            case "MACROTICK":
                                _Cluster.GetParameter("gdMacrotick").Value = 
                                    Convert.ToDouble(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            // Integer timings go through Convert.ToUInt32, so negative or
                            // fractional text such as "-1" or "2.5" throws instead of being
                            // stored.
                            case "N-I-T":
                                _Cluster.GetParameter("gdNIT").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "COLD-START-ATTEMPTS":
                                _Cluster.GetParameter("gColdStartAttempts").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "ACTION-POINT-OFFSET":
                                _Cluster.GetParameter("gdActionPointOffset").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "DYNAMIC-SLOT-IDLE-PHASE":
                                _Cluster.GetParameter("gdDynamicSlotIdlePhase").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "MINISLOT":
                                _Cluster.GetParameter("gdMinislot").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "NUMBER-OF-MINISLOTS":
                                _Cluster.GetParameter("gNumberOfMinislots").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "MINISLOT-ACTION-POINT-OFFSET":
                                _Cluster.GetParameter("gdMinislotActionPointOffset").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "STATIC-SLOT":
                                _Cluster.GetParameter("gdStaticSlot").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "SYMBOL-WINDOW":
                                _Cluster.GetParameter("gdSymbolWindow").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "T-S-S-TRANSMITTER":
                                _Cluster.GetParameter("gdTSSTransmitter").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "WAKE-UP":
                                // WAKE-UP is a container whose five known children are read by
                                // local name. The empty-text skip above applies only to WAKE-UP
                                // itself, so an empty child here reaches Convert.ToUInt32 and
                                // throws a FormatException.
                                foreach (XmlNode XmlWakeUp in XmlConnection.ChildNodes)
                                {
                                    switch (XmlWakeUp.LocalName)
                                    {
                                        case "WAKE-UP-SYMBOL-RX-IDLE":
                                            _Cluster.GetParameter("gdWakeupSymbolRxIdle").Value =
                                                Convert.ToUInt32(XmlWakeUp.InnerText.Trim(), m_formatProvider);
                                            break;
                                        case "WAKE-UP-SYMBOL-RX-LOW":
                                            _Cluster.GetParameter("gdWakeupSymbolRxLow").Value =
                                                Convert.ToUInt32(XmlWakeUp.InnerText.Trim(), m_formatProvider);
                                            break;
                                        case "WAKE-UP-SYMBOL-RX-WINDOW":
                                            _Cluster.GetParameter("gdWakeupSymbolRxWindow").Value =
                                                Convert.ToUInt32(XmlWakeUp.InnerText.Trim(), m_formatProvider);
                                            break;
                                        case "WAKE-UP-SYMBOL-TX-IDLE":
                                            _Cluster.GetParameter("gdWakeupSymbolTxIdle").Value =
                                                Convert.ToUInt32(XmlWakeUp.InnerText.Trim(), m_formatProvider);
                                            break;
                                        case "WAKE-UP-SYMBOL-TX-LOW":
                                            _Cluster.GetParameter("gdWakeupSymbolTxLow").Value =
                                                Convert.ToUInt32(XmlWakeUp.InnerText.Trim(), m_formatProvider);
                                            break;
                                    }
                                }
                                break;
                            case "CAS-RX-LOW-MAX":
                                _Cluster.GetParameter("gdCASRxLowMax").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "MACRO-PER-CYCLE":
                                _Cluster.GetParameter("gMacroPerCycle").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "MAX-WITHOUT-CLOCK-CORRECTION-PASSIVE":
                                _Cluster.GetParameter("gMaxWithoutClockCorrectionPassive").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "MAX-WITHOUT-CLOCK-CORRECTION-FATAL":
                                _Cluster.GetParameter("gMaxWithoutClockCorrectionFatal").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "NETWORK-MANAGEMENT-VECTOR-LENGTH":
                                _Cluster.GetParameter("gNetworkManagementVectorLength").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "NUMBER-OF-STATIC-SLOTS":
                                _Cluster.GetParameter("gNumberOfStaticSlots").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "OFFSET-CORRECTION-START":
                                _Cluster.GetParameter("gOffsetCorrectionStart").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "PAYLOAD-LENGTH-STATIC":
                                _Cluster.GetParameter("gPayloadLengthStatic").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "SYNC-NODE-MAX":
                                _Cluster.GetParameter("gSyncNodeMax").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "MEDIUM":
                                _Cluster.GetParameter("PhysicalLayer").Value =
                                    Convert.ToString(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "NUMBER-OF-CYCLES":
                                // NUMBER-OF-CYCLES is stored as a signed Int32, unlike the
                                // unsigned timings around it.
                                _Cluster.GetParameter("NumberOfCycles").Value =
                                    Convert.ToInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "CYCLE":
                                // CYCLE and SAMPLE-CLOCK-PERIOD keep fractions as doubles, so a
                                // value such as 0.005 is stored as it is.
                                _Cluster.GetParameter("gdCycle").Value =
                                    Convert.ToDouble(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "LISTEN-NOISE":
                                _Cluster.GetParameter("gListenNoise").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "MACRO-INITIAL-OFFSET":
                                _Cluster.GetParameter("gMacroInitialOffset").Value =
                                    Convert.ToUInt32(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                            case "SAMPLE-CLOCK-PERIOD":
                                _Cluster.GetParameter("gdSampleClockPeriod").Value =
                                    Convert.ToDouble(XmlConnection.InnerText.Trim(), m_formatProvider);
                                break;
                        }
                    }
                }
                #endregion
                // Only a newly created cluster is connected to the root, so each cluster is linked
                // there once, however often GetCluster is called for its ID.
                m_ECUNetworkData.ConnectElements(m_Root.Id, _Cluster.Id);
            }
            else
                _Cluster = m_ECUNetworkData.GetElement(_UniqueClusterID);   

            return _Cluster;            
        }

        /// <summary>
        /// Creates Channel Elements and the corresponding Parameters and Directions in the Bus Data Model
        /// </summary>
        /// <param name="Cluster">Cluster Element the channel belongs to</param>
        /// <param name="XmlChannel"> Xml Channel Element</param>
        /// <returns>Channel Element</returns>
        private IElementSuperUser GetChannel(IElementSuperUser Cluster, XmlNode XmlChannel)
        {
            IElementSuperUser _Channel;

            // As with clusters, the trimmed ID is both the model key and the FibexId, and a
            // repeated ID returns the element that already exists.
            string _UniqueChannelID = XmlChannel.Attributes["ID"].InnerText.Trim();

            if (!m_ECUNetworkData.ContainsElement(_UniqueChannelID))
            {
                _Channel = m_ECUNetworkData.CreateElement(XmlChannel.Attributes["ID"].InnerText.Trim(),
                                                        EElementType.Channel);
                
                _Channel.GetParameter("FibexId").Value =
                    XmlChannel.Attributes["ID"].InnerText.Trim();

                // Short name, long name and description come from the first child and the siblings
                // that follow it, by the same rules as for clusters.
                ExploreXmlCommonElementDetails(XmlChannel.FirstChild, _Channel);

                // The channel letter is the trimmed text of the last child and must be exactly one
                // character, for example "A". Any other length makes Convert.ToChar throw.
                _Channel.GetParameter("FlexRayChannelName").Value =
                    Convert.ToChar(XmlChannel.LastChild.InnerText.Trim(), m_formatProvider);

                // The channel is connected to the passed cluster only when it is created. For an
                // existing ID the cluster argument has no effect.
                m_ECUNetworkData.ConnectElements(Cluster.Id, _Channel.Id);
            }
            else
                _Channel = m_ECUNetworkData.GetElement(_UniqueChannelID);            

            return _Channel;
        }
              
        /// <summary>
        /// Creates Elements for explored Xml elments with common Short name, description, and longname child elemnents
        /// </summary>       
        /// <param name="XmlNodeToExplore">XmlElement to be explored</param>
        /// <param name="element">Corresponding Element</param>
        private static void ExploreXmlCommonElementDetails(XmlNode XmlNodeToExplore, IElementSuperUser element)
        {
            // The node passed in is taken as the short name without checking its name, so callers
            // hand in the first child of the element.
            element.GetParameter("ShortName").Value =
                XmlNodeToExplore.InnerText.Trim();

            XmlNodeToExplore = XmlNodeToExplore.NextSibling;

            // An element with nothing after the short name keeps only ShortName.
            if (XmlNodeToExplore == null)
                return;

            // Consumes LONG-NAME and DESC siblings in any mix and stops at the first sibling with
            // another name. These entries must therefore directly follow the short name, and one
            // that appears after another element is not read.
            while (XmlNodeToExplore.LocalName == "LONG-NAME" || XmlNodeToExplore.LocalName == "DESC")
            {
                switch (XmlNodeToExplore.LocalName)
                {
                    case "LONG-NAME":
                        // The xml:lang value DE or EN, in any case, selects the German or the
                        // English parameter. Any other language is dropped, and an entry without a
                        // lang attribute counts as English. With several entries for one language,
                        // the last one wins.
                        if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace") != null)
                        {
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().
                                ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("DE"))
                                element.GetParameter("LongNameDe").Value =
                                    XmlNodeToExplore.InnerText.Trim();
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().
                                ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("EN"))
                                element.GetParameter("LongNameEn").Value =
                                    XmlNodeToExplore.InnerText.Trim();
                        }
                        else
                            element.GetParameter("LongNameEn").Value =
                                XmlNodeToExplore.InnerText.Trim();
                        break;
                    case "DESC":
                        // Descriptions follow the same language rules as long names, writing
                        // DescriptionDe or DescriptionEn.
                        if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace") != null)
                        {
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().
                                ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("DE"))
                                element.GetParameter("DescriptionDe").Value =
                                    XmlNodeToExplore.InnerText.Trim();
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().
                                ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("EN"))
                                element.GetParameter("DescriptionEn").Value =
                                    XmlNodeToExplore.InnerText.Trim();
                        }
                        else
                            element.GetParameter("DescriptionEn").Value =
                                XmlNodeToExplore.InnerText.Trim();
                        break;                    
                }
                // Moving on before the null test lets the loop end cleanly when the last sibling
                // was a LONG-NAME or DESC.
                XmlNodeToExplore = XmlNodeToExplore.NextSibling;

                if (XmlNodeToExplore == null)
                    return;
            }
        }

        /// <summary>
        /// Explores XmlNode with xml node tag name ""BIT-LENGTH" and Stores its data in BDP
        /// </summary>
        /// <param name="bitLength">Xml element holding the bit length</param>
        /// <param name="frameElement">Element that receives endianess, length and bit position</param>
        private void ExploreLayoutDetails(XmlNode bitLength, IElementSuperUser frameElement)
        {
            // The layout children must appear in this order: bit position, IS-HIGH-LOW-BYTE-ORDER,
            // BIT-LENGTH. The position is taken from two siblings back without checking its name.
            if (bitLength.PreviousSibling.LocalName == "IS-HIGH-LOW-BYTE-ORDER")
            {
                // For example, a bit position of 8, a byte order of true and a length of 16 give
                // Big, 16 and 8 on the element.
                uint length =
                    Convert.ToUInt32(bitLength.InnerText.Trim(), m_formatProvider);
                uint position =
                    Convert.ToUInt32(bitLength.PreviousSibling.PreviousSibling.InnerText.Trim(), m_formatProvider);
                EEndianessType endianess;
                // Only the literals "true" and "1" (high-low byte order) give big endian; any other
                // text, including "TRUE", gives little endian.
                if ((bitLength.PreviousSibling.InnerText.Trim()) == "true" || (bitLength.PreviousSibling.InnerText.Trim() == "1"))
                {
                    endianess = EEndianessType.Big;
                }
                else
                {
                    endianess = EEndianessType.Little;
                }
                frameElement.GetParameter("Endianess").Value = endianess;
                frameElement.GetParameter("Length").Value = length;
                frameElement.GetParameter("BitPosition").Value = position;
            }
            else
            {

                // When the sibling before BIT-LENGTH has any other name, the element's FibexId is
                // reported and InvalidDataException is raised. At that point no layout parameter
                // has been written.
                m_SendMessage(MessageIDList.Error_KMatrixImp_MemberHasNoDatatype, MessagePriority.Default,
                    this, frameElement.GetParameter("FibexId").Value.ToString());
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Explores XmlNode with xml node tag name ""BIT-LENGTH" and Stores its data in BDP
        /// </summary>
        /// <param name="bitLength">Xml element holding the bit length</param>
        /// <param name="frameElement">Element used for error reporting</param>
        /// <param name="endianes">Endianess</param>
        /// <param name="length">Bit length</param>
        /// <param name="position">Bit Position</param>
        private void ExploreLayoutDetails(XmlNode bitLength, IElementSuperUser frameElement,
                                        out EEndianessType endianes, out uint length, out uint position)
        {
            // Reads the layout in the same way as the overload above, but the results go to the
            // out arguments and nothing is written to the element. The element is used only for
            // its FibexId in the error message.
            if (bitLength.PreviousSibling.LocalName == "IS-HIGH-LOW-BYTE-ORDER")
            {
                length =
                    Convert.ToUInt32(bitLength.InnerText.Trim(), m_formatProvider);
                position =
                    Convert.ToUInt32(bitLength.PreviousSibling.PreviousSibling.InnerText.Trim(), m_formatProvider);
                
                // As above, only the exact texts "true" and "1" give big endian.
                if ((bitLength.PreviousSibling.InnerText.Trim() == "true") || (bitLength.PreviousSibling.InnerText.Trim() == "1"))
                {
                    endianes = EEndianessType.Big;
                }
                else
                {
                    endianes = EEndianessType.Little;
                }               
            }
            else
            {

                // When this error is raised, the out values stay unassigned for the caller because
                // the method throws instead of returning.
                m_SendMessage(MessageIDList.Error_KMatrixImp_MemberHasNoDatatype, MessagePriority.Default,
                    this, frameElement.GetParameter("FibexId").Value.ToString());
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Forms the identifier for Front End for Element Frame Multiplexer
        /// </summary>
        /// <param name="XmlFrameMultiplexerId">Xml Frame Multiplexer Id</param>
        /// <param name="FrameSlotId">Slot Id</param>
        /// <param name="FrameBaseCycle">Base Cycle</param>
        /// <param name="FrameCycleRepetition">Cycle Repitition</param>
        /// <param name="ChannelId">Channel Id</param>
        /// <returns></returns>
        private static string ElementFrameMultiplexerIdBuilder(string XmlFrameMultiplexerId, 
            int FrameSlotId, int FrameBaseCycle, int FrameCycleRepetition, string ChannelId)
        {
            // The key joins the XML ID, the slot and the channel with underscores. For example, ID
            // FM1, slot 5 and channel A give FM1_5_A.
            string _FrameMultiplexerId = XmlFrameMultiplexerId +
                                                    "_" + FrameSlotId +
                                                    "_" + ChannelId;
            return _FrameMultiplexerId;
        }
        /// <summary>
        /// Forms the identifier for Front End for Element Sub Frame
        /// </summary>
        /// <param name="XmlSubFrameId">Xml Sub Pdu Id</param>
        /// <param name="subPDUType">Subpdu type</param>
        /// <param name="FrameSlotId">Slot Id</param>
        /// <param name="FrameBaseCycle">Base Cycle</param>
        /// <param name="FrameCycleRepetition">Cycle Repitition</param>
        /// <param name="ChannelId">Channel Id</param>
        /// <returns></returns>
        private static string ElementSubFrameIdBuilder(string XmlSubFrameId,
            ESubPDUType subPDUType, int FrameSlotId, int FrameBaseCycle, int FrameCycleRepetition, string ChannelId)
        {
            // The sub PDU type's enum name sits directly before the slot with no separator. For
            // example, ID SP1, an enum value named X, slot 5 and channel A give SP1_X5_A.
            string _SubFrameId = XmlSubFrameId +
                                    "_"+ subPDUType+ FrameSlotId +
                                    "_" + ChannelId;
            return _SubFrameId;
        }

        #endregion

        #region Functions that retrieve data out of Fibex 3.0 file

        /// <summary>
        /// Tries to parse a FIBEX duration string to a double value.
        /// If no FlexRay time is found, an exception is raised.
        /// </summary>
        /// <param name="duration">Duration string in the form PT...S</param>
        /// <returns></returns>
        private double ParseDuration(string duration)
        {
            // Duration XSD-time must have PT at first, then the time is given in SECONDS only.
            //

            if ((duration[duration.Length - 1] != 'S') && (duration[duration.Length - 1] != 's'))
            {
                // Reached when the last character is neither S nor s, as in PT5M. The message is
                // sent first, then InvalidDataException is raised.
                m_SendMessage(MessageIDList.Error_KMatrixImp_Could_Not_Parse_Discretions, MessagePriority.Default,
                           this);
                throw (new InvalidDataException());
            }
            //
            // checking if the PT is preceeding the number. Otherwise, something went wrong.
            //
            if (duration.ToUpper(CultureInfo.GetCultureInfo("en-US")).Substring(0,2) != "PT")
            {
                // Reached when the first two characters, once upper-cased, are not PT. So pt0.5s
                // is accepted, but 0.5S is not.
                m_SendMessage(MessageIDList.Error_KMatrixImp_Could_Not_Parse_Discretions, MessagePriority.Default,
                           this);
                throw (new InvalidDataException());
            }
            //
            // remove PT and the S at the end, parse number
            //
            duration = duration.Remove(0, 2);
            // Trace for PT0.005S: removing two characters gives 0.005S, removing the last gives
            // 0.005, and that text is parsed as the double 0.005.
            duration = duration.Remove(duration.Length - 1);
            //
            // parsing the number containing a decimal point needs the format culture
            //
            return Convert.ToDouble(duration, m_formatProvider);
        }
        
        /// <summary>
        /// Parses Xml to match BDP(Bus Data Parameters) parameter properties
        /// </summary>
        /// <param name="XmlTiming">Xml timing nodes holding value and tolerance</param>
        /// <param name="frame">Element in which the value and the tolerance limits are stored</param>
        /// <param name="timingType">Parameter name prefix</param>
        /// <param name="channelPostfix">Parameter name postfix of the channel</param>
        private void ExploreTimingValueAndTolerance(XmlNodeList XmlTiming, IElementSuperUser frame, string timingType, string channelPostfix)
        {
            m_StringBld.Length = 0;
            m_StringBld.Append(timingType);
            m_StringBld.Append("Tolerance");            

            // Only the first node of the list is read. Its VALUE and TOLERANCE children may come
            // in either order, and other children are ignored.
            foreach (XmlNode XmlTimingMatching in XmlTiming[0].ChildNodes)
            {
                switch (XmlTimingMatching.LocalName)
                {
                    case "VALUE":
                        m_StringBld.Length = 0;
                        m_StringBld.Append(timingType);
                        m_StringBld.Append(channelPostfix);                        
                        // The value's parameter name is the prefix followed by the channel
                        // postfix. For example, prefix T and postfix A give TA, set to the parsed
                        // duration.
                        frame.GetParameter(m_StringBld.ToString()).Value = 
                            ParseDuration(XmlTimingMatching.InnerText.Trim());
                        break;
                    case "TOLERANCE":
                        m_StringBld.Length = 0;
                        m_StringBld.Append(timingType);
                        m_StringBld.Append("Tolerance");
                        m_StringBld.Append("MinValue");
                        m_StringBld.Append(channelPostfix);
                        // The minimum is the first child of TOLERANCE and the maximum the second,
                        // read by position and not by name. With prefix T and postfix A, they go
                        // to TToleranceMinValueA and TToleranceMaxValueA.
                        frame.GetParameter(m_StringBld.ToString()).Value = 
                            ParseDuration(XmlTimingMatching.ChildNodes[0].InnerText.Trim());
                        
                        m_StringBld.Length = 0;
                        m_StringBld.Append(timingType);
                        m_StringBld.Append("Tolerance");
                        m_StringBld.Append("MaxValue");
                        m_StringBld.Append(channelPostfix);
                        frame.GetParameter(m_StringBld.ToString()).Value = 
                            ParseDuration(XmlTimingMatching.ChildNodes[1].InnerText.Trim());
                        break;
                }
            }
        }

        #endregion

    }
}
