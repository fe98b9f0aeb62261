/*
 * Reads a FIBEX XML file into the K-Matrix entity model. ReadECUNetwork rejects PDU-only imports
 * and missing files, loads the document without an external resolver, registers the namespace
 * prefixes and strips all comments. It then records file details on the root entity and runs a
 * fixed sequence: input check, indexing of XML nodes by ID, project, bus and ECU exploration, post
 * checks, derived parameters, AST optimization, LPDU creation and cycle counting. ExploreECUs
 * turns each FlexRay controller node into a communication controller entity and links it to an ECU
 * entity that is created once per ID. Every failure shown here sends a message through
 * m_SendMessage and then throws InvalidDataException.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using TorneTec.Hbc.Data;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using System.IO.Compression;
using System.Resources;
using System.Diagnostics;


namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Reads a FIBEX4.1.2 file and creates the corresponding KMatrixEntities for all its contents
    /// </summary>
    partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
    {
        #region XmlRelated

        /// <summary>
        /// Explores all ECUs of the FIBEX-xml file
        /// </summary>
        private void ExploreECUs()
        {
            // Entity accessors used to generate controllers and ECUs and to set their data fields;
            // both come from the shared kMatrixEntities model.
            IKMatrixCommunicationController communicationController = kMatrixEntities.CommunicationController;
            IKMatrixECU ECU = kMatrixEntities.ECU;

            // Only controllers whose xsi:type is the FlexRay controller type are selected, across
            // every ECU. The "fx" and "xsi" prefixes are registered in ReadECUNetwork, so this
            // query only works after that setup has run.
            XmlNodeList ECUCommunicationControllerNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:ECUS/fx:ECU/fx:CONTROLLERS/fx:CONTROLLER[@xsi:type = 'flexray:CONTROLLER-TYPE']", m_XmlNamespaceManager);
            // A file with no FlexRay controller at all cannot be imported, so the import is
            // aborted here before any entity is created.
            if (ECUCommunicationControllerNodeList.Count == 0)
            {
                m_SendMessage(MessageIDList.cFLX_KME_MESSAGE_811_INCONS_XML_FILE_NO_CNTRL_TYPE, MessagePriority.Normal, this, null);
                throw new InvalidDataException();
            }

            // Distinct ECU elements that own at least one FlexRay controller; only these ECUs are
            // scanned for connectors after the loop.
            List<XmlNode> ECUsWithConnectorsList = new List<XmlNode>();
            // Starts true and is cleared as soon as a connector is found; if it is still true
            // after the connector scan, the import fails.
            bool niCommunicationControllerWithConnectorsFound = true;

            // Each controller entity is keyed by its trimmed ID attribute; a controller element
            // without an ID attribute makes the indexer return null and throws
            // NullReferenceException.
            foreach (XmlNode ECUCommunicationControllerNode in ECUCommunicationControllerNodeList)
            {
                // Generate a new communication controller
                IObjectBase currentECUCommunicationControllerEntity = communicationController.Generate(ECUCommunicationControllerNode.Attributes["ID"].InnerText.Trim());


                // Process all subnodes of the communication controller
                foreach (XmlNode ECUNetworkNode in ECUCommunicationControllerNode.ChildNodes)
                {
                   
                    // Child elements whose text is empty or only whitespace are skipped, so the
                    // matching parameter keeps whatever value the entity already had.
                    if (ECUNetworkNode.InnerText.Trim().Length != 0)
                    {
                        // Trimmed text shared by all numeric cases below.
                        String s = ECUNetworkNode.InnerText.Trim();

                        // Dispatch is on the local name, so the namespace prefix of the child does
                        // not matter; unknown element names fall through to default and are
                        // ignored.
                        switch (ECUNetworkNode.LocalName)
                        {
                            case "SHORT-NAME":
                                {
                                        // The SHORT-NAME node is handed to the shared helper with
                                        // the controller entity, which stores the general element
                                        // details on it.
                                        ExploreXmlCommonElementDetails(ECUNetworkNode, currentECUCommunicationControllerEntity);
                                }
                                break;
                            case "KEY-SLOT-USAGE":
                                {
                                    // Key slot usage is encoded by the name of the first child
                                    // element: STARTUP-SYNC marks the key slot for startup and
                                    // sync, SYNC for sync only, and NONE for neither. Any other
                                    // child name changes nothing.
                                    switch (ECUNetworkNode.FirstChild.LocalName)
                                    {
                                        case "STARTUP-SYNC":
                                            {
                                                // The slot ID is parsed as an unsigned 32-bit value
                                                // with formatProvider; negative or non-numeric text
                                                // throws OverflowException or FormatException, which
                                                // is not caught in this method.
                                                communicationController.Data.PKeySlotId.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(ECUNetworkNode.FirstChild.InnerText.Trim(), formatProvider));
                                                communicationController.Data.PKeySlotUsedForStartup.SetValue(currentECUCommunicationControllerEntity, true);
                                                communicationController.Data.PKeySlotUsedForSync.SetValue(currentECUCommunicationControllerEntity, true);
                                            }
                                                break;
                                        case "NONE":
                                            {
                                                // NONE sets both flags to false and leaves
                                                // PKeySlotId unset.
                                                communicationController.Data.PKeySlotUsedForStartup.SetValue(currentECUCommunicationControllerEntity, false);
                                                communicationController.Data.PKeySlotUsedForSync.SetValue(currentECUCommunicationControllerEntity, false);
                                            }
                                                break;
                                        case "SYNC":
                                            {
                                                communicationController.Data.PKeySlotId.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(ECUNetworkNode.FirstChild.InnerText.Trim(), formatProvider));
                                                communicationController.Data.PKeySlotUsedForStartup.SetValue(currentECUCommunicationControllerEntity, false);
                                                communicationController.Data.PKeySlotUsedForSync.SetValue(currentECUCommunicationControllerEntity, true);
                                            }
                                                break;
                                            default:
                                                break;
                                    }
                                }
                                break;
                            case "MAX-DYNAMIC-PAYLOAD-LENGTH":
                                {
                                    // This case and the ones after it follow the same pattern: the
                                    // trimmed text is converted with formatProvider and stored
                                    // through its accessor, so "254" becomes 254. A parse failure
                                    // ends ExploreECUs with the conversion exception.
                                    communicationController.Data.PPayloadLengthDynMax.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;
                            case "CLUSTER-DRIFT-DAMPING":
                                {
                                    communicationController.Data.PClusterDriftDamping.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;
                            case "MAX-DRIFT":
                                {
                                    communicationController.Data.PdMaxDrift.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "EXTERN-OFFSET-CORRECTION":
                                {
                                    communicationController.Data.PExternOffsetCorrection.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "EXTERN-RATE-CORRECTION":
                                {
                                    communicationController.Data.PExternRateCorrection.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "LATEST-TX":
                                {
                                    communicationController.Data.PLatestTx.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "MICRO-PER-CYCLE":
                                {
                                    communicationController.Data.PMicroPerCycle.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "OFFSET-CORRECTION-OUT":
                                {
                                    communicationController.Data.POffsetCorrectionOut.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "RATE-CORRECTION-OUT":
                                {
                                    communicationController.Data.PRateCorrectionOut.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "DELAY-COMPENSATION-A":
                                {
                                    communicationController.Data.PDelayCompensationA.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "DELAY-COMPENSATION-B":
                                {
                                    communicationController.Data.PDelayCompensationB.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "WAKE-UP-PATTERN":
                                {
                                    communicationController.Data.PWakeupPattern.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "MICRO-PER-MACRO-NOM":
                                {
                                    communicationController.Data.PMicroPerMacroNom.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "MICROTICK":
                                {
                                    // MICROTICK is the only parameter parsed as a double, so
                                    // fractional text such as "0.025" is kept in full.
                                    communicationController.Data.PdMicrotick.SetValue(currentECUCommunicationControllerEntity, Convert.ToDouble(s, formatProvider));
                                }
                                break;

                            case "LISTEN-TIMEOUT":
                                {
                                    communicationController.Data.PdListenTimeout.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "MACRO-INITIAL-OFFSET-A":
                                {
                                    communicationController.Data.PMacroInitialOffsetA.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "MACRO-INITIAL-OFFSET-B":
                                {
                                    communicationController.Data.PMacroInitialOffsetB.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "MICRO-INITIAL-OFFSET-A":
                                {
                                    communicationController.Data.PMicroInitialOffsetA.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "MICRO-INITIAL-OFFSET-B":
                                {
                                    communicationController.Data.PMicroInitialOffsetB.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                                //KMatrix Element Data.
                            case "ACCEPTED-STARTUP-RANGE":
                                {
                                    communicationController.Data.PdAcceptedStartupRange.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                                // Additional Parameter
                            case "DECODING-CORRECTION":
                                {
                                    communicationController.Data.PDecodingCorrection.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;

                            case "SAMPLES-PER-MICROTICK":
                                {
                                    communicationController.Data.PSamplesPerMicrotick.SetValue(currentECUCommunicationControllerEntity, Convert.ToUInt32(s, formatProvider));
                                }
                                break;
                            
                            default:
                                break;
                        }
                    }
                }

                // Extract the corresponding ECU
                XmlNode ECUConfigElement = ECUCommunicationControllerNode.ParentNode.ParentNode;
                // Two ParentNode steps climb from CONTROLLER through CONTROLLERS to the ECU
                // element. Contains compares node references, so an ECU that owns several
                // controllers is added only once.
                if (!ECUsWithConnectorsList.Contains(ECUConfigElement))
                {
                    ECUsWithConnectorsList.Add(ECUConfigElement);
                }

                // The ECU's trimmed ID is the key in the ECU entity store and decides whether an
                // entity already exists.
                String ECUConfigElementId = ECUConfigElement.Attributes["ID"].InnerText.Trim();
                IObjectBase currentECUEntity;
                // Check whether already known
                if (!ECU.ContainsEntity(ECUConfigElementId))
                {
                    // New ECU

                    // Create entity
                    currentECUEntity = ECU.Generate(ECUConfigElementId);
                    // FibexId is set to the same string as the entity key.
                    ECU.Data.FibexId.SetValue(currentECUEntity, ECUConfigElementId);

                    // Explore generall information
                    ExploreXmlCommonElementDetails(ECUConfigElement.FirstChild, currentECUEntity);

                    // Read information on diagnosic addresses
                    XmlNode ECUDiagnosticAddresses = ECUConfigElement.SelectSingleNode("./fx:DIAGNOSTIC-ADDRESSES", m_XmlNamespaceManager);
                    // Diagnostic addresses are optional; without the element the ECU simply has
                    // none.
                    if (ECUDiagnosticAddresses != null)
                    {
                        ExploreDiagnosticAddresses(ECUDiagnosticAddresses, currentECUEntity);
                    }
                }
                else
                {
                    // An ECU reached again through a later controller reuses its existing entity,
                    // so its general details and diagnostic addresses are read only once.
                    currentECUEntity = ECU.GetEntity(ECUConfigElementId);
                }


                // Links the controller entity to its ECU entity; this runs for new and reused ECUs
                // alike, so every controller gets a relation to an ECU.
                ECU.Relations.IsParentOfKMatrixCommunicationController.Add(currentECUCommunicationControllerEntity, currentECUEntity);

            }


            // Check whether all communication controller connectors are assigned (technical for FIBEX, logically for FlexRay)
            foreach (XmlNode ECUConfigElement in ECUsWithConnectorsList)
            {
                // Passed on to ExploreECUConnector to identify the owning ECU.
                String ECUConfigElementId = ECUConfigElement.Attributes["ID"].InnerText.Trim();


                // The path is relative to the ECU element, so only this ECU's connectors are
                // returned.
                XmlNodeList connectorNodeList = ECUConfigElement.SelectNodes("./fx:CONNECTORS/fx:CONNECTOR", m_XmlNamespaceManager);

                // Check whetehr any connectors are available
                if (connectorNodeList.Count != 0)
                {
                    // The presence of any connector node clears the flag, so the final check fails
                    // only when none of the controller-owning ECUs lists a connector.
                    niCommunicationControllerWithConnectorsFound = false;
                }

                // Explore connectors 
                foreach (XmlNode ECUConnectorNode in connectorNodeList)
                {
                    // Each connector is explored, and a true result also clears the flag.
                    if (ExploreECUConnector(ECUConfigElementId, ECUConnectorNode) == true)
                    {
                        // Seems like at least one controller was configured
                        niCommunicationControllerWithConnectorsFound = false;
                    }
                }

            }

            // No controller-owning ECU has a connector, so the import is aborted with its own
            // message.
            if (niCommunicationControllerWithConnectorsFound)
            {
                m_SendMessage(MessageIDList.cFLX_KME_MESSAGE_813_XML_FILE_NO_CNTRL_CONN, MessagePriority.Normal, this, null);
                throw new InvalidDataException();
            }
        }

        // Create a dictionary of XmlNodes with its Id as key 
        private void GetXmlNodes()
        {
            // Get all Signals
            XmlNodeList signalNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:SIGNALS/fx:SIGNAL", m_XmlNamespaceManager);
            // Every dictionary is keyed by the trimmed ID attribute; Dictionary.Add throws
            // ArgumentException when two nodes of the same category share an ID, and a node
            // without an ID throws NullReferenceException.
            foreach (XmlNode signalNode in signalNodeList)
            {
                SignalDictionary.Add(signalNode.Attributes["ID"].Value.Trim(), signalNode);
            }

            // Get all subframes
            signalNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME/fx:MULTIPLEXERS/fx:MULTIPLEXER/fx:DATA/fx:SUB-FRAMES/fx:SUB-FRAME", m_XmlNamespaceManager);
            foreach (XmlNode signalNode in signalNodeList)
            {
                // Subframes are only collected from multiplexer data inside frames; subframes
                // anywhere else in the file are not indexed.
                SubFramesDictionary.Add(signalNode.Attributes["ID"].Value.Trim(), signalNode);
            }


            // Get all codings
            signalNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:PROCESSING-INFORMATION/fx:CODINGS/fx:CODING", m_XmlNamespaceManager);
            foreach (XmlNode signalNode in signalNodeList)
            {
                // Codings and units come from the processing-information section, not from the
                // elements section.
                CodingDictionary.Add(signalNode.Attributes["ID"].Value.Trim(), signalNode);
            }

            // Get all units
            signalNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:PROCESSING-INFORMATION/ho:UNIT-SPEC/ho:UNITS/ho:UNIT", m_XmlNamespaceManager);
            foreach (XmlNode signalNode in signalNodeList)
            {
                UnitDictionary.Add(signalNode.Attributes["ID"].Value.Trim(), signalNode);
            }

            // Get all signal instances
            signalNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME/fx:SIGNAL-INSTANCES/fx:SIGNAL-INSTANCE", m_XmlNamespaceManager);
            foreach (XmlNode signalNode in signalNodeList)
            {
                // Signal instances are indexed only when they sit directly under a frame's
                // SIGNAL-INSTANCES element.
                SignalInstanceDictionary.Add(signalNode.Attributes["ID"].Value.Trim(), signalNode);
            }

            // Get all Frames
            signalNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME", m_XmlNamespaceManager);
            foreach (XmlNode signalNode in signalNodeList)
            {
                // Frames get their own dictionary, so a frame ID and a signal-instance ID may be
                // equal without a clash.
                FrameDictionary.Add(signalNode.Attributes["ID"].Value.Trim(), signalNode);
            }

        }



        /// <summary>
        /// Explores the project of the FIBEX1_2 file and attaches the related information
        /// to the corresponding memebers of the entity framwork
        /// </summary>
        private void ExploreProject()
        {
            // Read information on project
            ExploreXmlCommonElementDetails(m_XmlRoot.FirstChild.FirstChild, Root);

            // Read revision label
            XmlNodeList revisionLabelsNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:PROJECT/ho:ADMIN-DATA/ho:DOC-REVISIONS/ho:DOC-REVISION/ho:REVISION-LABEL", m_XmlNamespaceManager);
            // The revision label is taken only when exactly one exists; with none or with several,
            // RevisionLabel is left unset.
            if (revisionLabelsNodeList.Count == 1)
            {
                // The label goes onto the Root entity chosen in ReadECUNetwork, so ReadECUNetwork
                // must set Root before this method is called.
                kMatrixEntities.Root.Data.RevisionLabel.SetValue(Root, revisionLabelsNodeList[0].InnerText.Trim());
            }

        }

        /// <summary>
        /// Reads all FlexRay information from the specified xml file into the K-Matrix framework
        /// </summary>
        /// <param name="inputFileName">The name of the file which sould be imported</param>
        ///<param name="acceptPDUFormatsOnly">true if only PDU format specific informations should be imported. If file does not support PDU information or no such flag false</param>
        public override void ReadECUNetwork(string inputFileName, bool acceptPDUFormatsOnly, IKMatrixData kMatrixData)
        {
            // The base reader's handling runs before any check in this override.
            base.ReadECUNetwork(inputFileName, acceptPDUFormatsOnly, kMatrixData);

            // This format carries no PDU data, so a PDU-only request is refused before the file is
            // even opened.
            if (acceptPDUFormatsOnly)
            {
                m_SendMessage(MessageIDList.cFLX_KME_MESSAGE_868_PDU_DATA_NOT_AVAIL, MessagePriority.Normal, this, null);
                throw new InvalidDataException();
            }

            // Load input file
            if (!File.Exists(inputFileName))
            {
                // A missing file is reported and converted to InvalidDataException, like every
                // other failure in this reader.
                m_SendMessage(MessageIDList.cFLX_KME_MESSAGE_LOAD_FILE_NOT_FOUND, MessagePriority.Normal, this, null);
                throw new InvalidDataException();
            }

            // Loading the input file as an XmlDocument in Fibex
            try
            {
                // With no resolver, loading does not fetch external resources such as external
                // DTDs or entities that the file refers to.
                FibexDoc.XmlResolver = null;
                FibexDoc.Load(inputFileName);
            }
            catch (XmlException)
            {
                {
                    // Only malformed XML is turned into a message plus InvalidDataException; other
                    // load errors, such as IOException, pass through unchanged.
                    m_SendMessage(MessageIDList.cFLX_KME_MESSAGE_LOAD_XML_EXCEPTION, MessagePriority.Normal, this, null);
                    throw new InvalidDataException();
                }
            }


            // Setup namespace handling
            m_XmlNamespaceManager = new XmlNamespaceManager(FibexDoc.NameTable);
            // All XPath queries in the importer use these prefixes. If the file uses other
            // namespace URIs, the selections come back empty, and ExploreECUs then fails on the
            // missing controllers.
            m_XmlNamespaceManager.AddNamespace("fx", "http://www.asam.net/xml/fbx");
            m_XmlNamespaceManager.AddNamespace("flexray", "http://www.asam.net/xml/fbx/flexray");
            m_XmlNamespaceManager.AddNamespace("ho", "http://www.asam.net/xml");
            m_XmlNamespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            // Delete all comments
            XmlNodeList CommentsNodeList = FibexDoc.SelectNodes("//comment()", m_XmlNamespaceManager);
            foreach (XmlNode CommentNode in CommentsNodeList)
            {
                CommentNode.ParentNode.RemoveChild(CommentNode);
            }

            //Read all nodes
            m_XmlRoot = FibexDoc.DocumentElement;
            {
                // When the model already has a root entity, the first one is reused, so the import
                // writes into it; a new root is generated only when none exists.
                Root = kMatrixEntities.Root.TopNodes.Any() ? kMatrixEntities.Root.TopNodes.First() : kMatrixEntities.Root.Generate();

                // Note file information
                kMatrixEntities.Root.Data.ECUNetworkFileName.SetValue(Root, inputFileName);
                kMatrixEntities.Root.Data.ECUNetworkFileFormat.SetValue(Root, "FIBEX");
                // The version comes from the VERSION attribute of the document's last top-level
                // node; if that attribute is missing, Attributes returns null and the call throws
                // NullReferenceException.
                kMatrixEntities.Root.Data.ECUNetworkFileVersion.SetValue(Root, FibexDoc.LastChild.Attributes["VERSION"].Value.Trim());
                kMatrixEntities.Root.Data.ECUNetworkFileTime.SetValue(Root, File.GetLastWriteTime(inputFileName));
                // Marked as not PDU based, which matches the refusal of acceptPDUFormatsOnly
                // above.
                kMatrixEntities.Root.Data.ECUNetworkFileIsPDUBased.SetValue(Root, false);

                // Check for valid input file
                CheckInputFile(inputFileName);

                // Read all XmlNodes and stores it its corresponding Id in a dictionary
                GetXmlNodes();

                // Explores the the project informations
                ExploreProject();

                // Explore Bus
                ExploreBus();

                // Explore ECUs
                ExploreECUs();

                // Postprocess after input file read
                PostChecking();

                // Calculate the properties that cannot be read from the xml file
                CalculateMissingParameter();

                // All XML parsing and the derived-parameter calculation finish before the
                // entity-based steps run; they then proceed in a fixed order: AST optimization,
                // LPDU creation, cycle counting, LPDU checks and configuration of in-cycle
                // repeated signals.
                ASTOptimizer.OptimizeASTs(m_SendMessage, false, kMatrixEntities);

                // LPDUs are built from the entities as they stand after the AST optimization.
                LPDUsCreator.CreateLPDUs(kMatrixEntities);

                CalculateNumberOfCycles();

                // These checks run only after LPDUs exist and the cycle count has been calculated.
                PostLPDUChecking();
                
                PostChecker.ConfigureInCycleRepeatedSignals(kMatrixEntities);
            }

        }

        /// <summary>
        /// Compares two signals and it's signal-instance overlaping
        /// </summary>
        /// <param name="signal1">Sreferance of signal 1</param>
        /// <param name="signal2">reference of signal 2</param>
        /// <returns>True if the signals are overlaping, else False</returns>
        private bool CompareSignalsOverlaping(IObjectBase signal1, IObjectBase signal2)
        {
            // Entity accessors used to tell signal instances from subframes and to reach the
            // coding of a signal.
            IKMatrixSignalInstance signalInstance = kMatrixEntities.SignalInstance;
            IKMatrixFrameMultiplexer subFrame = kMatrixEntities.FrameMultiplexer;
            IKMatrixSignal signal = kMatrixEntities.Signal;
            IKMatrixCoding coding = kMatrixEntities.Coding;

            UInt32 signalBitPosition1;
            UInt32 signalLength1 = 0;

            UInt32 signalBitPosition2;
            UInt32 signalLength2 = 0;

            // The bit position is read through the signal-instance accessor even when the entity
            // is a subframe.
            signalBitPosition1 = Convert.ToUInt32(signalInstance.Data.BitPosition.GetValue(signal1), formatProvider);
            // A signal instance takes its length from the coded bit length of the first coding of
            // its first signal, and a subframe uses its Length field. Any other entity keeps
            // length 0, which can only overlap when the other entity starts strictly inside it.
            if (signalInstance.CanHandleEntity(signal1))
            {
                IObjectBase signal1_signal = signalInstance.Relations.IsChildOfKMatrixSignal.Children(signal1).First();
                IObjectBase signal_coding = signal.Relations.IsParentOfKMatrixCoding.Children(signal1_signal).First();
                // First() throws InvalidOperationException when the instance has no signal or the
                // signal has no coding.
                signalLength1 = Convert.ToUInt32(coding.Data.CodedBitLength.GetValue(signal_coding), formatProvider);
            }
            else if (subFrame.CanHandleEntity(signal1))
            {
                signalLength1 = Convert.ToUInt32(subFrame.Data.Length.GetValue(signal1), formatProvider);
            }

            signalBitPosition2 = Convert.ToUInt32(signalInstance.Data.BitPosition.GetValue(signal2), formatProvider);
            if (signalInstance.CanHandleEntity(signal2))
            {
                IObjectBase signal2_signal = signalInstance.Relations.IsChildOfKMatrixSignal.Children(signal2).First();
                IObjectBase signal_coding = signal.Relations.IsParentOfKMatrixCoding.Children(signal2_signal).First();
                signalLength2 = Convert.ToUInt32(coding.Data.CodedBitLength.GetValue(signal_coding), formatProvider);
            }
            else if (subFrame.CanHandleEntity(signal2))
            {
                signalLength2 = Convert.ToUInt32(subFrame.Data.Length.GetValue(signal2), formatProvider);
            }

            bool overlap = false;

            // The ranges are treated as half-open: the entity that starts first overlaps when its
            // end lies beyond the later start. With equal positions, the else branch applies, so
            // they overlap whenever signalLength1 is above 0.
            if (signalBitPosition1 > signalBitPosition2)
            {
                // Example: entity 2 at bit 8 with length 8 covers bits 8 to 15; entity 1 at bit 16
                // gives 8+8=16, which is not greater than 16, so there is no overlap, while entity
                // 1 at bit 15 overlaps.
                overlap = signalBitPosition2 + signalLength2 > signalBitPosition1;
            }
            else
            {
                overlap = signalBitPosition1 + signalLength1 > signalBitPosition2;
            }

            return overlap;
        }

        /// <summary>
        /// Deletes the given frame from the KMatrex-entity memebers. Note that only the frame-information
        /// is removed
        /// </summary>
        /// <param name="Frame">The frame entity</param>
        private void RemoveFrame(IObjectBase Frame)
        {
            // Only the frame entity is deleted; its signal instances and other related entities
            // are left for the caller to handle.
            this.kMatrixEntities.Frame.Delete(Frame);
        }

        /// <summary>
        /// Deletes the given signal instance from the KMatrex-entity memebers. Note that only the signal-instance-information
        /// is removed
        /// </summary>
        /// <param name="signalInstance">Sreference of the signal instance</param>
        private void RemoveSignalInstance(IObjectBase signalInstance)
        {
            this.kMatrixEntities.SignalInstance.Delete(signalInstance);
        }

        /// <summary>
        /// Deletes the given signal from the KMatrix-entity memebers. Note that only the signal-information
        /// is removed
        /// </summary>
        /// <param name="ECUSignal">Reference of the Signal</param>
        private void RemoveSignal(IObjectBase ECUSignal)
        {
            IKMatrixSignal signal = this.kMatrixEntities.Signal;
            IKMatrixCoding coding = this.kMatrixEntities.Coding;
            
            // The first coding of the signal is used; a signal without a coding makes First()
            // throw InvalidOperationException before anything is deleted.
            IObjectBase sigCoding = signal.Relations.IsParentOfKMatrixCoding.Children(ECUSignal).First();

            // The message depends on the coded bit length: up to 64 bits sends message 853, and
            // anything longer sends 852. For example, 32 selects 853 and 72 selects 852.
            if (Convert.ToInt32(coding.Data.CodedBitLength.GetValue(sigCoding).Value) <= 64)
            {
                m_SendMessage(MessageIDList.cFLX_KME_MESSAGE_853_INVALID_NAME_FOR_CANFD, MessagePriority.High, this, IdAcc.GetValue(sigCoding), ShortNameAcc.GetValue(ECUSignal));
            }
            else
            {
                m_SendMessage(MessageIDList.cFLX_KME_MESSAGE_852_CANFD_MIN_MAX_SIGNAL_LENGTH_OUTOFRANGE, MessagePriority.High, this, IdAcc.GetValue(sigCoding), ShortNameAcc.GetValue(ECUSignal));
            }

            // The ToList snapshot lets the instances be deleted without changing the relation
            // while it is being enumerated.
            foreach (IObjectBase tempSignalInst in signal.Relations.IsParentOfKMatrixSignalInstance.Children(ECUSignal).ToList())
            {
                RemoveSignalInstance(tempSignalInst);
            }

            // The signal itself is deleted only after all of its instances are gone.
            this.kMatrixEntities.Signal.Delete(ECUSignal);

            // A coding can be shared by several signals, so it is deleted only when no signal
            // refers to it any more after this deletion.
            if (coding.Relations.IsChildOfKMatrixSignal.Children(sigCoding).Count() == 0)
            { 
                this.kMatrixEntities.Coding.Delete(sigCoding);
            }
        }
        #endregion
    }
}
