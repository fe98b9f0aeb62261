/*
 * Maps FlexRay frame and PDU triggerings from the CBDI source model onto K-Matrix port relations,
 * and copies coding properties onto K-Matrix codings. ExploreECUPort walks each frame triggering
 * down to its standard PDUs, which include the static and switched parts of a multiplexed PDU when
 * aggregation is possible. It then keeps only the PDU triggerings and signal instances in the
 * given lists and sends each PDU down one of two paths. A PDU without signals goes through
 * ExploreCompletePDUTriggering; otherwise its signals are explored one by one, and its signal
 * groups are built from the resulting K-Matrix signal instances. TransferCodingProperties fills in
 * the bit length, the data types, the constraints and the conversion, then calls
 * CheckCodingBitLength, which needs both the data type and the bit length already set. A missing
 * frame, IPDU or bit length sends an error message and throws InvalidDataException to the caller.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
  using TorneTec.Hbc.Data;
  using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
  using torneTec.Common.BusData.Model.Interfaces;
  using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
  using torneTec.FlexRayMM.MessageManager.Interfaces;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;

  /// <summary>
  /// This class is the adapter between CBDI (fibex part) and K-Matrix. 
  /// </summary>
  internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
  {
    #region CBDI_Access

    /// <summary>
    /// Maps a signal-less standard PDU (with includeSignalPDU, any standard PDU) onto the port as
    /// complete K-Matrix frames and LPDUs.
    /// Aggregated PDUs from GetPDUs take precedence over the plain PDU list when any exist.
    /// </summary>
    private void ExploreCompletePDUTriggering(IFlexRayFrameTriggering sourceFrameTriggering, IIPDUTriggering sourcePDUTriggering, IObjectBase port, bool includeSignalPDU = false)
    {
      // The abstract port relations are used so that frames and LPDUs are linked to the port
      // whether it is an in-port or an out-port.
      IKMatrixAbstractPort _MAbstractPort = this.kMatrixEntities.AbstractPort;

      IStandardIPDU standardPDU;

      // Any IPDU that is not a standard PDU, such as a multiplexed one, ends the method quietly. A
      // null IPDU is treated as an error: a message is sent, then InvalidDataException propagates.
      if(sourcePDUTriggering.IPDU != null)
      {

        if(sourcePDUTriggering.IPDU is IStandardIPDU)
        {
          standardPDU = (IStandardIPDU)sourcePDUTriggering.IPDU;
        }
        else
        {
          return;
        }
      }
      else
      {
        this.m_SendMessage(MessageIDList.idKMIWarningPDUTriggeringIPDUNotSet, MessagePriority.eErrorMessage, this, sourcePDUTriggering.ID);
        throw new InvalidDataException();
      }

      // PDUs with signals are handled per signal, so nothing is done for them here unless
      // includeSignalPDU is set.
      if(standardPDU.SignalInstances.Count == 0 || includeSignalPDU)
      {
        IList<IObjectBase> pDUsForAggregation;
        IList<IObjectBase> lPDUs;
        // GetPDUs returns the K-Matrix frames for this PDU ID. Through its out parameters it also
        // fills the list of frames used for aggregation and the list of LPDUs.
        IList<IObjectBase> pDUs = this.GetPDUs(sourceFrameTriggering, standardPDU.ID, out pDUsForAggregation, true, out lPDUs);

        // When aggregation frames exist, only they are explored; otherwise each returned frame is.
        // Either way, only the returned frames, not the aggregation ones, are linked to the port
        // below.
        if(pDUsForAggregation.Count > 0)
        {
          foreach(IObjectBase pDUForAggregation in pDUsForAggregation)
          {
            this.ExplorePDUTriggering(sourcePDUTriggering, pDUForAggregation);
          }
        }
        else
        {
          foreach(IObjectBase pDU in pDUs)
          {
            this.ExplorePDUTriggering(sourcePDUTriggering, pDU);
          }
        }

        foreach(IObjectBase pDU in pDUs)
        {
          // The Contains check keeps the relation free of duplicates. This matters because the
          // same PDU can arrive here several times, for example once per signal group from
          // ExploreECUPort.
          if(!(_MAbstractPort.Relations.IsParentOfKMatrixFrame.Children(port).Contains(pDU)))
          {
            _MAbstractPort.Relations.IsParentOfKMatrixFrame.Add(pDU, port);
          }
        }

        foreach(IObjectBase lPDU in lPDUs)
        {
          if(!(_MAbstractPort.Relations.IsParentOfKMatrixLPDU.Children(port).Contains(lPDU)))
          {
            _MAbstractPort.Relations.IsParentOfKMatrixLPDU.Add(lPDU, port);
          }
        }
      }
    }

    /// <summary>
    /// Explores one port: for every frame triggering it collects candidate standard PDUs, filters
    /// their triggerings by sourceIPDUTriggerings and their plain signals by
    /// sourceISignalInstances, and creates the K-Matrix objects through the Explore methods.
    /// </summary>
    private void ExploreECUPort(IList<IFlexRayFrameTriggering> sourceFrameTriggerings, IList<IIPDUTriggering> sourceIPDUTriggerings, IList<ISignalInstance> sourceISignalInstances, IObjectBase port, IChannel sourceChannel)
    {
      IKMatrixSignalInstance _MSignalInstance = this.kMatrixEntities.SignalInstance;

      foreach (IFlexRayFrameTriggering sourceFrameTriggering in sourceFrameTriggerings)
      {
        if (sourceFrameTriggering.Frame != null)
        {
          foreach (IIPDUInstance iPDUInstance in sourceFrameTriggering.Frame.IPDUInstances)
          {
            if (iPDUInstance.IPDU != null)
            {
              IIPDU pdu = iPDUInstance.IPDU;
              // These lists are created fresh for every PDU instance in the frame, so nothing
              // carries over from one PDU to the next.
              IList<IIPDU> pduToCompleteAggregation = new List<IIPDU>();
              IList<ISignalInstance> signalGroupsInPDU = new List<ISignalInstance>();
              IList<ISignalInstance> signalsInPDU = new List<ISignalInstance>();

              // A standard PDU is taken as it is; any other PDU kind that is not multiplexed adds
              // nothing.
              if (pdu is IStandardIPDU)
              {
                pduToCompleteAggregation.Add(pdu);
              }
              else if (pdu is IMultiplexedIPDU)
              {

                IMultiplexedIPDU multiplexedPDU = (IMultiplexedIPDU)pdu;

                // A multiplexed PDU is only aggregated if its dynamic segment has at least one
                // switched PDU instance; otherwise a warning is sent and nothing is added.
                bool dynamicPart = (multiplexedPDU.DynamicDataSegment != null                                   &&
                                    multiplexedPDU.DynamicDataSegment.SwitchedIPDUInstances != null            &&
                                    multiplexedPDU.DynamicDataSegment.SwitchedIPDUInstances.Count > 0);

                if(dynamicPart)
                {
                  // Both position counts block aggregation when they exceed one. Static and
                  // switched PDUs are added only if both counts are at most one. For example, 2
                  // static positions and 1 dynamic position gives the static warning and adds
                  // neither part.
                  bool staticPartSegmentPostionCountGreaterOne = (multiplexedPDU.StaticDataSegment != null &&
                                                                  multiplexedPDU.StaticDataSegment.DataSegmentPositions != null &&
                                                                  multiplexedPDU.StaticDataSegment.DataSegmentPositions.Count > 1);

                  bool dynamicPartSegmentPostionCountGreaterOne = (multiplexedPDU.DynamicDataSegment.DataSegmentPositions != null &&
                                                                    multiplexedPDU.DynamicDataSegment.DataSegmentPositions.Count > 1);

                  // With no static segment, only the switched PDUs can be added.
                  if (multiplexedPDU.StaticDataSegment != null)
                  {
                    if(staticPartSegmentPostionCountGreaterOne)
                    {
                      this.m_SendMessage(MessageIDList.idKMIWarningMultiplexedPDUAggregationImpossibleBecauseSegmentPositions, MessagePriority.eReachableMessage, this, multiplexedPDU.ID);
                    }
                    else if(!(dynamicPartSegmentPostionCountGreaterOne)        &&
                             multiplexedPDU.StaticDataSegment.StaticIPDUInstance.IPDU != null    &&
                             multiplexedPDU.StaticDataSegment.StaticIPDUInstance.IPDU is IStandardIPDU)
                    {
                      pduToCompleteAggregation.Add((IStandardIPDU)multiplexedPDU.StaticDataSegment.StaticIPDUInstance.IPDU);
                    }
                  }
                  if(dynamicPartSegmentPostionCountGreaterOne)
                  {
                    this.m_SendMessage(MessageIDList.idKMIWarningMultiplexedPDUAggregationImpossibleBecauseDynamicSegmentPositions, MessagePriority.eReachableMessage, this, multiplexedPDU.ID);
                  }
                  else if(!(staticPartSegmentPostionCountGreaterOne))
                  {
                    foreach (ISwitchedIPDUInstance switchedIPDUInstance in multiplexedPDU.DynamicDataSegment.SwitchedIPDUInstances)
                    {
                      if (switchedIPDUInstance.IPDU != null && switchedIPDUInstance.IPDU is IStandardIPDU)
                      {
                        pduToCompleteAggregation.Add((IStandardIPDU)switchedIPDUInstance.IPDU);
                      }
                    }
                  }
                }
                else
                {
                  this.m_SendMessage(MessageIDList.idKMIWarningMultiplexedPDUAggregationImpossibleBecauseNoDynamicPart, MessagePriority.eReachableMessage, this, multiplexedPDU.ID);
                }
              }

              // Both lists are created empty just above, so these clears have no effect here. They
              // are cleared again for each explored PDU triggering, so group detection below only
              // sees the state of that triggering.
              signalGroupsInPDU.Clear();
              signalsInPDU.Clear();

              // Every triggering of every candidate PDU is visited, but only those present in
              // sourceIPDUTriggerings lead to any work.
              foreach (IStandardIPDU standardPDU in pduToCompleteAggregation)
              {
                foreach (IIPDUTriggering sourcePDUTriggering in standardPDU.IPDUTriggerings)
                {
                  // portPDU gathers the K-Matrix signal instances created for this one triggering;
                  // the signal group handling below works only from this list.
                  List<IObjectBase> portPDU = new List<IObjectBase>();
                  signalGroupsInPDU.Clear();
                  signalsInPDU.Clear();

                  if(sourceIPDUTriggerings.Contains(sourcePDUTriggering))
                  {
                    // Signal instances whose Signal is null are skipped. Groups are collected
                    // without checking sourceISignalInstances, while plain signals are explored
                    // only when they are in that list.
                    if(standardPDU.SignalInstances.Count == 0)
                    {
                      this.ExploreCompletePDUTriggering(sourceFrameTriggering, sourcePDUTriggering, port);
                    }
                    else
                    {
                      foreach (ISignalInstance sourceISignalInstance in standardPDU.SignalInstances)
                      {
                        if (sourceISignalInstance.Signal != null)
                        {
                          if (sourceISignalInstance.Signal is IISignalGroup)
                          {
                            signalGroupsInPDU.Add(sourceISignalInstance);
                          }
                          else if (sourceISignalInstance.Signal is IISignal)
                          {
                            if (sourceISignalInstances.Contains(sourceISignalInstance))
                            {
                              IList<IObjectBase> pcSignalInstance = this.ExploreSignalInstance(sourceFrameTriggering, sourcePDUTriggering, sourceISignalInstance, port);
                              signalsInPDU.Add(sourceISignalInstance);
                              if(pcSignalInstance != null)
                              {
                                foreach (IObjectBase pc in pcSignalInstance)
                                {
                                  portPDU.Add(pc);
                                }
                              }
                            }
                          }
                        }
                      }
                    }

                    // With more than one group, a first pass finds the signals shared between
                    // groups (summarySignals). For example, with groups A {s1,s2} and B {s2,s3},
                    // s2 is already handled when B is reached, so summarySignals = {s2}. The
                    // per-group list stops a signal listed twice in one group from counting as
                    // shared.
                    if (signalGroupsInPDU.Count() > 0)
                    {
                      IDictionary<ISignalInstance, IList<IObjectBase>> pcsPDUSignalInstance = new Dictionary<ISignalInstance, IList<IObjectBase>>();
                      IList<IObjectBase> pcsPDUSigalsInSignalGroups = new List<IObjectBase>();
                      if (signalGroupsInPDU.Count()>1)
                      {
                        IList<IISignal> summarySignals = new List<IISignal>();
                        IList<IISignal> summaryHandledSignals = new List<IISignal>();
                        foreach (ISignalInstance sigGroup1 in signalGroupsInPDU)
                        {
                          IList<IISignal> handledSignalsBetweenSignalGroups = new List<IISignal>();
                          IISignalGroup signalGroupCurrent1 = (IISignalGroup)sigGroup1.Signal;
                          foreach (IISignal signalCurrent1 in signalGroupCurrent1.ISignals)
                          {
                            if(summaryHandledSignals.Contains(signalCurrent1) && !handledSignalsBetweenSignalGroups.Contains(signalCurrent1) && !summarySignals.Contains(signalCurrent1) )
                            {
                              summarySignals.Add(signalCurrent1);
                            }
                            if (!summaryHandledSignals.Contains(signalCurrent1))
                            {
                              summaryHandledSignals.Add(signalCurrent1);
                            }
                            if (!handledSignalsBetweenSignalGroups.Contains(signalCurrent1))
                            {
                              handledSignalsBetweenSignalGroups.Add(signalCurrent1);
                            }
                          }
                        }

                        // The second pass gives each group the K-Matrix signal instances whose
                        // K-Matrix signal ID (read through IdAcc) matches one of the group's
                        // signals. Instances of shared signals are also collected once into
                        // pcsPDUSigalsInSignalGroups. First() throws if a signal instance has no
                        // child K-Matrix signal.
                        foreach (ISignalInstance sigGroup2 in signalGroupsInPDU)
                        {
                          IList<IObjectBase> pcsSigGroup1 = new List<IObjectBase>();
                          foreach(IObjectBase pcSignal in portPDU)
                          {
                            IObjectBase signalKMat = _MSignalInstance.Relations.IsChildOfKMatrixSignal.Children(pcSignal).First();
                            IISignalGroup signalGroupCurrent2 = (IISignalGroup)sigGroup2.Signal;
                            foreach (IISignal signalCurrent2 in signalGroupCurrent2.ISignals)
                            {
                              if(this.IdAcc.GetValue(signalKMat).Equals(signalCurrent2.ID))
                              {
                                if(summarySignals.Contains(signalCurrent2) && !pcsPDUSigalsInSignalGroups.Contains(pcSignal) )
                                {
                                  pcsPDUSigalsInSignalGroups.Add(pcSignal);
                                }
                                pcsSigGroup1.Add(pcSignal);
                              }
                            }
                          }
                          pcsPDUSignalInstance.Add(sigGroup2, pcsSigGroup1);
                        }
                      
                      }
                      else
                      {
                        // A single group receives every signal instance of the triggering, and the
                        // shared-signal list stays empty.
                        pcsPDUSignalInstance.Add(signalGroupsInPDU[0], portPDU);
                      }
                      
                      // When plain signals were created, each group gets a group instance, and
                      // end-to-end protection is applied over the distinct K-Matrix frames of
                      // those signals. When none were created, the whole PDU is mapped instead,
                      // once per group; duplicate links are avoided there.
                      foreach(ISignalInstance sigGroup in signalGroupsInPDU)
                      {
                        if(portPDU.Count > 0)
                        {
                          IObjectBase pcSignalGroup = this.ExploreSignalGroupInstance(sigGroup, pcsPDUSignalInstance[sigGroup], pcsPDUSigalsInSignalGroups);
                          IList<IObjectBase> pCframes = new List<IObjectBase>();
                          foreach (IObjectBase pcSignal in portPDU)
                          {
                            // First() requires every signal instance in portPDU to have a parent
                            // K-Matrix frame.
                            IObjectBase frameKmat = _MSignalInstance.Relations.IsChildOfKMatrixFrame.Children(pcSignal).First();
                            if (!pCframes.Contains(frameKmat))
                            {
                              pCframes.Add(frameKmat);
                            }
                          }
                          if (pcSignalGroup != null)
                          {
                            this.GetEndToEndProtection((IISignalGroup)sigGroup.Signal, pcSignalGroup, pCframes);
                          }
                        }
                        else
                        {
                          this.ExploreCompletePDUTriggering(sourceFrameTriggering, sourcePDUTriggering, port, true);
                        }
                      }
                    }
                  }
                }
              } // foreach standardPDU
            }
          } // foreach IPDUIntance
        }
        else
        {
          // A frame triggering without a frame is an error: a message is sent, then
          // InvalidDataException propagates and ends the port exploration.
          this.m_SendMessage(MessageIDList.idKMIWarningFrameTriggeringsFrameNotSet, MessagePriority.eErrorMessage, this, sourceFrameTriggering.ID);
          throw new InvalidDataException();
        }
      } // foreach FlexFRayFrameTriggering
    }

    /// <summary>
    /// Links the frame to the port as an in-port and/or an out-port. The two checks are
    /// independent, so a port handled by both entities gets both links, and the Contains checks
    /// stop repeat links.
    /// </summary>
    private void ConnectPDUWithPort(IObjectBase port, IObjectBase PDU)
    {
      if(this.kMatrixEntities.InPort.CanHandleEntity(port))
      {
        if(!(this.kMatrixEntities.Frame.Relations.IsChildOfKMatrixInPort.Children(PDU).Contains(port)))
        {
          this.kMatrixEntities.InPort.Relations.IsParentOfKMatrixFrame.Add(PDU, port);
        }
      }

      if (this.kMatrixEntities.OutPort.CanHandleEntity(port))
      {
        if (!(this.kMatrixEntities.Frame.Relations.IsChildOfKMatrixOutPort.Children(PDU).Contains(port)))
        {
          this.kMatrixEntities.OutPort.Relations.IsParentOfKMatrixFrame.Add(PDU, port);
        }
      }
    }
    #endregion

    /// <summary>
    /// Copies the relevant properties from the FIBEX coding child of a K-Matrix coding.
    /// </summary>
    /// <param name="sourceCoding">
    /// Provides the source object.
    /// </param>
    /// <param name="targetCoding">
    /// Provides the target object.
    /// </param>
    private void TransferCodingProperties(long sourceCodedBitLength, ICoding sourceCoding, IObjectBase targetCoding)
    {
      IKMatrixCodingData _MCodingData = this.kMatrixEntities.Coding.Data;
      this.TransferNamedElementProperties(sourceCoding, targetCoding);

      // Correctness of the invalid value starts as false for every transferred coding.
      _MCodingData.InvalidValueCorrectness.SetValue(targetCoding, false);
      _MCodingData.FibexId.SetValue(targetCoding, sourceCoding.ID);

      // A positive explicit bit length wins; otherwise the coded type's BitLength is used; if
      // neither is present, an error message is sent and InvalidDataException is thrown.
      // Convert.ToUInt32 throws OverflowException for values outside the uint range.
      if(sourceCodedBitLength > 0)
      {
        _MCodingData.CodedBitLength.SetValue(targetCoding, Convert.ToUInt32(sourceCodedBitLength));
      }
      else
      {
        CodedTypeStruct codedTypeStruct = sourceCoding.CodedType;
        if (codedTypeStruct.BitLength_isSet)
        {
          _MCodingData.CodedBitLength.SetValue(targetCoding, Convert.ToUInt32(sourceCoding.CodedType.BitLength));
          CodedTypeStruct codedTypeStruct2 = sourceCoding.CodedType;
          {
            // Copying the coded type's length into sourceCodedBitLength lets the data type
            // conversion, the derivation and the check below use it. For example, 0 passed in and
            // BitLength 12 gives CodedBitLength 12, and later steps work with 12.
            sourceCodedBitLength = codedTypeStruct2.BitLength;
          }
        }
        else
        {
          this.m_SendMessage(MessageIDList.idKMIWarningNoCodingBitLength, MessagePriority.eErrorMessage, this, sourceCoding.ID);
          throw new InvalidDataException();
        }
      }

      // A coded base data type is converted using the bit length. Without one, the type is derived
      // from the bit length alone, and m_DerivedCodingDataTypesCount counts each such coding.
      bool basedDatatypeSet = false;
      if (sourceCoding.CodedType_isSet)
      {
        CodedTypeStruct codedTypeStruct = sourceCoding.CodedType;
        if (codedTypeStruct.BaseDataType_isSet)
        {
          _MCodingData.CodedDataType.SetValue(targetCoding, ConvertCBDItodSPACEDataType(sourceCoding.CodedType.BaseDataType, sourceCodedBitLength, sourceCoding));
          basedDatatypeSet = true;
        }
      }

      if (!(basedDatatypeSet))
      {
        this.m_DerivedCodingDataTypesCount++;
        _MCodingData.CodedDataType.SetValue(targetCoding, DeriveDataType(sourceCodedBitLength));
      }

      // This must come after the coded data type is set, because CheckCodingBitLength reads it and
      // may replace it with eOctetBuffer.
      this.CheckCodingBitLength(targetCoding, sourceCodedBitLength);

      if (sourceCoding.PhysicalType_isSet)
      {
        PhysicalTypeStruct physicalTypeStruct = sourceCoding.PhysicalType;
        if (physicalTypeStruct.BaseDataType_isSet)
        {
          _MCodingData.PhysicalDataType.SetValue(targetCoding, ConvertCBDItodSPACEDataType(sourceCoding.PhysicalType.BaseDataType, sourceCodedBitLength, sourceCoding));
        }
      }

      // Physical and internal constraints keep separate flags but share valueTableOccurrences.
      // Only the internal pass reports validConstraint.
      List<string> valueTableOccurrences = new List<string>();
      bool scaleValueTableRange = false;
      bool valueTablesExist = false;
      this.ExploreScaleConstraints(sourceCoding.PhysicalConstraints, targetCoding, valueTableOccurrences, ref valueTablesExist, ref scaleValueTableRange);

      bool valueTablesExist2 = false;
      bool scaleValueTableRange2 = false;

      IScaleConstraint validConstraint;
      this.ExploreScaleConstraints(sourceCoding.InternalConstraints, targetCoding, valueTableOccurrences, ref valueTablesExist2, ref scaleValueTableRange2, out validConstraint);

      IList<ICompuMethod> compuMethods = sourceCoding.CompuMethods;
      // When several compu methods exist, a warning is sent and only the first one is used.
      if (compuMethods.Count > 1)
      {
        this.m_SendMessage(MessageIDList.idKMIWarningMultipleCompuMethods, MessagePriority.eReachableMessage, this, sourceCoding.ID);
      }

      if (compuMethods.Count != 0)
      {
        ICompuMethod compuMethod = compuMethods[0];

        if (compuMethod.InterpretedCategory_isSet)
        {
          _MCodingData.CodedToPhysConversionType.SetValue(targetCoding, this.GetCodedToPhysConversionType(compuMethod));
        }

        // The conversion type is read back from the target, so a value set before this point also
        // counts when InterpretedCategory is not set.
        if (((ECodedToPhysConversionType?)_MCodingData.CodedToPhysConversionType.GetValue(targetCoding)) != null)
        {
          // Compu scales are explored only for linear conversion. More than one scale sends a
          // warning, but all of them are still passed on.
          if (_MCodingData.CodedToPhysConversionType.GetValue(targetCoding).Value == ECodedToPhysConversionType.eLinearConversion)
          {
            if (compuMethod.CompuScales != null)
            {
              if (compuMethod.CompuScales.Count > 1)
              {
                this.m_SendMessage(MessageIDList.idKMIWarningMultipleLinearCompuScales, MessagePriority.eReachableMessage, this, compuMethod.ID);
                this.ExploreCompuScales(compuMethod.CompuScales, targetCoding);
              }
              else if (compuMethod.CompuScales.Count == 1)
              {
                this.ExploreCompuScales(compuMethod.CompuScales, targetCoding);
              }
            }
          }
        }

        if (compuMethod.Unit != null)
        {
          if (compuMethod.Unit.DisplayName_isSet)
          {
            _MCodingData.UnitDisplayName.SetValue(targetCoding, compuMethod.Unit.DisplayName);
          }
        }

        // The compu method's constraints reuse the coding's flags, so value tables found in either
        // source add up.
        this.ExploreScaleConstraints(compuMethod.PhysicalConstraints, targetCoding, valueTableOccurrences, ref valueTablesExist, ref scaleValueTableRange);

        this.ExploreScaleConstraints(compuMethod.InternalConstraints, targetCoding, valueTableOccurrences, ref valueTablesExist2, ref scaleValueTableRange2);
      }

      // The valid constraint from the internal constraints is imported only if no physical
      // constraint pass found a scale value table range.
      if (!scaleValueTableRange && validConstraint != null)
      {
        this.ImportValidConstraint(validConstraint, targetCoding, ref scaleValueTableRange);
      }
    }

    /// <summary>
    /// Starts from the interpreted category. In FIBEX context it walks the compu methods of the
    /// owning coding and stops at the first one that converts to linear or no conversion; if none
    /// does, the last one converted is returned. Outside that context, an undefined category
    /// becomes linear when any compu scale has more than one numerator, for example the numerators
    /// {0, 0.5}.
    /// </summary>
    private ECodedToPhysConversionType GetCodedToPhysConversionType(ICompuMethod sourceCompuMethod)
    {
      ECodedToPhysConversionType codedToPhys = ConvertCompuMethod(sourceCompuMethod.InterpretedCategory);

      if (this.fibex_context)
      {
        foreach (ICompuMethod compuMethod in sourceCompuMethod.Coding.CompuMethods)
        {
          if (compuMethod.Category_isSet)
          {
            codedToPhys = ConvertFIBEXCompuMethod(compuMethod.Category);
          }
          else
          {
            codedToPhys = ConvertCompuMethod(ECompuMethodCategory.eUndefinedCompuMethod);
          }

          if (codedToPhys == ECodedToPhysConversionType.eLinearConversion ||
              codedToPhys == ECodedToPhysConversionType.eNoConversion)
          {
            break;
          }
        }
      }
      else if (sourceCompuMethod.InterpretedCategory == ECompuMethodCategory.eUndefinedCompuMethod)
      {
        foreach (ICompuScale compuScale in sourceCompuMethod.CompuScales)
        {
          if ((compuScale.CompuNumerators_V_isSet) &&
            (compuScale.CompuNumerators_V.Count() > 1))
          {
            codedToPhys = ECodedToPhysConversionType.eLinearConversion;
            break;
          }
        }
      }

      return codedToPhys;
    }

    /// <summary>
    /// Codings longer than 64 bits become eOctetBuffer; for example, 65 bits changes the type and
    /// skips the numeric check. For the other numeric types, "0" is checked against the type and
    /// the coded bit length, and a null result also changes the type to eOctetBuffer. Reading
    /// .Value requires the coded data type to be set, which TransferCodingProperties ensures before
    /// calling this.
    /// </summary>
    private void CheckCodingBitLength(IObjectBase targetCoding, long sourceCodedBitLength)
    {
      IKMatrixCodingData _MCodingData = this.kMatrixEntities.Coding.Data;
      if (sourceCodedBitLength > 64)
      {
        _MCodingData.CodedDataType.SetValue(targetCoding, EDataTypes.eOctetBuffer);
      }

      EDataTypes? codedDataType = _MCodingData.CodedDataType.GetValue(targetCoding);

      EDataTypes valueType = codedDataType.Value;
      if (valueType != EDataTypes.eBoolean && valueType != EDataTypes.eString && valueType != EDataTypes.eOctetBuffer)
      {

        if (this.CheckValueCorrectness("0", codedDataType.Value, Convert.ToUInt32(_MCodingData.CodedBitLength.GetValue(targetCoding), this.m_formatProvider)) == null)
        {
          _MCodingData.CodedDataType.SetValue(targetCoding, EDataTypes.eOctetBuffer);
        }
      }
    }
  }
}
