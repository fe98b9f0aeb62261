using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        #region Connector Exploration

        /// <summary>
        /// Imports one CONNECTOR of an ECU. The connector names its channel (CHANNEL-REF) and the
        /// ECU's controller on it (CONTROLLER-REF), and lists its ports under
        /// OUTPUTS/OUTPUT-PORT and INPUTS/INPUT-PORT. Each port refers to a frame triggering of
        /// the channel (FRAME-TRIGGERING-REF) and to a signal instance of the triggered frame
        /// (SIGNAL-INSTANCE-REF). Returns true when the connector leads to a channel of the
        /// imported FlexRay cluster, and false for a connector to any other channel.
        /// </summary>
        private bool ExploreECUConnector(string ECUId, XmlNode XmlConnector)
        {
            IKMatrixECU ECUTable = this.kMatrixEntities.ECU;
            IKMatrixCommunicationController ControllerTable = this.kMatrixEntities.CommunicationController;
            IKMatrixChannel ChannelTable = this.kMatrixEntities.Channel;
            IKMatrixElement ElementTable = this.kMatrixEntities.Element;
            IKMatrixCluster ClusterTable = this.kMatrixEntities.Cluster;
            IKMatrixOutPort OutPortTable = this.kMatrixEntities.OutPort;
            IKMatrixInPort InPortTable = this.kMatrixEntities.InPort;

            // The CHANNEL-REF must be present and carry an ID-REF.
            string ChannelId = XmlConnector.SelectSingleNode("./fx:CHANNEL-REF", m_XmlNamespaceManager).Attributes["ID-REF"].InnerText.Trim();

            IObjectBase ECU = ECUTable.GetEntity(ECUId);

            // Only the channels of the one FlexRay cluster are imported. A connector to any other
            // channel adds nothing to the model, but that channel has to exist in the file.
            if (!ElementTable.ContainsEntity(ChannelId))
            {
                StringBld.Length = 0;
                StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL[normalize-space(@ID) = '");
                StringBld.Append(ChannelId);
                StringBld.Append("']");

                if (m_XmlRoot.SelectSingleNode(StringBld.ToString(), m_XmlNamespaceManager) == null)
                {
                    m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                    throw new InvalidDataException();
                }
                return false;
            }

            IObjectBase Channel = ElementTable.GetEntity(ChannelId);

            //check if this is a channel
            if (!ChannelTable.CanHandleEntity(Channel))
            {
                m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                throw new InvalidDataException();
            }

            IEnumerable<IObjectBase> ClusterEnumeration = ChannelTable.Relations.IsChildOfKMatrixCluster.Children(Channel);

            //Check if the communication channel is a child of exactly one cluster
            if (ClusterEnumeration.Count() != 1)
            {
                m_SendMessage(MessageIDList.KMatrixDataExplorerECU_CommunicationelementIsNoChildOfChannel, MessagePriority.Error, this, ChannelId);
                throw new InvalidDataException();
            }

            // The ECU joins the channel's cluster with its first connector to it.
            if (!ClusterEnumeration.Contains(ECUTable.Relations.IsChildOfKMatrixCluster.Children(ECU).FirstOrDefault()))
            {
                ClusterTable.Relations.IsParentOfKMatrixECU.Add(ECU, ClusterEnumeration.First());
            }

            XmlNode XmlControllerRef = XmlConnector.SelectSingleNode("./fx:CONTROLLER-REF", m_XmlNamespaceManager);
            if (XmlControllerRef == null)
            {
                m_SendMessage(MessageIDList.ECUNetworkFIBEX_CommunicationControllerMissingECUInformation, MessagePriority.Error, this, ShortNameAcc.GetValue(ECU));
                throw new InvalidDataException();
            }

            string ControllerId = XmlControllerRef.Attributes["ID-REF"].InnerText.Trim();

            // ExploreCC has created every FlexRay controller, so the reference must name one of
            // them.
            if (!ElementTable.ContainsEntity(ControllerId) || !ControllerTable.CanHandleEntity(ElementTable.GetEntity(ControllerId)))
            {
                m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                throw new InvalidDataException();
            }

            IObjectBase Controller = ControllerTable.GetEntity(ControllerId);

            //check if this is a valid controller for this ECU
            if (!ControllerTable.Relations.IsChildOfKMatrixECU.Children(Controller).Contains(ECU))
            {
                m_SendMessage(MessageIDList.ECUNetworkFIBEX_ControllerNotValidForECU, MessagePriority.Error, this, ECUId);
                throw new InvalidDataException();
            }

            // A controller that no connector attaches to a channel is removed again by
            // CalculateMissingParameter.
            if (!ControllerTable.Relations.IsChildOfKMatrixChannel.Children(Controller).Contains(Channel))
            {
                ChannelTable.Relations.IsParentOfKMatrixCommunicationController.Add(Controller, Channel);
            }

            // The wake-up flag is read only when the connector's last child is WAKE-UP-CHANNEL
            // with the text "true" or "1"; the channel name is then added once to the controller's
            // wake-up channels. Without it CalculateMissingParameter fills in every channel of the
            // controller.
            XmlNode XmlLast = XmlConnector.LastChild;
            if (XmlLast.LocalName == "WAKE-UP-CHANNEL" && (XmlLast.InnerText.Trim() == "true" || XmlLast.InnerText.Trim() == "1"))
            {
                StringBuilder WakeupChannels = new StringBuilder();
                string ChannelString = ChannelTable.Data.FlexRayChannelName.GetValue(Channel).Value.ToString();
                WakeupChannels.Append(ControllerTable.Data.PWakeupChannel.GetValue(Controller));
                if (!WakeupChannels.ToString().Contains(ChannelString))
                {
                    WakeupChannels.Append(ChannelString);
                    ControllerTable.Data.PWakeupChannel.SetValue(Controller, WakeupChannels.ToString());
                }
            }

            // find OUTPUT ports
            XmlNodeList XmlOutputPorts = XmlConnector.SelectNodes("./fx:OUTPUTS/fx:OUTPUT-PORT", m_XmlNamespaceManager);
            if (XmlOutputPorts.Count != 0)
            {
                // One out port is created per connector, with the ID of its first OUTPUT-PORT;
                // the frames and signal instances of all its OUTPUT-PORTs are gathered on it.
                IObjectBase OutPort = OutPortTable.Generate(XmlOutputPorts[0].Attributes["ID"].InnerText.Trim());

                ECUTable.Relations.IsParentOfKMatrixOutPort.Add(OutPort, ECU);
                ChannelTable.Relations.IsParentOfKMatrixOutPort.Add(OutPort, Channel);

                // find TX/RX constraint violation: an earlier out port of this ECU on this channel
                // must not already belong to this controller. A controller on both channels has
                // one connector, and so one out port, per channel.
                foreach (IObjectBase EarlierOutPort in ECUTable.Relations.IsParentOfKMatrixOutPort.Children(ECU))
                {
                    if (OutPortTable.Relations.IsChildOfKMatrixCommunicationController.Children(EarlierOutPort).Contains(Controller)
                        && OutPortTable.Relations.IsChildOfKMatrixChannel.Children(EarlierOutPort).Contains(Channel))
                    {
                        m_SendMessage(MessageIDList.ECUNetworkFIBEX_ConstraintViolationTxRx, MessagePriority.Error, this, ShortNameAcc.GetValue(ECU));
                        throw new InvalidDataException();
                    }
                }

                ControllerTable.Relations.IsParentOfKMatrixOutPort.Add(OutPort, Controller);

                foreach (XmlNode XmlOutputPort in XmlOutputPorts)
                {
                    ExploreECUPort(XmlOutputPort, OutPort, ChannelId, false);
                }
            }

            // find INPUT ports
            XmlNodeList XmlInputPorts = XmlConnector.SelectNodes("./fx:INPUTS/fx:INPUT-PORT", m_XmlNamespaceManager);
            if (XmlInputPorts.Count != 0)
            {
                // As with outputs, one in port is created per connector, with the ID of its first
                // INPUT-PORT.
                IObjectBase InPort = InPortTable.Generate(XmlInputPorts[0].Attributes["ID"].InnerText.Trim());

                ECUTable.Relations.IsParentOfKMatrixInPort.Add(InPort, ECU);
                ChannelTable.Relations.IsParentOfKMatrixInPort.Add(InPort, Channel);

                foreach (IObjectBase EarlierInPort in ECUTable.Relations.IsParentOfKMatrixInPort.Children(ECU))
                {
                    if (InPortTable.Relations.IsChildOfKMatrixCommunicationController.Children(EarlierInPort).Contains(Controller)
                        && InPortTable.Relations.IsChildOfKMatrixChannel.Children(EarlierInPort).Contains(Channel))
                    {
                        m_SendMessage(MessageIDList.ECUNetworkFIBEX_ConstraintViolationTxRx, MessagePriority.Error, this, ShortNameAcc.GetValue(ECU));
                        throw new InvalidDataException();
                    }
                }

                ControllerTable.Relations.IsParentOfKMatrixInPort.Add(InPort, Controller);

                foreach (XmlNode XmlInputPort in XmlInputPorts)
                {
                    ExploreECUPort(XmlInputPort, InPort, ChannelId, true);
                }
            }

            return true;
        }

        /// <summary>
        /// Imports the frame and signal instance that one OUTPUT-PORT or INPUT-PORT refers to and
        /// links them to the port. A signal instance of a signal group brings all signals of the
        /// group, unless an INPUT-PORT names function input ports (FCTN-PORT-REFS/FCTN-PORT-REF):
        /// then only the signals those function ports receive (their SIGNAL-REF) are taken.
        /// </summary>
        private void ExploreECUPort(XmlNode XmlPort, IObjectBase port, string ChannelId, bool isInputPort)
        {
            string XmlPortId = XmlPort.Attributes["ID"].InnerText.Trim();

            // Both references must be present and carry an ID-REF.
            string FrameTriggeringId = XmlPort.SelectSingleNode("./fx:FRAME-TRIGGERING-REF", m_XmlNamespaceManager).Attributes["ID-REF"].InnerText.Trim();
            string SignalInstanceId = XmlPort.SelectSingleNode("./fx:SIGNAL-INSTANCE-REF", m_XmlNamespaceManager).Attributes["ID-REF"].InnerText.Trim();

            // GetChannels has collected the frame triggerings of the cluster's channels.
            XmlNode XmlFrameTriggering;
            if (!FrameTriggeringDictionary.TryGetValue(FrameTriggeringId, out XmlFrameTriggering))
            {
                m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                throw new InvalidDataException();
            }

            List<string> SignalIds = new List<string>();
            if (isInputPort)
            {
                foreach (XmlNode XmlFctnPortRef in XmlPort.SelectNodes("./fx:FCTN-PORT-REFS/fx:FCTN-PORT-REF", m_XmlNamespaceManager))
                {
                    XmlNode XmlFctnInputPort;
                    if (!FctnInputPortDictionary.TryGetValue(XmlFctnPortRef.Attributes["ID-REF"].InnerText.Trim(), out XmlFctnInputPort))
                    {
                        m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                        throw new InvalidDataException();
                    }
                    // The function input port must carry a SIGNAL-REF.
                    SignalIds.Add(XmlFctnInputPort.SelectSingleNode("./fx:SIGNAL-REF", m_XmlNamespaceManager).Attributes["ID-REF"].InnerText.Trim());
                }
            }

            // null takes every signal of a signal group.
            if (SignalIds.Count == 0)
            {
                SignalIds.Add(null);
            }

            foreach (string SignalId in SignalIds)
            {
                ExploreSignalInstance(XmlFrameTriggering, SignalInstanceId, port, ChannelId, SignalId, XmlPortId);
            }
        }

        #endregion
    }
}
