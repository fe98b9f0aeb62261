/*
 * Builds FlexRay LPDUs from the imported K-matrix. Frames, used here as IPDUs, are grouped by slot
 * ID, and their absolutely scheduled timings are spread over the 64 communication cycles. Cycles
 * whose timing sets match are folded into one temporary LPDU, which gets slot, offset, a static or
 * dynamic flag and a payload length taken from its IPDUs. Each temporary LPDU is then cloned once
 * per base cycle and repetition that ASTOptimizer returns, and deleted. The cycle table and LPDU
 * map are reset per slot. With exactly two channels, a last pass splits each multi-frame LPDU
 * whose frames reach both channels into one LPDU per channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
namespace torneTec.FlexRayMM.KMatrixImporter
{
   static class LPDUsCreator
   {
      /// <summary>
      /// Fixed culture for every Convert call, so numeric parsing of model values does not depend
      /// on the machine's regional settings.
      /// </summary>
      private static IFormatProvider formatProvider = System.Globalization.CultureInfo.GetCultureInfo("en-US");
      /// <summary>
      /// Reads the IPDU placement of one timing: update bit position (-1 when unset), start
      /// position (0 when unset) and the payload length of the timing's parent frame (0 when
      /// unset). First() throws InvalidOperationException if the timing has no parent frame.
      /// </summary>
      private static void GetIPDUParameters(IObjectBase AST, out int IPDUPayloadLength, out int IPDUUpdateBitPosition,
         out int IPDUStartBitPosition, IKMatrixEntities kMatrixEntities)
      {
         IKMatrixAbsolutelyScheduledTiming KMatrixAS = kMatrixEntities.AbsolutelyScheduledTiming;
         IPDUUpdateBitPosition = -1;
         IPDUStartBitPosition = 0;
         IPDUPayloadLength = 0;
         if (KMatrixAS.Data.PDUUpdateBitPosition.GetValue(AST) != null)
         {
            IPDUUpdateBitPosition = Convert.ToInt32(KMatrixAS.Data.PDUUpdateBitPosition.GetValue(AST), formatProvider);
         }
         if (KMatrixAS.Data.PDUPosition.GetValue(AST) != null)
         {
            IPDUStartBitPosition = Convert.ToInt32(KMatrixAS.Data.PDUPosition.GetValue(AST), formatProvider);
         }
         IObjectBase IPDU = KMatrixAS.Relations.IsChildOfKMatrixFrame.Children(AST).First();
         int? IPDUTmp = kMatrixEntities.Frame.Data.PayloadLength.GetValue(IPDU);
         if (IPDUTmp.HasValue)
         {
            IPDUPayloadLength = Convert.ToInt32(IPDUTmp, formatProvider);
         }
      }
      /// <summary>
      /// Resets the list to exactly size null entries. A null slot marks a cycle that has no timing
      /// yet, and CreateLPDUs relies on this to tell used cycles from unused ones.
      /// </summary>
      private static void CreateEmptyList<T>(ICollection<IList<T>> list, uint size)
      {
         list.Clear();
         for (int i = 0; i < size; i++)
         {
            list.Add(null);
         }
      }
      /// <summary>
      /// Returns true only when both lists are non-null and equally long, and every timing in the
      /// first list has a timing in the second with the same parent frame and equal update bit and
      /// start positions. Payload length is read but takes no part in the match. Matching is not
      /// one-to-one, so one entry in the second list may satisfy several from the first.
      /// </summary>
      private static bool CompareASTLists(IEnumerable<IObjectBase> AST1List, IEnumerable<IObjectBase> AST2List, IKMatrixEntities kMatrixEntities)
      {
         IKMatrixAbsolutelyScheduledTiming KMatrixAS = kMatrixEntities.AbsolutelyScheduledTiming;
         bool result = true;
         bool innerResult = false;
         if (AST1List == null || AST2List == null)
         {
            result = false;
         }
         else if (AST1List.Count() != AST2List.Count())
         {
            result = false;
         }
         if (result)
         {
            // Parameters of the outer timing are read once here and reused against every candidate
            // in the inner loop.
            int AST1IPDUPayloadLength;
            int AST1IPDUUpdateBitPosition;
            int AST1IPDUStartBitPosition;
            foreach (IObjectBase AST1 in AST1List)
            {
               IObjectBase AST1IPDU = KMatrixAS.Relations.IsChildOfKMatrixFrame.Children(AST1).First();
               GetIPDUParameters(AST1, out AST1IPDUPayloadLength, out AST1IPDUUpdateBitPosition, out AST1IPDUStartBitPosition,
                  kMatrixEntities);
               int AST2IPDUPayloadLength;
               int AST2IPDUUpdateBitPosition;
               int AST2IPDUStartBitPosition;
               foreach (IObjectBase AST2 in AST2List)
               {
                  IObjectBase AST2IPDU = KMatrixAS.Relations.IsChildOfKMatrixFrame.Children(AST2).First();
                  // Frames are compared by reference; only timings of the very same frame object
                  // can match.
                  if (AST1IPDU == AST2IPDU)
                  {
                     GetIPDUParameters(AST2, out AST2IPDUPayloadLength, out AST2IPDUUpdateBitPosition,
                        out AST2IPDUStartBitPosition, kMatrixEntities);
                     if (AST1IPDUUpdateBitPosition == AST2IPDUUpdateBitPosition &&
                         AST1IPDUStartBitPosition == AST2IPDUStartBitPosition)
                     {
                        innerResult = true;
                        break;
                     }
                  }
               }
               // One unmatched timing ends the whole comparison as false. Otherwise the flag is
               // cleared so the next outer timing must find its own match.
               if (innerResult == false)
               {
                  result = false;
                  break;
               }
               else
               {
                  result = true;
                  innerResult = false;
               }
            }
         }
         return result;
      }
      /// <summary>
      /// Links an LPDU to each timing in the list, to each timing's parent frame, and to every port
      /// of those frames. The Contains checks keep it idempotent, so calling it again with an
      /// overlapping list adds no duplicate relations. Ports are only visited when a frame is newly
      /// linked.
      /// </summary>
      private static void ConnectLPDUwithASTandIPDU(IObjectBase LPDU, IEnumerable<IObjectBase> ASTList, IKMatrixEntities kMatrixEntities)
      {
         IKMatrixLPDU KMatrixLPDU = kMatrixEntities.LPDU;
         IKMatrixAbsolutelyScheduledTiming KMatrixAS = kMatrixEntities.AbsolutelyScheduledTiming;
         IKMatrixFrame KMatrixFrame = kMatrixEntities.Frame;

         foreach(IObjectBase AST in ASTList)
         {
            if(!KMatrixLPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(LPDU).Contains(AST))
            {
               KMatrixLPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(AST,LPDU);
            }
            IObjectBase IPDU = KMatrixAS.Relations.IsChildOfKMatrixFrame.Children(AST).First();
            if(!KMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(LPDU).Contains(IPDU))
            {
               KMatrixLPDU.Relations.IsParentOfKMatrixFrame.Add(IPDU,LPDU);
               foreach (IObjectBase IPORT in KMatrixFrame.Relations.IsChildOfKMatrixAbstractPort.Children(IPDU))
               {
                  if (!KMatrixLPDU.Relations.IsChildOfKMatrixAbstractPort.Children(LPDU).Contains(IPORT))
                  {
                     kMatrixEntities.AbstractPort.Relations.IsParentOfKMatrixLPDU.Add(LPDU, IPORT);
                  }
               }
            }
         }
      }
      /// <summary>
      /// Makes a fresh LPDU named by a new GUID and wires it to the given timings, their frames and
      /// ports.
      /// </summary>
      private static IObjectBase CreateLPDU(IEnumerable<IObjectBase> ASTList, IKMatrixEntities kMatrixEntities)
      {
         IObjectBase LPDU = kMatrixEntities.LPDU.Generate(Guid.NewGuid().ToString());
         ConnectLPDUwithASTandIPDU(LPDU, ASTList, kMatrixEntities);
         return LPDU;
      }
      /// <summary>
      /// Clones the template LPDU, with its relations, into one concrete instance for one cycle
      /// pattern. Example: slot 12, base cycle 1, repetition 4 gives the name LPDU_12_1_4. SlotId
      /// must already be set on the template, which CreateLPDUs does before calling this.
      /// </summary>
      private static void CreateInstanceOfLPDU(IObjectBase oldLPDU, int BC, int CR, IKMatrixEntities kMatrixEntities)
      {
         IKMatrixLPDU KMatrixLPDU = kMatrixEntities.LPDU;
         uint SlotID = Convert.ToUInt32(KMatrixLPDU.Data.SlotId.GetValue(oldLPDU), formatProvider);
         string LPDUName =  "LPDU_" + SlotID + "_" + BC + "_" + CR;
         IObjectBase newLPDU = KMatrixLPDU.CloneEntity(oldLPDU, LPDUName);
         KMatrixLPDU.CloneRelations(oldLPDU, newLPDU);
         KMatrixLPDU.Data.ShortName.SetValue(newLPDU, LPDUName);
         KMatrixLPDU.Data.BaseCycle.SetValue(newLPDU, BC);
         KMatrixLPDU.Data.CycleRepetition.SetValue(newLPDU, CR);
      }
      public static void CreateLPDUs(IKMatrixEntities kMatrixEntities)
      {
         IKMatrixFrame KMatrixFrame = kMatrixEntities.Frame;
         IKMatrixLPDU KMatrixLPDU = kMatrixEntities.LPDU;
         IKMatrixCluster KMatrixCluster = kMatrixEntities.Cluster;
         IKMatrixAbsolutelyScheduledTiming KMatrixAS =
            kMatrixEntities.AbsolutelyScheduledTiming;
         IKMatrixChannel KMatrixChannel = kMatrixEntities.Channel;
         IKMatrixElementData KMatrixElementData = kMatrixEntities.Element.Data;
         IKMatrixAbstractPort KMatrixAbstractPort = kMatrixEntities.AbstractPort;
         // Slot ID to the distinct frames that share it; all frames of one slot are handled
         // together below.
         IDictionary<int, IList<IObjectBase>> ASFrameByIDDict = new Dictionary<int, IList<IObjectBase>>();
         IList<IList<IObjectBase>> ASsByCycle = new List<IList<IObjectBase>>();
         IList<IObjectBase> listTmp;
         foreach (IObjectBase frame in KMatrixFrame.TopNodes)
         {
            int frameID = Convert.ToInt32(KMatrixFrame.Data.SlotId.GetValue(frame), formatProvider);
            if (!ASFrameByIDDict.TryGetValue(frameID, out listTmp))
            {
               listTmp = new List<IObjectBase>();
               ASFrameByIDDict.Add(frameID, listTmp);
            }
            if (!listTmp.Contains(frame))
            {
               listTmp.Add(frame);
            }
         }
         CreateEmptyList(ASsByCycle, 64u);

         // Maps a cycle's timing list, keyed by the list object itself, to the temporary LPDU
         // built for it. Cycles that share one pattern end up under the first list that produced
         // it.
         IDictionary<IList<IObjectBase>, IObjectBase> optList =
            new Dictionary<IList<IObjectBase>, IObjectBase>();

         // Frames whose slot ID is above this value are treated as dynamic-segment frames. First()
         // throws if the model holds no cluster.
         int staticSegEnd = Convert.ToInt32(KMatrixCluster.Data.GNumberOfStaticSlots.GetValue(KMatrixCluster.TopNodes.First()),formatProvider);
         foreach (int frameID in ASFrameByIDDict.Keys)
         {
            ASFrameByIDDict.TryGetValue(frameID, out listTmp);
            //collect all AS of all clones of all frames.
            foreach (IObjectBase frame in listTmp)
            {
               foreach (IObjectBase AST in KMatrixFrame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame))
               {
                  int baseCycle = Convert.ToInt32(KMatrixAS.Data.BaseCycle.GetValue(AST), formatProvider);
                  int cycleRepetition = Convert.ToInt32(KMatrixAS.Data.CycleRepetition.GetValue(AST), formatProvider);
                  // A timing is entered in every cycle i with (i - baseCycle) divisible by the
                  // repetition. Example: base 1, repetition 4 fills cycles 1, 5, 9 … 61. Because
                  // C# gives 0 for negative multiples, base 5 repetition 4 also fills cycle 1. A
                  // repetition of 0 throws DivideByZeroException.
                  for (int i = 0; i < 64; i++)
                  {
                     if ((i - baseCycle) % cycleRepetition == 0)
                     {
                        if (ASsByCycle[i] == null)
                        {
                           ASsByCycle[i] = new List<IObjectBase>();
                        }
                        ASsByCycle[i].Add(AST);
                     }
                  }
               }
            }
            //create the LPDUs
            for(int i = 0; i < 63; i++)
            {
               if(ASsByCycle[i] != null)
               {
                  optList.Add(ASsByCycle[i],CreateLPDU(ASsByCycle[i],kMatrixEntities));
                  break;
               }
            }
            bool LPDUnotPerformed = true;
            // For each used cycle, reuse the first existing LPDU whose timing set matches,
            // extending its relations; otherwise create a new one. When the seed cycle is not 0,
            // it is met again here and matches its own list, which only re-adds existing links.
            for(int i = 1; i < 64;i++)
            {
               if(ASsByCycle[i]!= null)
               {
                  foreach(IList<IObjectBase> listAS in optList.Keys)
                  {
                     if(CompareASTLists(listAS,ASsByCycle[i],kMatrixEntities))
                     {
                        ConnectLPDUwithASTandIPDU(optList[listAS],ASsByCycle[i],kMatrixEntities);
                        LPDUnotPerformed = false;
                        break;
                     }
                  }
                  // The flag is reset after each cycle so the next cycle starts as not yet
                  // handled.
                  if (LPDUnotPerformed)
                  {
                     optList.Add(ASsByCycle[i], CreateLPDU(ASsByCycle[i], kMatrixEntities));
                  }
                  LPDUnotPerformed = true;
               }
            }
            // Finishes each temporary LPDU using the frame of its first timing as reference for
            // slot and offset.
            foreach (IObjectBase optLPDU in optList.Values)
            {
               IObjectBase optAS = KMatrixLPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(optLPDU).First();
               IObjectBase optIPDU = KMatrixAS.Relations.IsChildOfKMatrixFrame.Children(optAS).First();
               KMatrixLPDU.Data.SlotId.SetValue(optLPDU,KMatrixFrame.Data.SlotId.GetValue(optIPDU));
               KMatrixLPDU.Data.Offset.SetValue(optLPDU, KMatrixFrame.Data.Offset.GetValue(optIPDU));
               if(frameID > staticSegEnd)
               {
                  KMatrixLPDU.Data.IsDynamicFlexRayFrame.SetValue(optLPDU, true);
               }
               else
               {
                  KMatrixLPDU.Data.IsDynamicFlexRayFrame.SetValue(optLPDU, false);
               }
               // Payload in bits is the furthest extent over all timings: max of start*8 +
               // length*8 and update bit + 1. Example: start 2, length 4 gives 48, update bit 50
               // gives 51, so the LPDU gets ceil(51/8) = 7 bytes.
               int payLoad = 0;
               foreach (IObjectBase AST in
                  KMatrixLPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(optLPDU))
               {
                  int currentIPDUPayloadLength;
                  int currentIPDUUpdateBitPosition;
                  int currentIPDUStartBitPosition;
                  GetIPDUParameters(AST, out currentIPDUPayloadLength, out currentIPDUUpdateBitPosition,
                     out currentIPDUStartBitPosition, kMatrixEntities);
                  if (payLoad < Math.Max(currentIPDUStartBitPosition * 8 + currentIPDUPayloadLength * 8,
                     currentIPDUUpdateBitPosition + 1))
                  {
                     payLoad = Math.Max(currentIPDUStartBitPosition * 8 + currentIPDUPayloadLength * 8,
                        currentIPDUUpdateBitPosition + 1);
                  }
               }
               KMatrixLPDU.Data.PayloadLength.SetValue(optLPDU, Convert.ToUInt32(Math.Ceiling(payLoad/8d)));
               IList<int> baseCycles;
               IList<int> cycleRepetitions;
               // The optimizer fills two parallel lists, and index i of each gives one base cycle
               // and repetition pair. Each pair becomes one cloned LPDU instance.
               ASTOptimizer.OptimizePDUASTs(optLPDU, out baseCycles, out cycleRepetitions, optList, kMatrixEntities);
               for (int i = 0; i < baseCycles.Count; i++)
               {
                  CreateInstanceOfLPDU(optLPDU, baseCycles[i], cycleRepetitions[i], kMatrixEntities);
               }
            }
            // Templates are deleted only after every instance is cloned, since cloning copies
            // their data and relations.
            foreach (IObjectBase optLPDU in optList.Values)
            {
               KMatrixLPDU.Delete(optLPDU);
            }
            // Clearing both structures keeps LPDUs of different slots from ever being merged.
            optList.Clear();
            CreateEmptyList(ASsByCycle, 64u);
         }
         // The channel split runs only for a two-channel cluster. Channel A is the first entry
         // when its name is 'A', otherwise the second. Value throws if the first channel has no
         // name.
         List<IObjectBase> Channels = KMatrixChannel.TopNodes.ToList();
         if (Channels.Count() == 2)
         {
            IObjectBase chA = null;
            IObjectBase chB = null;
            char tmpChar = KMatrixChannel.Data.FlexRayChannelName.GetValue(Channels[0]).Value;
            if (tmpChar == 'A')
            {
               chA = Channels[0];
               chB = Channels[1];
            }
            else
            {
               chA = Channels[1];
               chB = Channels[0];
            }
            // A copied list is walked, so the LPDUs created and deleted inside the loop do not
            // disturb the iteration.
            List<IObjectBase> FramesByIA = KMatrixLPDU.TopNodes.ToList();
            foreach (IObjectBase frame in FramesByIA)
            {
               IEnumerable<IObjectBase> frames = KMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(frame);
               if (frames.Count() > 1)
               {
                  // Groups this LPDU's frames by every channel reached through their ports; a
                  // frame on both channels appears under both.
                  IDictionary<IObjectBase, IList<IObjectBase>> channelWithFrames = new Dictionary<IObjectBase, IList<IObjectBase>>();
                  foreach (IObjectBase frame_i in frames)
                  {
                     IEnumerable<IObjectBase> channels = GetConnectedChannelsOfFrame(KMatrixFrame,frame_i,kMatrixEntities);
                     foreach(IObjectBase channel in channels)
                     {
                        if(!channelWithFrames.Keys.Contains(channel))
                        {
                           channelWithFrames.Add(channel,new List<IObjectBase>());
                        }
                        if(!channelWithFrames[channel].Contains(frame_i))
                        {
                           channelWithFrames[channel].Add(frame_i);
                        }
                     }
                  }
                  // Two clones, suffixed _chA and _chB, replace the original. Each is then pruned
                  // to the frames, timings and ports of its own channel.
                  if(channelWithFrames.Count == 2)
                  {
                     string id = KMatrixElementData.Id.GetValue(frame);
                     IObjectBase frame_chA = CreateLPDU(frame, id + "_chA", kMatrixEntities);
                     KMatrixElementData.ShortName.SetValue(frame_chA, KMatrixElementData.Id.GetValue(frame_chA));
                     IObjectBase frame_chB = CreateLPDU(frame, id + "_chB", kMatrixEntities);
                     KMatrixElementData.ShortName.SetValue(frame_chB, KMatrixElementData.Id.GetValue(frame_chB));

                     KMatrixLPDU.Delete(frame);
                     IObjectBase[] tmpArray = new IObjectBase[2] { frame_chA, frame_chB};
                     // Reorders Channels so index i lines up with tmpArray[i]: 0 is channel A and
                     // 1 is channel B.
                     Channels[0] = chA;
                     Channels[1] = chB;
                     for (int i = 0; i < 2; i++ )
                     {
                        IList<IObjectBase> objectsToDelete = new List<IObjectBase>();
                        // Walks the frames linked to this clone and collects those not seen on its
                        // channel; removing them while iterating would alter the sequence being
                        // read.
                        foreach (IObjectBase AST in KMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(tmpArray[i]))
                        {
                           if(!channelWithFrames[Channels[i]].Contains(AST))
                           {
                              objectsToDelete.Add(AST);
                           }
                        }
                        foreach(IObjectBase toDelete in objectsToDelete)
                        {
                           KMatrixLPDU.Relations.IsParentOfKMatrixFrame.Remove(toDelete, tmpArray[i]);
                           IEnumerable<IObjectBase> tmpToDelete = 
                              KMatrixFrame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(toDelete);
                           // For each removed frame, its timings are also unlinked from this
                           // clone, so no timing stays attached without its frame.
                           if(tmpToDelete!=null)
                           {
                              foreach(IObjectBase tmpDel in tmpToDelete)
                              {
                                 if(KMatrixLPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.
                                    Children(tmpArray[i]).Contains(tmpDel))
                                 {
                                    KMatrixLPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.
                                    Remove(tmpDel, tmpArray[i]);
                                 }
                              }
                           }
                        }
                        IList<IObjectBase> portsToDelete = new List<IObjectBase>();
                        foreach (IObjectBase port in KMatrixLPDU.Relations.IsChildOfKMatrixAbstractPort.Children(tmpArray[i]))
                        {
                           // A port is kept only when its first channel is this clone's channel.
                           if(KMatrixAbstractPort.Relations.IsChildOfKMatrixChannel.Children(port).First() != Channels[i])
                           {
                              portsToDelete.Add(port);
                           }
                        }
                        foreach(IObjectBase port in portsToDelete)
                        {
                           KMatrixAbstractPort.Relations.IsParentOfKMatrixLPDU.Remove(tmpArray[i],port);
                        }
                     }
                   }
               }
            }
         }
      } //End of Create LPDUs
      /// <summary>
      /// Channels reachable from a frame through its ports, each listed once.
      /// </summary>
      private static IEnumerable<IObjectBase> GetConnectedChannelsOfFrame(IKMatrixFrame frameIfc, IObjectBase actualFrame, IKMatrixEntities kmatrixEntities)
      {
         return (from el in frameIfc.Relations.IsChildOfKMatrixAbstractPort.Children(actualFrame)
                from channel in kmatrixEntities.AbstractPort.Relations.IsChildOfKMatrixChannel.Children(el)
                select channel).Distinct();
      }
      /// <summary>
      /// Clones an LPDU under a given id and copies its port, frame and timing relations one by one
      /// to the clone. The timing list is copied first, so adding relations does not change the
      /// sequence being enumerated.
      /// </summary>
      private static IObjectBase CreateLPDU(IObjectBase sourceLPDU, string id, IKMatrixEntities kMatrixEntities)
      {
         IKMatrixLPDU KMatrixLPDU = kMatrixEntities.LPDU;
         IKMatrixAbstractPort KMatrixAbstractPort = kMatrixEntities.AbstractPort;
         IObjectBase newLPDU = KMatrixLPDU.CloneEntity(sourceLPDU,id);
         foreach (IObjectBase port in KMatrixLPDU.Relations.IsChildOfKMatrixAbstractPort.Children(sourceLPDU))
         {
            KMatrixAbstractPort.Relations.IsParentOfKMatrixLPDU.Add(newLPDU, port);
         }
         foreach (IObjectBase frame in KMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(sourceLPDU))
         {
            KMatrixLPDU.Relations.IsParentOfKMatrixFrame.Add(frame, newLPDU);
         }
         foreach (IObjectBase AST in KMatrixLPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(sourceLPDU).ToList())
         {
            KMatrixLPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(AST, newLPDU);
         }
         return newLPDU;
      }
   }
}
