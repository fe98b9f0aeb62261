// Stand-in for the bus-data importer library's importer part (torneTec.Common.BusData.Importer.*):
// factory, importer with its ImportMessage event, configuration, messages and the file-info helper.
// ImportBusInformation reads FIBEX 3.x files with FibexReader (FibexReader.cs) and AUTOSAR 4.x files with AutosarReader
// (AutosarReader.cs); a file without a reader is refused as "no valid file" (message 305).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using torneTec.Common.BusData.Checker.Implementation;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.Common.BusData.Importer.Helper;
using torneTec.Common.BusData.Importer.Implementation;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces.Options;
using torneTec.Common.BusData.Model;
using torneTec.Common.BusData.Model.Interfaces;

namespace torneTec.Common.BusData.Importer.Interfaces
{
    public interface IModelAccess
    {
        ICollection<IProject> GetProjects();
        ICollection<IFlexRayCluster> GetFlexRayClusters();
        IStandardIPDU GetStandardIPDU(string id);        // null when unknown or not a standard PDU
        IMultiplexedIPDU GetMultiplexedIPDU(string id);  // null when unknown or not multiplexed
        IISignal GetISignal(string id);
    }

    public interface IBusDataImporter
    {
        IBusDataImporterConfiguration Configuration { get; }
        event EventHandler<MessageEventArguments> ImportMessage;
        void ImportBusInformation(string fileName);
    }

    public enum EBusFileFormat { FIBEX, AUTOSAR }

    public enum EFileSupportInfo { Complete, Minimal, NotSupported }

    public interface IBusDataFileInformation
    {
        EBusFileFormat FileFormat { get; }
        string FileName { get; }
        string FileVersion { get; }
        DateTime FileModificationTime { get; }
        EFileSupportInfo FileSupportInfo { get; }
        bool IsFileValidationSupported { get; }
    }

    // A message of the importer or checker; the ids and module numbers go to the host's message manager.
    public class MessageEventArguments : EventArgs
    {
        public MessageEventArguments(int messageId, EMessageSeverity messageSeverity, params object[] messageParameters)
        {
            MessageId = messageId;
            MessageSeverity = messageSeverity;
            MessageParameters = messageParameters ?? new object[0];
        }

        public int MessageId { get; }
        public int MainModuleNumber { get; set; }
        public int SubModuleNumber { get; set; }
        public EMessageSeverity MessageSeverity { get; }
        public object[] MessageParameters { get; }
    }
}

namespace torneTec.Common.BusData.Importer.Interfaces.Options
{
    public interface IBusDataImporterConfiguration
    {
        IChecker EnableChecker();
        bool IsValidationEnabled { get; set; }
    }
}

namespace torneTec.Common.BusData.Importer
{
    public static class BusDataImporterFactory
    {
        public static IModel CreateEmptyDataModel() => new BusDataModel();

        public static IBusDataImporter CreateBusDataImporter(IModel model, EProtocol protocol)
        {
            if (!(model is BusDataModel busDataModel))
            {
                throw new ArgumentException("The model must come from CreateEmptyDataModel.", nameof(model));
            }
            return new BusDataImporter(busDataModel);
        }
    }

    public class ImportFailedException : Exception
    {
        public ImportFailedException(MessageEventArguments messageData, string message, Exception innerException = null)
            : base(message, innerException)
        {
            MessageData = messageData;
        }

        public MessageEventArguments MessageData { get; }
    }
}

namespace torneTec.Common.BusData.Importer.Implementation
{
    public class BusDataImporterConfiguration : IBusDataImporterConfiguration
    {
        private BusDataChecker m_Checker;

        // Kept for a later schema validation; the stand-in has no schemas and does not validate.
        public bool IsValidationEnabled { get; set; }

        public IChecker EnableChecker() => m_Checker ??= new BusDataChecker();
    }

    public class BusDataImporter : IBusDataImporter
    {
        public const int NoValidFileMessageId = 305;

        private readonly BusDataModel m_Model;

        public BusDataImporter(BusDataModel model)
        {
            m_Model = model;
        }

        public IBusDataImporterConfiguration Configuration { get; } = new BusDataImporterConfiguration();

        public event EventHandler<MessageEventArguments> ImportMessage;

        // Fills the model from the file through the reader for its format. A file that cannot be
        // read (unknown root, unsupported version, malformed XML, no reader) is refused with
        // ImportFailedException carrying message 305.
        public void ImportBusInformation(string fileName)
        {
            IBusDataFileInformation fileInfo;
            try
            {
                fileInfo = BusDataImporterHelper.GetFileInfo(fileName);
            }
            catch (Exception ex)
            {
                throw NoValidFile(fileName, ex);
            }

            Action<string> read = fileInfo.FileSupportInfo == EFileSupportInfo.NotSupported ? null : ReaderFor(fileInfo.FileFormat);
            if (read == null)
            {
                throw NoValidFile(fileName, null);
            }
            read(fileName);
        }

        // The reader for each format: it fills m_Model (one object per source element, links set
        // both ways), reports through Report and throws ImportFailedException for a file it cannot read.
        private Action<string> ReaderFor(EBusFileFormat format)
        {
            switch (format)
            {
                case EBusFileFormat.FIBEX: return ReadFibex;
                case EBusFileFormat.AUTOSAR: return ReadAutosar;
                default: return null;
            }
        }

        // FIBEX 3.0.0 / 3.1.x: FibexReader (FibexReader.cs) reports what it cannot read; the file is then refused.
        private void ReadFibex(string fileName)
        {
            if (!new FibexReader(m_Model, Report).Read(fileName)) throw NoValidFile(fileName, null);
        }

