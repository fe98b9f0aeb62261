/*
 * Converts the PDUs carried by one FlexRay frame triggering of the source data model into K-Matrix
 * entities. GetPDUs scans the frame's PDU instances and sorts them into two groups: instances of
 * the requested standard PDU, and multiplexed PDUs whose static or switched parts are either
 * multiplexed themselves or are that PDU. Each standard PDU becomes one Frame element per related
 * frame. That element gets its transmission modes, a link under the frame and, where the frame
 * already has absolutely scheduled timings, an extra timing of its own. Multiplexed PDUs are
 * handed to GetMultiplexedPDU. Problems are reported through m_SendMessage, and a missing layout
 * or start bit aborts the call with an exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using TorneTec.Hbc.Data;

using torneTec.Common.BusData.Model.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.Common.BusData.Importer;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using System.Collections;
using System.Linq;
namespace torneTec.FlexRayMM.KMatrixImporter
{
   internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
       #region methods
       /// <summary>
       /// Returns the K-Matrix elements created or reused for sourcePDUId within the frame of
       /// sourceFrameTriggering, followed by whatever GetMultiplexedPDU returns for each collected
       /// multiplexed PDU. RelatedFrames receives the result of GetFrames for the triggering.
       /// subPDUs ends as the list from the last GetMultiplexedPDU call, or as an empty list if
       /// there was no such call. If the PDU ID is not found in the source model, an error message
       /// is sent and an empty list is returned.
       /// </summary>
       private IList<IObjectBase> GetPDUs(IFlexRayFrameTriggering sourceFrameTriggering, string sourcePDUId, out IList<IObjectBase> subPDUs, bool ExploreSignalInstances,out IList<IObjectBase> RelatedFrames)
       {
       
           #region getelements
           // Accessors onto the K-Matrix entity tables that the results are written into and read
           // back from.
           IKMatrixFrame FrameAccessor = kMatrixEntities.Frame;
           IKMatrixLPDU LPDUAccessor = kMatrixEntities.LPDU;
           IKMatrixAbsolutelyScheduledTiming AbsolutelyScheduledTimingAccessor = kMatrixEntities.AbsolutelyScheduledTiming;

           IList<IObjectBase> rs = new List<IObjectBase>();
           // -1 and NaN stand for cluster values that are absent or not set; they are passed on
           // unchanged to CreateTransmissionModeTiming.
           int GNumberOfStaticSlots = -1;
           double GdCycle = double.NaN;
           if (((IFrameTriggering)sourceFrameTriggering).Channel != null)
           {
               IFlexRayCluster frcluster = ((IFrameTriggering)sourceFrameTriggering).Channel.Cluster as IFlexRayCluster;
               if (frcluster != null)
               {
                   if (frcluster.GNumberOfStaticSlots_isSet == true)
                   {
                       GNumberOfStaticSlots = frcluster.GNumberOfStaticSlots;
                   }
                   if (frcluster.GdCycle_isSet == true)
                   {
                       GdCycle = frcluster.GdCycle;
                   }
               }
           }

           
           subPDUs = null;

           IList<IStandardIPDU> sourcePDUs = new List<IStandardIPDU>();
           IList<IMultiplexedIPDU> sourceMultiplexedPDUs = new List<IMultiplexedIPDU>();
           IList<IIPDUInstance> PDUInstances = new List<IIPDUInstance>();

           // Replaces the null from above so the out list is non-null when no multiplexed PDU is
           // found.
           subPDUs = new List<IObjectBase>();
           RelatedFrames = GetFrames(sourceFrameTriggering);

           // Looked up before the scan so the loop can compare instances against it by reference;
           // a null result is only acted on after the loop.
           IStandardIPDU sourcePDU = m_sourceDataModel.GetStandardIPDU(sourcePDUId);
           foreach (IIPDUInstance PDUInstance in ((IFrameTriggering)sourceFrameTriggering).Frame.IPDUInstances)
           {
               if (PDUInstance.IPDU is IMultiplexedIPDU)
               {

                   // A multiplexed PDU is collected once if its static part is itself multiplexed
                   // (which is reported as a dynamic multiplexed PDU) or if that part is the
                   // requested PDU; the Contains checks keep the list free of duplicates.
                   if (((IMultiplexedIPDU)PDUInstance.IPDU).StaticDataSegment != null)
                   {

                       if ((((IMultiplexedIPDU)PDUInstance.IPDU).StaticDataSegment.StaticIPDUInstance.IPDU is IMultiplexedIPDU) & (!sourceMultiplexedPDUs.Contains((IMultiplexedIPDU)PDUInstance.IPDU)))
                       {
                           sourceMultiplexedPDUs.Add((IMultiplexedIPDU)PDUInstance.IPDU);
                           m_SendMessage(MessageIDList.CBDIAdapter_ExploringDynamicMultiplexedPDU, MessagePriority.Info, this, ((IBusEntity)PDUInstance.IPDU).ID);
                       }

                       if (sourcePDU == ((IMultiplexedIPDU)PDUInstance.IPDU).StaticDataSegment.StaticIPDUInstance.IPDU)
                           if (!sourceMultiplexedPDUs.Contains((IMultiplexedIPDU)PDUInstance.IPDU))
                           {
                               sourceMultiplexedPDUs.Add((IMultiplexedIPDU)PDUInstance.IPDU);
                           }

                   }

                   // The switched parts follow the same rule, and the scan of this container stops
                   // at the first switched PDU equal to the requested one, once the container is
                   // listed.
                   foreach (ISwitchedIPDUInstance SwitchedPDUInstance in ((IMultiplexedIPDU)PDUInstance.IPDU).DynamicDataSegment.SwitchedIPDUInstances)
                   {
                       if ((SwitchedPDUInstance.IPDU is IMultiplexedIPDU) & (!sourceMultiplexedPDUs.Contains((IMultiplexedIPDU)PDUInstance.IPDU)))
                       {
                           sourceMultiplexedPDUs.Add((IMultiplexedIPDU)PDUInstance.IPDU);
                           m_SendMessage(MessageIDList.CBDIAdapter_ExploringDynamicMultiplexedPDU, MessagePriority.Info, this, ((IBusEntity)PDUInstance.IPDU).ID);

                       }
                       if (SwitchedPDUInstance.IPDU == sourcePDU)
                       {
                           if (sourceMultiplexedPDUs.Contains((IMultiplexedIPDU)PDUInstance.IPDU)) { break; }
                           sourceMultiplexedPDUs.Add((IMultiplexedIPDU)PDUInstance.IPDU);
                           break;
                           
                       }
                   }
               }
               else
               {
                   // Non-multiplexed PDUs count only when they are the requested PDU; every
                   // matching instance is kept for the layout lookup below, while the PDU itself
                   // is listed once.
                   if (PDUInstance.IPDU == sourcePDU)
                   {
                       PDUInstances.Add(PDUInstance);
                       if (sourcePDUs.Contains(sourcePDU) == false)
                       {
                           sourcePDUs.Add(sourcePDU);
                       }
                   }
               }
           }

           if (sourcePDU == null)
           {
               m_SendMessage(MessageIDList.CBDIAdapter_MissingPDU, MessagePriority.ToolError, this, sourcePDUId);
               return rs;
           }

           IKMatrixTransmissionModeDeclaration TransmissionModeDeclaration = kMatrixEntities.TransmissionModeDeclaration;
           IKMatrixTransmissionModeTiming TransmissionModeTiming = kMatrixEntities.TransmissionModeTiming;
           IKMatrixCyclicControlledTiming CyclicControlledTiming = kMatrixEntities.CyclicControlledTiming;
           IKMatrixEventControlledTiming EventControlledTiming = kMatrixEntities.EventControlledTiming;

           // sourcePDUs holds at most the one requested PDU, so this loop builds one element per
           // related frame.
           foreach (IStandardIPDU sPDU in sourcePDUs)
           {
               foreach (IObjectBase Frame in RelatedFrames)
               {
                   // The element ID combines the PDU ID with the frame's slot, base cycle and
                   // repetition. The same PDU in another slot or cycle pattern therefore becomes a
                   // separate element, while a repeated visit reuses the existing one.
                   int SlotID = Convert.ToInt32(FrameAccessor.Data.SlotId.GetValue(Frame));
                   int BaseCycle = Convert.ToInt32(FrameAccessor.Data.BaseCycle.GetValue(Frame));
                   int CycleRepitition = Convert.ToInt32(FrameAccessor.Data.CycleRepetition.GetValue(Frame));
                   string fibexID = sPDU.ID;
                   string ElementID = ElementFrameIdBuilder(fibexID, SlotID, BaseCycle, CycleRepitition);

                   IObjectBase Element;
                   if (FrameAccessor.ContainsEntity(ElementID) == false)
                   {
                       Element = FrameAccessor.Generate(ElementID);
                       FrameAccessor.Data.FibexId.SetValue(Element, sPDU.ID);
                       FrameAccessor.Data.SlotId.SetValue(Element, SlotID);
                       FrameAccessor.Data.BaseCycle.SetValue(Element, BaseCycle);
                       FrameAccessor.Data.CycleRepetition.SetValue(Element, CycleRepitition);

                       ExplorePDU(sPDU, Element, true);

                       if (TransmissionModeDeclaration != null)
                       {
                           string TransmissionModeDeclarationId = ElementID + "_TransmissionModes";
                           // create TransmissionModeDeclaration

                           IObjectBase CurrentTransmissionModeDeclaration = TransmissionModeDeclaration.Generate(TransmissionModeDeclarationId);
                           // The declaration is attached as a child of the newly generated element
                           // only, so reused elements keep the declaration made on their first
                           // visit.
                           FrameAccessor.Relations.IsParentOfKMatrixTransmissionModeDeclaration.Add(CurrentTransmissionModeDeclaration, Element, null);

                           // Without a declaration in the source, both mode timings stay null and
                           // are still passed on.
                           ITransmissionModeTiming modeFalseTiming = null;
                           ITransmissionModeTiming modeTrueTiming = null;
                           if (sPDU.TransmissionModeDeclaration != null)
                           {
                               modeFalseTiming = sPDU.TransmissionModeDeclaration.TransmissionModeFalseTiming;
                               modeTrueTiming = sPDU.TransmissionModeDeclaration.TransmissionModeTrueTiming;
                           }

                           
                           // lets see if we need to create additional timings
                           CreateTransmissionModeTiming(TransmissionModeDeclaration, TransmissionModeTiming, CyclicControlledTiming, EventControlledTiming, modeFalseTiming, CurrentTransmissionModeDeclaration, GNumberOfStaticSlots, GdCycle,
                               SlotID, CycleRepitition, 0, ElementID);
                           // Timings are requested for mode false (0) and mode true (1), then once
                           // more with no source timing and the value 99.
                           CreateTransmissionModeTiming(TransmissionModeDeclaration, TransmissionModeTiming, CyclicControlledTiming, EventControlledTiming, modeTrueTiming, CurrentTransmissionModeDeclaration, GNumberOfStaticSlots, GdCycle,
                               SlotID, CycleRepitition, 1, ElementID);
                           CreateTransmissionModeTiming(TransmissionModeDeclaration, TransmissionModeTiming, CyclicControlledTiming, EventControlledTiming, null, CurrentTransmissionModeDeclaration, GNumberOfStaticSlots, GdCycle,
                               SlotID, CycleRepitition, 99, ElementID);

                       }


                   }
                   else
                   {
                       Element = FrameAccessor.GetEntity(ElementID);
                   }
                  
                   // A reused element may already be linked under this frame, so the link is added
                   // only once.
                   if (!LPDUAccessor.Relations.IsParentOfKMatrixFrame.Children(Frame).Contains(Element))
                   {
                       // if new, we have to create a connection here
                       LPDUAccessor.Relations.IsParentOfKMatrixFrame.Add(Element, Frame, null);
                   }

                   // GateReq encodes the frame's timing state: 0 means there are no absolutely
                   // scheduled timings, 1 means timings exist but none belongs to this element,
                   // and 2 means one already does. The last four characters of each timing ID are
                   // read as a counter and the highest is kept. When GateReq ends as 1 the loop
                   // has run over every timing, so that maximum is complete.
                   UInt32 GateReq = 0;
                   UInt32 maxdupCountDefined = 0;
                   foreach (IObjectBase Related in LPDUAccessor.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(Frame))
                   {
                       if (GateReq != 2)
                           GateReq = 1;
                       UInt32 curcount;
                       if ((UInt32.TryParse(IdAcc.GetValue(Related).Substring(IdAcc.GetValue(Related).Length - 4), out curcount)) && (curcount > maxdupCountDefined))
                           maxdupCountDefined = curcount;
                       if (AbsolutelyScheduledTimingAccessor.Relations.IsChildOfKMatrixFrame.Children(Related).Contains(Element))
                       {
                           GateReq = 2;
                           break;
                       }
                   }
                   
                   

                   if (GateReq == 1)
                   {
                       // The first existing timing serves as the template for base cycle,
                       // repetition and ID prefix.
                       IObjectBase BaseElement1 = LPDUAccessor.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(Frame).First();

                       int? BaseCycleA = AbsolutelyScheduledTimingAccessor.Data.BaseCycle.GetValue(BaseElement1);
                       int? CycleRepitionA = AbsolutelyScheduledTimingAccessor.Data.CycleRepetition.GetValue(BaseElement1);
                        
                       // The last instance that refers to sPDU wins; if none matches, the first
                       // collected instance is taken, which needs PDUInstances to be non-empty.
                       IIPDUInstance usedInstance = null;
                       // need to find the corresponding PDU
                       foreach(IIPDUInstance thisIPDUInstance in PDUInstances)
                       {
                           if (thisIPDUInstance.IPDU == sPDU)
                           {
                               usedInstance = thisIPDUInstance;
                           }
                       }
                       if (usedInstance == null)
                       {
                           usedInstance = PDUInstances[0];
                       }

                       // Builds the new ID by cutting the template's last four characters and
                       // appending the incremented counter padded to four digits: template
                       // Gate_0003 with a highest counter of 5 gives Gate_0006.
                       m_StringBld.Length = 0;
                       m_StringBld.Append(IdAcc.GetValue(BaseElement1));
                       m_StringBld.Length = IdAcc.GetValue(BaseElement1).Length - 4;
                       maxdupCountDefined++;
                       m_StringBld.Append(maxdupCountDefined.ToString().PadLeft(4, '0'));

                       string newgateId = m_StringBld.ToString();
                       IObjectBase newGate = AbsolutelyScheduledTimingAccessor.Generate(newgateId);
                       AbsolutelyScheduledTimingAccessor.Data.FibexId.SetValue(newGate, usedInstance.ID);
                       AbsolutelyScheduledTimingAccessor.Data.BaseCycle.SetValue(newGate, BaseCycleA);
                       AbsolutelyScheduledTimingAccessor.Data.CycleRepetition.SetValue(newGate, CycleRepitionA);
                       // The new timing is linked under both the element and the frame, so the
                       // next visit for this pair finds it and sets GateReq to 2.
                       FrameAccessor.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(newGate, Element, null);
                       LPDUAccessor.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(newGate, Frame, null);
                       ushort StartPosition;
                       // A layout with a start bit is needed to place the PDU; otherwise a message
                       // is sent and InvalidDataException ends the whole call.
                       if (usedInstance.Layout_isSet)
                       {
                           if (!usedInstance.Layout.StartBitPosition_isSet)
                           {
                               m_SendMessage(MessageIDList.CBDIAdapter_MissingIPDUPosition, MessagePriority.Info, this, usedInstance.ID);
                               throw new System.IO.InvalidDataException();
                           }

                       }
                       else
                       {
                           m_SendMessage(MessageIDList.CBDIAdapter_MissingIPDULayout, MessagePriority.Info, this, usedInstance.ID);
                           throw new System.IO.InvalidDataException();
                       }

                       LayoutStruct templayout = usedInstance.Layout;
                       StartPosition = Convert.ToUInt16(templayout.StartBitPosition, m_formatProvider);
                       // PDUPosition first holds the raw start bit and is overwritten with a byte
                       // offset below.
                       AbsolutelyScheduledTimingAccessor.Data.PDUPosition.SetValue(newGate, StartPosition);
                       ExploreEndianess(usedInstance.Layout, newGate, AbsolutelyScheduledTimingAccessor.Data.PDUEndianess);

                       // Big-endian start bits are checked one higher: start bit 7 becomes 8 and
                       // passes, while start bit 8 becomes 9 and is reported.
                       int tmpStartPosition = StartPosition;
                       if (usedInstance.Layout.Endianness == EEndianness.BigEndian)
                       {
                           tmpStartPosition = StartPosition + 1;
                       }

                       // Ceiling and floor of the quotient differ only when the value is not a
                       // multiple of 8; a misaligned offset is reported, but processing goes on.
                       if (Math.Ceiling((Convert.ToDouble(tmpStartPosition) / 8)) != Math.Floor((Convert.ToDouble(tmpStartPosition) / 8)))
                       {
                           m_SendMessage(MessageIDList.CBDIAdapter_IPDUBitOffsetNotByteAligned, MessagePriority.ToolError, this, FibexIdAcc.GetValue(Frame));
                       }

                       templayout = usedInstance.Layout;
                       // Big-endian offsets are floored, so start bit 7 gives byte 0.
                       // Little-endian ones go through Convert.ToUInt16, which rounds to the
                       // nearest value, so 16 gives byte 2.
                       if (templayout.Endianness == EEndianness.BigEndian)
                       {
                          AbsolutelyScheduledTimingAccessor.Data.PDUPosition.SetValue(newGate, Convert.ToUInt16(Math.Floor((Convert.ToDouble(StartPosition) / 8))));
                       }
                       else
                       {
                         AbsolutelyScheduledTimingAccessor.Data.PDUPosition.SetValue(newGate, Convert.ToUInt16((Convert.ToDouble(StartPosition) / 8)));
                       }
                       // A stored value of -1 means no update bit is defined for the instance.
                       if (usedInstance.UpdateBitPosition_isSet)
                       {

                           Int16 tmp = Convert.ToInt16(usedInstance.UpdateBitPosition, m_formatProvider);
                           AbsolutelyScheduledTimingAccessor.Data.PDUUpdateBitPosition.SetValue(newGate, tmp);
                       }
                       else
                       {
                           AbsolutelyScheduledTimingAccessor.Data.PDUUpdateBitPosition.SetValue(newGate, -1);
                       }
                   }

                   // Reused elements are added as well, so each frame and PDU pair yields one
                   // entry.
                   rs.Add(Element);
               }
           }

           // Each collected multiplexed PDU is expanded together with the requested PDU's ID, and
           // each call replaces subPDUs through its out parameter.
           foreach (IMultiplexedIPDU sPDU in sourceMultiplexedPDUs)
           {
               string IPDUID = ((IBusEntity)sPDU).ID;
               IList<IObjectBase> subsPDUs = GetMultiplexedPDU(sourceFrameTriggering, IPDUID, ((IBusEntity)sourcePDU).ID, out subPDUs, ExploreSignalInstances);
               foreach (IObjectBase p in subsPDUs)
               {
                   rs.Add(p);
               }
           }
           #endregion
           // Standard PDU elements come first in the result, followed by the multiplexed
           // expansions in collection order.
           return rs;

       }
    
       #endregion        
    }
}
