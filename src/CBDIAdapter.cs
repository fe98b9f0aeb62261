/*
 * Reads a bus description file with the CBDI bus data importer, checks it, and turns it into
 * K-Matrix entities for the message manager. ReadECUNetwork creates an importer on an empty model,
 * enables and tunes its checker, and subscribes busDataImporter_ImportMessage before importing.
 * That handler forwards unfiltered importer messages and sets m_CBDIImportFailed on fatal ones,
 * and ReadECUNetwork tests that flag right after the checks run. Once the model passes,
 * ReadECUNetwork transfers the data, runs post checks, and finally has PostLPDUChecking look for
 * slot and controller conflicts among static LPDUs. Every failure path ends in an
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Common.BusData.Checker.Implementation;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.Common.BusData.Importer;
using torneTec.Common.BusData.Importer.Helper;
using torneTec.Common.BusData.Importer.Implementation;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Common.BusData.Model.Interfaces.AdaptiveAutosar;
using torneTec.Common.BusData.Model.Interfaces.BusData;
using torneTec.Common.BusData.Model.Interfaces.FlexRay;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using EMessageSeverity = torneTec.Common.BusData.Model.Interfaces.EMessageSeverity;
using IModel = torneTec.Common.BusData.Model.Interfaces.IModel;

namespace torneTec.FlexRayMM.KMatrixImporter; 

/// <summary>
///     Adapts the CBDI Importer to the Message Manager Interface
/// </summary>
internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
{
    protected const double EPSILON = 0.000001;

    private uint m_DerivedCodingDataTypesCount;
    /// <summary>
    /// Reset at the start of each ReadECUNetwork and set by busDataImporter_ImportMessage when an
    /// unfiltered fatal message arrives, so a fatal report during import or checking aborts the
    /// read.
    /// </summary>
    private bool m_CBDIImportFailed;

    /// <summary>
    ///     Needed by post checking, as long as this adapter is used by the KMatrix File Importer
    /// </summary>
    private bool fibex_context;

    /// <summary>
    /// Set to the en-US culture in both constructors and cast back to CultureInfo each time an
    /// importer message is forwarded.
    /// </summary>
    private readonly IFormatProvider m_formatProvider;
    /// <summary>
    /// Assigned only after import and checking have succeeded, so the steps that follow work on a
    /// model that passed the Abort checks.
    /// </summary>
    private IModelAccess m_sourceDataModel;
    /// <summary>
    /// Replaced with a new empty map on each successful read, just before TransferBusData runs.
    /// </summary>
    private IDictionary<IBusEntity, IObjectBase> m_CorrespondingNewElement;

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="messageHandler">Message manager object</param>
    public CBDIAdapter(IMessageManagerMessageSaver messageHandler) :
        base(messageHandler)
    {
        m_formatProvider = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    }

    public CBDIAdapter(SendMessage sendMessage) :
        base(sendMessage)
    {
        m_formatProvider = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    }

    /// <summary>
    ///     Configures all check of the checker
    /// </summary>
    private void ConfigureCBDIChecks(IChecker busDataChecker)
    {
        // Every check starts out as Inform. The calls below then turn four checks off and raise
        // thirteen to Abort, so this broad call has to come first.
        busDataChecker.EnableAllChecks(ECheckFailureBehavior.Inform);

        // the following checks have to be disabled (May be enabled in a later version)
        busDataChecker.DisableCheck(ECheck.BusDataCheck0041);
        busDataChecker.DisableCheck(ECheck.BusDataCheck0038);
        busDataChecker.DisableCheck(ECheck.BusDataCheck0051);
        busDataChecker.DisableCheck(ECheck.BusDataCheck0022);

        // these checks should not be disabled:      
        busDataChecker.EnableCheck(ECheck.BusDataCheck0052, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0006, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0009, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0028, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0008, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0032, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0037, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0030, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0025, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0017, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0018, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0053, ECheckFailureBehavior.Abort);
        busDataChecker.EnableCheck(ECheck.BusDataCheck0011, ECheckFailureBehavior.Abort);
    }

    /// <summary>
    ///     Deserializes the ECUNetwork File and makes user setting as far as possible
    /// </summary>
    /// <param name="inputFileName">
    ///     Universal path of .Net
    /// </param>
    /// <param name="acceptPDUFormatsOnly">Accept only PDU Formats</param>
    /// <param name="kMatrixData"> Gets the K-Matrix Data</param>
    public override void ReadECUNetwork(string inputFileName, bool acceptPDUFormatsOnly,
        IKMatrixData kMatrixData)
    {
        // Clears what a previous read left behind, so a failure flag set by an earlier file cannot
        // abort this one.
        m_StringBld.Clear();
        m_CBDIImportFailed = false;

        base.ReadECUNetwork(inputFileName, acceptPDUFormatsOnly, kMatrixData);

        // A missing file is reported with high priority and then aborts the read, like every other
        // failure in this method.
        if (!File.Exists(inputFileName))
        {
            m_SendMessage(MessageIDList.LoadKMFibFile_FileNotFound, MessagePriority.High, this);
            throw new InvalidDataException();
        }

        // Each read gets a new empty model and a new importer, so the event subscription below
        // belongs to this read only.
        IModel mdl = BusDataImporterFactory.CreateEmptyDataModel();
        IBusDataImporter busDataImporter = CreateBusDataImporter(mdl);

        // The checker has to be enabled before ConfigureCBDIChecks and EnableImporterChecks can
        // set its individual checks.
        var checker = busDataImporter.Configuration.EnableChecker();

        busDataImporter.Configuration.IsValidationEnabled = KMatrixFileValidationEnable;

        ConfigureCBDIChecks(checker);

        // Subscribed before the import so that messages raised during ImportBusInformation and
        // ExecuteChecks both reach the handler.
        busDataImporter.ImportMessage += busDataImporter_ImportMessage;

        IBusDataFileInformation fileInfo = BusDataImporterHelper.GetFileInfo(inputFileName);


        // The detected file format decides which extra checks are turned on, so fileInfo must be
        // obtained first.
        EnableImporterChecks(checker, fileInfo);

        // Records a FIBEX source, so the AST optimizer runs after the data transfer.
        if (fileInfo.FileFormat == EBusFileFormat.FIBEX)
        {
            fibex_context = true;
        }

        try
        {
            busDataImporter.ImportBusInformation(inputFileName);
        }
        catch (ImportFailedException ex)
        {
            // Importer message 305 becomes the message manager's own no-valid-file message. Other
            // import failures are forwarded at High priority, but only if a message handler
            // exists.
            if (ex.MessageData.MessageId == 305)
            {
                m_SendMessage(MessageIDList.LoadKMFibFile_NoCBDIImporter_NoValidFile, MessagePriority.High, this);
            }
            else if (m_MessageHandler != null)
            {
                m_MessageHandler.SendMessage(ex.MessageData.MessageId,
                    ConvertMessageSeverity(EMessageSeverity.Fatal), ex.MessageData.MainModuleNumber,
                    ex.MessageData.SubModuleNumber, (System.Globalization.CultureInfo)m_formatProvider,
                    ex.MessageData.MessageParameters);
            }

            throw new InvalidDataException();
        }
        catch (Exception)
        {
            // Any other exception from the import is turned into a plain InvalidDataException.
            throw new InvalidDataException();
        }

        // Checks report through busDataImporter_ImportMessage, which may set m_CBDIImportFailed,
        // so the flag is only meaningful after this call.
        checker.ExecuteChecks();
        if (m_CBDIImportFailed)
        {
            throw new InvalidDataException();
        }


        // Stored only once the import and checks have passed.
        m_sourceDataModel = mdl;
        m_CorrespondingNewElement = new Dictionary<IBusEntity, IObjectBase>();
        
        // Order matters: the data is transferred into kMatrixEntities first, then missing
        // parameters are derived, then for FIBEX files the ASTs are optimized, and only then do
        // the post checks, the cycle count and the LPDU checks run.
        TransferBusData(fileInfo);
        
        CalculateMissingParameter();
        
        if (fibex_context)
        {
            ASTOptimizer.OptimizeBusDataImporterASTs(m_SendMessage, kMatrixEntities);
        }

        PostChecking();


        CalculateNumberOfCycles();
        PostLPDUChecking();
        PostChecker.ConfigureInCycleRepeatedSignals(kMatrixEntities);
    }

    /// <summary>
    /// Walks every top-level LPDU. It reports, at Low priority, slots whose out ports share a
    /// channel and static slots claimed by different controllers, except for startup and
    /// startup-sync frames. It aborts when a static LPDU carries a startup-sync frame that is
    /// marked as sync or startup.
    /// </summary>
    private void PostLPDUChecking()
    {
        var clusterKM = kMatrixEntities.Cluster;
        var lpduKM = kMatrixEntities.LPDU;
        var rootKM = kMatrixEntities.Root;
        var apKM = kMatrixEntities.AbstractPort;
        var frameKM = kMatrixEntities.Frame;
        // Takes the first cluster under the first root node; First throws if either is missing.
        var ClusterObj = rootKM.Relations.IsParentOfKMatrixCluster.Children(rootKM.TopNodes.First()).First();
        Convert.ToUInt32(clusterKM.Data.GPayloadLengthStatic.GetValue(ClusterObj));
        // Kept from the cluster's static slot count.
        var staticslotcount = clusterKM.Data.GNumberOfStaticSlots.GetValue(ClusterObj).Value;
        // Maps each slot ID to the controller of the first static, single-out-port LPDU seen in
        // that slot.
        IDictionary<uint, IObjectBase> slotStaticController = new Dictionary<uint, IObjectBase>();
        foreach (var firstLPdu in lpduKM.TopNodes)
        {

            Convert.ToUInt32(lpduKM.Data.PayloadLength.GetValue(firstLPdu));
            var slotID = Convert.ToUInt32(lpduKM.Data.SlotId.GetValue(firstLPdu));
            var baseCycle = Convert.ToUInt32(lpduKM.Data.BaseCycle.GetValue(firstLPdu));
            var cycleRepeat = Convert.ToUInt32(lpduKM.Data.CycleRepetition.GetValue(firstLPdu));
            var otPortList = lpduKM.Relations.IsChildOfKMatrixOutPort.Children(firstLPdu).ToList();
            // With several out ports only the first two are compared. For example, ports on
            // channels X and X give result true and a report, while X and Y with exactly two ports
            // give no report.
            if (otPortList.Count() > 1) //more than one outports
            {
                IObjectBase refchannel = null;
                var result = true;
                if (apKM.Relations.IsChildOfKMatrixChannel.Children(otPortList[0]).Count() > 0)
                {
                    refchannel = apKM.Relations.IsChildOfKMatrixChannel.Children(otPortList[0]).First();
                }

                if (apKM.Relations.IsChildOfKMatrixChannel.Children(otPortList[1]).Count() > 0)
                {
                    var secondChannel = apKM.Relations.IsChildOfKMatrixChannel.Children(otPortList[1]).First();
                    if (refchannel != null)
                    {
                        result = refchannel.Equals(secondChannel);
                    }
                }

                // Reports when the first two out ports reach the same channel, or when there are
                // more than two out ports. If either of the first two ports has no channel, result
                // stays true and the frame is still examined.
                if (result || lpduKM.Relations.IsChildOfKMatrixOutPort.Children(firstLPdu).Count() > 2)
                {
                    // Only the first frame under the LPDU decides whether to report. Startup and
                    // startup-sync frames are accepted even when the slot is shared.
                    if (lpduKM.Relations.IsParentOfKMatrixFrame.Children(firstLPdu).Count() > 0)
                    {
                        var frameobj =
                            lpduKM.Relations.IsParentOfKMatrixFrame.Children(firstLPdu).First();
                        var frame = frameKM.Data.FrameContentType.GetValue(frameobj);
                        switch (frame.Value)
                        {
                            case EFrameContentType.STARTUP:
                            case EFrameContentType.STARTUPSYNCFRAME:
                                break;

                            default:
                                m_SendMessage(MessageIDList.FibexLoader_LDNamuell_InvalidNrCycle,
                                    MessagePriority.Low, this, " in slot ID: " + slotID
                                                                + "; BC: " + baseCycle + "; CR: " + cycleRepeat);
                                break;
                        }
                    }
                }
            }

            // Dynamic LPDUs skip both the slot ownership check and the startup-sync check below.
            var cbDynamicEnable = (bool)lpduKM.Data.IsDynamicFlexRayFrame.GetValue(firstLPdu);
            if (cbDynamicEnable == false)
            {
                var otPortList2 = lpduKM.Relations.IsChildOfKMatrixOutPort.Children(firstLPdu);
                // Only LPDUs with exactly one out port take part in the slot ownership check;
                // First throws if that port has no controller.
                if (otPortList2.Count() == 1)
                {
                    var ctlr = apKM.Relations.IsChildOfKMatrixCommunicationController.Children(otPortList2.First())
                        .First();
                    // Example: slot 5 is first seen from controller C1, so C1 is stored. A later
                    // static LPDU in slot 5 from C2 is reported unless its frame is a startup
                    // type, and another one from C1 passes silently.
                    if (slotStaticController.ContainsKey(slotID))
                    {
                        if (slotStaticController[slotID].Equals(ctlr) == false)
                        {
                            // First throws here if the LPDU has no frame.
                            var framObj = lpduKM.Relations.IsParentOfKMatrixFrame.Children(firstLPdu).First();
                            var frametyp = frameKM.Data.FrameContentType.GetValue(framObj);
                            switch (frametyp.Value)
                            {
                                case EFrameContentType.STARTUP:
                                case EFrameContentType.STARTUPSYNCFRAME:
                                    break;

                                default:
                                    m_SendMessage(MessageIDList.FibexLoader_LDNamuell_InvalidNrCycle,
                                        MessagePriority.Low, this, "slot ID: " + slotID);
                                    break;
                            }
                        }
                    }

                    else
                    {
                        slotStaticController.Add(slotID, ctlr);
                    }
                }

                // Holds controllers, not channels, for the frames of this one LPDU. chk stays true
                // until the first frame with a single out port has been handled.
                IList<IObjectBase> channelList = new List<IObjectBase>();
                var chk = true;
                // Example: frames F1 from C1, F2 from C2 and F3 from C1. F1 is recorded with no
                // report, F2 reports unless it is a startup type, and F3 passes because C1 is
                // already listed.
                foreach (var nextLPDUIter in lpduKM.Relations.IsParentOfKMatrixFrame.Children(firstLPdu))
                {
                    var outport = frameKM.Relations.IsChildOfKMatrixOutPort.Children(nextLPDUIter);
                    if (outport.Count() == 1)
                    {
                        var ctlr = apKM.Relations.IsChildOfKMatrixCommunicationController.Children(outport.First())
                            .First();
                        var frameType = frameKM.Data.FrameContentType.GetValue(nextLPDUIter);
                        if (channelList.Contains(ctlr) == false)
                        {
                            if (chk == false)
                            {
                                switch (frameType.Value)
                                {
                                    case EFrameContentType.STARTUP:
                                    case EFrameContentType.STARTUPSYNCFRAME:
                                        break;

                                    default:
                                        m_SendMessage(MessageIDList.FibexLoader_LDNamuell_InvalidNrCycle,
                                            MessagePriority.Low, this, "slot ID: " + slotID
                                                                       + "; BC: " + baseCycle + "; CR: " + cycleRepeat);
                                        break;
                                }
                            }
                        }

                        if (channelList.Contains(ctlr) == false)
                        {
                            channelList.Add(ctlr);
                        }

                        if (chk == true)
                        {
                            chk = false;
                        }
                    }

                    // A startup-sync frame whose sync and startup flags are both false is skipped.
                    // If either flag is set, the frame is reported by short name and the whole
                    // read aborts.
                    if (frameKM.Data.FrameContentType.GetValue(nextLPDUIter).Value
                        == EFrameContentType.STARTUPSYNCFRAME)
                    {
                        var issync = frameKM.Data.IsSyncFrame.GetValue(nextLPDUIter);
                        if (issync.Value == false)
                        {
                            var isupfram = frameKM.Data.IsStartUpFrame.GetValue(nextLPDUIter);
                            if (isupfram.Value == false)
                            {
                                continue;
                            }
                        }

                        m_SendMessage(MessageIDList.FibexLoader_SetStartUpSync2InvalidSlot,
                            MessagePriority.High, this, ShortNameAcc.GetValue(nextLPDUIter));
                        throw new InvalidDataException();
                    }
                }
            }
        }
    }


    /// <summary>
    ///     Checks if a CB importer message is to be filtered out
    /// </summary>
    /// <param name="messageId"> The CBDI Message Id</param>
    /// <param name="failedCheck"> The failed Check of the checker</param>
    /// <returns>True if the message is to be filtered out</returns>
    private bool FilterOutTheCBDIMessage(int messageId, ECheck failedCheck)
    {
        // Messages 101 and 102 are always dropped. Check 0022 is also disabled in
        // ConfigureCBDIChecks, and this filter drops any message still attributed to it.
        var result = false;

        switch (messageId)
        {
            case 101:
            case 102:
                result = true;
                break;
        }

        if (result == false)
        {
            switch (failedCheck)
            {
                case ECheck.BusDataCheck0022:
                    result = true;
                    break;
                default:
                    break;
            }
        }

        return result;
    }


    // ReSharper disable once InconsistentNaming
    private void busDataImporter_ImportMessage(object sender,
        MessageEventArguments messageEventArguments)
    {
        // Copies the event fields up front so the filter, the failure flag and the forwarding all
        // use the same values.
        var messageId = messageEventArguments.MessageId;
        var mainModuleNumber = messageEventArguments.MainModuleNumber;
        var subModuleNumber = messageEventArguments.SubModuleNumber;
        var messageServerity = messageEventArguments.MessageSeverity;
        var messageParameters = messageEventArguments.MessageParameters;

        // Plain importer messages keep BusDataCheck0000, which the check filter never matches;
        // only check failures carry a real check ID.
        var failedCheck = ECheck.BusDataCheck0000;
        if (messageEventArguments is CheckFailureEventArguments)
        {
            var fev = (CheckFailureEventArguments)messageEventArguments;
            failedCheck = fev.FailedCheck;
        }

        // A filtered message is neither forwarded nor allowed to mark the import as failed, even
        // when it is fatal.
        if (FilterOutTheCBDIMessage(messageId, failedCheck) == false)
        {
            if (messageServerity == EMessageSeverity.Fatal)
            {
                // The failure is not raised here but later in ReadECUNetwork, so every message
                // from the run is still forwarded first.
                m_CBDIImportFailed = true;
            }

            if (m_MessageHandler != null)
            {
                m_MessageHandler.SendMessage(messageId,
                    ConvertMessageSeverity(messageServerity), mainModuleNumber,
                    subModuleNumber, (System.Globalization.CultureInfo)m_formatProvider, messageParameters);
            }
        }
    }


    /// <summary>
    ///     Converts Cbdi Message Severity to a Message Manager MessagePriority
    /// </summary>
    /// <param name="messageSeverity">Cbdi Message Severity</param>
    /// <returns>MessagePriority</returns>
    private MessagePriority
        ConvertMessageSeverity(
            EMessageSeverity messageSeverity)
    {
        // Fatal becomes High, Error becomes Low and Warning becomes Medium. Any other severity
        // falls through to Info.
        switch (messageSeverity)
        {
            case EMessageSeverity.Fatal:
                return MessagePriority.High;

            case EMessageSeverity.Error:
                return MessagePriority.Low;

            case EMessageSeverity.Warning:
                return MessagePriority.Medium;

            default:
                return MessagePriority.Info;
        }
    }

    /// <summary>
    ///     Over-ridden method to check whether the necessary conditions to be
    ///     fulfilled for the input file.
    /// </summary>
    /// <param name="inputFileName">Input ECU File along with Path</param>
    protected override void CheckInputFile(string inputFileName)
    {
    }
}
