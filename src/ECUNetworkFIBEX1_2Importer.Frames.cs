using System;
using System.Xml;
using System.Xml.Schema;
using System.Linq;
using System.IO;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.DataAccessInterface;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Importer for FIBEX 1.2. file format.
    /// </summary>
    partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
    {
        #region Private methods

        /// <summary>
        /// Imports frame.
        /// </summary>
        /// <param name="XmlFrame">XmlNode which stores the frame to be imported</param>
        /// <param name="XmlFrameTriggering">XmlNode which stores the frame triggering</param>
        /// <param name="frame">IObjectBase object which represents the frame</param>
        private void ExploreFrame(XmlNode XmlFrame, XmlNode XmlFrameTriggering, IObjectBase frame)
        {
            // take relevant data interfaces
            IKMatrixFrame Frame = kMatrixEntities.Frame;
            IKMatrixChannel Channel = kMatrixEntities.Channel;
            IKMatrixCluster Cluster = kMatrixEntities.Cluster;
            IKMatrixAbsolutelyScheduledTiming AbsolutelyScheduledTiming = kMatrixEntities.AbsolutelyScheduledTiming;
            int frameLength; // contains the value of length, used for checking
            int slotID = 0;  // contains the value of time id

            // get the parent cluster object
            IObjectBase cluster = Channel.Relations.IsChildOfKMatrixCluster.Children(GetFrameChannels(Frame, frame).First()).First();

            // import common element details
            ExploreXmlCommonElementDetails(XmlFrame.FirstChild, frame);

            // import frame type
            XmlNode xmlFrameType = XmlFrame.SelectSingleNode("./fx:FRAME-TYPE", m_XmlNamespaceManager);
            // Any frame type other than the three known ones is stored as Other instead of being
            // rejected.
            switch (xmlFrameType.InnerText.Trim())
            {
                case "APPLICATION":
                    Frame.Data.FrameContentType.SetValue(frame, EFrameContentType.Application);
                    break;
                case "TPL": //means that the frame can transport global time
                    Frame.Data.FrameContentType.SetValue(frame, EFrameContentType.GlobalTimeSyncFrame);
                    break;
                case "NM": //means that the frame can transport NM vectors
                    Frame.Data.FrameContentType.SetValue(frame, EFrameContentType.NMRoutingFrame);
                    break;
                default:
                    Frame.Data.FrameContentType.SetValue(frame, EFrameContentType.Other);
                    break;
            }

            // import length
            XmlNode xmlFrameLength = XmlFrame.SelectSingleNode("./fx:BYTE-LENGTH", m_XmlNamespaceManager);
            // The payload length is stored before the range check, so a rejected frame still
            // carries its oversized length in the model.
            frameLength = Convert.ToInt32(xmlFrameLength.InnerText.Trim(), formatProvider);
            Frame.Data.PayloadLength.SetValue(frame, frameLength); // measured in bytes

            // check whether length is bigger than 254
            if (frameLength > 254)
            {
                m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_FRAMEISTOODAMNBIG, MessagePriority.High, this, new object[] { IdAcc.GetValue(frame) });
                throw new InvalidDataException();
            }

            // only one element allowed
            XmlNodeList XmlFrameTimingList = XmlFrameTriggering.SelectNodes("./fx:TIMINGS/fx:ABSOLUTELY-SCHEDULED-TIMING", m_XmlNamespaceManager);
            // Exactly one absolutely scheduled timing is required, because slot and cycle data
            // come only from it.
            if (XmlFrameTimingList.Count == 0)
            {
                m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_FRAMEISMISSINGTIMING, MessagePriority.High, this, new object[] { IdAcc.GetValue(frame) });
                throw new InvalidDataException();
            }

            if (XmlFrameTimingList.Count > 1)
            {
                m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_TOOMANYTIMINGELEMENTS, MessagePriority.High, this, new object[] { "ABSOLUTELY-SCHEDULED-TIMING", IdAcc.GetValue(frame) });
                throw new InvalidDataException();
            }

            // Defaults mean "every cycle from cycle 0" when the timing element gives neither
            // offset nor repetition.
            int BaseCycle = 0;    // contains the value of offset
            int CycleRepetition = 1; //contains the value of repeat

            // import timing details
            // we can not differentiate if we have an abs./rep. time trigger here, we have to check the other values with the counted cycles
            foreach (XmlNode XmlFrameTiming in XmlFrameTimingList[0].ChildNodes)
            {
                // Unknown child elements are ignored, and a later BASE-CYCLE or CYCLE-COUNTER
                // overwrites an earlier one, so the last value in document order wins.
                switch (XmlFrameTiming.LocalName)
                {
                    case "SLOT-ID":
                        slotID = Convert.ToInt32(XmlFrameTiming.InnerText.Trim(), formatProvider);
                        Frame.Data.SlotId.SetValue(frame, slotID);
                        break;
                    case "CYCLE-COUNTER":
                        // take cluster data: each AST defines BaseCycle as the cycle counter of the usage
                        //see spec (4.0) of frame triggering: additional timings                        
                        BaseCycle = Convert.ToInt32(XmlFrameTiming.InnerText.Trim(), formatProvider);

                        // The cluster must define its number of cycles before a CYCLE-COUNTER can
                        // be turned into a repetition, otherwise the import is aborted with an
                        // error.
                        int? Cyclen = Cluster.Data.NumberOfCycles.GetValue(cluster);
                        if (!Cyclen.HasValue)
                        {
                            m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_CYCLECOUNTERERROR, MessagePriority.High, this, null);
                            throw new InvalidDataException();
                        }

                        // When CYCLE-COUNTER is given, the repetition is the cluster's cycle
                        // count, so the frame is sent once per full cycle range; for example, 64
                        // cycles with counter 5 means base 5, repetition 64.
                        CycleRepetition = Convert.ToInt32(Cyclen, formatProvider);
                        break;
                    case "BASE-CYCLE":
                        BaseCycle = Convert.ToInt32(XmlFrameTiming.InnerText.Trim(), formatProvider);
                        break;
                    case "CYCLE-REPETITION":
                        CycleRepetition = Convert.ToInt32(XmlFrameTiming.InnerText.Trim(), formatProvider);
                        break;
                }
            }

            // set output_FrameTriggeringType to AbsolutelyScheduledTiming
            Frame.Data.FrameTriggeringType.SetValue(frame, FlexRayDataModel.Interfaces.EFrameTriggeringType.ABSOLUTELYSCHEDULEDTIMING);

            // The timing id combines frame id, slot, base cycle and repetition, so the same frame
            // with different scheduling yields distinct ids; for example, frame F1 in slot 12,
            // base 2, repetition 4 gives "AST_F1_12_2_4".
            string id = "AST_"
                 + IdAcc.GetValue(frame)
                 + "_" + slotID
                 + "_" + BaseCycle
                 + "_" + CycleRepetition;

            // create AbsolutelyScheduledTiming
            {
                IObjectBase absolutelyScheduledTiming = AbsolutelyScheduledTiming.Generate(id);

                // add AbsolutelyScheduledTiming element to Frame
                Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(absolutelyScheduledTiming, frame);

                // set data
                AbsolutelyScheduledTiming.Data.BaseCycle.SetValue(absolutelyScheduledTiming, BaseCycle);
                // The base cycle and repetition are stored as read, with no range check against
                // the cluster's cycle count.
                AbsolutelyScheduledTiming.Data.CycleRepetition.SetValue(absolutelyScheduledTiming, CycleRepetition);

                // check for cyclic time trigger: significant: abs to value (see KMB 4.0)
                if (slotID <= Convert.ToUInt32(Cluster.Data.GNumberOfStaticSlots.GetValue(cluster), formatProvider))
                {
                    // is Time Trigger
                    Frame.Data.FrameTriggeringType.SetValue(frame, FlexRayDataModel.Interfaces.EFrameTriggeringType.CYCLICTIMING);
                }
                else
                {
                    // is Event Trigger
                    Frame.Data.FrameTriggeringType.SetValue(frame, FlexRayDataModel.Interfaces.EFrameTriggeringType.APERIODICEVENTTIMING);
                }

                // continue with another subtrigger type

                // import timing details
                // repeating time range
                XmlNodeList XmlFrameTimingTimeRange = XmlFrameTriggering.SelectNodes("./fx:TIMINGS/fx:CYCLIC-TIMING/fx:REPEATING-TIME-RANGE", m_XmlNamespaceManager);
                if (XmlFrameTimingTimeRange.Count > 0)
                {
                    // Extra cyclic timings only raise a low-priority message; only the first is
                    // used for the classification, and all of them are passed on.
                    if (XmlFrameTimingTimeRange.Count > 1)
                    {
                        m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_TOOMANYTIMINGELEMENTS,
                            MessagePriority.Low, this, new object[] { "CYCLIC-TIMING", IdAcc.GetValue(frame) });
                    }

                    // found cyclictiming
                    FlexRayDataModel.Interfaces.EFrameTriggeringType? type = Frame.Data.FrameTriggeringType.GetValue(frame);
                    // Slot ids beyond the static segment become periodic event timing when a
                    // repeating time range exists; a static-slot frame stays cyclic.
                    if (type.Value != FlexRayDataModel.Interfaces.EFrameTriggeringType.CYCLICTIMING) // not rt
                    {
                        Frame.Data.FrameTriggeringType.SetValue(frame, FlexRayDataModel.Interfaces.EFrameTriggeringType.PERIODICEVENTTIMING);
                    }

                    ExploreTimingValueAndTolerance(XmlFrameTimingTimeRange, frame, "RepeatingTimeRange");
                }

                // event timing
                XmlNodeList XmlFrameEventTiming = XmlFrameTriggering.SelectNodes("./fx:TIMINGS/fx:EVENT-CONTROLLED-TIMING/fx:DEBOUNCE-TIME-RANGE", m_XmlNamespaceManager);
                if (XmlFrameEventTiming.Count > 0)
                {
                    // Extra event-controlled timings are reported at low priority and do not abort
                    // the import.
                    if (XmlFrameEventTiming.Count > 1)
                    {
                        m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_TOOMANYTIMINGELEMENTS,
                            MessagePriority.Low, this, new object[] { "EVENT-CONTROLLED-TIMING", IdAcc.GetValue(frame) });
                    }

                    // found event-controlled timing
                    FlexRayDataModel.Interfaces.EFrameTriggeringType? type = Frame.Data.FrameTriggeringType.GetValue(frame);
                    // A static-slot frame cannot also be event-controlled, so this combination
                    // aborts the import.
                    if (type.Value == FlexRayDataModel.Interfaces.EFrameTriggeringType.CYCLICTIMING)
                    {
                        m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_CYCLIC_EVENT_TIMING, MessagePriority.High, this, new object[] { IdAcc.GetValue(frame) });
                        throw new InvalidDataException();
                    }
                    else if (type.Value == FlexRayDataModel.Interfaces.EFrameTriggeringType.PERIODICEVENTTIMING) // not rt
                    {
                        // Dynamic-slot frames with both a repeating range and a debounce range are
                        // classified as mixed cyclic and event timing.
                        Frame.Data.FrameTriggeringType.SetValue(frame, FlexRayDataModel.Interfaces.EFrameTriggeringType.CYCLICEVENTIMING);
                    }
                    else
                    {
                        // Without a repeating range, a dynamic-slot frame stays purely
                        // event-triggered.
                        Frame.Data.FrameTriggeringType.SetValue(frame, FlexRayDataModel.Interfaces.EFrameTriggeringType.APERIODICEVENTTIMING);
                    }

                    ExploreTimingValueAndTolerance(XmlFrameEventTiming, frame, "DebounceTimeRange");
                }
            } // end of AST generation
        } // end of ExploreFrame


        /// <summary>
        /// Imports the frame triggerings of a module.
        /// </summary>
        /// <param name="port">Module which stores the frame triggering to be imported</param>
        /// <param name="channelId">XML-Id of the parent channel</param>
        /// <param name="frameTriggeringId">XML-Id of the current frame triggering</param>
        private void ExploreFrameTrigerrings(IObjectBase port, string channelId, string frameTriggeringId)
        {
            // take relevant data interfaces
            IKMatrixOutPort OutPort = kMatrixEntities.OutPort;
            IKMatrixAbstractPort AbstractPort = kMatrixEntities.AbstractPort;
            IKMatrixFrame Frame = kMatrixEntities.Frame;

            XmlNode XmlFrameTriggering;
            // get FrameTriggering
            if (!FrameTriggeringDictionary.TryGetValue(frameTriggeringId, out XmlFrameTriggering))
            {
                m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_XMLINTERNALERROR, MessagePriority.High, this, null);
                throw new InvalidDataException();
            }

            XmlNode XmlFrameRef = XmlFrameTriggering.SelectSingleNode("./fx:FRAME-REF", m_XmlNamespaceManager);

            // get Frame
            XmlNode XmlFrame;
            IObjectBase frame;
            // The frame is looked up by its ID-REF attribute, which must be present on FRAME-REF.
            string FrameId = XmlFrameRef.Attributes["ID-REF"].InnerText.Trim();
            if (!FrameDictionary.TryGetValue(FrameId, out XmlFrame))
            {
                m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_XMLINTERNALERROR, MessagePriority.High, this, null);
                throw new InvalidDataException();
            }

            // A dictionary entry may be present but hold null; this is treated the same as a
            // missing frame.
            if (XmlFrame == null)
            {
                m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_XMLINTERNALERROR, MessagePriority.High, this, null);
                throw new InvalidDataException();
            }

            // check more likely frame to db
            if (!Frame.ContainsEntity(FrameId))
            {
                // The new frame is attached to the port before ExploreFrame runs, because
                // ExploreFrame finds the cluster through the frame's channels.
                frame = Frame.Generate(FrameId);
                Frame.Data.FibexId.SetValue(frame, FrameId);

                // add frame to model
                AbstractPort.Relations.IsParentOfKMatrixFrame.Add(frame, port);

                ExploreFrame(XmlFrame, XmlFrameTriggering, frame);
                ExploreSignalInstances(XmlFrame, frame);
            }
            else
            {
                // frame already exists
                // only the frame triggering have to be add to the db
                frame = Frame.GetEntity(FrameId);

                // The whole child list is scanned so that a frame linked to this port twice is not
                // added a second time.
                bool frameIsAlreadyChild = false;
                foreach (IObjectBase child in AbstractPort.Relations.IsParentOfKMatrixFrame.Children(port))
                {
                    if (IdAcc.GetValue(child).Equals(FrameId))
                    {
                        frameIsAlreadyChild = true;
                    }
                }

                if (!frameIsAlreadyChild)
                {
                    // A frame may hang under only one out port, so linking it to a second sending
                    // port is an error; other port kinds may share it.
                    if (OutPort.CanHandleEntity(port))
                    {
                        if (Frame.Relations.IsChildOfKMatrixOutPort.Children(frame).Count() != 0)
                        {
                            m_SendMessage(MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_FRAMEATTACHEDTOMORETHANONEPORT, MessagePriority.High, this, new object[] { IdAcc.GetValue(frame) });
                            throw new InvalidDataException();
                        }
                    }

                    // add frame to model
                    AbstractPort.Relations.IsParentOfKMatrixFrame.Add(frame, port);
                }
            }
        } // end of ExploreFrameTrigerrings
        #endregion Private methods
    }
}
