/*
 * Turns FIBEX 3.0 XML nodes for signals, ECU ports, communication controllers and ECUs into
 * elements of the shared network model m_ECUNetworkData. Each Get method looks an element up by
 * the node's ID attribute. It creates and fills the element only the first time that ID is seen,
 * and it links the element to its parent (coding, channel, cluster), so repeated references reuse
 * one element. ID-REF links are resolved through dictionaries of XML nodes (codings, frame
 * triggerings, PDU triggerings, signal instances), and these must already be filled when these
 * methods run. Problems are reported through m_SendMessage: recoverable ones as warnings,
 * unresolved references and channel mismatches as fatal errors followed by InvalidDataException.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces.KMatrix;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;


namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Class for FIBEX importer. 
    /// </summary>
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        #region private methods for signal 
        /// <summary>
        /// Fills the parameters of a signal element from its XML node: common details, FibexId,
        /// coded default value, signal type and calculation method with its attributes, and the
        /// sending behavior for each system state. GetSignal calls it only when it has just created
        /// the element, so the signal's parameters are written once per ID.
        /// </summary>
        private void ExploreXmlSignal(XmlNode XmlSignal, IElementSuperUser Signal)
        {

            // extract the xml signal common element detail 
            ExploreXmlCommonElementDetails(XmlSignal.FirstChild, Signal);

            // FibexElementId 
            XmlAttribute idAttribute = XmlSignal.Attributes["ID"];
            // The warnings further down read FibexId back to name the signal, so it must be set
            // before any of them can be sent.
            Signal.GetParameter("FibexId").Value = idAttribute.Value.Trim();

            // CodedDefaultValue         

            XmlNode XmlDefaultValueInfo = XmlSignal.SelectSingleNode("./fx:DEFAULT-VALUE", m_XmlNamespaceManager);
            if (XmlDefaultValueInfo != null)
            {
                // Only present DEFAULT-VALUE nodes are parsed; without one, CodedDefaultValue
                // keeps whatever value the element was created with.
                string textDefaultValue = XmlDefaultValueInfo.InnerText.Trim();
                try
                {
                    // The number is parsed with m_formatProvider. If the text is not a number, for
                    // example "abc", the bare catch swallows the exception, warning kMessage895 is
                    // sent, and CodedDefaultValue is left unchanged.
                    double doubleDefaultvalue = Convert.ToDouble(textDefaultValue, m_formatProvider);
                    Signal.GetParameter("CodedDefaultValue").Value = doubleDefaultvalue;
                }
                catch
                {
                    // if string can not be converted
                    m_SendMessage(MessageIDList.kMessage895, MessagePriority.kWarning, this, Signal.GetParameter("FibexId").Value.ToString());
                } // end of try catch
            }

            // SignalType - ALIVE COUNTER , CHECKSUM, OTHER
            XmlNode XmlSignalDetailInfo = XmlSignal.SelectSingleNode("./fx:SIGNAL-TYPE", m_XmlNamespaceManager);
            // Children of SIGNAL-TYPE are handled by local name: TYPE, METHOD and ATTRIBUTES. Any
            // other child is ignored.
            if (XmlSignalDetailInfo != null)
            {
                foreach (XmlNode XmlSignalDetail in XmlSignalDetailInfo.ChildNodes)
                {
                    switch (XmlSignalDetail.LocalName)
                    {
                        case "TYPE":

                            // The type text is upper-cased before matching, so "alive-counter" and
                            // "ALIVE-COUNTER" give the same result. Text matching none of the five
                            // cases leaves SignalType as it was.
                            switch (XmlSignalDetail.InnerText.Trim().ToUpper())
                            {
                                case "ALIVE-COUNTER":
                                    Signal.GetParameter("SignalType").Value = ESignalType.eAliveCounter;
                                    break;

                                case "CHECKSUM":
                                    Signal.GetParameter("SignalType").Value = ESignalType.eChecksum;
                                    break;

                                case "OTHER":
                                    Signal.GetParameter("SignalType").Value = ESignalType.eOther;
                                    break;

                                case "REQUEST":
                                    Signal.GetParameter("SignalType").Value = ESignalType.eRequest;
                                    break;

                                case "RESPONSE-ERROR":
                                    Signal.GetParameter("SignalType").Value = ESignalType.eResponseError;
                                    break;
                            }

                            break;

                        case "METHOD":
                            // signal calculation method placed in the FIBEX file
                            Signal.GetParameter("SignalCalculationMethod").Value = XmlSignalDetail.InnerText.Trim();
                            break;

                        // The attribute dictionary is read from the parameter's current value and
                        // filled in place, so the parameter must already hold an
                        // IDictionary<string, string>.
                        case "ATTRIBUTES":
                            // signal calculation method attributes placed in the FIBEX file
                            IDictionary<string, string> signalCalculationMethodAttributes =
                                (IDictionary<string, string>)Signal.GetParameter("SignalCalculationMethodAttributes").Value;

                            foreach (XmlNode XmlSignalDetailChild in XmlSignalDetail.ChildNodes)
                            {
                                // A child without a name attribute is skipped with warning
                                // kMessage1308. For duplicate names the first value wins: two
                                // children named "x" with texts "a" then "b" leave "x" mapped to
                                // "a" and send kMessage1307.
                                if (XmlSignalDetailChild.Attributes["name"] != null)
                                {
                                    string key = XmlSignalDetailChild.Attributes["name"].Value.Trim();
                                    string value = XmlSignalDetailChild.InnerText.Trim();

                                    if (!signalCalculationMethodAttributes.ContainsKey(key))
                                    {
                                        signalCalculationMethodAttributes.Add(key, value);
                                    }
                                    else
                                    {
                                        m_SendMessage(MessageIDList.kMessage1307, MessagePriority.kWarning, this,
                                            key, Signal.GetParameter("FibexId").Value.ToString());
                                    }

                                }
                                else
                                {
                                    m_SendMessage(MessageIDList.kMessage1308, MessagePriority.kWarning, this,
                                        Signal.GetParameter("FibexId").Value.ToString());
                                }
                            }
                            break;
                    }
                }
            }

            // ECUSendBehavior
            {
                // Same in-place pattern as the attribute dictionary: the parameter must already
                // hold this dictionary, keyed by system state.
                IDictionary<ESystemState, EECUSendingBehavior>
                    ECUSendingBehavior =
                    (IDictionary<ESystemState, EECUSendingBehavior>)Signal.GetParameter("ECUSendingBehavior").Value;
                XmlNode ECUSendingBehaviorContainer = XmlSignal.SelectSingleNode("./fx:ECU-SENDING-BEHAVIORS", m_XmlNamespaceManager);

                if (ECUSendingBehaviorContainer != null)
                {
                    // Each child needs a SYSTEM-STATE attribute and a behavior text. A child
                    // without the attribute is skipped with warning kMessage1306.
                    foreach (XmlNode ECUSendingBehaviorInfo in ECUSendingBehaviorContainer)
                    {
                        // For each ECU Sending Behavior Info we need 2 informations, the SystemState and the Behavior
                        if (ECUSendingBehaviorInfo.Attributes["SYSTEM-STATE"] != null)
                        {

                            // Reads the system state
                            object systemStateObject = null;
                            // Both values are held as object so that null can stand for "not
                            // recognized", which the enum types themselves cannot express.
                            object behaviorObject = null;
                            string textSystemState = ECUSendingBehaviorInfo.Attributes["SYSTEM-STATE"].Value.Trim();

                            // The system state is matched exactly and is case-sensitive after
                            // trimming, unlike the upper-cased signal TYPE match above.
                            switch (textSystemState)
                            {
                                case "CLAMP_15_ON":
                                    systemStateObject = ESystemState.eClampOn;
                                    break;

                                case "CLAMP_15_OFF":
                                    systemStateObject = ESystemState.eClampOff;
                                    break;

                                case "CLAMP_30_ON":
                                    systemStateObject = ESystemState.eClamp30On;
                                    break;

                                case "CLAMP_30_OFF":
                                    systemStateObject = ESystemState.eClamp30Off;
                                    break;

                                case "CLAMP_87_ON":
                                    systemStateObject = ESystemState.eClamp87On;
                                    break;

                                case "CLAMP_87_OFF":
                                    systemStateObject = ESystemState.eClamp87Off;
                                    break;

                                case "CLAMP_RADIO_ON":
                                    systemStateObject = ESystemState.eClampRadioOn;
                                    break;

                                case "CLAMP_RADIO_OFF":
                                    systemStateObject = ESystemState.eClampRadioOff;
                                    break;
                            }

                            // Reads the Behavior value
                            switch (ECUSendingBehaviorInfo.InnerText.Trim())
                            {
                                case "DEFAULT":
                                    behaviorObject = EECUSendingBehavior.eDefault;
                                    break;

                                case "ERROR":
                                    behaviorObject = EECUSendingBehavior.eError;
                                    break;

                                case "LAST-VALUE":
                                    behaviorObject = EECUSendingBehavior.eLastValue;
                                    break;

                                case "NOT-AVAILABLE":
                                    behaviorObject = EECUSendingBehavior.eNotAvailable;
                                    break;

                                case "NOT-DEFINED":
                                    behaviorObject = EECUSendingBehavior.eNotdefined;
                                    break;

                                case "NOT-VALID":
                                    behaviorObject = EECUSendingBehavior.eNotValid;
                                    break;

                                case "OTHER":
                                    behaviorObject = EECUSendingBehavior.eOther;
                                    break;

                                case "VALID":
                                    behaviorObject = EECUSendingBehavior.eValid;
                                    break;
                            }

                            // A pair is stored only when both texts were recognized. A repeated
                            // system state keeps its first behavior and sends kMessage1305. An
                            // unrecognized state or behavior throws a plain Exception with no
                            // message sent, and that exception leaves both this method and
                            // GetSignal.
                            if (systemStateObject != null && behaviorObject != null)
                            {
                                if (!ECUSendingBehavior.ContainsKey((ESystemState)systemStateObject))
                                {
                                    ECUSendingBehavior.Add((ESystemState)systemStateObject, (EECUSendingBehavior)behaviorObject);
                                }
                                else
                                {
                                    m_SendMessage(MessageIDList.kMessage1305, MessagePriority.kWarning, this, systemStateObject.ToString(), Signal.GetParameter("FibexId").Value.ToString());
                                }
                            }
                            else
                            {
                                throw new Exception();
                            }
                        }
                        else
                        {
                            m_SendMessage(MessageIDList.kMessage1306, MessagePriority.kWarning, this, Signal.GetParameter("FibexId").Value.ToString());
                        }
                    }
                }
            }
        } // end of private method 

        // get signal 
        private IElementSuperUser GetSignal(XmlNode XmlSignal)
        {
            // Resolves a signal node to its model element. Each call looks up the signal's coding,
            // creates the signal on first sight, and makes sure the signal is connected to that
            // coding.
            IElementSuperUser _Signal;

            // get signal 
            string signalID = XmlSignal.Attributes["ID"].InnerText.Trim();

            // get coding for the signal 
            XmlNode XmlSignalCoding = XmlSignal.SelectSingleNode("./fx:CODING-REF", m_XmlNamespaceManager);
            // The CODING-REF child and its ID-REF attribute are read without a null check. The ID
            // is then resolved in m_CodingDictionary, and an unknown ID sends fatal kMessage824
            // and throws InvalidDataException.
            string signalCodingID = XmlSignalCoding.Attributes["ID-REF"].Value.Trim();

            XmlNode XmlCoding;
            // get dictionary information 
            if (!m_CodingDictionary.TryGetValue(signalCodingID, out XmlCoding))
            {
                m_SendMessage(MessageIDList.kMessage824, MessagePriority.kFatalError, this, null);
                throw new InvalidDataException();
            }

            // The coding is resolved before the existence check, so every call goes through
            // GetCoding, even for a signal that already exists.
            IElementSuperUser _SignalCoding = GetCoding(XmlCoding);
            // check for existing signal, if not create one with EBackBone
            if (!m_ECUNetworkData.ContainsElement(signalID))
            {
                // The signal is created as eGateSignal, and its details are parsed only here. A
                // later node with the same ID returns the existing element and leaves its
                // parameters untouched.
                _Signal = m_ECUNetworkData.CreateElement(signalID, EElementType.eGateSignal);

                // parse xml signal detail info
                ExploreXmlSignal(XmlSignal, _Signal);
            }
            else
            {
                _Signal = m_ECUNetworkData.GetElement(signalID);
            }

            // check whether signal connection exists
            if (!_Signal.GetChildren(EElementType.eCoding).Contains(_SignalCoding))
            {
                m_ECUNetworkData.ConnectElements(_Signal.Id, _SignalCoding.Id);
            }

            return _Signal;
        }  // end of GetSignal

        #endregion

        #region private method for ECU Port
        /// <summary>
        /// Walks the children of an ECU port in document order. FRAME-TRIGGERING-REF sets
        /// XmlFrameTriggering, which the later INCLUDED-PDUS and COMPLETE-FRAME children use, so
        /// the reference must come before them in the XML or they receive null.
        /// </summary>
        private void ExploreECUPort(XmlNode XmlECUPort, IElementSuperUser Port)
        {
            // Declared outside the loop so that the frame triggering found in one child is still
            // available while later sibling children are handled.
            XmlNode XmlFrameTriggering = null;

            if (XmlECUPort != null)
            {
                if (XmlECUPort.Attributes != null) XmlECUPort.Attributes["ID"].Value.Trim();
                foreach (XmlNode subXmlNode in XmlECUPort)
                {
                    switch (subXmlNode.LocalName)
                    {
                        case "FRAME-TRIGGERING-REF":
                            // get frame triggering 
                            string frameTriggeringID = subXmlNode.Attributes["ID-REF"].InnerText.Trim();

                            // extract the frame information 

                            // get dictionary information 
                            if (!m_FrameTriggeringDictionary.TryGetValue(frameTriggeringID, out XmlFrameTriggering))
                            {
                                m_SendMessage(MessageIDList.kMessage824, MessagePriority.kFatalError, this, null);
                                throw new InvalidDataException();
                            }

                            // the frame triggering must belong to the channel of the port
                            string endorsedChannelShortNameFR = (XmlECUPort.SelectSingleNode("../../fx:CHANNEL-REF/@ID-REF",
                                m_XmlNamespaceManager)).Value;
                            string channelShortNameFR = (XmlFrameTriggering.SelectSingleNode("../../@ID",
                                m_XmlNamespaceManager)).Value;

                            if (!endorsedChannelShortNameFR.Equals(channelShortNameFR))
                            {
                                m_SendMessage(MessageIDList.kMessage1315, MessagePriority.kFatalError, this, Port.Id);
                                throw new InvalidDataException();
                            }
                            break;

                        case "INCLUDED-PDUS":
                            // get included pdus 
                            foreach (XmlNode PDUContainer in subXmlNode.ChildNodes)
                            {
                                // for the pdu triggering 
                                XmlNode XmlPDUTriggering = null;

                                // XmlPDUTriggering is reset to null for each PDU container, so
                                // INCLUDED-SIGNALS and COMPLETE-PDU only see a PDU triggering
                                // referenced earlier in the same container.
                                foreach (XmlNode XmlInfo in PDUContainer)
                                {
                                    switch (XmlInfo.LocalName)
                                    {
                                        case "PDU-TRIGGERING-REF":
                                            string sPDUTriggeringID = XmlInfo.Attributes["ID-REF"].InnerText.Trim();
                                            // get dictionary information 
                                            if (!m_PDUTriggeringDictionary.TryGetValue(sPDUTriggeringID, out XmlPDUTriggering))
                                            {
                                                m_SendMessage(MessageIDList.kMessage824, MessagePriority.kFatalError, this, null);
                                                throw new InvalidDataException();
                                            }

                                            // the pdu triggering must belong to the channel of the port
                                            string endorsedChannelShortName = (XmlECUPort.SelectSingleNode("../../fx:CHANNEL-REF/@ID-REF",
                                                m_XmlNamespaceManager)).Value;
                                            // Same channel rule as for the frame triggering: a PDU
                                            // triggering from another channel sends fatal
                                            // kMessage1316 and throws InvalidDataException.
                                            string channelShortName = (XmlPDUTriggering.SelectSingleNode("../../@ID",
                                                m_XmlNamespaceManager)).Value;

                                            if (!endorsedChannelShortName.Equals(channelShortName))
                                            {
                                                m_SendMessage(MessageIDList.kMessage1316, MessagePriority.kFatalError, this, Port.Id);
                                                throw new InvalidDataException();
                                            }
                                            break;

                                        case "INCLUDED-SIGNALS":
                                            foreach (XmlNode _XmlIncludedSignals in XmlInfo.ChildNodes)
                                            {
                                                // Only the first child of each included-signal entry
                                                // is looked at, and it is used only when its local
                                                // name is SIGNAL-INSTANCE-REF.
                                                XmlNode signalInstanceRef = _XmlIncludedSignals.FirstChild;

                                                if (signalInstanceRef.LocalName == "SIGNAL-INSTANCE-REF")
                                                {
                                                    string signalInstanceID = signalInstanceRef.Attributes["ID-REF"].Value.Trim();
                                                    // extract the signal instance 
                                                    XmlNode XmlSignalInstance;

                                                    // check that the signal instance id exists already 
                                                    if (!m_SignalInstanceDictionary.TryGetValue(signalInstanceID, out XmlSignalInstance))
                                                    {
                                                        m_SendMessage(MessageIDList.kMessage824, MessagePriority.kFatalError,
                                                            this, null);
                                                        throw new InvalidDataException();
                                                    }

                                                    // The signal instance is handed on with the frame
                                                    // triggering and PDU triggering found so far and the
                                                    // port's Id. The third argument is passed as null.
                                                    ExploreSignalInstance(XmlFrameTriggering, XmlPDUTriggering, null, XmlSignalInstance, Port.Id);
                                                }
                                            }
                                            break;

                                        case "COMPLETE-PDU":
                                            // Inside the switch, continue moves on to the next
                                            // child of the PDU container. When
                                            // ExploreCompleteXmlPDUTriggering returns false, the
                                            // whole method returns and every remaining child of
                                            // the port is skipped.
                                            if (ExploreCompleteXmlPDUTriggering(XmlFrameTriggering, XmlPDUTriggering, null, Port.Id))
                                            {
                                                continue;
                                            }
                                            return;
                                    }
                                }
                            } // end of foreach loop
                            break;

                        case "COMPLETE-FRAME":
                            // Here continue moves on to the next child of the port itself. A false
                            // result from ExploreCompleteXmlFrameTriggering ends the method the
                            // same way COMPLETE-PDU does.
                            if (ExploreCompleteXmlFrameTriggering(XmlFrameTriggering, Port.Id))
                            {

                                continue;
                            }
                            return;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The body is empty. The DIAGNOSTIC-ADDRESSES node that GetECU finds is accepted, but
        /// nothing is read from it.
        /// </summary>
        private void ExploreDiagnosticAddresses(XmlNode XmlDiagnosticAddresses, IElementSuperUser ECU)
        {
            // diagnostic addresses are currently not supported
        }

        #region private methods for ECU
        /// <summary>
        /// Looks up or creates the communication controller named by the node's ID. A new
        /// controller gets its parameters from the XML and is connected to both the ECU and the
        /// channel. An existing one is only connected to this channel if it is not already, so a
        /// controller on two channels ends up with one ECU edge and one edge per channel.
        /// </summary>
        private IElementSuperUser GetCC(IElementSuperUser Channel, IElementSuperUser ECU, XmlNode XmlCC)
        {
            // get the PREIF stored as an Id 
            string ControllerID = XmlCC.Attributes["ID"].InnerText.Trim();

            IElementSuperUser _CC;

            // search for CC with ControllerId in backbone 
            if (!m_ECUNetworkData.ContainsElement(ControllerID))
            {
                // create a New CC with ControllerID as FibexElementId   under EBackBone
                _CC = m_ECUNetworkData.CreateElement(ControllerID, EElementType.eController);

                _CC.GetParameter("FibexId").Value = ControllerID;
                foreach (XmlNode XmlInfo in XmlCC.ChildNodes)
                {
                    // Children whose trimmed text is empty are skipped entirely, so an empty
                    // parameter element leaves that parameter at the value the controller was
                    // created with.
                    if (XmlInfo.InnerText.Trim().Length != 0)
                    {
                        switch (XmlInfo.LocalName)
                        {
                            case "SHORT-NAME":
                                ExploreXmlCommonElementDetails(XmlInfo.FirstChild, _CC);
                                break;

                            case "KEY-SLOT-USAGE":
                                // The first child of KEY-SLOT-USAGE decides the mode. STARTUP-SYNC
                                // sets both flags true, SYNC sets only the sync flag, and NONE
                                // clears both. NONE leaves pKeySlotId unchanged, and a child such
                                // as STARTUP-SYNC with text "5" stores slot id 5.
                                switch (XmlInfo.FirstChild.LocalName)
                                {
                                    case "STARTUP-SYNC":
                                        _CC.GetParameter("pKeySlotId").Value = Convert.ToUInt32(XmlInfo.FirstChild.InnerText.Trim(), m_formatProvider);
                                        _CC.GetParameter("pKeySlotUsedForStartup").Value = true;
                                        _CC.GetParameter("pKeySlotUsedForSync").Value = true;
                                        break;

                                    case "NONE":
                                        _CC.GetParameter("pKeySlotUsedForStartup").Value = false;
                                        _CC.GetParameter("pKeySlotUsedForSync").Value = false;
                                        break;

                                    case "SYNC":
                                        _CC.GetParameter("pKeySlotId").Value = Convert.ToUInt32(XmlInfo.FirstChild.InnerText.Trim(), m_formatProvider);
                                        _CC.GetParameter("pKeySlotUsedForStartup").Value = false;
                                        _CC.GetParameter("pKeySlotUsedForSync").Value = true;
                                        break;
                                }
                                break;

                            case "MAX-DYNAMIC-PAYLOAD-LENGTH":
                                // Integer parameters are parsed with Convert.ToUInt32 and
                                // m_formatProvider. Text like "-3" throws OverflowException and
                                // "abc" throws FormatException, and neither is caught here, unlike
                                // the default value in ExploreXmlSignal.
                                _CC.GetParameter("pPayloadLengthDynMax").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "CLUSTER-DRIFT-DAMPING":
                                _CC.GetParameter("pClusterDriftDamping").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "MAX-DRIFT":
                                _CC.GetParameter("pdMaxDrift").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "EXTERN-OFFSET-CORRECTION":
                                _CC.GetParameter("pExternOffsetCorrection").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "EXTERN-RATE-CORRECTION":
                                _CC.GetParameter("pExternRateCorrection").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "LATEST-TX":
                                _CC.GetParameter("pLatestTx").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "MICRO-PER-CYCLE":
                                _CC.GetParameter("pMicroPerCycle").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "OFFSET-CORRECTION-OUT":
                                _CC.GetParameter("pOffsetCorrectionOut").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "RATE-CORRECTION-OUT":
                                _CC.GetParameter("pRateCorrectionOut").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "DELAY-COMPENSATION-A":
                                _CC.GetParameter("pDelayCompensationA").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "DELAY-COMPENSATION-B":
                                _CC.GetParameter("pDelayCompensationB").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "WAKE-UP-PATTERN":
                                _CC.GetParameter("pWakeupPattern").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "MICRO-PER-MACRO-NOM":
                                _CC.GetParameter("pMicroPerMacroNom").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "MICROTICK":
                                // MICROTICK is the only parameter parsed as a double, so
                                // fractional text such as "0.025" keeps its fraction.
                                _CC.GetParameter("pdMicrotick").Value = Convert.ToDouble(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "LISTEN-TIMEOUT":
                                _CC.GetParameter("pdListenTimeout").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "MACRO-INITIAL-OFFSET-A":
                                _CC.GetParameter("pMacroInitialOffsetA").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "MACRO-INITIAL-OFFSET-B":
                                _CC.GetParameter("pMacroInitialOffsetB").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "MICRO-INITIAL-OFFSET-A":
                                _CC.GetParameter("pMicroInitialOffsetA").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "MICRO-INITIAL-OFFSET-B":
                                _CC.GetParameter("pMicroInitialOffsetB").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "ACCEPTED-STARTUP-RANGE":
                                _CC.GetParameter("pdAcceptedStartupRange").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "DECODING-CORRECTION":
                                _CC.GetParameter("pDecodingCorrection").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            case "SAMPLES-PER-MICROTICK":
                                _CC.GetParameter("pSamplesPerMicrotick").Value = Convert.ToUInt32(XmlInfo.InnerText.Trim(), m_formatProvider);
                                break;

                            // MANUFACTURER-EXTENSION is listed on purpose with no action. Any
                            // other unlisted tag is also ignored because the switch has no default
                            // case.
                            case "MANUFACTURER-EXTENSION":
                                break;

                        } // end of switch 
                    }
                }
                // These two connections are made only when the controller is created, which is why
                // the existing-controller path below checks for the channel link alone.
                m_ECUNetworkData.ConnectElements(ECU.Id, _CC.Id);
                m_ECUNetworkData.ConnectElements(Channel.Id, _CC.Id);
            }
            else
            {
                _CC = m_ECUNetworkData.GetElement(ControllerID);
                if (!Channel.GetChildren(EElementType.eController).Contains(_CC))
                {
                    m_ECUNetworkData.ConnectElements(Channel.Id, _CC.Id);
                }
            }
            return _CC;
        }

        /// <summary>
        /// Looks up or creates the ECU element (eNode) named by the node's ID. Only on creation
        /// does it set FibexId, read the common details from the first child, pass
        /// DIAGNOSTIC-ADDRESSES on, and connect the ECU to the given cluster.
        /// </summary>
        private IElementSuperUser GetECU(IElementSuperUser Cluster, XmlNode XmlECU)
        {
            // get the PREIF stored as an Id 
            string ECUID = XmlECU.Attributes["ID"].InnerText.Trim();

            IElementSuperUser _ECU;

            // search for ECU with ECUId in backbone 
            if (!m_ECUNetworkData.ContainsElement(ECUID))
            {
                // create a New ECU with ECUID as FibexElementId   under EBackBone
                _ECU = m_ECUNetworkData.CreateElement(ECUID, EElementType.eNode);

                // FibexElementId 
                _ECU.GetParameter("FibexId").Value = ECUID;

                // read common element details 
                ExploreXmlCommonElementDetails(XmlECU.FirstChild, _ECU);


                // Diagnostic Addresses
                XmlNode XmlDiagnosticAddresses = XmlECU.SelectSingleNode("./fx:DIAGNOSTIC-ADDRESSES", m_XmlNamespaceManager);
                if (XmlDiagnosticAddresses != null)
                {
                    ExploreDiagnosticAddresses(XmlDiagnosticAddresses, _ECU);
                }


                // connect cluster and ECU
                m_ECUNetworkData.ConnectElements(Cluster.Id, _ECU.Id);
            }
            else
            {
                // An ECU that already exists is returned as it is, without a new connection to the
                // Cluster passed in this time.
                _ECU = m_ECUNetworkData.GetElement(ECUID);
            }

            return _ECU;
        } // end of GetECU
        #endregion
    }
}
