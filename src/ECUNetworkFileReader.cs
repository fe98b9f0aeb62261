/*
 * Picks a reader worker for an ECU network description file by the local name of its XML root
 * element, checks the file against stored project file information when there is some, and has the
 * worker read the file into a shared K-Matrix data structure. An import starts in one of two ways:
 * ImportECUNetwork takes a file name, and the DataObject setter takes an ECUNetworkFileInfo. Both
 * get a creator from InstantiateECUNetworkFileReaderWorkerCreator, ask it for a worker, copy the
 * validation flag onto that worker, and report start, finish and failure through the SendMessage
 * delegate. SetDataStructureReference must be called first, because both import paths and
 * ClearDataStructure use the stored structure without a null check. GetFileInfo rates how well a
 * file is supported without importing it.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Xml;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using torneTec.Common.BusData.Importer.Helper;
    using torneTec.Common.BusData.Importer.Interfaces;
    using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;

    /// <summary>
    /// This class reads the ecu network using the various available workers.
    /// </summary>
    public class ECUNetworkFileReader : IECUNetworkFileReader, torneTec.FlexRayMM.ProjectManager.Interfaces.IProjectComponent
    {
        #region member variables

        /// <summary>
        /// The messages will be send over this delegate.
        /// </summary>
        private IMessageManagerMessageSaver m_MessageHandler;

        /// <summary>
        /// This member contains the reference to the delegate, that is used by the ecu network worker to send messages.
        /// </summary>
        protected SendMessage m_SendMessage;

        /// <summary>
        /// The info that the DataObject getter returns. The setter stores the given value here, and
        /// ImportECUNetwork replaces it with info collected from the file before the worker is
        /// created.
        /// </summary>
        private ECUNetworkFileInfo m_ECUNetworkFileInfo;

        /// <summary>
        /// The reference info that CompareFibex checks the file against. A successful DataObject
        /// set or ImportECUNetwork sets it back to null, so it stays non-null only after a
        /// DataObject set that threw; the next ImportECUNetwork then runs the comparison.
        /// </summary>
        private ECUNetworkFileInfo m_ProjectECUNetworkFileInfo;

        /// <summary>
        /// This is false until ImportECUNetwork stores its argument here. The DataObject setter
        /// then reuses whatever value the last import passed.
        /// </summary>
        private bool m_AcceptPDUFormatsOnly;

        /// <summary>
        /// The target structure from SetDataStructureReference. Workers fill it, and it is cleared
        /// when an import fails with InvalidDataException. ImportECUNetwork also clears it on any
        /// other exception.
        /// </summary>
        private IKMatrixData kMatrixData;

        #endregion

        #region public properties

        /// <summary>
        /// The getter is internal and the setter is public. The value is copied onto each worker
        /// right before ReadECUNetwork, so a change takes effect from the next import.
        /// </summary>
        public bool KMatrixFileValidationEnable { internal get; set; }

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ECUNetworkFileReader" /> class.
        /// </summary>
        /// <param name="messageHandler">The message handler.</param>
        public ECUNetworkFileReader(IMessageManagerMessageSaver messageHandler)
        {
            this.m_MessageHandler = messageHandler;
            // The delegate is bound to the handler's method, so messageHandler must not be null.
            // Because m_MessageHandler is kept here, creators are built from the handler rather
            // than from this delegate.
            this.m_SendMessage = new SendMessage(messageHandler.SendMessage);
            this.m_AcceptPDUFormatsOnly = false;
            this.KMatrixFileValidationEnable = false; // enable/disable file validation by schema during first import
        }

        /// <summary>
        /// This constructor leaves m_MessageHandler null.
        /// InstantiateECUNetworkFileReaderWorkerCreator therefore passes the delegate itself to the
        /// creators.
        /// </summary>
        public ECUNetworkFileReader(SendMessage sendMessage)
        {
            this.m_SendMessage = sendMessage;
            this.m_AcceptPDUFormatsOnly = false;
            this.KMatrixFileValidationEnable = false; // enable/disable file validation by schema during first import
        }

        #endregion

        #region IECUNetworkFileReader Members

        /// <summary>
        /// Gets or sets the ECU network file.
        /// </summary>
        /// <returns>The object data whith set of data properties.</returns>
        /// <exception cref="System.ArgumentException">Value must not be null.</exception>
        public object DataObject
        {
            get
            {
                return this.m_ECUNetworkFileInfo;
            }

            set
            {
                // A null value is rejected before either field changes. A value that is not an
                // ECUNetworkFileInfo fails in the cast below with an InvalidCastException instead.
                if (value == null)
                {
                    throw new ArgumentException("Value is null".ToString(System.Globalization.CultureInfo.GetCultureInfo("en-US")));
                }

                // The value has to be stored here first because CompareFibex compares the info it
                // collects from the file against this field.
                this.m_ProjectECUNetworkFileInfo = (ECUNetworkFileInfo)value;

                this.m_ECUNetworkFileInfo = (ECUNetworkFileInfo)value;

                ECUNetworkFileReaderWorkerCreator ECUNetworkFileReaderWorkerCreator;
                // This finds the format and collects fresh info from the named file. If that
                // fails, or the fresh info differs from the stored info, an ArgumentException
                // leaves the setter before any data is read, and the project info stays set.
                this.CompareFibex(out ECUNetworkFileReaderWorkerCreator, this.m_ProjectECUNetworkFileInfo.FileName);

                // The worker is built against the stored project info, not against freshly
                // collected info. A format without a worker is reported as not supported.
                var worker = ECUNetworkFileReaderWorkerCreator.CreateECUNetworkFileReader(this.m_ProjectECUNetworkFileInfo.FileName, EReadOperationType.Import, this.m_ProjectECUNetworkFileInfo);
                if (worker == null)
                {
                    this.m_SendMessage(MessageIDList.Msg_868_IeoImportNotSupportedFormat, MessagePriority.Error, this, null);
                    throw new ArgumentException("Fibex load failed".ToString(System.Globalization.CultureInfo.GetCultureInfo("en-US")));
                }
                // The flag has to be copied before ReadECUNetwork, since the worker reads it
                // during the import.
                worker.KMatrixFileValidationEnable = this.KMatrixFileValidationEnable;

                this.m_SendMessage(MessageIDList.Msg_866_IeoImportFileSetStart, MessagePriority.Info, this, new object[] { this.m_ProjectECUNetworkFileInfo.FileName });

                try
                {
                    // The last acceptPDUFormatsOnly value given to ImportECUNetwork is used here.
                    // kMatrixData must already be set.
                    worker.ReadECUNetwork(this.m_ProjectECUNetworkFileInfo.FileName, this.m_AcceptPDUFormatsOnly, this.kMatrixData);
                }
                catch (InvalidDataException)
                {
                    // Only InvalidDataException is translated into an ArgumentException, after any
                    // partly imported data is discarded. Other exceptions from the worker
                    // propagate unchanged and leave the data as it is.
                    this.kMatrixData.Clear();
                    throw new ArgumentException("Fibex load failed".ToString(System.Globalization.CultureInfo.GetCultureInfo("en-US")));
                }

                this.m_SendMessage(MessageIDList.Msg_867_IeoImportFileSetFinished, MessagePriority.Info, this, new object[] { this.m_ProjectECUNetworkFileInfo.FileName });
                // The project info is cleared only after a successful read, so a later
                // ImportECUNetwork skips the comparison.
                this.m_ProjectECUNetworkFileInfo = null;
            }
        }

        public void SetDataStructureReference(IKMatrixData kMatrixData)
        {
            this.kMatrixData = kMatrixData;
        }

        /// <summary>
        /// Instantiates the ECU Network file reader worker creator (AUTOSAR, FIBEX).
        /// </summary>
        /// <param name="inputFileName">Name of fibex file.</param>
        /// <returns>The instance of ECU Network file reader worker creator.</returns>
        private ECUNetworkFileReaderWorkerCreator InstantiateECUNetworkFileReaderWorkerCreator(string inputFileName)
        {
            // The creator is chosen by the name of the root element. A missing file and an unknown
            // root both become InvalidDataException once the matching error message has been sent.
            string format;
            try
            {
                format = ECUNetworkFileReader.GetFileFormat(inputFileName);
            }
            catch (FileNotFoundException)
            {
                this.m_SendMessage(MessageIDList.Msg_408_IeoImportFileNotFound, MessagePriority.Error, this, new object[] { inputFileName });
                throw new InvalidDataException();
            }

            switch (format)
            {
                case "AUTOSAR":
                    // When a message handler was given, the creator receives the handler.
                    // Otherwise it receives the delegate, which matches how this object was
                    // constructed.
                    if (this.m_MessageHandler != null)
                    {
                        return new ECUNetworkAUTOSARReaderWorkerCreator(this.m_MessageHandler);
                    }
                    else
                    {
                        return new ECUNetworkAUTOSARReaderWorkerCreator(this.m_SendMessage);
                    }

                case "FIBEX":
                    if (this.m_MessageHandler != null)
                    {
                        return new ECUNetworkFIBEXReaderWorkerCreator(this.m_MessageHandler);
                    }
                    else
                    {
                        return new ECUNetworkFIBEXReaderWorkerCreator(this.m_SendMessage);
                    }

                // The default case covers the UNKNOWN result, for example a file whose first
                // element is neither AUTOSAR nor FIBEX.
                default:
                    this.m_SendMessage(MessageIDList.Msg_869_IeoImportAdapterFailure, MessagePriority.Error, this, null);
                    throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Determines the format of the ECU network file (AUTOSAR, FIBEX) from its root element.
        /// </summary>
        /// <param name="inputFileName">Name of fibex file.</param>
        /// <returns>"AUTOSAR", "FIBEX" or "UNKNOWN".</returns>
        private static string GetFileFormat(string inputFileName)
        {
            // Skipping comments and whitespace lets the second Read below land on the root element
            // when the file starts with an XML declaration.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreWhitespace = true;

            // The file is opened here, outside the try block, so an open failure such as a missing
            // file reaches the caller rather than returning UNKNOWN.
            using (XmlReader reader = XmlReader.Create(inputFileName, settings))
            {
                try
                {
                    if (reader.Read() && reader.Name != null)
                    {
                        // An XML declaration is reported as a node named "xml". For example, with
                        // "<?xml version=...?><fx:FIBEX ...>" the first Read returns "xml" and the
                        // second returns the element with local name "FIBEX", so the result is
                        // FIBEX.
                        if (reader.Name.ToLower() == "xml")
                        {
                            reader.Read();                            
                        }                        

                        // LocalName drops any namespace prefix, and the check ignores case, so
                        // both "AUTOSAR" and "ar:autosar" match. A DOCTYPE or processing
                        // instruction in front of the root gives UNKNOWN.
                        if (reader.LocalName != null && reader.LocalName.ToLower() == "autosar")
                        {
                            return "AUTOSAR";
                        }

                        if (reader.LocalName != null && reader.LocalName.ToLower() == "fibex")
                        {
                            return "FIBEX";
                        }
                    }                    
                }
                catch (Exception)
                {
                    // Cannot find a suitable format for the file.
                    return "UNKNOWN";
                }
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// Gets the file info.
        /// </summary>
        /// <param name="ECUNetworkFileReaderWorkerCreator">The ECU network file reader worker creator.</param>
        /// <param name="inputFileName">Name of fibex file.</param>
        /// <returns>The instance of ECUNetworkFileInfo containing info of file.</returns>
        private static ECUNetworkFileInfo GetECUNetworkFileInfo(ECUNetworkFileReaderWorkerCreator ECUNetworkFileReaderWorkerCreator, string inputFileName)
        {
            // The creator chosen by format collects the info. Any exception passes straight to the
            // caller.
            ECUNetworkFileInfo ECUNetworkFileInfo = ECUNetworkFileReaderWorkerCreator.CollectECUNetworkFileInfo(
                                                                                                   inputFileName);
            return ECUNetworkFileInfo;
        }

        /// <summary>
        /// Collects the info of specified K-Matrix file.
        /// </summary>
        /// <param name="fileName">The input file name.</param>
        /// <returns>ECUNetwork file info containing the information of file</returns>
        public IECUNetworkFileInfo GetFileInfo(string fileName)
        {
            ECUNetworkFileInfo ECUNetworkFileInfo = null;

            try
            {
                // The info is built fresh and no member field is touched, so this method can run
                // at any time without affecting import state.
                ECUNetworkFileInfo = new ECUNetworkFileInfo();

                // The helper supplies the format, time, name, version and support level. Only the
                // support level is then adjusted by format and by the kind of worker.
                IBusDataFileInformation ecuNetworkFileInformation = BusDataImporterHelper.GetFileInfo(fileName);
                ECUNetworkFileInfo.FileFormat = ecuNetworkFileInformation.FileFormat.ToString();
                ECUNetworkFileInfo.FileModificationTime = ecuNetworkFileInformation.FileModificationTime;
                ECUNetworkFileInfo.FileName = ecuNetworkFileInformation.FileName;
                ECUNetworkFileInfo.FileVersion = ecuNetworkFileInformation.FileVersion;

                // For AUTOSAR, the helper's three support values map one to one. Any other value
                // leaves FileSupportInfo at its default.
                if (ecuNetworkFileInformation.FileFormat == EBusFileFormat.AUTOSAR)
                {
                    switch (ecuNetworkFileInformation.FileSupportInfo)
                    {
                        case EFileSupportInfo.Complete:
                            ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.Complete;
                            break;
                        case EFileSupportInfo.NotSupported:
                            ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.NotSupported;
                            break;
                        case EFileSupportInfo.Minimal:
                            ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.Minimal;
                            break;
                    }

                    ECUNetworkFileInfo.SchemaValidationSupported = ecuNetworkFileInformation.IsFileValidationSupported;
                }
                else if (ecuNetworkFileInformation.FileFormat == EBusFileFormat.FIBEX)
                {
                    // The creator always gets the delegate here, even if a message handler exists.
                    // Creating a worker only serves to classify the file; nothing is read.
                    ECUNetworkFileReaderWorkerCreator ecuNetworkFileReaderWorkerCreator = new ECUNetworkFIBEXReaderWorkerCreator(this.m_SendMessage);
                    var ecuNetworkFileReader = ecuNetworkFileReaderWorkerCreator.CreateECUNetworkFileReader(fileName, EReadOperationType.Import, ECUNetworkFileInfo);
                    if (ecuNetworkFileReader == null)
                    {
                        ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.NotSupported;
                        ECUNetworkFileInfo.SchemaValidationSupported = false;
                    }
                    else if (ecuNetworkFileReader is CBDIAdapter)
                    {
                        // A CBDIAdapter worker takes the helper's support level and schema
                        // validation flag, just as AUTOSAR does.
                        switch (ecuNetworkFileInformation.FileSupportInfo)
                        {
                            case EFileSupportInfo.Complete:
                                ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.Complete;
                                break;
                            case EFileSupportInfo.NotSupported:
                                ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.NotSupported;
                                break;
                            case EFileSupportInfo.Minimal:
                                ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.Minimal;
                                break;
                        }

                        ECUNetworkFileInfo.SchemaValidationSupported = ecuNetworkFileInformation.IsFileValidationSupported;
                    }
                    else if (ecuNetworkFileReader is ECUNetworkFIBEX2_0Importer)
                    {
                        string version;
                        // A FIBEX 2.0 worker always gives Minimal support. If the file is FIBEX+,
                        // its version and a "FIBEX+" format replace what the helper reported.
                        if (FIBEXPlusImporterWorkerCreator.CheckIfFIBEXPlusFile(fileName, out version))
                        {
                            ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.Minimal;
                            ECUNetworkFileInfo.FileVersion = version;
                            ECUNetworkFileInfo.FileFormat = "FIBEX+";
                        }
                        else
                        {
                            ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.Minimal;
                        }

                        ECUNetworkFileInfo.SchemaValidationSupported = false;
                    }
                    else
                    {
                        // Any other worker type counts as not supported, and schema validation is
                        // reported as off.
                        ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.NotSupported;
                        ECUNetworkFileInfo.SchemaValidationSupported = false;
                    }
                }
                else
                {
                    // A format other than AUTOSAR or FIBEX is reported as fully supported without
                    // schema validation.
                    ECUNetworkFileInfo.FileSupportInfo = EKMatrixFileSupportInfo.Complete;
                    ECUNetworkFileInfo.SchemaValidationSupported = false;
                }
            }
            catch (Exception exc)
            {
                // Every failure becomes an IOException that carries only the original message. The
                // inner exception and its type are not kept.
                throw new IOException(exc.Message);
            }

            return ECUNetworkFileInfo;
        }

        /// <summary>
        /// Imports the ECU network using the appropriate worker.
        /// </summary>
        /// <param name="inputFileName">The input file name.</param>
        /// <param name="acceptPDUFormatsOnly">if set to <c>true</c> then PDU format without context is used to create frames.</param>
        /// <exception cref="System.ApplicationException">
        /// The import failed; the reason has been sent as a message.
        /// </exception>
        public void ImportECUNetwork(string inputFileName, bool acceptPDUFormatsOnly)
        {
            // The flag is stored so that a later DataObject set reuses it.
            this.m_AcceptPDUFormatsOnly = acceptPDUFormatsOnly;
            this.m_SendMessage(MessageIDList.Msg_866_IeoImportFileSetStart, MessagePriority.Info, this, new object[] { inputFileName });
            ECUNetworkFileReaderWorkerCreator ECUNetworkFileReaderWorkerCreator;
            if (this.m_ProjectECUNetworkFileInfo != null)
            {
                this.CompareFibex(out ECUNetworkFileReaderWorkerCreator, inputFileName);
            }

            try
            {
                ECUNetworkFileReaderWorkerCreator = this.InstantiateECUNetworkFileReaderWorkerCreator(inputFileName);
                // m_ECUNetworkFileInfo is replaced before the read, so it holds the new file's
                // info even if the import then fails.
                this.m_ECUNetworkFileInfo = ECUNetworkFileReader.GetECUNetworkFileInfo(ECUNetworkFileReaderWorkerCreator, inputFileName);
                var worker = ECUNetworkFileReaderWorkerCreator.CreateECUNetworkFileReader(inputFileName, EReadOperationType.Import, this.m_ECUNetworkFileInfo);
                // A format without a worker uses the InvalidDataException path, which sends the
                // cancel message and clears the data.
                if (worker == null)
                {
                    this.m_SendMessage(MessageIDList.Msg_868_IeoImportNotSupportedFormat, MessagePriority.Error, this, null);
                    throw new InvalidDataException();
                }

                worker.KMatrixFileValidationEnable = this.KMatrixFileValidationEnable;
                worker.ReadECUNetwork(inputFileName, this.m_AcceptPDUFormatsOnly, this.kMatrixData);
            }
            catch (InvalidDataException)
            {
                // For expected failures, the specific error has already been sent, so only the
                // cancel message is added here. The data is cleared, and the caller gets a plain
                // ApplicationException.
                this.m_SendMessage(MessageIDList.Msg_931_IeoImportFileCancelled, MessagePriority.Error, this, new object[] { inputFileName });
                this.kMatrixData.Clear();

                // This is an ExpecedException and is handled by the MessageDispatcher
                throw new ApplicationException();
            }
            catch (Exception)
            {
                // Any other failure, including one from the worker's read, first reports an
                // unknown error. It then follows the same cancel-and-clear path.
                this.m_SendMessage(MessageIDList.Msg_410_IeoImportUnknownError, MessagePriority.Error, this, null);
                this.m_SendMessage(MessageIDList.Msg_931_IeoImportFileCancelled, MessagePriority.Error, this, new object[] { inputFileName });
                this.kMatrixData.Clear();

                // This is an ExpecedException and is handled by the MessageDispatcher
                throw new ApplicationException();
            }

            // The project info is reset only on success, so a failed import keeps any pending
            // comparison for the next call.
            this.m_ProjectECUNetworkFileInfo = null;
            this.m_SendMessage(MessageIDList.Msg_867_IeoImportFileSetFinished, MessagePriority.Info, this, new object[] { inputFileName });
        }

        public ICollection GetSupportedFileFormats()
        {
            // Both format queries return null. Callers must handle a null collection.
            return null;
        }

        public ICollection GetSupportedFileFormatVersion(string FileFormat)
        {
            return null;
        }

        public void ClearDataStructure()
        {
            // kMatrixData must be set, because Clear is called on it without a check. Both infos
            // are reset, so the DataObject getter then returns null and no comparison is pending.
            this.kMatrixData.Clear();
            this.m_ECUNetworkFileInfo = null;
            this.m_ProjectECUNetworkFileInfo = null;
        }

        /// <summary>
        /// Gets the deserialization Type based on the given AssemblyName and TypeName.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly the serialized type came from.</param>
        /// <param name="typeName">The full name of the serialized type.</param>
        /// <returns>The type to deserialize into, or null if the type is not known.</returns>
        public Type GetDeserializationType(AssemblyName assemblyName, string typeName)
        {
            Type deserializationType = null;
            // The assembly name is compared case-sensitively. Only these two assembly names map to
            // a type; any other name, or an unlisted type name, gives null.
            if ((string.Compare("torneTec.FlexRayMM.DataManager", assemblyName.Name) == 0) ||
                (string.Compare("torneTec.FlexRayMM.KMatrixImporter", assemblyName.Name) == 0))
            {
                switch (typeName)
                {
                    // Two different type names map to the same class, so data recorded under
                    // either name is read back as ECUNetworkFileInfo.
                    case "torneTec.FlexRayMM.DataManager.ECUNetworkReader.ECUNetworkFileInfo":
                        deserializationType = typeof(ECUNetworkFileInfo);
                        break;
                    case "torneTec.FlexRayMM.KMatrixImporter.ECUNetworkFileInfo":
                        deserializationType = typeof(ECUNetworkFileInfo);
                        break;
                }
            }

            return deserializationType;
        }

        private void CompareFibex(out ECUNetworkFileReaderWorkerCreator ECUNetworkFileReaderWorkerCreator, string fileName)
        {
            ECUNetworkFileInfo ECUNetworkFileInfo;
            try
            {
                // Any failure here, including the InvalidDataException from an unknown or missing
                // file whose message was already sent, becomes an ArgumentException with the same
                // text that the DataObject setter uses.
                ECUNetworkFileReaderWorkerCreator = InstantiateECUNetworkFileReaderWorkerCreator(fileName);
                ECUNetworkFileInfo = ECUNetworkFileReader.GetECUNetworkFileInfo(ECUNetworkFileReaderWorkerCreator, fileName);
            }
            catch
            {
                throw new ArgumentException("Fibex load failed".ToString(System.Globalization.CultureInfo.GetCultureInfo("en-US")));
            }

            // The collected info is compared with m_ProjectECUNetworkFileInfo, so that field must
            // be set before this call. Zero means the two match.
            int result = ECUNetworkFileInfo.CompareTo(this.m_ProjectECUNetworkFileInfo);

            if (result != 0)
            {
                // Results 1 to 4 send a message each for name, version, size, or the fourth check.
                // Any other non-zero result throws without a message.
                switch (result)
                {
                    case 1:
                        this.m_SendMessage(MessageIDList.Msg_854_IeoFileNamesNotMatching, MessagePriority.Error, this, null);
                        break;
                    case 2:
                        this.m_SendMessage(MessageIDList.Msg_856_IeoVersionNotMatching, MessagePriority.Error, this, null);
                        break;
                    case 3:
                        this.m_SendMessage(MessageIDList.Msg_855_IeoFileSizesNotMatching, MessagePriority.Error, this, null);
                        break;
                    case 4:
                        this.m_SendMessage(MessageIDList.Msg_857, MessagePriority.Error, this, null);
                        break;
                }

                throw new ArgumentException("Fibex load failed".ToString(System.Globalization.CultureInfo.GetCultureInfo("en-US")));
            }
        }

        #endregion
    }
}
