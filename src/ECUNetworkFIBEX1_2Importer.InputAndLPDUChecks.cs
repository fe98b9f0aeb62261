namespace torneTec.FlexRayMM.KMatrixImporter
{
    using System;
    using System.Linq;
    using System.IO;
    using System.Xml.Schema;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using System.Diagnostics.CodeAnalysis;
    using torneTec.FlexRayMM.KMatrixImporter.Messages;
    using torneTec.Common.BusData.Importer.Interfaces;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using TorneTec.Hbc.Data;
    using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;

    /// <summary>
    /// This class can be used as FIBEX data importer.
    /// </summary>
    internal partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// If the PL(n) of LPDU is greater than MP(static segment payload length) *2,
        /// and the LPDU belongs to static segment,Error will be issued;
        /// if the payload length of LPDU of non-static segment is greater than 254byte,
        /// then the error will be issued. 
        /// </summary>
        private void PostLPDUChecking()
        {
            IKMatrixCluster cluster = kMatrixEntities.Cluster;
            IKMatrixLPDU lpdu = kMatrixEntities.LPDU;
            var frame = kMatrixEntities.Frame;
            // Cluster settings are read from the first top node only; an empty cluster makes
            // First() throw.
            IObjectBase topNode = cluster.TopNodes.First();

            uint staticPayloadLength = Convert.ToUInt32(cluster.Data.GPayloadLengthStatic.GetValue(topNode), formatProvider);
            // Value throws if the static slot count is unset.
            uint numberOfStaticSlots = cluster.Data.GNumberOfStaticSlots.GetValue(topNode).Value;
            uint lpduPayLoad;
            uint lpduSlotId;

            foreach (var item in lpdu.TopNodes)
            {
                lpduPayLoad = Convert.ToUInt32(lpdu.Data.PayloadLength.GetValue(item), formatProvider);
                lpduSlotId = Convert.ToUInt32(lpdu.Data.SlotId.GetValue(item), formatProvider);

                // Slot IDs up to and including the number of static slots are static; any higher
                // ID is treated as dynamic.
                if (lpduSlotId <= numberOfStaticSlots)
                {
                    // The limit is twice the cluster's static payload length, so with a static
                    // payload length of 16 an LPDU of 33 or more is rejected.
                    if (lpduPayLoad > (staticPayloadLength * 2))
                    {
                        // The reported name is the ID of the LPDU's first child frame; an LPDU
                        // with no child frame makes First() throw.
                        string frameName =
                            FibexIdAcc.GetValue(
                                lpdu.Relations.IsParentOfKMatrixFrame.Children(item).First());
                        m_SendMessage(
                            ECUNetworkFileReaderMessages.FibexImporterPostStaticStringBeyondMinValue,
                            default(MessagePriority),
                            this,
                            frameName);
                        // The first oversized LPDU stops the check, so later ones are not
                        // reported.
                        throw new InvalidDataException();
                    }
                }
                else
                {
                    // Dynamic LPDUs are checked against a fixed 254, not a cluster setting.
                    if (lpduPayLoad > 254) // rather hard-coded value
                    {
                        string frameName =
                            FibexIdAcc.GetValue(
                                lpdu.Relations.IsParentOfKMatrixFrame.Children(item).First());
                        m_SendMessage(
                            ECUNetworkFileReaderMessages.FibexImporterPostDynamicStringBeyondMax,
                            default(MessagePriority),
                            this,
                            frameName);
                        throw new InvalidDataException();
                    }
                }
            }
        }


        /// <summary>
        /// Check the input file before import.If Have Problem, throw exception.
        /// </summary>
        /// <param name="inputFileName">Input file name.</param>
        protected override void CheckInputFile(string inputFileName)
        {
        }

        /// <summary>
        /// Handles the schema validation events of the input file.
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="args">The validation event data.</param>
        private void ValidationHandler(object sender, ValidationEventArgs args)
        {
            // The message is sent before throwing, so the user sees the schema text of the problem
            // that ended the import.
            switch (args.Severity)
            {
                case XmlSeverityType.Error:
                    m_SendMessage(ECUNetworkFileReaderMessages.FibexImporterCheckingFileXmlError, default(MessagePriority), this, args.Message);
                    // An error whose message contains "CAS-RX-LOW-MIN" is still reported but does
                    // not stop the import; every other schema error does.
                    if (!args.Message.Contains("CAS-RX-LOW-MIN"))
                    {
                        throw new InvalidDataException();
                    }
                    break;

                case XmlSeverityType.Warning:
                    m_SendMessage(ECUNetworkFileReaderMessages.FibexImporterCheckingFileXmlWarning, default(MessagePriority), this, args.Message);
                    // Warnings stop the import just like errors, so a file that only produces
                    // warnings is still rejected.
                    throw new InvalidDataException();
            }
        }
    }
}