        // AUTOSAR 4.x system description (FlexRay parts): AutosarReader (AutosarReader.cs) reports what it cannot read; the file is then refused.
        private void ReadAutosar(string fileName)
        {
            if (!new AutosarReader(m_Model, Report).Read(fileName)) throw NoValidFile(fileName, null);
        }

        // Raises ImportMessage; for the readers.
        internal void Report(MessageEventArguments message) => ImportMessage?.Invoke(this, message);

        private static ImportFailedException NoValidFile(string fileName, Exception cause)
        {
            return new ImportFailedException(
                new MessageEventArguments(NoValidFileMessageId, EMessageSeverity.Fatal, fileName),
                "No valid bus description file: " + fileName, cause);
        }
    }
}

namespace torneTec.Common.BusData.Importer.Helper
{
    public class BusDataFileInformation : IBusDataFileInformation
    {
        public EBusFileFormat FileFormat { get; set; }
        public string FileName { get; set; }
        public string FileVersion { get; set; }
        public DateTime FileModificationTime { get; set; }
        public EFileSupportInfo FileSupportInfo { get; set; }
        public bool IsFileValidationSupported { get; set; }
    }

    public static class BusDataImporterHelper
    {
        private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly string[] SupportedFibexVersions = { "3.0.0", "3.1.0", "3.1.1" };

        // Reads format and version from the root element only. Any FIBEX version is described
        // (support NotSupported outside 3.0.0/3.1.0/3.1.1); AUTOSAR 4.x is supported, other
        // AUTOSAR versions are not. Schema validation is never offered: the stand-in has no schemas.
        // Throws for a missing file, malformed XML before the root, or another root element.
        public static IBusDataFileInformation GetFileInfo(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("File not found: " + fileName, fileName);
            }

            string rootName, rootNamespace, versionAttribute, schemaLocation;
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(fileName, settings))
            {
                reader.MoveToContent();
                rootName = reader.LocalName;
                rootNamespace = reader.NamespaceURI;
                versionAttribute = reader.GetAttribute("VERSION");
                schemaLocation = reader.GetAttribute("schemaLocation", XsiNamespace);
            }

            var info = new BusDataFileInformation
            {
                FileName = fileName,
                FileModificationTime = File.GetLastWriteTime(fileName),
                FileSupportInfo = EFileSupportInfo.NotSupported,
                IsFileValidationSupported = false
            };

            if (string.Equals(rootName, "FIBEX", StringComparison.OrdinalIgnoreCase))
            {
                info.FileFormat = EBusFileFormat.FIBEX;
                info.FileVersion = versionAttribute;
                if (SupportedFibexVersions.Contains(versionAttribute))
                {
                    info.FileSupportInfo = EFileSupportInfo.Complete;
                }
            }
            else if (string.Equals(rootName, "AUTOSAR", StringComparison.OrdinalIgnoreCase))
            {
                info.FileFormat = EBusFileFormat.AUTOSAR;
                info.FileVersion = AutosarVersion(rootNamespace, schemaLocation, out int major);
                if (major == 4)
                {
                    info.FileSupportInfo = EFileSupportInfo.Complete;
                }
            }
            else
            {
                throw new InvalidDataException("Neither a FIBEX nor an AUTOSAR file (root element '" + rootName + "'): " + fileName);
            }
            return info;
        }

        // Version from the schema file named in xsi:schemaLocation ("AUTOSAR_4-3-0.xsd" gives "4.3.0",
        // "AUTOSAR_00046.xsd" gives "00046"), else from the namespace ("http://autosar.org/schema/r4.0"
        // gives "4.0", "http://autosar.org/3.2.3" gives "3.2.3"). The major release comes from the
        // namespace when it names one, else from the schema file; 0 when unknown.
        private static string AutosarVersion(string rootNamespace, string schemaLocation, out int major)
        {
            string version = null;
            major = 0;

            string schemaFile = schemaLocation?.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            if (schemaFile != null)
            {
                Match dotted = Regex.Match(schemaFile, @"AUTOSAR_(\d+)-(\d+)-(\d+)\.xsd$", RegexOptions.IgnoreCase);
                Match revision = Regex.Match(schemaFile, @"AUTOSAR_(\d{5})\.xsd$", RegexOptions.IgnoreCase);
                if (dotted.Success)
                {
                    version = dotted.Groups[1].Value + "." + dotted.Groups[2].Value + "." + dotted.Groups[3].Value;
                    major = int.Parse(dotted.Groups[1].Value, CultureInfo.InvariantCulture);
                }
                else if (revision.Success)
                {
                    version = revision.Groups[1].Value;
                    major = 4; // numbered schemas (00042 and later) belong to the r4.0 namespace
                }
            }

            Match ns = Regex.Match(rootNamespace ?? "", @"^http://autosar\.org/(?:schema/r)?(\d+)\.(\d+)(?:\.(\d+))?/?$", RegexOptions.IgnoreCase);
            if (ns.Success)
            {
                major = int.Parse(ns.Groups[1].Value, CultureInfo.InvariantCulture);
                version ??= ns.Value.Substring(ns.Groups[1].Index).TrimEnd('/');
            }
            return version;
        }

        // Converts a signal's default value (a number, a bool or their text) to T; throws
        // (FormatException, InvalidCastException, OverflowException) when it cannot.
        public static T GetConvertedSignalDefaultValue<T>(object defaultValue)
        {
            if (defaultValue is T value)
            {
                return value;
            }
            object source = defaultValue is string text ? text.Trim() : defaultValue;
            return (T)Convert.ChangeType(source, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
