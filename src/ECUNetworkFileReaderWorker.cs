namespace torneTec.FlexRayMM.KMatrixImporter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
    using System.Xml;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using TorneTec.Hbc.Data;

    /// <summary>
    /// Base class for the format-specific readers. It keeps the message plumbing and the accessors
    /// into the K-Matrix model that ReadECUNetwork binds before any reading starts.
    /// </summary>
    internal abstract class ECUNetworkFileReaderWorker
    {
        #region member variables

        /// <summary>
        /// This member contains the references to the message sender function, provided by the message manager.
        /// This member is used by worker methods.
        /// </summary>
        protected IMessageManagerMessageSaver m_MessageHandler;

        /// <summary>
        /// This member contains the reference to the method, that is used by the worker to send messages.
        /// It stores messages in the internal message storage of the plugin and handle the count mechanism.
        /// This member is used by ecunetwork plugin methods.
        /// </summary>
        protected SendMessage m_SendMessage;

        /// <summary>
        /// Holds the key of every message this worker has already forwarded. It is never cleared,
        /// so a message is forwarded at most once per worker instance.
        /// </summary>
        private HashSet<string> m_MessagesSent = new HashSet<string>();

        /// <summary>
        /// This is the real sender that receives deduplicated messages. Derived code goes through
        /// m_SendMessage, which filters before calling this.
        /// </summary>
        private SendMessage m_ExternalSendMessage;

        /// <summary>
        /// One builder is reused for every key to avoid allocations. Because of this,
        /// internalSendMessage must not be called from more than one thread at a time.
        /// </summary>
        private StringBuilder stringBuilder = new StringBuilder();

        /// <summary>
        /// message count mechanism: Functionality that is derived for message handling, that reduces the number of
        /// same messages in the messages list.
        /// </summary>
        /// <param name="messageId">The id of the message.</param>
        /// <param name="priority">The priority of the message.</param>
        /// <param name="source">The message sender.</param>
        /// <param name="parameters">A list of messages.</param>
        private void internalSendMessage(MessageIDList messageId, MessagePriority priority, object source, object[] parameters)
        {
            // Resets the shared builder so no text from the previous key carries over.
            this.stringBuilder.Length = 0;
            this.stringBuilder.Append(messageId.ToString());
            this.stringBuilder.Append(priority.ToString());
            // A null source adds nothing, so a null source and a source whose ToString() is empty
            // produce the same key.
            if (source != null)
            {
                this.stringBuilder.Append(source.ToString());
            }

            // The comma separates the header from the parameters. A null parameter array and an
            // empty one both end the key with just this comma.
            this.stringBuilder.Append(",");
            if (parameters != null)
            {
                foreach (var item in parameters)
                {
                    if (item != null)
                    {
                        // Null parameters add nothing but still get a comma, so parameter
                        // positions stay apart. For example, {null,"a"} gives ",a," while
                        // {"a",null} gives "a,,".
                        this.stringBuilder.Append(item.ToString());
                    }

                    this.stringBuilder.Append(",");
                }
            }

            // The key is built twice here, once for the lookup and once for the add. HashSet.Add
            // returns false on a duplicate, so the same message with the same id, priority, source
            // and parameters is forwarded only the first time.
            if (!this.m_MessagesSent.Contains(this.stringBuilder.ToString()))
            {
                this.m_MessagesSent.Add(this.stringBuilder.ToString());
                this.m_ExternalSendMessage(messageId, priority, source, parameters);
            }
        }

        #endregion

        #region constructor

        /// <summary>
        /// Constructor: Initializes a new instance of the <see cref="ECUNetworkFileReaderWorker" /> class.
        /// </summary>
        /// <param name="messageHandler"> is a interface, which provides the function to send messages back to message manager.</param>
        protected ECUNetworkFileReaderWorker(IMessageManagerMessageSaver messageHandler)
        {
            this.m_MessageHandler = messageHandler;
            // Derived workers send through this wrapper, which means all of their messages pass
            // the duplicate filter.
            this.m_SendMessage = new SendMessage(internalSendMessage);

            // This throws a NullReferenceException if messageHandler is null.
            this.m_ExternalSendMessage = new SendMessage(messageHandler.SendMessage);
            // A fixed en-US culture keeps number parsing and formatting independent of the
            // machine's locale.
            this.formatProvider = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        }

        /// <summary>
        /// Constructor: Initializes a new instance of the <see cref="ECUNetworkFileReaderWorker" /> class.
        /// </summary>
        /// <param name="sendMessage"> is a delegate, which gives reference to the function to send messages back to message manager.</param>
        protected ECUNetworkFileReaderWorker(SendMessage sendMessage)
        {
            // This overload leaves m_MessageHandler null, so derived code that uses
            // m_MessageHandler must handle that case.
            this.m_SendMessage = new SendMessage(internalSendMessage);

            this.m_ExternalSendMessage = sendMessage;
            this.formatProvider = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        }

        #endregion

        #region internal properties

        /// <summary>
        /// The reader copies this flag from its own setting before calling ReadECUNetwork.
        /// </summary>
        internal bool KMatrixFileValidationEnable { get; set; }
        #endregion

        #region protected members
        protected readonly IFormatProvider formatProvider;

        /// <summary>
        /// The remaining members are set only by ReadECUNetwork, so they are null until the base
        /// ReadECUNetwork has run.
        /// </summary>
        protected IKMatrixEntities kMatrixEntities { get; set; }

        protected IDataAccessor<string> IdAcc { get; private set; }

       
        protected IDataAccessor<string> FibexIdAcc { get; private set; }

        
        protected IDataAccessor<string> ShortNameAcc { get; private set; }

       
        protected IDataAccessor<string> EntityTypeAcc { get; private set; }
        #endregion

        #region protected member

        protected abstract void CheckInputFile(string inputFileName);

        protected abstract void CalculateMissingParameter();
        

        /// <summary> 
        /// Reads the ecunetwork and stores its contents inside the given kmatrixdata.
        /// </summary>
        /// <param name="inputFileName"> is the file name of an ecunetwork description file.</param>
        /// <param name="acceptPDUFormatsOnly">If PDU format block is not reference by frame block then this flag is used to decide, whether a Frame will 
        /// be imported with a default maximum length of 254 bytes.</param>
        /// <param name="kMatrixData"> is the reference to the structure where  the kmatrix elements are to be imported. </param>
        public virtual void ReadECUNetwork(
            string inputFileName, 
            bool acceptPDUFormatsOnly, 
            IKMatrixData kMatrixData)
        {
            // Overrides must call this base method before reading, because the accessor properties
            // below are bound here from kMatrixData.
            this.kMatrixEntities = kMatrixData.Entities;
            this.IdAcc = this.kMatrixEntities.Element.Data.Id;
            this.FibexIdAcc = this.kMatrixEntities.Element.Data.FibexId;
            this.ShortNameAcc = this.kMatrixEntities.Element.Data.ShortName;
            // The cast assumes that the element data also implements IBusEntityData. If it does
            // not, this line throws InvalidCastException.
            this.EntityTypeAcc = ((torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common.IBusEntityData)this.kMatrixEntities.Element.Data).EntityTypeName;
        }

        /// <summary>
        /// Returns the channels of a frame by going frame, then its abstract ports, then their
        /// channels. Distinct removes a channel that is reached through more than one port.
        /// </summary>
        protected IEnumerable<TorneTec.Hbc.Data.IObjectBase> GetFrameChannels(IKMatrixFrame frameIfc, TorneTec.Hbc.Data.IObjectBase actualFrame)
        {
            return frameIfc.Relations.IsChildOfKMatrixAbstractPort.Children(actualFrame).
                SelectMany(el => this.kMatrixEntities.AbstractPort.Relations.IsChildOfKMatrixChannel.Children(el)).Distinct<IObjectBase>();
        }

        /// <summary>
        /// Maps a timing type and a channel postfix to the matching frame accessor. Only "Ch2"
        /// selects the second-channel accessor; any other postfix selects channel 1.
        /// </summary>
        protected IDataAccessor<double?> GetTimeRangeDataAccessor(string timingType, string channelPostfix)
        {
            IDataAccessor<double?> da = null;

            // This throws if channelPostfix is null.
            bool isChannel2 = channelPostfix.Equals("Ch2");
            // An unknown timing type matches no case, so the method returns null and callers must
            // check for it.
            switch (timingType)
            {
                case "DebounceTimeRange":
                    da = !isChannel2 ? this.kMatrixEntities.AbstractFrame.Data.DebounceTimeRange : this.kMatrixEntities.AbstractFrame.Data.DebounceTimeRangeCh2;
                    break;

                case "RepeatingTimeRange":
                    da = isChannel2 ? this.kMatrixEntities.AbstractFrame.Data.RepeatingTimeRangeCh2 : this.kMatrixEntities.AbstractFrame.Data.RepeatingTimeRange;
                    break;
            }

            return da;
        }

        /// <summary>
        /// Same mapping as GetTimeRangeDataAccessor, choosing between the maximum and minimum
        /// tolerance bounds. An unknown timing type returns null.
        /// </summary>
        protected IDataAccessor<double?> GetToleranceMinMaxDataAccessor(string timingType, string channelPostfix, bool getMaxTolerance)
        {
            IDataAccessor<double?> da = null;
            bool isChannel2 = channelPostfix.Equals("Ch2");
           
            if (getMaxTolerance)
            {
                switch (timingType)
                {
                    case "DebounceTimeRange":
                        da = !isChannel2 ? this.kMatrixEntities.AbstractFrame.Data.DebounceTimeRangeToleranceMaxValue : this.kMatrixEntities.AbstractFrame.Data.DebounceTimeRangeToleranceMaxValueCh2;
                        break;

                    case "RepeatingTimeRange":
                        da = isChannel2 ? this.kMatrixEntities.AbstractFrame.Data.RepeatingTimeRangeToleranceMaxValueCh2 : this.kMatrixEntities.AbstractFrame.Data.RepeatingTimeRangeToleranceMaxValue;
                        break;
                }
            }
            else
            {
                switch (timingType)
                {
                    case "DebounceTimeRange":
                        da = !isChannel2 ? this.kMatrixEntities.AbstractFrame.Data.DebounceTimeRangeToleranceMinValue : this.kMatrixEntities.AbstractFrame.Data.DebounceTimeRangeToleranceMinValueCh2;
                        break;

                    case "RepeatingTimeRange":
                        da = isChannel2 ? this.kMatrixEntities.AbstractFrame.Data.RepeatingTimeRangeToleranceMinValueCh2 : this.kMatrixEntities.AbstractFrame.Data.RepeatingTimeRangeToleranceMinValue;
                        break;
                }
            }

            return da;
        }

        /// <summary>
        /// Absolute and relative tolerances have no channel-2 variant, so no channel postfix is
        /// taken. An unknown timing type returns null.
        /// </summary>
        protected IDataAccessor<double?> GetToleranceDataAccessor(string timingType, bool getAbsolute)
        {
            IDataAccessor<double?> da = null;

            if (getAbsolute)
            {
                switch (timingType)
                {
                    case "DebounceTimeRange":
                        da = this.kMatrixEntities.AbstractFrame.Data.DebounceTimeRangeToleranceAbsolute;
                        break;

                    case "RepeatingTimeRange":
                        da = this.kMatrixEntities.AbstractFrame.Data.RepeatingTimeRangeToleranceAbsolute;
                        break;
                }
            }
            else
            {
                switch (timingType)
                {
                    case "DebounceTimeRange":
                        da = this.kMatrixEntities.AbstractFrame.Data.DebounceTimeRangeToleranceRelative;
                        break;

                    case "RepeatingTimeRange":
                        da = this.kMatrixEntities.AbstractFrame.Data.RepeatingTimeRangeToleranceRelative;
                        break;
                }
            }

            return da;
        }

        // read Diagnostic Addresses  
        protected void ExploreDiagnosticAddresses(XmlNode XmlDiagnosticAddresses, IObjectBase ECU)
        {
            IKMatrixECU ECUTable = kMatrixEntities.ECU;
            IKMatrixECUDiagnosticAddress ECUDiagnosticAddressTable = kMatrixEntities.ECUDiagnosticAddress;
            IObjectBase DiagnosticAddressObject;
            // The counter makes the generated diagnostic address IDs unique within one ECU. For
            // example, ECU ID "E1" gives "DiagnosticAddressE10", then "DiagnosticAddressE11".
            int Count = 0;

            foreach (XmlNode XmlChild in XmlDiagnosticAddresses)
            {
                switch (XmlChild.LocalName)
                {
                    case "RESPONSE-ADDRESS":
                        // There is a single response address per ECU, so if several appear, the
                        // last one read is kept. Text that is not an Int32 makes Convert throw.
                        ECUTable.Data.ResponseAddress.SetValue(ECU, Convert.ToInt32(XmlChild.InnerText.Trim(), formatProvider));
                        break;
                    case "DIAGNOSTIC-ADDRESS":
                        // The counter is incremented in the same expression, so the next address
                        // gets the next number even if a later step throws.
                        DiagnosticAddressObject = ECUDiagnosticAddressTable.Generate("DiagnosticAddress" + IdAcc.GetValue(ECU) + Count++);
                        ECUTable.Relations.IsParentOfKMatrixECUDiagnosticAddress.Add(DiagnosticAddressObject, ECU);
                        ECUDiagnosticAddressTable.Data.DiagnosticAddress.SetValue(DiagnosticAddressObject, Convert.ToInt32(XmlChild.InnerText.Trim(), formatProvider));
                        // An ADDRESSING value other than the four listed leaves the type of the
                        // address unset. The address object and its number are still kept.
                        switch (XmlChild.Attributes["ADDRESSING"].Value.Trim())
                        {
                            case "PHYSICAL":
                                ECUDiagnosticAddressTable.Data.DiagnosticAddressType.SetValue(DiagnosticAddressObject, EDiagnosticAddressType.Physical);
                                break;
                            case "FUNCTIONAL":
                                ECUDiagnosticAddressTable.Data.DiagnosticAddressType.SetValue(DiagnosticAddressObject, EDiagnosticAddressType.Functional);
                                break;
                            case "TESTER":
                                ECUDiagnosticAddressTable.Data.DiagnosticAddressType.SetValue(DiagnosticAddressObject, EDiagnosticAddressType.Tester);
                                break;
                            case "OTHER":
                                ECUDiagnosticAddressTable.Data.DiagnosticAddressType.SetValue(DiagnosticAddressObject, EDiagnosticAddressType.Other);
                                break;
                        }
                        break;
                }
            }
        }

        #endregion
    }
}
