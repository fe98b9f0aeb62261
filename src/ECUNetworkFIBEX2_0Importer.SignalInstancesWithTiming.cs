/*
 * Links FIBEX 2.0 signal-instance elements to the K-matrix model for one frame triggering and one
 * port. ExploreSignalInstance is the entry point: it resolves the frame named by the triggering,
 * finds or creates the matching frames, records triggering timing per channel on frames or
 * sub-frames and warns on conflicts. For each frame it then asks GetSignalInstanceWithTheTiming
 * for an existing signal instance and falls back to CreateSignalInstancesWithTheTiming, then
 * attaches frame and instance to the port. Both helpers must build the same key from slot, base
 * cycle, cycle repetition, signal ID and optional group ID, or lookups miss. Unknown references
 * raise a critical message and an InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.DataAccessInterface;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX2_0Importer
    {

        #region FIBEX 2.0  specific

        /*! \brief This Methods tries to find a "[SIGNAL-INSTANCE]" element that fits a w.r.t a specific [FIBEX ID] and [BASE CYCLE] and a specific [SIGNAL] as well slot 
         *         value  
         */

        private IObjectBase GetSignalInstanceWithTheTiming(XmlNode XmlFrameTriggering, string XmlSignalInstanceId, IObjectBase frame, XmlNode XmlSignalRef, XmlNode XmlSignalGroup)
        {
            var kMatrixFrame = kMatrixEntities.Frame;
            var kMatrixSignalInstance = kMatrixEntities.SignalInstance;
            var kMatrixAbsolutelyScheduledTiming = kMatrixEntities.AbsolutelyScheduledTiming;
            IObjectBase result = null;

            string lstrCompleteFrTrgID = XmlFrameTriggering.Attributes["ID"].InnerText.Trim();

            int frameSlotID;
            int frameBaseCycle;
            int frameCycleRepetition;

            // The signal ID comes from the ID-REF attribute of the signal reference node, trimmed
            // so padded references still match dictionary keys.
            string lstrSignalID = XmlSignalRef.Attributes["ID-REF"].Value.Trim();

            // The referenced signal must be registered; an unknown reference is reported as
            // critical and aborts the import with InvalidDataException.
            if (!SignalDictionary.ContainsKey(lstrSignalID))
            {
                base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            //ID Calculation
            string lstrSigGroup;
            string lstrSigInst;

            // The frame must already carry a slot ID; reading Value on an unset nullable throws
            // InvalidOperationException.
            frameSlotID = kMatrixFrame.Data.SlotId.GetValue(frame).Value;

            // The frame must already have at least one absolutely scheduled timing child, or
            // First() throws; only the first child's base cycle and repetition feed the key.
            IObjectBase obj1 = kMatrixFrame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame).First();
            frameBaseCycle = kMatrixAbsolutelyScheduledTiming.Data.BaseCycle.GetValue(obj1).Value;

            frameCycleRepetition = kMatrixAbsolutelyScheduledTiming.Data.CycleRepetition.GetValue(obj1).Value;

            // This key composition must stay identical to the one in
            // CreateSignalInstancesWithTheTiming, otherwise an instance created there is never
            // found here and gets generated again.
            lstrSigInst = ElementSignalInstanceIdBuilder(XmlSignalInstanceId, frameSlotID, frameBaseCycle, frameCycleRepetition, lstrSignalID);

            // A group adds its trimmed ID as a suffix, so if the builder returns X and the group
            // ID is " SG_7 ", the key becomes "X_SG_7"; the same signal in two groups yields two
            // separate instances.
            if (XmlSignalGroup != null)
            {
                lstrSigGroup = XmlSignalGroup.Attributes["ID"].Value.Trim();
                lstrSigInst = lstrSigInst + "_" + lstrSigGroup;
            }

            // A null result means no instance with this key exists yet, which callers take as the
            // signal to create one.
            if (kMatrixSignalInstance.ContainsEntity(lstrSigInst))
            {
                result = kMatrixSignalInstance.GetEntity(lstrSigInst);
            }

            return result;
        }

        /*! \brief This Methods creates a "[SIGNAL-INSTANCE]" object w.r.t a specific [FIBEX ID] and a specific [SIGNAL] as well slot value  
         */

        private IObjectBase CreateSignalInstancesWithTheTiming(XmlNode XmlFrameTriggering, string XmlSignalInstanceId, IObjectBase frame, XmlNode XmlSignalRef, XmlNode XmlSignalGroup, string XmlPortId)
        {
            var kMatrixFrame = kMatrixEntities.Frame;
            var kMatrixAbsolutelyScheduledTiming = kMatrixEntities.AbsolutelyScheduledTiming;
            var kMatrixSignalInstance = kMatrixEntities.SignalInstance;
            IObjectBase result = null;

            string lstrCompleteFrTrgID = XmlFrameTriggering.Attributes["ID"].InnerText.Trim();

            int frameSlotID;
            int frameBaseCycle;
            int frameCycleRepetition;

            XmlNode signalInstanceElem;

            short PDUUpdateBitPosition1;
            ushort PDUPosition1;

            // The signal-instance element must be registered under its FIBEX ID and must not be
            // null; both failures give the same critical message and exception.
            if (!SignalInstanceDictionary.TryGetValue(XmlSignalInstanceId, out signalInstanceElem))
            {
                base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            if (signalInstanceElem == null)
            {
                base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            string lstrSignalID = XmlSignalRef.Attributes["ID-REF"].Value.Trim();

            // Same signal check as in the lookup, so creation fails in the same cases the lookup
            // would.
            if (!SignalDictionary.ContainsKey(lstrSignalID))
            {
                base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            //ID Calculation
            string lstrSigGroup;
            string lstrSigInst;
            IObjectBase siSignalInstance;
            IObjectBase obj1;

            // Slot, base cycle and repetition are read exactly as in
            // GetSignalInstanceWithTheTiming so the generated key matches the one later looked up.
            frameSlotID = kMatrixFrame.Data.SlotId.GetValue(frame).Value;

            obj1 = kMatrixFrame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame).First();
            frameBaseCycle = kMatrixAbsolutelyScheduledTiming.Data.BaseCycle.GetValue(obj1).Value;

            frameCycleRepetition = kMatrixAbsolutelyScheduledTiming.Data.CycleRepetition.GetValue(obj1).Value;

            // FIBEX+ specific part
            if (m_FIBEXPlusImporter != null)
            {
                PDUUpdateBitPosition1 = Convert.ToInt16(kMatrixAbsolutelyScheduledTiming.Data.PDUUpdateBitPosition.GetValue(obj1), formatProvider);
                PDUPosition1 = Convert.ToUInt16(kMatrixAbsolutelyScheduledTiming.Data.PDUPosition.GetValue(obj1), formatProvider);
            }

            // generate it's ID
            lstrSigInst = ElementSignalInstanceIdBuilder(XmlSignalInstanceId, frameSlotID, frameBaseCycle, frameCycleRepetition, lstrSignalID);
            if (XmlSignalGroup != null)
            {
                lstrSigGroup = XmlSignalGroup.Attributes["ID"].Value.Trim();
                lstrSigInst = lstrSigInst + "_" + lstrSigGroup;
            }

            // now generate the appropriate object
            siSignalInstance = kMatrixSignalInstance.Generate(lstrSigInst);

            // set the fibex ID
            kMatrixSignalInstance.Data.FibexId.SetValue(siSignalInstance, XmlSignalInstanceId);

            // set the parent frame
            kMatrixFrame.Relations.IsParentOfKMatrixSignalInstance.Add(siSignalInstance, frame);

            // Further data from the signal-instance element is read only after the key, FIBEX ID
            // and parent frame are in place.
            ExploreSignalInstances(XmlFrameTriggering, signalInstanceElem, siSignalInstance, frame, XmlSignalRef, XmlSignalGroup, XmlPortId);

            result = siSignalInstance;

            return result;
        }



        /*! \brief This Methods Explores a [SIGNAL-INSTANCE] element and extracts all relevant information 
         */
        private void ExploreSignalInstance(XmlNode XmlFrameTriggering, string signalInstanceId, IObjectBase port, string channelId, string signalId, string XmlPortId)
        {
            XmlNode XmlSignalInst1;

            var kMatrixAbstractPort = kMatrixEntities.AbstractPort;
            var kMatrixSignalInstance = kMatrixEntities.SignalInstance;
            var kMatrixFrame = kMatrixEntities.Frame;
            var kMatrixFrameMultiplexer = kMatrixEntities.FrameMultiplexer;
            var kMatrixSubFrame = kMatrixEntities.SubFrame;

            // Get the FIBEX ID for the  <FRAME-TRIGGERING> element
            string lstrCompleteFrTrgID = XmlFrameTriggering.Attributes["ID"].Value.Trim();

            //  Get the name of the <FRAME>/<SUB-FRAME> referenced by the <FRAME-TRIGGERING> element

            int numberOfFrames = 0;
            string lstrCompleteFrRef;
            // A FRAME-REF names the frame directly; otherwise a SUB-FRAME-REF is expected and its
            // enclosing frame is located.
            XmlNode XmlSubFrameRef = XmlFrameTriggering.SelectSingleNode("./fx:FRAME-REF", m_XmlNamespaceManager);
            bool isSingleFrameRef;
            if (XmlSubFrameRef != null)
            {
                isSingleFrameRef = true;
                lstrCompleteFrRef = XmlSubFrameRef.Attributes["ID-REF"].InnerText.Trim();
            }
            else
            {
                isSingleFrameRef = false;
                XmlSubFrameRef = XmlFrameTriggering.SelectSingleNode("./fx:SUB-FRAME-REF", m_XmlNamespaceManager);
                string lstrSubFrameRef = XmlSubFrameRef.Attributes["ID-REF"].InnerText.Trim();
                if (!SubFramesDictionary.ContainsKey(lstrSubFrameRef))
                {
                    base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                    throw new InvalidDataException();
                }
                // StringBld is a shared builder, so it is cleared before composing the XPath
                // query.
                this.StringBld.Length = 0;
                // The query finds the sub-frame inside any frame's multiplexer by
                // whitespace-normalized ID, with the reference inserted between single quotes.
                this.StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME/fx:MULTIPLEXERS/fx:MULTIPLEXER/fx:DATA/fx:SUB-FRAMES/fx:SUB-FRAME[normalize-space(@ID) = '");
                this.StringBld.Append(lstrSubFrameRef);
                this.StringBld.Append("']");
                XmlNode XmlSubFrame = this.m_XmlRoot.SelectSingleNode(this.StringBld.ToString(), this.m_XmlNamespaceManager);
                // Five ParentNode steps climb SUB-FRAME, SUB-FRAMES, DATA, MULTIPLEXER and
                // MULTIPLEXERS to the owning FRAME, whose ID becomes the frame reference.
                XmlSubFrameRef = XmlSubFrame.ParentNode.ParentNode.ParentNode.ParentNode.ParentNode;
                lstrCompleteFrRef = XmlSubFrameRef.Attributes["ID"].InnerText.Trim();
            }

            // Note: The same fibex ID is used for the TxFr and RxFr counter part if there is any

            IList<IObjectBase> lFrames = GetFramesWithTheTiming(XmlFrameTriggering, ref numberOfFrames, lstrCompleteFrRef);

            // With no existing frame, new frames are created for this triggering and channel, and
            // no timing reconciliation is done for them here.
            if (lFrames.Count == 0)
            {
                // no CODER/DECODER counterpart found -> create a new one
                lFrames = CreateFramesWithTheTiming(XmlFrameTriggering, lstrCompleteFrRef, channelId, isSingleFrameRef);
            }
            else
            {
                // If the count reported through numberOfFrames differs from the returned list
                // size, the found frames are discarded and a newly created set is used in the loop
                // below and afterwards.
                if (numberOfFrames != lFrames.Count)
                {
                    lFrames = CreateFramesWithTheTiming(XmlFrameTriggering, lstrCompleteFrRef, channelId, isSingleFrameRef);
                }
                foreach (IObjectBase myFrame in lFrames)
                {

                    // The channel letter is taken from the last child of the triggering's
                    // grandparent; Convert.ToChar throws FormatException unless that trimmed text
                    // is exactly one character.
                    XmlNode xmlFTParent = XmlFrameTriggering.ParentNode.ParentNode;
                    if (XmlFrameTriggering.SelectSingleNode("./fx:FRAME-REF", m_XmlNamespaceManager) != null)
                    {
                        int slotFrame = Convert.ToInt32(kMatrixFrame.Data.SlotId.GetValue(myFrame));

                        // On a two-channel system channel 'B' uses the Ch2 fields; every other
                        // case uses the channel 1 fields.
                        if (isTwoChannelSystem && Convert.ToChar(xmlFTParent.LastChild.InnerText.Trim(), formatProvider) == 'B')
                        {
                            EFrameTriggeringType? myFrTrigType = kMatrixFrame.Data.FrameTriggeringTypeCh2.GetValue(myFrame);
                            // An unset triggering type means no timing has been recorded for this
                            // channel yet, so the triggering's timing is read into the frame.
                            if (!myFrTrigType.HasValue)
                            {
                                ExploreTriggeringTiming(XmlFrameTriggering, myFrame, slotFrame);
                                continue;
                            }
                            // The same triggering seen again is ignored; a different triggering
                            // for an already-timed frame only produces a redundancy warning naming
                            // the frame's FIBEX ID.
                            if (lstrCompleteFrTrgID.Equals(kMatrixFrame.Data.FrameTriggeringIdCh2.GetValue(myFrame)))
                            {
                                continue;
                            }
                            base.m_SendMessage(MessageIDList.IMP_REDUNDATN_VALUES, MessagePriority.Warning, this, new object[]
			{
			"Timings",
			this.FibexIdAcc.GetValue(myFrame)
			});
                        }
                        else
                        {
                            EFrameTriggeringType? myFrTrigType = kMatrixFrame.Data.FrameTriggeringType.GetValue(myFrame);
                            if (!myFrTrigType.HasValue)
                            {
                                ExploreTriggeringTiming(XmlFrameTriggering, myFrame, slotFrame);
                                continue;
                            }
                            if (lstrCompleteFrTrgID.Equals(kMatrixFrame.Data.FrameTriggeringId.GetValue(myFrame)))
                            {
                                continue;
                            }
                            base.m_SendMessage(MessageIDList.IMP_REDUNDATN_VALUES, MessagePriority.Warning, this, new object[]
			{
			"Timings",
			this.FibexIdAcc.GetValue(myFrame)
			});
                        }
                    }
                    else
                    {
                        // For sub-frame triggerings the reference is validated again, then every
                        // multiplexer of the frame is searched for sub-frames whose FIBEX ID
                        // equals the reference.
                        XmlSubFrameRef = XmlFrameTriggering.SelectSingleNode("./fx:SUB-FRAME-REF", m_XmlNamespaceManager);
                        string lstrSubFrameRef = XmlSubFrameRef.Attributes["ID-REF"].InnerText.Trim();
                        if (!SubFramesDictionary.ContainsKey(lstrSubFrameRef))
                        {
                            base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                            throw new InvalidDataException();
                        }

                        // Sub-frames have no slot of their own here, so the parent frame's slot is
                        // passed to ExploreTriggeringTiming.
                        int slotFrame = Convert.ToInt32(kMatrixFrame.Data.SlotId.GetValue(myFrame));

                        foreach (IObjectBase multiplexer in kMatrixFrame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(myFrame))
                        {
                            foreach (IObjectBase obj in kMatrixFrameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(multiplexer))
                            {
                                if (this.FibexIdAcc.GetValue(obj).Equals(lstrSubFrameRef))
                                {
                                    // The same per-channel rule as for frames applies, but on the
                                    // sub-frame's fields and with the sub-frame warning message.
                                    if (isTwoChannelSystem && Convert.ToChar(xmlFTParent.LastChild.InnerText.Trim(), formatProvider) == 'B')
                                    {
                                        EFrameTriggeringType? myFrTrigType = kMatrixSubFrame.Data.FrameTriggeringTypeCh2.GetValue(obj);
                                        if (!myFrTrigType.HasValue)
                                        {
                                            ExploreTriggeringTiming(XmlFrameTriggering, obj, slotFrame);
                                            // This continue only moves on to the next sub-frame of
                                            // the same multiplexer.
                                            continue;
                                        }
                                        if (lstrCompleteFrTrgID.Equals(kMatrixSubFrame.Data.FrameTriggeringIdCh2.GetValue(obj)))
                                        {
                                            continue;
                                        }
                                        base.m_SendMessage(MessageIDList.IMP_REDUNDATN_VALUES_SUBFRAME, MessagePriority.Warning, this, new object[]
					{
					"Timings",
					this.FibexIdAcc.GetValue(obj)
					});
                                    }
                                    else
                                    {
                                        EFrameTriggeringType? myFrTrigType = kMatrixSubFrame.Data.FrameTriggeringType.GetValue(obj);
                                        if (!myFrTrigType.HasValue)
                                        {
                                            ExploreTriggeringTiming(XmlFrameTriggering, obj, slotFrame);
                                            continue;
                                        }
                                        if (lstrCompleteFrTrgID.Equals(kMatrixSubFrame.Data.FrameTriggeringId.GetValue(obj)))
                                        {
                                            continue;
                                        }
                                        base.m_SendMessage(MessageIDList.IMP_REDUNDATN_VALUES_SUBFRAME, MessagePriority.Warning, this, new object[]
					{
					"Timings",
					this.FibexIdAcc.GetValue(obj)
					});
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Each frame is checked for being sent by too many out ports before signal instances
            // are attached.
            foreach (IObjectBase frame in lFrames)
            {
                bool bTooMuchFrames = false;
                var outPortsOfFrame = kMatrixFrame.Relations.IsChildOfKMatrixOutPort.Children(frame).ToList();

                int mOutPortCounter = outPortsOfFrame.Count;
                // Example: on a two-channel system, ports on channels A and B pass, two ports on
                // the same channel or three ports fail; on a single channel, any second port
                // fails.
                if (isTwoChannelSystem)   //! If Flexcard is used then OutPort must be connected with one Channel otherwie it is a connection to different flex card which is forbidden
                {
                    if (mOutPortCounter > 2)
                    {
                        bTooMuchFrames = true;
                    }
                    if (mOutPortCounter == 2)
                    {
                        // Only the first channel of each port is compared, using the model IDs of
                        // the two channels.
                        if (IdAcc.GetValue(kMatrixAbstractPort.Relations.IsChildOfKMatrixChannel.Children(outPortsOfFrame[0]).First()).Equals(IdAcc.GetValue(kMatrixAbstractPort.Relations.IsChildOfKMatrixChannel.Children(outPortsOfFrame[1]).First())))
			{
			bTooMuchFrames = true;
			}
                    }
                }
                else
                {
                    if (mOutPortCounter > 1)
                    {
                        bTooMuchFrames = true;
                    }
                }
                // The frame must have a content type set; network management frames are exempt
                // from the several-ports warning.
                EFrameContentType mContentType = kMatrixFrame.Data.FrameContentType.GetValue(frame).Value;
                if (bTooMuchFrames && mContentType != EFrameContentType.NetworkManagement && mContentType != EFrameContentType.NetworkManagement_Compatibility)
                {
                    base.m_SendMessage(MessageIDList.IMP_FRAME_SENT_BY_SEVERAL_PORTS, MessagePriority.Warning, this, new object[]
			     {
			    this.FibexIdAcc.GetValue(frame)
			     });
                }
            }


            // Find the <SIGNAL-INSTANCE> element for this ID


            if (!SignalInstanceDictionary.TryGetValue(signalInstanceId, out XmlSignalInst1))
            {
                base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            if (XmlSignalInst1 == null)
            {
                base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            // Get the <SEQUENCE-NUMBER>, <SIGNAL-GROUP-REF> , <SIGNAL-REF> from the <ORDERED-SIGNAL> element

            XmlNode XmlSignalGrp = null;

            // A leading SEQUENCE-NUMBER makes the second child the reference; otherwise the third
            // child is taken, skipping two leading elements.
            XmlNode XmlSignalRef1 = XmlSignalInst1.FirstChild;  // We're supposed to get a <SEQUENCE-NUMBER>
            if (XmlSignalRef1.LocalName == "SEQUENCE-NUMBER")
            {
                XmlSignalRef1 = XmlSignalInst1.FirstChild.NextSibling;  // We're supposed to get a <SIGNAL-GROUP-REF>
            }
            else
            {
                XmlSignalRef1 = XmlSignalInst1.FirstChild.NextSibling.NextSibling;
            }

            // A group reference is resolved to its SIGNAL-GROUP element; any other node is used
            // directly as a single signal reference.
            if (XmlSignalRef1.LocalName == "SIGNAL-GROUP-REF")
            {
                // Find the <SIGNAL-GROUP> element
                string lstrSignalGrp = XmlSignalRef1.Attributes["ID-REF"].Value.Trim();
                if (!SignalGroupDictionary.TryGetValue(lstrSignalGrp, out XmlSignalGrp))
                {
                    base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                    throw new InvalidDataException();
                }
                if (XmlSignalGrp == null)
                {
                    base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                    throw new InvalidDataException();
                }
            }

            // Now we go through found frame elements and for each add an entry to the .KMatrix structure we're creating


            foreach (IObjectBase lFrame in lFrames)
            {
                // This might be a <SIGNAL-GROUP>/<ORDERED-SIGNALS> situation ...

                if (XmlSignalGrp != null)
                {
                    // Explore the <ORDERED-SIGNALS> element
                    XmlNodeList XmlOrderedSignals = XmlSignalGrp.SelectNodes("./fx:ORDERED-SIGNALS/fx:ORDERED-SIGNAL", m_XmlNamespaceManager);
                    foreach (XmlNode XmlOrderedSignal in XmlOrderedSignals)
                    {
                        // Find the <SIGNAL> element
                        string lstrSignalID = XmlOrderedSignal.LastChild.Attributes["ID-REF"].Value.Trim();
                        if (!SignalDictionary.ContainsKey(lstrSignalID))
                        {
                            base.m_SendMessage(MessageIDList.IMP_INVALID_VALUE_FIBEX, MessagePriority.Critical, this, null);
                            throw new InvalidDataException();
                        }

                        // A null signalId selects every signal of the group; otherwise only the
                        // matching one, so for a group of S1 and S2 with signalId "S2" one
                        // instance per frame results.
                        if ((signalId != null && lstrSignalID.Equals(signalId)) || signalId == null)
                        {
                            // check if the signal instance was already created within this group
                            //  yes:  find the instance
                            //  no :  create the signal instance

                            IObjectBase mSignalInstance1 = GetSignalInstanceWithTheTiming(XmlFrameTriggering, signalInstanceId, lFrame, XmlOrderedSignal.LastChild, XmlSignalGrp);
                            if (mSignalInstance1 == null)
                            {
                                mSignalInstance1 = CreateSignalInstancesWithTheTiming(XmlFrameTriggering, signalInstanceId, lFrame, XmlOrderedSignal.LastChild, XmlSignalGrp, XmlPortId);
                            }

                            // The frame is linked to the port only if it is not already one of the
                            // port's frames, avoiding duplicate relations across signals.
                            if (!kMatrixAbstractPort.Relations.IsParentOfKMatrixFrame.Children(port).Contains(lFrame))
                            {
                                kMatrixAbstractPort.Relations.IsParentOfKMatrixFrame.Add(lFrame, port);
                            }
                            kMatrixAbstractPort.Relations.IsParentOfKMatrixSignalInstance.Add(mSignalInstance1, port);
                        }
                    }
                }
                else
                {
                    // check if the signal instance was already created within this group
                    //  yes:  find the instance
                    //  no :  create the signal instance

                    IObjectBase mSignalInstance1 = GetSignalInstanceWithTheTiming(XmlFrameTriggering, signalInstanceId, lFrame, XmlSignalRef1, XmlSignalGrp);
                    if (mSignalInstance1 == null)
                    {
                        mSignalInstance1 = CreateSignalInstancesWithTheTiming(XmlFrameTriggering, signalInstanceId, lFrame, XmlSignalRef1, XmlSignalGrp, XmlPortId);
                    }
                    if (!kMatrixAbstractPort.Relations.IsParentOfKMatrixFrame.Children(port).Contains(lFrame))
                    {
                        kMatrixAbstractPort.Relations.IsParentOfKMatrixFrame.Add(lFrame, port);
                    }
                    // The instance is linked to the port only once, even when this element is
                    // explored again for the same frame and port.
                    if (!kMatrixAbstractPort.Relations.IsParentOfKMatrixSignalInstance.Children(port).Contains(mSignalInstance1))
                    {
                        kMatrixAbstractPort.Relations.IsParentOfKMatrixSignalInstance.Add(mSignalInstance1, port);
                    }
                }
            }

        }
        #endregion
    }
}
