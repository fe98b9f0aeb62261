/*
 * Reads FIBEX signal instances into the KMatrix model. For each instance it checks that the
 * instance sits in a PDU of the given frame and reads its endianness and raw bit position. In a
 * signal group, these come partly from the group's ordered signal entry. It then creates or reuses
 * the signal and its coding and links the instance to the signal. It stores the absolute bit
 * position, and when a sub frame is referenced it creates or reuses the sub frame and its frame
 * multiplexer under the frame. Lookups go through the shared SignalDictionary, CodingDictionary
 * and SubFramesDictionary, and each error is reported through m_SendMessage before an
 * InvalidDataException ends the import. ParseDuration and ExploreTimingValueAndTolerance turn
 * "PT…S" duration text into numbers and store timing values with tolerance bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

using TorneTec.Hbc.Data;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;


namespace torneTec.FlexRayMM.KMatrixImporter
{
  internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
  {
    /// <summary>
    /// Builds one KMatrix signal instance from its XML node. When XmlSignalGroup is non-null,
    /// XmlSignalRef is the signal reference inside the group's ordered signal list rather than the
    /// instance's own reference.
    /// </summary>
    private void ExploreSignalInstances(XmlNode XmlFrameTriggering, XmlNode XmlSignalInstance, IObjectBase signalInstance, IObjectBase frame,
                                        XmlNode XmlSignalRef, XmlNode XmlSignalGroup, string XmlPortId)
    {
      IKMatrixSignalInstance signalInstanceDef = kMatrixEntities.SignalInstance;
      IKMatrixSignalInstanceData signalInstanceData = kMatrixEntities.SignalInstance.Data;
      IKMatrixFrame frameDef = kMatrixEntities.Frame;
      IKMatrixSubFrame subFrameDef = kMatrixEntities.SubFrame;
      IKMatrixAbstractFrame AbstractFrameDef = kMatrixEntities.AbstractFrame;
      IKMatrixCoding codingDef = kMatrixEntities.Coding;
      IKMatrixSignal signalDef = kMatrixEntities.Signal;
      IKMatrixAbsolutelyScheduledTiming aStimingDef = kMatrixEntities.AbsolutelyScheduledTiming;
      IKMatrixFrameMultiplexer FrameMultiplexerDef = kMatrixEntities.FrameMultiplexer;

      IObjectBase signal;
      XmlNode ip;
      string coding;
      IObjectBase codingObject;
      XmlNode cp;

      /*---------Needed for creating Multiplxer----------*/
      IObjectBase subFrame;
      XmlNode sp;
      XmlNode sfp, FrameMux;
      IObjectBase frameMux;
      String frameMultiplxerID;
      /*--------------------------------------------------*/

      UInt32 xmlPosition;
      UInt32 xmlBitLength = 0;
      UInt32 xmlBaseBitSize = 0;
      EEndianessType xmlEndianess;
      UInt32 codingBitLength;
      EEndianessType signalEndianess;

      // Both IDs are trimmed once here and used only as arguments for the error messages below.
      string XmlFrameId = XmlFrameTriggering.Attributes["ID"].InnerText.Trim();
      string XmlSignalInstanceId = XmlSignalInstance.Attributes["ID"].InnerText.Trim();

      // The node two levels above the signal instance must carry the same ID as the frame's FIBEX
      // ID; otherwise the instance lies in a PDU this frame does not reference, and the import
      // stops.
      if (!XmlSignalInstance.ParentNode.ParentNode.Attributes["ID"].Value.Equals(FibexIdAcc.GetValue(frame)))
      {
        m_SendMessage(MessageIDList.MA_CM_MK_SIGNALINSTANCE_PLACED_IN_PDU_NOT_REFERENCED_BY_ITS_PARENT_FRAME_ERROR, MessagePriority.Default,
                                      this, new object[] { XmlFrameId, XmlSignalInstanceId, XmlPortId });
        throw new InvalidDataException();
      }

      /* The Signal Instance does not contains the element (byte) Mnemonic 
       * As a workaround set it to an empty string.
       */
      signalInstanceData.ShortName.SetValue(signalInstance, "");

      // The instance's first child is read as its bit position; for a signal group this value is
      // later kept as the group's base offset.
      xmlPosition = System.Convert.ToUInt32(XmlSignalInstance.FirstChild.InnerText.Trim(), formatProvider);

      // Signal group branch: the ordered signal entry supplies the signal's own position and
      // endianness, while the instance supplies the group's base position and endianness.
      if (XmlSignalGroup != null)
      { /*Non Fibex+ , Simple SignalIsValue*/
        //Suche nach Sequence Element
        if (XmlSignalRef.ParentNode.FirstChild.LocalName == "SEQUENCE-NUMBER")
        { /*Fehlermeldung*/
          m_SendMessage(MessageIDList.MA_CM_MK_NUMERIC_VALUE_OF_PARENT_FRAME_SUSPECTED_ERROR, MessagePriority.Default,
                                        this, new object[] { FibexIdAcc.GetValue(frame) });
          throw new InvalidDataException();
        }

        // Kept before xmlPosition is overwritten below, so CalculateAbsolutePosition gets both the
        // group base and the signal's offset inside the group.
        xmlBaseBitSize = xmlPosition;
        // The group node three levels above the signal reference must define ho:BIT-LENGTH; a
        // group without it is rejected.
        if (XmlSignalRef.ParentNode.ParentNode.ParentNode.SelectSingleNode("./ho:BIT-LENGTH", m_XmlNamespaceManager) != null)
          xmlBitLength = System.Convert.ToUInt32(XmlSignalRef.ParentNode.ParentNode.ParentNode.SelectSingleNode("./ho:BIT-LENGTH", m_XmlNamespaceManager).InnerText.Trim());
        else
        {
          m_SendMessage(MessageIDList.MA_CM_MK_BIT_LENGTH_NOT_DEFINED_FOR_ORDERD_SIGNAL_GROUP_ERROR, MessagePriority.Default,
                                      this, new object[] { XmlSignalRef.ParentNode.ParentNode.ParentNode.Attributes["ID"].Value.Trim() });
          throw new InvalidDataException();
        }

        // Only "true" or "1" selects MOTOROLA; any other text, including "false", gives INTEL. In
        // this branch the instance flag goes only into xmlEndianess, for the mismatch check
        // further down.
        if ((XmlSignalInstance.FirstChild.NextSibling.InnerText.Trim() == "true") ||
            (XmlSignalInstance.FirstChild.NextSibling.InnerText.Trim() == "1"))
          xmlEndianess = EEndianessType.MOTOROLA;
        else
          xmlEndianess = EEndianessType.INTEL;

        StringBld.Length = 0;
        StringBld.Append("./fx:ORDERED-SIGNALS/fx:ORDERED-SIGNAL/fx:SIGNAL-REF[normalize-space(@ID-REF) = '");
        StringBld.Append(XmlSignalRef.Attributes["ID-REF"].Value);
        StringBld.Append("']");

        // From here on xmlPosition is the signal's position inside the group, taken from the
        // ordered signal entry.
        xmlPosition = System.Convert.ToUInt32(XmlSignalRef.ParentNode.FirstChild.InnerText.Trim(), formatProvider);

        // The ordered signal's own flag is what gets stored on the instance, so the stored value
        // and xmlEndianess can differ; the check before CalculateAbsolutePosition rejects that
        // case.
        if ((XmlSignalRef.ParentNode.FirstChild.NextSibling.InnerText.Trim() == "true") ||
            (XmlSignalRef.ParentNode.FirstChild.NextSibling.InnerText.Trim() == "1"))
          signalInstanceData.Endianess.SetValue(signalInstance, EEndianessType.MOTOROLA);
        else
          signalInstanceData.Endianess.SetValue(signalInstance, EEndianessType.INTEL);
      }
      else
      { /*Simple SignalIsValue or Fibex+*/
        /*check endianess and set it in KMatrix*/
        if ((XmlSignalInstance.FirstChild.NextSibling.InnerText.Trim() == "true") ||
            (XmlSignalInstance.FirstChild.NextSibling.InnerText.Trim() == "1"))
        {
          // Without a group, the single flag on the instance sets both the stored endianness and
          // xmlEndianess, so they always agree.
          signalInstanceData.Endianess.SetValue(signalInstance, EEndianessType.MOTOROLA);
          xmlEndianess = EEndianessType.MOTOROLA;
        }
        else
        {
          signalInstanceData.Endianess.SetValue(signalInstance, EEndianessType.INTEL);
          xmlEndianess = EEndianessType.INTEL;
        }
      }

      //Suche nach Sequence Element
      if (XmlSignalInstance.FirstChild.LocalName == "SEQUENCE-NUMBER")
      {
        m_SendMessage(MessageIDList.MA_CM_MK_NUMERIC_VALUE_OF_PARENT_FRAME_SUSPECTED_ERROR, MessagePriority.Default,
                                      this, new object[] { FibexIdAcc.GetValue(frame) });
        throw new InvalidDataException();
      }

      // The signal's FIBEX ID is also its KMatrix entity key, so each signal is created once and
      // shared by all of its instances.
      String xmlRef = XmlSignalRef.Attributes["ID-REF"].InnerText.Trim();

      if (!signalDef.ContainsEntity(xmlRef))
      { /*Explore Signal*/
        // First instance of this signal: the signal entity is created and filled from its XML
        // definition in SignalDictionary. A missing definition is fatal.
        signal = signalDef.Generate(xmlRef);
        signalDef.Data.FibexId.SetValue(signal, xmlRef);
        if ((SignalDictionary.TryGetValue(xmlRef, out ip)) == false)
        {
          m_SendMessage(MessageIDList.MA_CM_MK_UNKNOWN_XML_NODE_TYPE_ERROR, MessagePriority.Default, this, null);
          throw new InvalidDataException();
        }
        ExploreXmlCommonElementDetails(ip.FirstChild, signal);

        // DEFAULT-VALUE is optional. Text that does not parse as a number only logs a low-priority
        // warning and leaves CodedDefaultValue unset; the import goes on.
        XmlNode codedDefaultValueNode = ip.SelectSingleNode("./fx:DEFAULT-VALUE", m_XmlNamespaceManager);
        if (codedDefaultValueNode != null)
        {
          String codedDefaultValueString = codedDefaultValueNode.InnerText.Trim();
          try
          {
            Double codedDefaultValueDouble;
            codedDefaultValueDouble = System.Convert.ToDouble(codedDefaultValueString, formatProvider);
            signalDef.Data.CodedDefaultValue.SetValue(signal, codedDefaultValueDouble);
          }
          catch
          {
            m_SendMessage(MessageIDList.MA_CU_MK_DEFAULT_VALUE_NOT_A_NUMBER_WARNING, MessagePriority.Low,
                                          this, new object[] { FibexIdAcc.GetValue(signal) });
          }
        }

        // Clamp15Off is set only when a FIBEX+ importer is present, the signal has a manufacturer
        // extension, and that extension parses.
        if (m_FIBEXPlusImporter != null)
        {
          XmlNode p = ip.SelectSingleNode("./fx:MANUFACTURER-EXTENSION", m_XmlNamespaceManager);
          if (p != null)
          {
            String clmp;
            if (m_FIBEXPlusImporter.ParseSignalExtension(p, out clmp))
            {
              signalDef.Data.Clamp15Off.SetValue(signal, clmp);
            }
          }
        }

        // Every signal needs a CODING-REF whose ID is known in CodingDictionary. Codings are keyed
        // by that ID, so a coding shared by several signals is explored only once.
        coding = ((ip.SelectSingleNode("./fx:CODING-REF/@ID-REF", m_XmlNamespaceManager)).InnerText.Trim());
        if ((CodingDictionary.TryGetValue(coding, out cp)) == false)
        {
          m_SendMessage(MessageIDList.MA_CM_MK_UNKNOWN_XML_NODE_TYPE_ERROR, MessagePriority.Default, this, null);
          throw new InvalidDataException();
        }
        if (!codingDef.ContainsEntity(coding))
        {
          codingObject = codingDef.Generate(coding);
          codingDef.Data.FibexId.SetValue(codingObject, coding);
          ExploreCoding(cp, codingObject);
        }
        else
        {
          codingObject = codingDef.GetEntity(coding);
        }
        signalDef.Relations.IsParentOfKMatrixCoding.Add(codingObject, signal);
      }
      else
      { /*explore signalencs*/
        // Signal already built by an earlier instance; its coding relation exists from then, but
        // its XML definition must still be found.
        signal = signalDef.GetEntity(xmlRef);
        if ((SignalDictionary.TryGetValue(xmlRef, out ip)) == false)
        {
          m_SendMessage(MessageIDList.MA_CM_MK_UNKNOWN_XML_NODE_TYPE_ERROR, MessagePriority.Default, this, null);
          throw new InvalidDataException();
        }
      }

      // Links this instance to its signal, whether the signal was just created or reused.
      signalDef.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, signal);

      // Takes the first coding related to the signal, which the creation branch always adds. Its
      // coded bit length feeds the absolute position calculation.
      codingObject = signalDef.Relations.IsParentOfKMatrixCoding.Children(signal).First();
      codingBitLength = System.Convert.ToUInt32(codingDef.Data.CodedBitLength.GetValue(codingObject), formatProvider);

      // Endianess was set on the instance in both branches above, so Value is present here.
      signalEndianess = signalInstanceDef.Data.Endianess.GetValue(signalInstance).Value;

      // In a signal group, the group's endianness on the instance must equal the ordered signal's
      // endianness, or the import stops.
      if ((XmlSignalGroup != null) && (signalEndianess != xmlEndianess))
      {
        m_SendMessage(MessageIDList.MA_CM_MK_ENDIANNESS_MISMATCH_ERROR, MessagePriority.Default,
                                     this, new object[] { "signal group", XmlSignalRef.ParentNode.ParentNode.ParentNode.Attributes["ID"].Value.Trim() });
        throw new InvalidDataException();
      }
      // xmlPosition is passed by ref and rewritten with the result, which is then stored as the
      // instance's BitPosition.
      CalculateAbsolutePosition(ref xmlPosition, codingBitLength, signalEndianess, xmlBaseBitSize, xmlEndianess, xmlBitLength, XmlSignalGroup != null);

      signalInstanceData.BitPosition.SetValue(signalInstance, xmlPosition);

      // With FIBEX+, an extension beside the signal reference gives an update bit position. If it
      // does not parse, a low-priority message is sent without aborting, and pos is stored either
      // way.
      if (m_FIBEXPlusImporter != null)
      {
        XmlNode p = (XmlSignalRef.ParentNode.SelectSingleNode("./fx:MANUFACTURER-EXTENSION", m_XmlNamespaceManager));
        if (p != null)
        {
          short pos;
          if (!m_FIBEXPlusImporter.ParseSignalInstanceExtension(p, out pos))
          {
            m_SendMessage(MessageIDList.MA_CU_MK_UPDATE_ATTRIBUTE_BEYOND_PDU_ERROR, MessagePriority.Low,
                                                    this, new object[] { FibexIdAcc.GetValue(signalInstance), FibexIdAcc.GetValue(frame) });
          }
          signalInstanceData.UpdateBitPosition.SetValue(signalInstance, pos);
        }
      }
      /*Sub Frame Multixplexing*/
      //Guck nach SUB-FRAME-REF
      sfp = XmlSignalInstance.SelectSingleNode("./fx:SUB-FRAME-REF", m_XmlNamespaceManager);
      // If the frame triggering names a sub frame, that sub frame must be known, and the instance
      // must name the same sub frame. An instance that names a sub frame while the triggering
      // names none is not checked here.
      XmlNode tempSubframeRef = XmlFrameTriggering.SelectSingleNode("./fx:SUB-FRAME-REF", m_XmlNamespaceManager);

      if (tempSubframeRef != null)
      {
        if (!(SubFramesDictionary.ContainsKey(tempSubframeRef.Attributes["ID-REF"].Value.Trim())))
        {
          m_SendMessage(MessageIDList.MA_CM_MK_UNKNOWN_XML_NODE_TYPE_ERROR, MessagePriority.Default, this, null);
          throw new InvalidDataException();
        }
        else
        {
          if (sfp != null)
          {
            if (!(sfp.Attributes["ID-REF"].Value.Trim().Equals(tempSubframeRef.Attributes["ID-REF"].Value.Trim())))
            {
              m_SendMessage(MessageIDList.MA_CM_MK_SIGNALINSTANCE_PLACED_IN_PDU_NOT_REFERENCED_BY_ITS_PARENT_FRAME_ERROR,
                                                            MessagePriority.Default, this, new object[] { XmlFrameId, XmlSignalInstanceId, XmlPortId });
              throw new InvalidDataException();
            }
          }
          else
          {
            m_SendMessage(MessageIDList.MA_CM_MK_SIGNALINSTANCE_PLACED_IN_PDU_NOT_REFERENCED_BY_ITS_PARENT_FRAME_ERROR,
                                                           MessagePriority.Default, this, new object[] { XmlFrameId, XmlSignalInstanceId, XmlPortId });
            throw new InvalidDataException();
          }
        }
      }

      // Multiplexed instance: the sub frame entity key combines the sub frame reference with the
      // frame's base cycle, cycle repetition and slot ID. The same XML sub frame used with
      // different timing therefore becomes separate entities. The frame must already have an
      // absolutely scheduled timing.
      if (sfp != null)
      { /*Multiplexer*/
        String subFrameRef1 = (sfp.Attributes["ID-REF"].Value).Trim();
        IObjectBase timing = frameDef.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame).First();
        int subFrameBase1 = System.Convert.ToInt32(aStimingDef.Data.BaseCycle.GetValue(timing), formatProvider);
        int subFrameRepetition1 = System.Convert.ToInt32(aStimingDef.Data.CycleRepetition.GetValue(timing), formatProvider);
        int subFrameBaseSlotId1 = System.Convert.ToInt32(frameDef.Data.SlotId.GetValue(frame).Value);
        String subFrameId1 = ElementSubFrameIdBuilder(subFrameRef1, subFrameBase1, subFrameRepetition1, subFrameBaseSlotId1);
        if (!subFrameDef.ContainsEntity(subFrameId1))
        {
          subFrame = subFrameDef.Generate(subFrameId1);
          // FibexId keeps the plain XML reference, while the entity key is the composite ID built
          // above.
          subFrameDef.Data.FibexId.SetValue(subFrame, subFrameRef1);
          subFrameDef.Data.SubPDUType.SetValue(subFrame, ESubPDUType.FRAME);
          if ((SubFramesDictionary.TryGetValue(subFrameRef1, out sp)) == false)
          {
            m_SendMessage(MessageIDList.MA_CM_MK_UNKNOWN_XML_NODE_TYPE_ERROR, MessagePriority.Default, this, null);
            throw new InvalidDataException();
          }
          //Explore Fibex Plus MultixplexerFrameIDRef first
          XmlNode tmp = sp.ParentNode.ParentNode.ParentNode;
          // The node three levels above the sub frame definition is taken as the multiplexer. Its
          // parent may hold only that one child; more than one multiplexer per frame is rejected.
          if (tmp.ParentNode.ChildNodes.Count > 1)
          {
            m_SendMessage(MessageIDList.MA_CM_MK_MUX_WITH_MORE_THAN_ONE_MULTIPLEXER_CHILD_ERROR, MessagePriority.Default,
                                          this, new object[] { FibexIdAcc.GetValue(frame) });
            throw new InvalidDataException();
          }
          FrameMux = tmp;

          //Frame Multiplxed by Frame IDRef
          frameMultiplxerID = FrameMux.FirstChild.Attributes["ID"].Value.Trim();

          //Explore Fibex Plus Mutliplexer
          String frameMultiplexerID = ElementFrameMultiplexerIdBuilder(frameMultiplxerID, subFrameBase1, subFrameRepetition1, subFrameBaseSlotId1);
          // The multiplexer key is composite in the same way, so it is created once per frame
          // timing and hung under the frame. Its name and layout come from the first child of the
          // multiplexer node and that child's BIT-LENGTH.
          if (!FrameMultiplexerDef.ContainsEntity(frameMultiplexerID))
          {
            frameMux = FrameMultiplexerDef.Generate(frameMultiplexerID);
            FrameMultiplexerDef.Data.FibexId.SetValue(frameMux, frameMultiplxerID);
            frameDef.Relations.IsParentOfKMatrixFrameMultiplexer.Add(frameMux, frame);
            FrameMultiplexerDef.Data.ShortName.SetValue(frameMux, FrameMux.FirstChild.FirstChild.InnerText.Trim());
            FrameMux = FrameMux.FirstChild.SelectSingleNode("./ho:BIT-LENGTH", m_XmlNamespaceManager);
            ExploreLayoutDetails(FrameMux, frameMux);
          }
          else
          {
            frameMux = FrameMultiplexerDef.GetEntity(frameMultiplexerID);
          }
          // Every newly created sub frame is placed under the multiplexer, whether the multiplexer
          // is new or reused.
          FrameMultiplexerDef.Relations.IsParentOfKMatrixSubFrame.Add(subFrame, frameMux);

          // With a sub frame reference on the triggering, the triggering's timing is explored for
          // the sub frame. Without it, the frame must already have a triggering type on channel 1,
          // or on either channel in a two-channel system; otherwise a NullReferenceException is
          // thrown.
          if ((XmlFrameTriggering.SelectSingleNode("./fx:SUB-FRAME-REF", m_XmlNamespaceManager)) != null)
          {
            ExploreTriggeringTiming(XmlFrameTriggering, subFrame, subFrameBaseSlotId1);
          }
          else
          {
            /*When we dont have a timing description also no tolerances and since these are obligatory in the KMatrix
             * we need to know which cluster what timing tolerance to set*/
            Object tmpFrameTriggeringOptionCh1 = AbstractFrameDef.Data.FrameTriggeringType.GetValue(frame);
            Object tmpFrameTriggeringOptionCh2 = AbstractFrameDef.Data.FrameTriggeringTypeCh2.GetValue(frame);
            Boolean TransmitsOnBothCluster = false;

            if (isTwoChannelSystem)
            {
              if ((tmpFrameTriggeringOptionCh1 != null) || (tmpFrameTriggeringOptionCh2 != null))
                TransmitsOnBothCluster = true;
            }
            if ((tmpFrameTriggeringOptionCh1 == null) && (!TransmitsOnBothCluster))
              throw new NullReferenceException();
          }

          ExploreXmlCommonElementDetails(sp.FirstChild, subFrame);

          XmlNode tempNode = sp.SelectSingleNode("./fx:SWITCH-CODE", m_XmlNamespaceManager);
          // SWITCH-CODE is required and must parse as an integer; it is the multiplexer value that
          // selects this sub frame.
          subFrameDef.Data.SwitchCode.SetValue(subFrame, System.Convert.ToInt32(tempNode.InnerText.Trim(), formatProvider));

          // KMatrix has no knowledge about Syncronous Subframes, but is end up in the same
          // context of multiplexed signal

          sp = tempNode.ParentNode.ParentNode.PreviousSibling;
          ExploreLayoutDetails(sp, subFrame);
        }
        else
        {
          // Sub frame already built for this timing: it is reused, but its XML definition must
          // still be found.
          subFrame = subFrameDef.GetEntity(subFrameId1);
          if ((SubFramesDictionary.TryGetValue(subFrameRef1, out sp)) == false)
          {
            m_SendMessage(MessageIDList.MA_CM_MK_UNKNOWN_XML_NODE_TYPE_ERROR, MessagePriority.Default, this, null);
            throw new InvalidDataException();
          }
          subFrame = subFrameDef.GetEntity(subFrameId1);
        }
        ((subFrameDef.Relations).IsParentOfKMatrixSignalInstance).Add(signalInstance, subFrame);
      }
    }

    /// <summary>
    /// Accepts only durations of the form "PT&lt;number&gt;S", with any letter case. For example,
    /// "PT0.005S" has its prefix and suffix removed to leave "0.005", and 0.005 is returned. Minute
    /// or hour parts are rejected.
    /// </summary>
    private double ParseDuration(string duration)
    {
      if ((duration[duration.Length - 1] != 'S') && (duration[duration.Length - 1] != 's'))
      {
        m_SendMessage(MessageIDList.MA_CM_MK_UNSUPPORTED_DURATION_FORMAT_ERROR, MessagePriority.Default, this, null);
        throw new InvalidDataException();
      }
      // The culture is fixed so that upper-casing the prefix does not depend on the machine's
      // locale.
      string prefix = duration.ToUpper(CultureInfo.GetCultureInfo("en-US")).Substring(0, 2);
      if (prefix != "PT")
      {
        m_SendMessage(MessageIDList.MA_CM_MK_UNSUPPORTED_DURATION_FORMAT_ERROR, MessagePriority.Default, this, null);
        throw new InvalidDataException();
      }
      duration = duration.Remove(0, 2);
      duration = duration.Remove(duration.Length - 1);
      // The number is parsed with formatProvider, so the decimal separator follows that provider.
      double res = System.Convert.ToDouble(duration, formatProvider);
      return res;
    }

    /// <summary>
    /// Only the first node in XmlTiming is read, and its VALUE and TOLERANCE children are applied
    /// to the frame in document order.
    /// </summary>
    private void ExploreTimingValueAndTolerance(XmlNodeList XmlTiming, IObjectBase frame, string timingType, string channelPostfix)
    {
      Double timeValue;

      IDataAccessor<Nullable<double>> timeRangeDataAccessor = GetTimeRangeDataAccessor(timingType, channelPostfix);

      foreach (XmlNode ps in XmlTiming[0].ChildNodes)
      {
        switch (ps.LocalName)
        {
          case "VALUE":
            // The parsed duration is stored through the accessor chosen by timing type and channel
            // postfix; TOLERANCE reads it back from there.
            timeRangeDataAccessor.SetValue(frame, ParseDuration(ps.InnerText.Trim()));
            break;

          case "TOLERANCE":
            // Only the tolerance's first child decides the kind: RELATIVE is a percentage, and any
            // other element is an absolute amount.
            if (ps.ChildNodes[0].LocalName == "RELATIVE")
            {
              int tolerancePercentage;

              tolerancePercentage = System.Convert.ToInt32(ps.ChildNodes[0].InnerText.Trim(), formatProvider);
              GetToleranceDataAccessor(timingType, false).SetValue(frame, tolerancePercentage);

              // VALUE must come before TOLERANCE in the XML, because the stored value is read back
              // here; with no value stored, reading Value throws.
              timeValue = System.Convert.ToDouble(timeRangeDataAccessor.GetValue(frame).Value, formatProvider);
              double toleranceMinValue;
              double toleranceMaxValue;
              // Bounds are value minus and plus the percentage; for example, value 0.005 with 10
              // gives 0.0045 and 0.0055.
              toleranceMinValue = timeValue - timeValue * (tolerancePercentage / 100.0);
              toleranceMaxValue = timeValue + timeValue * (tolerancePercentage / 100.0);
              GetToleranceMinMaxDataAccessor(timingType, channelPostfix, false).SetValue(frame, toleranceMinValue);
              GetToleranceMinMaxDataAccessor(timingType, channelPostfix, true).SetValue(frame, toleranceMaxValue);
            }
            else
            {
              int toleranceMicrotick;

              toleranceMicrotick = System.Convert.ToInt32(ps.ChildNodes[0].InnerText.Trim(), formatProvider);
              // The absolute tolerance goes into the accessor chosen with true, while the relative
              // one above uses false.
              GetToleranceDataAccessor(timingType, true).SetValue(frame, toleranceMicrotick);

              timeValue = System.Convert.ToDouble(timeRangeDataAccessor.GetValue(frame).Value, formatProvider);
              double toleranceMinValue;
              double toleranceMaxValue;
              // The integer tolerance is subtracted from and added to the value directly; for
              // example, value 5 with tolerance 2 gives 3 and 7.
              toleranceMinValue = timeValue - toleranceMicrotick;
              toleranceMaxValue = timeValue + toleranceMicrotick;
              GetToleranceMinMaxDataAccessor(timingType, channelPostfix, false).SetValue(frame, toleranceMinValue);
              GetToleranceMinMaxDataAccessor(timingType, channelPostfix, true).SetValue(frame, toleranceMaxValue);
            }
            break;
        }
      }
    }
  }
}
