/*
 * Reads the single FlexRay cluster from a FIBEX XML document into the k-matrix entity store, tests
 * whether the bit ranges of two signals overlap, and deletes frames, signal instances and signals.
 * GetClusterNode locates the one cluster element and aborts with a message and an
 * InvalidDataException when there is none or more than one. GetCluster turns that element into a
 * cluster entity, creating it only once per ID, copying its timing and layout parameters, and
 * linking it under the root's first top node. RemoveSignal sends a warning, then deletes the
 * signal's instances, the signal, and its coding once no signal remains attached to that coding.
 */
using System;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using System.Collections.Generic;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using System.Xml;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using System.IO;
using TorneTec.Hbc.Data;
using System.Linq;

namespace torneTec.FlexRayMM.KMatrixImporter
{
  internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
  {
    /// <summary>
    /// Gets the Cluster from its XML representation.
    /// </summary>
    /// <param name="XmlCluster">The XML Representation of the node.</param>
    /// <returns>The cluster object.</returns>
    private IObjectBase GetCluster(XmlNode XmlCluster)
    {
      IKMatrixCluster ClusterAcc = this.kMatrixEntities.Cluster;
      IKMatrixClusterData ClusterData = ClusterAcc.Data;
      IObjectBase Cluster;

      // The trimmed ID attribute is the entity key; a node without an ID attribute makes the
      // indexer return null, and this line then throws a NullReferenceException.
      string ClusterId = XmlCluster.Attributes["ID"].InnerText.Trim();
      // Only a new ID is parsed; for an ID already in the store the existing entity is returned as
      // is and its XML children are not read again, so repeated calls for one cluster are
      // idempotent.
      if (!ClusterAcc.ContainsEntity(ClusterId))
      {
        Cluster = ClusterAcc.Generate(ClusterId);
        ClusterData.FibexId.SetValue(Cluster, XmlCluster.Attributes["ID"].InnerText.Trim());

        // Common element details are handed the first child node and are read before the
        // cluster-specific parameters below.
        this.ExploreXmlCommonElementDetails(XmlCluster.FirstChild, Cluster);

        foreach (XmlNode child in XmlCluster.ChildNodes)
        {
          // Elements whose trimmed text is empty are skipped, so an empty element leaves its
          // attribute unset instead of failing conversion. A WAKE-UP container whose children are
          // all empty is skipped as well.
          if (child.InnerText.Trim().Length == 0)
            continue;

          // Element names not listed below match no case and are ignored.
          switch (child.LocalName)
          {
            case "SHORT-NAME":
              ClusterData.ShortName.SetValue(Cluster, child.InnerText.Trim());
              break;

            case "BIT-COUNTING-POLICY":
              // The comparison ignores case through ToUpper; any other value, including a
              // misspelling, becomes ConstantPerGenerationCycle.
              if (child.InnerText.Trim().ToUpper().Equals("MONOTONE"))
                ClusterData.BitCountingPolicy.SetValue(Cluster, EBitCountingPolicyType.Monotone);
              else
                ClusterData.BitCountingPolicy.SetValue(Cluster, EBitCountingPolicyType.ConstantPerGenerationCycle);
              break;

            case "SPEED":
              // The XML value is divided by one million before storing, e.g. "10000000" is stored
              // as 10.0.
              double Speed = Convert.ToDouble(child.InnerText.Trim(), this.formatProvider) / 1000000;
              ClusterData.Speed.SetValue(Cluster, Speed);
              break;

            case "BIT":
              double BitRate = Convert.ToDouble(child.InnerText.Trim(), this.formatProvider);
              ClusterData.GdBit.SetValue(Cluster, BitRate);

              // BIT must equal exactly the reciprocal of the Speed already stored, e.g. Speed 10
              // requires BIT 0.1, so SPEED has to come before BIT among the children. A mismatch
              // sends a message and throws, leaving the generated cluster partly filled and not
              // yet linked to the root.
              if (BitRate != 1 / Convert.ToDouble(ClusterData.Speed.GetValue(Cluster).Value, this.formatProvider))
              {
                this.m_SendMessage.Invoke(MessageIDList.ECUNETWORK_FIBEX_BIT_DIFFERFROM_SPEED, MessagePriority.High, this, null);
                throw new InvalidDataException();
              }
              break;

            case "MACROTICK":
              ClusterData.GdMacrotick.SetValue(Cluster, Convert.ToDouble(child.InnerText.Trim(), this.formatProvider));
              break;

            case "SAMPLE-CLOCK-PERIOD":
              ClusterData.GdSampleClockPeriod.SetValue(Cluster, Convert.ToDouble(child.InnerText.Trim(), this.formatProvider));
              break;

            case "N-I-T":
              // Convert.ToUInt32 throws a FormatException for non-numeric text and an
              // OverflowException for negative or too large values; the same holds for every
              // unsigned parameter below.
              ClusterData.GdNIT.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "COLD-START-ATTEMPTS":
              ClusterData.GColdStartAttempts.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "ACTION-POINT-OFFSET":
              ClusterData.GdActionPointOffset.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "DYNAMIC-SLOT-IDLE-PHASE":
              ClusterData.GdDynamicSlotIdlePhase.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "MINISLOT":
              ClusterData.GdMinislot.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "NUMBER-OF-MINISLOTS":
              ClusterData.GNumberOfMinislots.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "MINISLOT-ACTION-POINT-OFFSET":
              ClusterData.GdMinislotActionPointOffset.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "STATIC-SLOT":
              ClusterData.GdStaticSlot.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "SYMBOL-WINDOW":
              ClusterData.GdSymbolWindow.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "T-S-S-TRANSMITTER":
              ClusterData.GdTSSTransmitter.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "WAKE-UP":
              // WAKE-UP is a container whose children are matched one by one; they get no
              // empty-text check, so an empty wake-up child makes Convert.ToUInt32 throw a
              // FormatException.
              foreach (XmlNode wakeup_child in child.ChildNodes)
              {
                switch (wakeup_child.LocalName)
                {
                  case "WAKE-UP-SYMBOL-RX-IDLE":
                    ClusterData.GdWakeupSymbolRxIdle.SetValue(Cluster, Convert.ToUInt32(wakeup_child.InnerText.Trim(), this.formatProvider));
                    break;

                  case "WAKE-UP-SYMBOL-RX-LOW":
                    ClusterData.GdWakeupSymbolRxLow.SetValue(Cluster, Convert.ToUInt32(wakeup_child.InnerText.Trim(), this.formatProvider));
                    break;

                  case "WAKE-UP-SYMBOL-RX-WINDOW":
                    ClusterData.GdWakeupSymbolRxWindow.SetValue(Cluster, Convert.ToUInt32(wakeup_child.InnerText.Trim(), this.formatProvider));
                    break;

                  case "WAKE-UP-SYMBOL-TX-IDLE":
                    ClusterData.GdWakeupSymbolTxIdle.SetValue(Cluster, Convert.ToUInt32(wakeup_child.InnerText.Trim(), this.formatProvider));
                    break;

                  case "WAKE-UP-SYMBOL-TX-LOW":
                    ClusterData.GdWakeupSymbolTxLow.SetValue(Cluster, Convert.ToUInt32(wakeup_child.InnerText.Trim(), this.formatProvider));
                    break;
                }
              }
              break;

            case "CAS-RX-LOW-MAX":
              ClusterData.GdCASRxLowMax.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "MACRO-PER-CYCLE":
              ClusterData.GMacroPerCycle.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "MAX-WITHOUT-CLOCK-CORRECTION-PASSIVE":
              ClusterData.GMaxWithoutClockCorrectionPassive.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "MAX-WITHOUT-CLOCK-CORRECTION-FATAL":
              ClusterData.GMaxWithoutClockCorrectionFatal.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "NETWORK-MANAGEMENT-VECTOR-LENGTH":
              ClusterData.GNetworkManagementVectorLength.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "NUMBER-OF-STATIC-SLOTS":
              ClusterData.GNumberOfStaticSlots.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "OFFSET-CORRECTION-START":
              ClusterData.GOffsetCorrectionStart.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "PAYLOAD-LENGTH-STATIC":
              ClusterData.GPayloadLengthStatic.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "SYNC-NODE-MAX":
              ClusterData.GSyncNodeMax.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "MEDIUM":
              // The medium is kept as the trimmed text without conversion.
              ClusterData.PhysicalLayer.SetValue(Cluster, Convert.ToString(child.InnerText.Trim(), this.formatProvider));
              break;

            case "NUMBER-OF-CYCLES":
              // Unlike the other counts, the number of cycles is parsed as a signed integer.
              ClusterData.NumberOfCycles.SetValue(Cluster, Convert.ToInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "CYCLE":
              ClusterData.GdCycle.SetValue(Cluster, Convert.ToDouble(child.InnerText.Trim(), this.formatProvider));
              break;

            case "LISTEN-NOISE":
              ClusterData.GListenNoise.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;

            case "MACRO-INITIAL-OFFSET":
              ClusterData.GMacroInitialOffset.SetValue(Cluster, Convert.ToUInt32(child.InnerText.Trim(), this.formatProvider));
              break;
          }
        }

        // Only a newly created cluster is linked, so an existing one is never added twice. First()
        // throws an InvalidOperationException when the root has no top nodes.
        this.kMatrixEntities.Root.Relations.IsParentOfKMatrixCluster.Add(Cluster, this.kMatrixEntities.Root.TopNodes.First());
      }
      else
        Cluster = ClusterAcc.GetEntity(ClusterId);

      return Cluster;
    }

    /// <summary>
    /// Explores the XML and gets the firt child which is a cluster.
    /// </summary>
    /// <returns>The first Cluster node in the XML tree.</returns>
    private XmlNode GetClusterNode()
    {
      XmlNode Node;
      // The prefixes fx and xsi must be registered in the namespace manager. The "//" path
      // searches the whole document, and the xsi:type value must match the literal string exactly.
      XmlNodeList XmlClusterList = this.m_XmlRoot.SelectNodes("//fx:CLUSTER[@xsi:type = 'flexray:CLUSTER-TYPE']", this.m_XmlNamespaceManager);

      // Exactly one FlexRay cluster is required; zero or several both abort the import after a
      // high-priority message.
      if (XmlClusterList.Count == 0)
      {
        this.m_SendMessage.Invoke(MessageIDList.ECUNETWORK_FIBEX_NO_CLUSTERS, MessagePriority.High, this, null);
        throw new InvalidDataException();
      }

      if (XmlClusterList.Count > 1)
      {
        this.m_SendMessage.Invoke(MessageIDList.ECUNETWORK_FIBEX_MULTIPLE_CLUSTERS, MessagePriority.High, this, null);
        throw new InvalidDataException();
      }

      Node = XmlClusterList[0];

      return Node;
    }

    /// <summary>
    /// Checks whether the bit ranges of two signals overlap.
    /// </summary>
    /// <param name="signal1">The first signal</param>
    /// <param name="signal2">The second signal</param>
    /// <returns>True if the bit ranges of the two signals overlap.</returns>
    private bool CompareSignalsOverlaping(IObjectBase signal1, IObjectBase signal2)
    {
      IKMatrixSignalInstance SignalInstanceAcc = this.kMatrixEntities.SignalInstance;
      IKMatrixFrameMultiplexer FrameMultiplexerAcc = this.kMatrixEntities.FrameMultiplexer;

      uint bitPosition1, bitPosition2;
      EEndianessType endianess1, endianess2;

      uint codedBitLength1 = 0, codedBitLength2 = 0;
      IObjectBase Signal;
      IObjectBase SignalCoding;
      IObjectBase SignalTable;
      IObjectBase SignalCoding2;
      bool flag = false;


      // The bit position is read through the signal instance accessor before the kind of entity is
      // known, for a frame multiplexer as well.
      bitPosition1 = Convert.ToUInt32(SignalInstanceAcc.Data.BitPosition.GetValue(signal1).Value, this.formatProvider);
      // The length source depends on the entity kind: a signal instance uses the coded bit length
      // of the first coding of its parent signal, and a frame multiplexer uses its own Length. An
      // entity of neither kind keeps length 0.
      if (SignalInstanceAcc.CanHandleEntity(signal1))
      {
        Signal = this.kMatrixEntities.SignalInstance.Relations.IsChildOfKMatrixSignal.Children(signal1).First();
        SignalCoding = this.kMatrixEntities.Signal.Relations.IsParentOfKMatrixCoding.Children(Signal).First();

        codedBitLength1 = Convert.ToUInt32(kMatrixEntities.Coding.Data.CodedBitLength.GetValue(SignalCoding).Value, this.formatProvider);
      }
      else if (FrameMultiplexerAcc.CanHandleEntity(signal1))
      {
        var multiplexerLength = FrameMultiplexerAcc.Data.Length.GetValue(signal1);
        codedBitLength1 = Convert.ToUInt32(multiplexerLength.Value, this.formatProvider);
      }

      // The second entity is handled the same way as the first, with its own position and length.
      bitPosition2 = Convert.ToUInt32(SignalInstanceAcc.Data.BitPosition.GetValue(signal2).Value, this.formatProvider);
      if (SignalInstanceAcc.CanHandleEntity(signal2))
      {
        SignalTable = this.kMatrixEntities.SignalInstance.Relations.IsChildOfKMatrixSignal.Children(signal2).First();
        SignalCoding2 = this.kMatrixEntities.Signal.Relations.IsParentOfKMatrixCoding.Children(SignalTable).First();
        codedBitLength2 = Convert.ToUInt32(kMatrixEntities.Coding.Data.CodedBitLength.GetValue(SignalCoding2).Value, this.formatProvider);

      }
      else if (FrameMultiplexerAcc.CanHandleEntity(signal2))
      {
        codedBitLength2 = Convert.ToUInt32(FrameMultiplexerAcc.Data.Length.GetValue(signal2).Value, this.formatProvider);
      }

      // The byte order of both entities is read through the signal instance accessor, whichever
      // kind they are.
      endianess1 = SignalInstanceAcc.Data.Endianess.GetValue(signal1).Value;
      endianess2 = SignalInstanceAcc.Data.Endianess.GetValue(signal2).Value;

      // Both positions are passed by reference together with their length and byte order, so the
      // comparison below works on the adjusted start positions.
      this.CorrectStartBitPosition(ref bitPosition1, codedBitLength1, endianess1);
      this.CorrectStartBitPosition(ref bitPosition2, codedBitLength2, endianess2);

      flag = false;

      // The ranges are treated as half-open [start, start+length): they overlap when the lower
      // range ends past the higher start. Positions 8 and 16 with length 8 for the first give
      // 8+8=16, not greater than 16, so adjacent ranges do not overlap; position 12 instead of 16
      // gives 16>12, an overlap.
      if (bitPosition1 > bitPosition2)
        flag = (bitPosition2 + codedBitLength2) > bitPosition1;
      else
        flag = (bitPosition1 + codedBitLength1) > bitPosition2;

      return flag;
    }

    /// <summary>
    /// Removes a frame
    /// </summary>
    /// <param name="Frame">The frame to be removed.</param>
    private void RemoveFrame(IObjectBase Frame)
    {
      // The frame is deleted through the generic element accessor.
      this.kMatrixEntities.Element.Delete(Frame);
    }

    /// <summary>
    /// Removes a signal instance.
    /// </summary>
    /// <param name="SignalInstance">The signal instance to be deleted.</param>
    private void RemoveSignalInstance(IObjectBase SignalInstance)
    {
      // Signal instances are deleted through the same generic element accessor as frames.
      this.kMatrixEntities.Element.Delete(SignalInstance);
    }

    /// <summary>
    /// Removes a Signal.
    /// </summary>
    /// <param name="ECUSignal">The signal which shold be removed.</param>

    private void RemoveSignal(IObjectBase ECUSignal)
    {
      IKMatrixSignal SignalAcc = this.kMatrixEntities.Signal;

      // Only the first coding of the signal is used; First() throws an InvalidOperationException
      // if the signal has none.
      IObjectBase Coding = this.kMatrixEntities.Signal.Relations.IsParentOfKMatrixCoding.Children(ECUSignal).First();
      IList<IObjectBase> SigInstanceList = new List<IObjectBase>();
      // The warning is chosen by coded length: above 64 bits, e.g. 72, sends the signal-cut
      // message, and 64 or less sends the unused-bits message. Both messages carry the coding ID
      // and the signal short name.
      if (Convert.ToInt32(kMatrixEntities.Coding.Data.CodedBitLength.GetValue(Coding).Value, this.formatProvider) > 64)
        this.m_SendMessage.Invoke(MessageIDList.ECUNETWORK_FIBEX_WARNING_SIGNAL_CUT, MessagePriority.Low, this, new object[] { IdAcc.GetValue(Coding), ShortNameAcc.GetValue(ECUSignal) });
      else
        this.m_SendMessage.Invoke(MessageIDList.ECUNETWORK_FIBEX_WARNING_SIGNAL_CUT_UNUSED_BITS, MessagePriority.Low, this, new object[] { IdAcc.GetValue(Coding), ShortNameAcc.GetValue(ECUSignal) });

      // The instances are first copied into a list, so deleting them does not change the relation
      // enumeration while it is being walked.
      foreach (IObjectBase sigInstance in SignalAcc.Relations.IsParentOfKMatrixSignalInstance.Children(ECUSignal))
        SigInstanceList.Add(sigInstance);

      for (int i = 0; i < SigInstanceList.Count; i++)
        this.RemoveSignalInstance(SigInstanceList[i]);

      // The signal is deleted only after all of its instances are gone.
      this.kMatrixEntities.Signal.Delete(ECUSignal);

      // A coding can be shared by several signals, so it is deleted only when no signal is
      // attached to it after this signal's removal.
      if (this.kMatrixEntities.Coding.Relations.IsChildOfKMatrixSignal.Children(Coding).Count() == 0)
        this.kMatrixEntities.Coding.Delete(Coding);
    }
  }
}
