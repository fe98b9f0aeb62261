namespace torneTec.FlexRayMM.KMatrixImporter
{
    using torneTec.FlexRayMM.MessageManager.Interfaces;

    /// <summary>
    /// This class creates the instance of ecu network reader that is specified by the input file
    /// </summary>
    internal abstract class ECUNetworkFileReaderWorkerCreator
    {
        #region member variables

        /// <summary>
        /// The ecu network reader worker object to read ecu network file.
        /// </summary>
        protected ECUNetworkFileReaderWorker m_ECUNetworkFileReader;

        /// <summary>
        /// This member contains the references to the callback to be used to send messages back to message manager.
        /// </summary>
        protected IMessageManagerMessageSaver m_MessageHandler;

        /// <summary>
        /// This member contains the reference to the method, that is used to send messages.
        /// </summary>
        protected SendMessage m_SendMessage;

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ECUNetworkFileReaderWorkerCreator" /> class.
        /// </summary>
        public ECUNetworkFileReaderWorkerCreator(IMessageManagerMessageSaver messageHandler)
        {
            this.m_MessageHandler = messageHandler;
            // This throws if messageHandler is null. The SendMessage overload leaves
            // m_MessageHandler null, which derived creators must allow for.
            this.m_SendMessage = new SendMessage(messageHandler.SendMessage);
        }

        public ECUNetworkFileReaderWorkerCreator(SendMessage sendMessage)
        {
            this.m_SendMessage = sendMessage;
        }

        #endregion

        #region public members

        /// <summary>
        /// Creates an ecu network reader on the basis of the input file.
        /// </summary>
        /// <param name="inputFileName">Name of the ECU network file.</param>
        /// <param name="readOperationType">The read operation Type.</param>
        /// <param name="FileInfo">The ECU network fileInfo, comparing against which the adapter is created.</param>
        /// <returns> is a instance of a type, that is derived from abstract ecu network reader worker. </returns>
        public abstract ECUNetworkFileReaderWorker CreateECUNetworkFileReader(string inputFileName, EReadOperationType readOperationType, ECUNetworkFileInfo FileInfo);

        /// <summary>
        /// Collects the ecu network information like fileName, version, timeStamp etc.
        /// </summary>
        /// <param name="inputFileName">Name of the input file.</param>
        /// <returns> is the instance of ECUNetworkFileInfo .</returns>
        public abstract ECUNetworkFileInfo CollectECUNetworkFileInfo(string inputFileName);

        /// <summary>
        /// This method returns the objec of file reader
        /// </summary>
        public ECUNetworkFileReaderWorker GetECUNetworkReader()
        {
            // Returns the stored worker. It stays null unless a derived creator assigns
            // m_ECUNetworkFileReader.
            return this.m_ECUNetworkFileReader;
        }

        #endregion
    }
}
