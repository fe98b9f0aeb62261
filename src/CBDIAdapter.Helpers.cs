/*
 * Helpers for the FlexRay import in CBDIAdapter. They map IPDU types to K-Matrix frame content
 * types and detect measurement IPDUs. They build composite ID strings from a frame or IPDU ID and
 * its absolutely scheduled timing, read frame triggerings from ECU ports, and create a FlexRay bus
 * data importer. They also derive the cluster's static and dynamic cycle counts from the imported
 * LPDUs. The three ID builders share the static m_StringBld, and each one clears it first, so only
 * the string it returns survives the next builder call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.Common.BusData.Importer;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces.Options;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Common.BusData.Model.Interfaces.CommunicationInterface;
using torneTec.Common.BusData.Model.Interfaces.CommunicationInterface.MultiplexedIPDUItems;
using torneTec.Common.BusData.Model.Interfaces.FlexRay.FrameTimingItems;
using torneTec.Common.BusData.Model.Interfaces.PhysicalLayer;
using torneTec.DataAccessInterface;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Import a FIBEX file to K-Matrix
    /// </summary>
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        #region PDU Converter

        /// <summary>
        /// Maps the IPDU's PDUType to the frame content type. StandardECU, GlobalDynamic and
        /// ResidualBitField all give None. Types not listed fall to the default branch.
        /// </summary>
        private EFrameContentType IPDUContentType(IIPDU sourceIPDU)
        {
            switch (sourceIPDU.PDUType)
            {
                case EPDUType.StaticEvenly:
                    return EFrameContentType.Static;
                case EPDUType.StaticRestricted:
                    return EFrameContentType.StaticFixedPriority;
                case EPDUType.NetworkManagement:
                    return EFrameContentType.NMDataAndPiggybackIco;
                case EPDUType.ST:
                    return EFrameContentType.ST;
                case EPDUType.Dynamic:
                    return EFrameContentType.Dynamic;
                case EPDUType.Null:
                    return EFrameContentType.Null;
                case EPDUType.Nm:
                    return EFrameContentType.NM;
                case EPDUType.StandardECU:
                case EPDUType.GlobalDynamic:
                case EPDUType.ResidualBitField:
                    return EFrameContentType.None;
                case EPDUType.Tp:
                    return EFrameContentType.TP;
                default:
                    // Only types without their own case reach this check: measurement IPDUs become
                    // NM, and all others Static.
                    if (IsXCPIPDU(sourceIPDU))
                    {
                        return EFrameContentType.NM;
                    }
                    return EFrameContentType.Static;
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Returns true when a non-multiplexed IPDU is in any IPDU group whose communication mode
        /// is MEASUREMENT; multiplexed IPDUs always give false. The cast below requires every
        /// non-multiplexed IPDU to be an IStandardIPDU, or it throws InvalidCastException.
        /// </summary>
        private bool IsXCPIPDU(IIPDU sourceIPDU)
        {
            bool result = false;
            if (!(sourceIPDU is IMultiplexedIPDU))
            {
                foreach (IIPDUGroup item in ((IStandardIPDU)sourceIPDU).IPDUGroups)
                {
                    // The _isSet flag is tested first so an unset mode is never read; ToUpper
                    // makes the match ignore letter case, using the current culture.
                    if (item.CommunicationMode_isSet && (item.CommunicationMode.ToUpper().Equals("MEASUREMENT")))
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds "AST_&lt;frame ID&gt;_&lt;slot&gt;_&lt;base
        /// cycle&gt;_&lt;repetition&gt;_&lt;channel&gt;". For example, ID 12, slot 5, base cycle 0,
        /// repetition 4 on ChannelB gives "AST_12_5_0_4_ChB". Every channel other than ChannelB is
        /// written as "ChA".
        /// </summary>
        private static string IdBuilderAbsolutelySchedulingTiming(IFlexRayChannel channel, IFrame LPDU, IAbsolutelyScheduledTiming timing)
        {

            string channelName = (channel.ChannelName == EFlexRayChannelName.ChannelB) ? "ChB" : "ChA";
            // Setting Length to 0 empties the shared builder so text from the previous call is not
            // carried over.
            m_StringBld.Length = 0;
            m_StringBld.Append("AST_");
            m_StringBld.Append(LPDU.ID);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.SlotId);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.BaseCycle);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.CycleRepetition);
            m_StringBld.Append("_");
            m_StringBld.Append(channelName);
            return m_StringBld.ToString();
        }

        /// <summary>
        /// Same layout as the AST ID but with no prefix or channel, e.g. "12_5_0_4", so the same
        /// frame and timing on both channels gives one ID.
        /// </summary>
        private static string IdBuilderLPDU(IFrame LPDU, IAbsolutelyScheduledTiming timing)
        {
            m_StringBld.Length = 0;
            m_StringBld.Append(LPDU.ID);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.SlotId);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.BaseCycle);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.CycleRepetition);
            return m_StringBld.ToString();
        }

        /// <summary>
        /// Same as the LPDU ID but keyed by the IPDU's ID, e.g. "7_5_0_4" for IPDU 7.
        /// </summary>
        private static string IdBuilderIPDU(IIPDU IPDU, IAbsolutelyScheduledTiming timing)
        {
            m_StringBld.Length = 0;
            m_StringBld.Append(IPDU.ID);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.SlotId);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.BaseCycle);
            m_StringBld.Append("_");
            m_StringBld.Append(timing.CycleRepetition);
            return m_StringBld.ToString();
        }
        #endregion


        #region Fibex Handling

        /// <summary>
        /// Returns the frame triggerings of an in or out port through IECUPort; any other entity
        /// gives null, which callers must handle.
        /// </summary>
        private IList<IFrameTriggering> GetTriggeringOfPort(IBusEntity port)
        {
            if (port is IInPort)
            {
                return ((IECUPort)(IInPort)port).FrameTriggerings;
            }
            if (port is IOutPort)
            {
                return ((IECUPort)(IOutPort)port).FrameTriggerings;
            }
            return null;
        }

        /// <summary>
        /// The importer is always created for the FlexRay protocol, whatever the model holds.
        /// </summary>
        private IBusDataImporter CreateBusDataImporter(IModel dataModel)
        {
            return BusDataImporterFactory.CreateBusDataImporter(dataModel, EProtocol.FlexRay);
        }

        private void EnableImporterChecks(IChecker checker, IBusDataFileInformation fileInformation)
        {
        }

        #endregion


        /// <summary>
        /// Stores the largest cycle repetition among static-segment LPDUs and among dynamic-segment
        /// LPDUs as the cluster's static and dynamic cycle counts. For example, with 60 static
        /// slots and LPDUs (slot 10, rep 4), (slot 30, rep 16) and (slot 70, rep 2), the results
        /// are static 16 and dynamic 2. A segment with no LPDUs stays 0.
        /// </summary>
        private void CalculateNumberOfCycles()
        {
            IKMatrixCluster cluster = kMatrixEntities.Cluster;
            IKMatrixLPDU LPDU = kMatrixEntities.LPDU;
            // First() throws if the cluster has no top node, so the cluster must be imported
            // before this runs.
            IObjectBase topNode = cluster.TopNodes.First();
            uint numberOfStaticSlots = cluster.Data.GNumberOfStaticSlots.GetValue(topNode).Value;
            int maxStaticRepetition = 0;
            int maxDynamicRepetition = 0;
            foreach (IObjectBase itemObject in LPDU.TopNodes)
            {
                int slotId = LPDU.Data.SlotId.GetValue(itemObject).Value;
                // The int slot ID and the uint slot count are both widened to long for the
                // comparison, so a slot equal to the static slot count still counts as static.
                if (slotId <= numberOfStaticSlots)
                {
                    int frameRepetition = Convert.ToInt32(LPDU.Data.CycleRepetition.GetValue(itemObject).Value, formatProvider);
                    if (maxStaticRepetition < frameRepetition)
                    {
                        maxStaticRepetition = frameRepetition;
                    }
                }
                else
                {
                    int frameRepetition = Convert.ToInt32(LPDU.Data.CycleRepetition.GetValue(itemObject).Value, formatProvider);
                    if (maxDynamicRepetition < frameRepetition)
                    {
                        maxDynamicRepetition = frameRepetition;
                    }
                }
            }
            cluster.Data.NumberOfStaticCycles.SetValue(topNode, Convert.ToInt32(maxStaticRepetition, formatProvider));
            cluster.Data.NumberOfDynamicCycles.SetValue(topNode, Convert.ToInt32(maxDynamicRepetition, formatProvider));
        }
    }
}
