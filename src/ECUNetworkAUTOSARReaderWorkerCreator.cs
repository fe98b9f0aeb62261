using System;
using System.IO;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Supplies CBDIAdapter readers for AUTOSAR files, reporting through whichever message channel
    /// the constructor received.
    /// </summary>
    class ECUNetworkAUTOSARReaderWorkerCreator : ECUNetworkFileReaderWorkerCreator
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ECUNetworkAUTOSARReaderWorkerCreator"/> class.
        /// </summary>
        /// <param name="messageHandler">The message handler.</param>
        public ECUNetworkAUTOSARReaderWorkerCreator(IMessageManagerMessageSaver messageHandler)
            : base(messageHandler)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ECUNetworkAUTOSARReaderWorkerCreator"/> class.
        /// </summary>
        /// <param name="sendMessage">The send message.</param>
        public ECUNetworkAUTOSARReaderWorkerCreator(SendMessage sendMessage)
            : base(sendMessage)
        {

        }

        #endregion

        #region ECUNetworkFileReaderWorkerCreator Members

        /// <summary>
        /// Creates the ECU network file reader.
        /// </summary>
        /// <param name="inputFileName">Input name of the file.</param>
        /// <param name="readOperationType">Type of the read operation.</param>
        /// <param name="FileInfo">The file info.</param>
        /// <returns></returns>
        public override ECUNetworkFileReaderWorker CreateECUNetworkFileReader(string inputFileName, EReadOperationType readOperationType, ECUNetworkFileInfo FileInfo)
        {
            switch (readOperationType)
            {
            case EReadOperationType.Import:
                // The message store wins when both are set; the callback is used only when no
                // message handler was given.
                if (m_MessageHandler != null)
                {
                    // Each Import call creates a new adapter and replaces the previously stored
                    // reader.
                    m_ECUNetworkFileReader = new CBDIAdapter(m_MessageHandler);
                }
                else
                {
                    m_ECUNetworkFileReader = new CBDIAdapter(m_SendMessage);
                }
                break;
            }
            // For any operation other than Import this returns whatever reader the field already
            // holds, possibly one from an earlier Import call or null, because only the Import
            // case assigns it.
            return this.m_ECUNetworkFileReader;
        }
        
        /// <summary>
        /// Collects the ECU network file info.
        /// </summary>
        /// <param name="inputFileName">Input name of the file.</param>
        /// <returns></returns>
        public override ECUNetworkFileInfo CollectECUNetworkFileInfo(string inputFileName)
        {
            // File info is never collected for this format; callers always get null and must
            // handle that.
            return null;
        }

        #endregion
    }
}
