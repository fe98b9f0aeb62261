/*
 * Imports FlexRay frames and their timing from a FIBEX 2.0 XML document into the k-matrix entity
 * tables. CreateFramesWithTheTiming finds a frame's XML by ID and, for each
 * ABSOLUTELY-SCHEDULED-TIMING under a frame triggering, reuses or generates a frame entity keyed
 * by frame ID, slot, base cycle and cycle repetition. New frames go through ExploreFrame, which
 * reads the content type and payload length, records the scheduled timing and can classify the
 * triggering as static or dynamic. GetFramesWithTheTiming does the same lookup but only collects
 * frames that already exist. When m_FIBEXPlusImporter is set, frame keys drop the cycle values,
 * timing keys add the PDU position, and manufacturer extensions supply PDU placement. Bad input is
 * reported through m_SendMessage and then stops the import with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Common.BusData.Importer;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Classifies a frame triggering as static or dynamic, then refines it with its cyclic and
        /// event-controlled timings, and stores the result in the channel A or channel B fields of
        /// timingElement. It reads FrameContentType, so ExploreFrame sets that value before calling
        /// this method.
        /// </summary>
        private void ExploreTriggeringTiming(XmlNode XmlFrameTriggering, IObjectBase timingElement, int FrameSlotId)
        {
            var FrameMapper = kMatrixEntities.Frame;
            // Of these SubFrame entities, only CanHandleEntity is used, to choose the error
            // message when a static slot has event-controlled timing.
            var timingMapper = kMatrixEntities.SubFrame;
            var absoluteTimeMapper = kMatrixEntities.AbstractFrame;

            string XmlTimingId = XmlFrameTriggering.Attributes["ID"].Value.Trim();

            IObjectBase ClusterConfig = kMatrixEntities.Cluster.TopNodes.First();

            string channelId = string.Empty;

            // The channel element is the grandparent of the triggering. Only in a two-channel
            // system is its last child read: Convert.ToChar needs exactly one character and throws
            // otherwise. 'B' selects the Ch2 fields. Any other letter leaves channelId empty,
            // which means the channel A fields.
            XmlNode XmlChannel = XmlFrameTriggering.ParentNode.ParentNode;
            if (isTwoChannelSystem)
            {
                var tempChar = Convert.ToChar(XmlChannel.LastChild.InnerText.Trim(), formatProvider);

                if (tempChar == 'B')
                {
                    channelId = "Ch2";
                }
            }

            EFrameTriggeringType timingType = EFrameTriggeringType.None;
            // Slots up to and including the cluster's static slot count are static. For example,
            // with 60 static slots, slot 60 is static and slot 61 is dynamic.
            if (FrameSlotId <= Convert.ToUInt32(kMatrixEntities.Cluster.Data.GNumberOfStaticSlots.GetValue(ClusterConfig).Value, formatProvider))
            {
                timingType = EFrameTriggeringType.Static;
            }
            else
            {
                timingType = EFrameTriggeringType.Dynamic;
            }

            bool hasDynamicILD;
            bool isNonMovingILD = false;

            EFrameContentType? frameType = FrameMapper.Data.FrameContentType.GetValue(timingElement);
            // Only the two XCP content types count. A null content type counts as neither.
            hasDynamicILD = frameType.HasValue && ((frameType == EFrameContentType.XCPPreConfigured) || (frameType == EFrameContentType.XCPRuntimeConfigured));


            XmlNodeList CyclicTimingLst = XmlFrameTriggering.SelectNodes("./fx:TIMINGS/fx:CYCLIC-TIMING/fx:REPEATING-TIME-RANGE", m_XmlNamespaceManager);
            XmlNodeList XmlEventControlledTiming = XmlFrameTriggering.SelectNodes("./fx:TIMINGS/fx:EVENT-CONTROLLED-TIMING/fx:DEBOUNCE-TIME-RANGE", m_XmlNamespaceManager);

            // If there are several cyclic timings, a low-priority notice is sent and the whole
            // list is still passed on. A static slot stays Static, and any other slot becomes
            // DynamicCyclic.
            if (CyclicTimingLst.Count > 0)
            {
                if (CyclicTimingLst.Count > 1)
                    m_SendMessage.Invoke(MessageIDList.FXMMIMP874, MessagePriority.Low, this, "CYCLIC-TIMING", XmlTimingId);

                if (timingType != EFrameTriggeringType.Static)
                    timingType = EFrameTriggeringType.DynamicCyclic;

                // An XCP frame in a dynamic cyclic slot does not store its cyclic values as
                // RepeatingTimeRange. The handling further down decides what happens to them.
                isNonMovingILD = hasDynamicILD && (timingType == EFrameTriggeringType.DynamicCyclic);

                if (!isNonMovingILD)
                    ExploreTimingValueAndTolerance(CyclicTimingLst, timingElement, "RepeatingTimeRange", channelId);
            }

            if (XmlEventControlledTiming.Count > 0)
            {
                if (XmlEventControlledTiming.Count > 1)
                    m_SendMessage.Invoke(MessageIDList.FXMMIMP874, MessagePriority.Low, this, "EVENT-CONTROLLED-TIMING", XmlTimingId);

                // Event-controlled timing is rejected in static slots. The message depends on
                // whether the entity is a frame or a sub-frame; if it is neither, nothing is sent,
                // but the exception is still thrown.
                if (timingType == EFrameTriggeringType.Static)
                {
                    if (FrameMapper.CanHandleEntity(timingElement))
                    {
                        m_SendMessage.Invoke(MessageIDList.FXMMIMPA75, MessagePriority.Undefined, this, FibexIdAcc.GetValue(timingElement));
                    }
                    else if (timingMapper.CanHandleEntity(timingElement))
                    {
                        m_SendMessage.Invoke(MessageIDList.FXMMIMPA76, MessagePriority.Undefined, this, FibexIdAcc.GetValue(timingElement));
                    }

                    throw new InvalidDataException();
                }

                // Cyclic plus event timing gives DynamicCyclicEventControlled. For an XCP frame
                // the type falls back to Dynamic instead, which also skips the XCP block below, so
                // only the debounce values from the event timing are stored.
                if (timingType == EFrameTriggeringType.DynamicCyclic && !isNonMovingILD)
                {
                    timingType = EFrameTriggeringType.DynamicCyclicEventControlled;
                }
                else
                {
                    timingType = EFrameTriggeringType.Dynamic; //block exploration                  
                }

                ExploreTimingValueAndTolerance(XmlEventControlledTiming, timingElement, "DebounceTimeRange", channelId);
            }

            // Reached only for an XCP frame that is dynamic cyclic and has no event timing. Its
            // cyclic ranges are stored as DebounceTimeRange, the type is lowered to Dynamic, and a
            // low-priority notice names the frame.
            if (isNonMovingILD && (timingType != EFrameTriggeringType.Dynamic))
            {
                ExploreTimingValueAndTolerance(CyclicTimingLst, timingElement, "DebounceTimeRange", channelId);

                timingType = EFrameTriggeringType.Dynamic;
                m_SendMessage.Invoke(MessageIDList.FXMMIMPA3A, MessagePriority.Low, this, IdAcc.GetValue(timingElement));
            }

            var FrameTriggeringTypeAccessor = string.IsNullOrEmpty(channelId) ? absoluteTimeMapper.Data.FrameTriggeringType : absoluteTimeMapper.Data.FrameTriggeringTypeCh2;
            FrameTriggeringTypeAccessor.SetValue(timingElement, timingType);

            var FrameTriggeringIdAccessor = string.IsNullOrEmpty(channelId) ? absoluteTimeMapper.Data.FrameTriggeringId : absoluteTimeMapper.Data.FrameTriggeringIdCh2;
            // The triggering ID is written only when none is set yet, so the first triggering
            // explored for this element and channel keeps its ID.
            if (FrameTriggeringIdAccessor.GetValue(timingElement) == null)
                FrameTriggeringIdAccessor.SetValue(timingElement, XmlTimingId);
        }

        /// <summary>
        /// Fills a newly generated frame entity. The content type must be set before
        /// ExploreTriggeringTiming runs, because that method reads it. The slot ID it passes on
        /// comes from the absolutely scheduled timing, not from the frame XML.
        /// </summary>
        private void ExploreFrame(XmlNode XmlFrame, XmlNode XmlFrameTriggering, XmlNode XmlAbsolutelyScheduledTiming, IObjectBase frame, bool exploreTiming)
        {
            IKMatrixFrameData FrameDataMapper = kMatrixEntities.Frame.Data;

            // The frame's first child element holds the common details.
            ExploreXmlCommonElementDetails(XmlFrame.FirstChild, frame);

            int FrameSlotId;
            XmlNode XmlFrameType = XmlFrame.SelectSingleNode("./fx:FRAME-TYPE", m_XmlNamespaceManager);
            // Any FRAME-TYPE text not listed here, after trimming, is stored as Undefined rather
            // than rejected.
            switch (XmlFrameType.InnerText.Trim())
            {
                case "APPLICATION":
                    FrameDataMapper.FrameContentType.SetValue(frame, EFrameContentType.Application);
                    break;
                case "TPL":
                    FrameDataMapper.FrameContentType.SetValue(frame, EFrameContentType.Tpl);
                    break;
                case "NM":
                    FrameDataMapper.FrameContentType.SetValue(frame, EFrameContentType.Nm);
                    break;
                case "XCP_PRE_CONFIGURED":
                    FrameDataMapper.FrameContentType.SetValue(frame, EFrameContentType.XCPPreConfigured);
                    break;
                case "XCP_RUNTIME_CONFIGURED":
                    FrameDataMapper.FrameContentType.SetValue(frame, EFrameContentType.XCPRuntimeConfigured);
                    break;
                case "OTHER":
                    FrameDataMapper.FrameContentType.SetValue(frame, EFrameContentType.Other);
                    break;
                case "SERVICE":
                    FrameDataMapper.FrameContentType.SetValue(frame, EFrameContentType.Service);
                    break;
                default:
                    FrameDataMapper.FrameContentType.SetValue(frame, EFrameContentType.Undefined);
                    break;
            }

            XmlNode XmlByteLength = XmlFrame.SelectSingleNode("./fx:BYTE-LENGTH", m_XmlNamespaceManager);
            int PayloadLength = Convert.ToInt32(XmlByteLength.InnerText.Trim(), formatProvider);
            FrameDataMapper.PayloadLength.SetValue(frame, PayloadLength);

            // A payload is limited to 254 bytes. The length is stored before this check, so a
            // rejected frame still carries it when the exception ends the import.
            if (PayloadLength > 254)
            {
                m_SendMessage.Invoke(MessageIDList.FXMMIMPA0F, MessagePriority.Undefined, this, FrameDataMapper.FibexId.GetValue(frame));
                throw new InvalidDataException();
            }

            // Also creates the frame's absolutely scheduled timing entity. This runs before the
            // triggering timing, because that step needs the slot ID returned here.
            ExploreAbsolutelyScheduledTiming(XmlAbsolutelyScheduledTiming, frame, out FrameSlotId);

            if (exploreTiming)
                ExploreTriggeringTiming(XmlFrameTriggering, frame, FrameSlotId);
        }

        /// <summary>
        /// Creates the timing entity for one ABSOLUTELY-SCHEDULED-TIMING and links the frame to it
        /// as parent. The frame's FibexId must already be set, because it forms part of the key. If
        /// the key already exists, nothing is written, but FrameSlotId is still returned.
        /// </summary>
        private void ExploreAbsolutelyScheduledTiming(XmlNode xmlAbsolutelyScheduledTiming, IObjectBase frame, out int FrameSlotId)
        {
            var FrameMapper = kMatrixEntities.Frame;
            var AbsoluteTimeMapper = kMatrixEntities.AbsolutelyScheduledTiming;

            int FrameBC, FrameCR;
            ushort PDUPosition = 0;
            short PDUUpdateBitPosition = 0;
            IObjectBase timingElement;

            string Id = FrameMapper.Data.FibexId.GetValue(frame);

            ParseAbsolutelyScheduledTimingParameters(xmlAbsolutelyScheduledTiming, out FrameSlotId, out FrameBC, out FrameCR, out PDUPosition, out PDUUpdateBitPosition);

            string ElementId = AbsolutelySchedulingTimingIdBuilder(Id, FrameSlotId, FrameBC, FrameCR, PDUPosition);

            if (!AbsoluteTimeMapper.ContainsEntity(ElementId))
            {
                timingElement = AbsoluteTimeMapper.Generate(ElementId);

                FrameMapper.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(timingElement, frame);

                // The frame's slot ID is written only together with a new timing entity.
                FrameMapper.Data.SlotId.SetValue(frame, Convert.ToInt32(FrameSlotId, formatProvider));
                AbsoluteTimeMapper.Data.BaseCycle.SetValue(timingElement, FrameBC);
                AbsoluteTimeMapper.Data.CycleRepetition.SetValue(timingElement, FrameCR);

                // PDU position, update bit and endianness are stored only in FIBEX-plus mode.
                // Without it, they stay unset instead of being written as zero.
                if (m_FIBEXPlusImporter != null)
                {
                    AbsoluteTimeMapper.Data.PDUPosition.SetValue(timingElement, PDUPosition);
                    AbsoluteTimeMapper.Data.PDUUpdateBitPosition.SetValue(timingElement, PDUUpdateBitPosition);
                    AbsoluteTimeMapper.Data.PDUEndianess.SetValue(timingElement, EEndianessType.Motorola);
                }
            }
        }

        /// <summary>
        /// Reads slot ID, base cycle and cycle repetition from the children of one timing element.
        /// Each value defaults to 0 when its element is missing. Child elements are taken in
        /// document order, so a later BASE-CYCLE or CYCLE-REPETITION overwrites values set by an
        /// earlier CYCLE-COUNTER. Unknown children are ignored.
        /// </summary>
        private void ParseAbsolutelyScheduledTimingParameters(XmlNode XmlAbsolutelyScheduledTiming, out int ID, out int BC, out int CR, out ushort PDUPosition, out short PDUUpdateBitPosition)
        {
            var ClusterConfData = kMatrixEntities.Cluster.Data;

            ID = 0;
            BC = 0;
            CR = 0;
            PDUPosition = 0;
            PDUUpdateBitPosition = 0;

            IObjectBase ClusterConf = kMatrixEntities.Cluster.TopNodes.First();

            foreach (XmlNode XmlNPart in XmlAbsolutelyScheduledTiming.ChildNodes)
            {
                switch (XmlNPart.LocalName)
                {
                    case "SLOT-ID":
                        ID = Convert.ToInt32(XmlNPart.InnerText.Trim(), formatProvider);
                        break;

                    // A CYCLE-COUNTER fixes a single cycle. The counter becomes the base cycle and
                    // the cluster's cycle count becomes the repetition: for example, counter 5
                    // with 64 cycles gives BC 5 and CR 64. Without a cycle count in the cluster,
                    // this is an error.
                    case "CYCLE-COUNTER":
                        BC = Convert.ToInt32(XmlNPart.InnerText.Trim(), formatProvider);

                        if (ClusterConfData.NumberOfCycles.GetValue(ClusterConf) == null)
                        {
                            m_SendMessage.Invoke(MessageIDList.FXMMIMPA2B, MessagePriority.Undefined, this);
                            throw new InvalidDataException();
                        }

                        {
                            var temp = Convert.ToInt32(ClusterConfData.NumberOfCycles.GetValue(ClusterConf), formatProvider);
                            CR = temp;
                        }
                        break;

                    case "BASE-CYCLE":
                        BC = Convert.ToInt32(XmlNPart.InnerText.Trim(), formatProvider);
                        break;

                    case "CYCLE-REPETITION":
                        CR = Convert.ToInt32(XmlNPart.InnerText.Trim(), formatProvider);
                        break;

                    // Extensions are parsed only in FIBEX-plus mode. If parsing fails, the error
                    // names the element two levels above this timing, which is the frame
                    // triggering, and the import stops.
                    case "MANUFACTURER-EXTENSION":
                        if (m_FIBEXPlusImporter != null)
                        {
                            if (!m_FIBEXPlusImporter.ParseAbsolutelyScheduledTimingExtension(XmlNPart, out PDUPosition, out PDUUpdateBitPosition))
                            {
                                m_SendMessage.Invoke(MessageIDList.FXMMIMPA2F, MessagePriority.Undefined, this, XmlAbsolutelyScheduledTiming.ParentNode.ParentNode.Attributes["ID"].InnerText.Trim());
                                throw new InvalidDataException();
                            }

                            break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Each entity key builder joins parts with underscores. Without FIBEX-plus, frame "FR1" in
        /// slot 12 with BC 0 and CR 4 gives "FR1_12_0_4". With FIBEX-plus it gives "FR1_12", so all
        /// timings in one slot share one entity.
        /// </summary>
        private string ElementSignalInstanceIdBuilder(string XmlSignalInstanceId, int FrameSlotId, int FrameBC, int FrameCR, string SignalRefId) =>
            m_FIBEXPlusImporter == null ? (XmlSignalInstanceId + "_" + FrameSlotId + "_" + FrameBC + "_" + FrameCR + "_" + SignalRefId) :
                                         (XmlSignalInstanceId + "_" + FrameSlotId + "_" + SignalRefId);

        private string ElementFrameMultiplexerIdBuilder(string XmlFrameMultiplexerId, int FrameBC, int FrameCR, int FrameSlotId) =>
            m_FIBEXPlusImporter == null ? (XmlFrameMultiplexerId + "_" + FrameSlotId + "_" + FrameBC + "_" + FrameCR) : (XmlFrameMultiplexerId + "_" + FrameSlotId);

        private string ElementSubFrameIdBuilder(string XmlSubFrameId, int FrameBC, int FrameCR, int FrameSlotId) =>
            m_FIBEXPlusImporter == null ? (XmlSubFrameId + "_" + FrameSlotId + "_" + FrameBC + "_" + FrameCR) : (XmlSubFrameId + "_" + FrameSlotId);

        private string ElementFrameIdBuilder(string xmlFrameId, int FrameSlotId, int FrameBC, int FrameCR) =>
            m_FIBEXPlusImporter == null ? (xmlFrameId + "_" + FrameSlotId + "_" + FrameBC + "_" + FrameCR) : (xmlFrameId + "_" + FrameSlotId);

        /// <summary>
        /// The timing key keeps the cycle values in both modes, and in FIBEX-plus mode it adds the
        /// PDU position. For example, "AST_FR1_12_0_4" becomes "AST_FR1_12_0_4_16" for position 16,
        /// so each PDU placement in a shared frame gets its own timing entity.
        /// </summary>
        private string AbsolutelySchedulingTimingIdBuilder(string xmlFrameId, int FrameSlotId, int FrameBC, int FrameCR, ushort PDUPosition) =>
            m_FIBEXPlusImporter == null ? ("AST_" + xmlFrameId + "_" + FrameSlotId + "_" + FrameBC + "_" + FrameCR) :
                                         (("AST_" + xmlFrameId + "_" + FrameSlotId + "_" + FrameBC + "_" + FrameCR + "_") + PDUPosition);

        /// <summary>
        /// Collects frame entities that already exist for this triggering's scheduled timings and
        /// never generates frames. Keys with no matching frame are skipped without a message.
        /// slotIdsCount receives the number of timing elements, and it is assigned before the empty
        /// check.
        /// </summary>
        private IList<IObjectBase> GetFramesWithTheTiming(XmlNode XmlFrameTriggering, ref int slotIdsCount, string xmlFrameId)
        {
            var FrameMapper = kMatrixEntities.Frame;
            var TimingMapper = kMatrixEntities.AbsolutelyScheduledTiming;

            IList<IObjectBase> Frames = new List<IObjectBase>();

            XmlNodeList XmlAbsolutelyScheduledTimings = XmlFrameTriggering.SelectNodes("./fx:TIMINGS/fx:ABSOLUTELY-SCHEDULED-TIMING", m_XmlNamespaceManager);
            slotIdsCount = XmlAbsolutelyScheduledTimings.Count;
            if (XmlAbsolutelyScheduledTimings.Count == 0)
            {
                m_SendMessage.Invoke(MessageIDList.FXMMIMPA0A, MessagePriority.Undefined, this, XmlFrameTriggering.Attributes["ID"].InnerText.Trim());
                throw new InvalidDataException();
            }

            foreach (XmlNode XmlNAbsolutelyScheduledTiming in XmlAbsolutelyScheduledTimings)
            {
                ParseAbsolutelyScheduledTimingParameters(XmlNAbsolutelyScheduledTiming, out int FrameSlotId, out int FrameBC, out int FrameCR, out ushort PDUPosition, out short PDUUpdateBitPosition);
                string ElementId = ElementFrameIdBuilder(xmlFrameId, FrameSlotId, FrameBC, FrameCR);

                if (FrameMapper.ContainsEntity(ElementId))
                {
                    var frame = FrameMapper.GetEntity(ElementId);

                    // In FIBEX-plus mode, an existing frame can gain another timing entity here
                    // when this triggering places the PDU at a position not seen before.
                    if (m_FIBEXPlusImporter != null)
                    {
                        var ASTId = AbsolutelySchedulingTimingIdBuilder(xmlFrameId, FrameSlotId, FrameBC, FrameCR, PDUPosition);

                        if (!TimingMapper.ContainsEntity(ASTId))
                        {
                            ExploreAbsolutelyScheduledTiming(XmlNAbsolutelyScheduledTiming, frame, out FrameSlotId);
                        }
                    }

                    // Several timings can map to the same frame key, especially in FIBEX-plus
                    // mode. The list keeps each frame once, in first-seen order.
                    if (!Frames.Contains(frame))
                        Frames.Add(frame);
                }
            }

            return Frames;
        }

        /// <summary>
        /// Reuses or generates one frame entity per scheduled timing of the triggering and returns
        /// them without duplicates. Only newly generated frames are explored, so content type,
        /// payload and triggering timing are read once per frame key.
        /// </summary>
        private IList<IObjectBase> CreateFramesWithTheTiming(XmlNode XmlFrameTriggering, string XmlFrameId, string channelId, bool exploreTiming)
        {
            var FrameMapper = kMatrixEntities.Frame;
            var ChannelMapper = kMatrixEntities.Channel;

            IList<IObjectBase> Frames = new List<IObjectBase>();

            string xmlTimingId = XmlFrameTriggering.Attributes["ID"].InnerText.Trim();

            XmlNode XmlFrame;
            // A missing dictionary entry and an entry holding null are treated as the same error.
            if (!FrameDictionary.TryGetValue(XmlFrameId, out XmlFrame))
            {
                m_SendMessage.Invoke(MessageIDList.FXMMIMPA18, MessagePriority.Undefined, this);
                throw new InvalidDataException();
            }
            else
            {
                if (XmlFrame == null)
                {
                    m_SendMessage.Invoke(MessageIDList.FXMMIMPA18, MessagePriority.Undefined, this);
                    throw new InvalidDataException();
                }
            }

            XmlNodeList XmlAbsolutelyScheduledTimings = XmlFrameTriggering.SelectNodes("./fx:TIMINGS/fx:ABSOLUTELY-SCHEDULED-TIMING", m_XmlNamespaceManager);

            // A triggering without any absolutely scheduled timing is rejected, because no frame
            // key can be built for it.
            if (XmlAbsolutelyScheduledTimings.Count == 0)
            {
                m_SendMessage.Invoke(MessageIDList.FXMMIMPA0A, MessagePriority.Undefined, this, XmlFrameTriggering.Attributes["ID"].InnerText.Trim());
                throw new InvalidDataException();
            }

            foreach (XmlNode XmlNAbsolutelyScheduledTiming in XmlAbsolutelyScheduledTimings)
            {
                ParseAbsolutelyScheduledTimingParameters(XmlNAbsolutelyScheduledTiming, out int FrameSlotId, out int FrameBC, out int FrameCR, out ushort PDUPosition, out short _);

                string ElementId = ElementFrameIdBuilder(XmlFrameId, FrameSlotId, FrameBC, FrameCR);

                IObjectBase element;

                if (FrameMapper.ContainsEntity(ElementId))
                {
                    element = FrameMapper.GetEntity(ElementId);
                }
                else
                {
                    element = FrameMapper.Generate(ElementId);
                    // FibexId is set before ExploreFrame, because the timing key and the
                    // payload-length error message both read it from the entity.
                    FrameMapper.Data.FibexId.SetValue(element, XmlFrameId);

                    ExploreFrame(XmlFrame, XmlFrameTriggering, XmlNAbsolutelyScheduledTiming, element, exploreTiming);
                }

                // A newly generated frame already got its timing entity inside ExploreFrame, so
                // this mainly adds timing entities for reused frames at a new PDU position.
                if (m_FIBEXPlusImporter != null)
                {
                    var AbsoluteTimeId = AbsolutelySchedulingTimingIdBuilder(XmlFrameId, FrameSlotId, FrameBC, FrameCR, PDUPosition);

                    if (!kMatrixEntities.AbsolutelyScheduledTiming.ContainsEntity(AbsoluteTimeId))
                    {
                        ExploreAbsolutelyScheduledTiming(XmlNAbsolutelyScheduledTiming, element, out FrameSlotId);
                    }
                }

                if (!Frames.Contains(element))
                    Frames.Add(element);
            }

            return Frames;
        }
    }
}
