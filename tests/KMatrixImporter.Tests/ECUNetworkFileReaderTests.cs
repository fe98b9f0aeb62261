/*
 * Exercises the members a host calls on ECUNetworkFileReader: GetFileInfo, ImportECUNetwork, the
 * DataObject getter and setter, ClearDataStructure and GetDeserializationType. Each test gets a
 * new reader bound to a new KMatrixStore and a unique temporary directory, which Dispose deletes
 * with everything written into it. Refusals are checked by the exception type, the exact sequence
 * of recorded message ids and, where it applies, an emptied model.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using Xunit;

namespace KMatrixImporter.Tests
{
    /// <summary>The members the host calls on ECUNetworkFileReader, with the stand-in model.</summary>
    public class ECUNetworkFileReaderTests : IDisposable
    {
        private readonly MessageRecorder recorder = new MessageRecorder();
        private readonly KMatrixStore store = new KMatrixStore();
        private readonly ECUNetworkFileReader reader;
        /// <summary>
        /// Formatting the Guid with "N" gives 32 hex digits without hyphens, so each test instance
        /// gets its own directory.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "kmatrix_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs before each test, binding the reader to the store before any import.
        /// </summary>
        public ECUNetworkFileReaderTests()
        {
            reader = new ECUNetworkFileReader(new SendMessage(recorder.Send));
            reader.SetDataStructureReference(store);
            Directory.CreateDirectory(temp);
        }

        /// <summary>
        /// Deletes the directory recursively, including any file a test wrote there.
        /// </summary>
        public void Dispose() => Directory.Delete(temp, true);

        /// <summary>
        /// Writes the text into the test's directory and returns the full path.
        /// </summary>
        private string Write(string name, string text)
        {
            string file = Path.Combine(temp, name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// All three samples expect no schema validation support; FIBEX 1.2.0 is reported as not
        /// supported, while 2.0.1 and FIBEX+ 1.4 count as minimal.
        /// </summary>
        [Theory]
        [InlineData("fibex12_network.xml", "FIBEX", "1.2.0", EKMatrixFileSupportInfo.NotSupported)]
        [InlineData("fibex20_network.xml", "FIBEX", "2.0.1", EKMatrixFileSupportInfo.Minimal)]
        [InlineData("fibex20_plus14.xml", "FIBEX+", "1.4", EKMatrixFileSupportInfo.Minimal)]
        public void GetFileInfo_ReportsFormatVersionAndSupport(string name, string format, string version, EKMatrixFileSupportInfo support)
        {
            IECUNetworkFileInfo info = reader.GetFileInfo(TestData.File(name));

            Assert.Equal((TestData.File(name), format, version, support, false),
                (info.FileName, info.FileFormat, info.FileVersion, info.FileSupportInfo, info.SchemaValidationSupported));
            // The reported modification time must equal the file's last write time.
            Assert.Equal(File.GetLastWriteTime(TestData.File(name)), info.FileModificationTime);
        }

        [Fact]
        public void DataObject_GivesTheImportsInfoAndReimportsTheFileFromIt()
        {
            // Works on a copy in the temporary directory, so the file can be deleted later without
            // touching the test data.
            string file = Write("network.xml", File.ReadAllText(TestData.File("fibex12_network.xml")));
            reader.ImportECUNetwork(file, false);
            // After an import, DataObject returns the file info of the imported file.
            IECUNetworkFileInfo info = (IECUNetworkFileInfo)reader.DataObject;
            Assert.Equal((file, "FIBEX", "1.2.0"), (info.FileName, info.FileFormat, info.FileVersion));

            // A project reload: another reader gets the stored info and imports the file again.
            KMatrixStore reloaded = new KMatrixStore();
            ECUNetworkFileReader projectReader = new ECUNetworkFileReader(new SendMessage(recorder.Send));
            projectReader.SetDataStructureReference(reloaded);
            // Setting the stored info on a new reader imports the file again into that reader's
            // store, so the frame counts of both stores must match.
            projectReader.DataObject = info;
            Assert.Equal(store.Entities.Frame.TopNodes.Count(), reloaded.Entities.Frame.TopNodes.Count());
            // The reader keeps the very instance it was given.
            Assert.Same(info, projectReader.DataObject);

            // Once the file is gone the stored info is refused.
            File.Delete(file);
            // Clears earlier messages, so only this refusal's messages are compared.
            recorder.Messages.Clear();
            // With the file deleted, the setter throws ArgumentException after sending the
            // file-not-found message.
            Assert.Throws<ArgumentException>(() => projectReader.DataObject = info);
            Assert.Equal(new[] { MessageIDList.Msg_408_IeoImportFileNotFound }, recorder.Ids);

            // Stored info of a FIBEX version no worker reads is refused as not supported.
            IECUNetworkFileInfo unsupported = reader.GetFileInfo(Write("v210.xml", "<fx:FIBEX xmlns:fx=\"http://www.asam.net/xml/fbx\" VERSION=\"2.1.0\"/>"));
            recorder.Messages.Clear();
            // FIBEX 2.1.0 is refused with the not-supported-format message.
            Assert.Throws<ArgumentException>(() => projectReader.DataObject = unsupported);
            Assert.Equal(new[] { MessageIDList.Msg_868_IeoImportNotSupportedFormat }, recorder.Ids);
        }

        [Fact]
        public void ClearDataStructure_EmptiesTheModelAndForgetsTheFile()
        {
            reader.ImportECUNetwork(TestData.File("fibex20_network.xml"), false);

            // Clearing runs after a real import, so the emptiness checked below comes from the
            // clear.
            reader.ClearDataStructure();

            Assert.Empty(store.Entities.Element.TopNodes);
            // Clearing also drops the file info, so DataObject becomes null.
            Assert.Null(reader.DataObject);
        }

        /// <summary>
        /// File info stored under the DataManager or the KMatrixImporter assembly maps to
        /// ECUNetworkFileInfo; an unknown assembly or type name yields null.
        /// </summary>
        [Theory]
        [InlineData("torneTec.FlexRayMM.DataManager", "torneTec.FlexRayMM.DataManager.ECUNetworkReader.ECUNetworkFileInfo", true)]
        [InlineData("torneTec.FlexRayMM.KMatrixImporter", "torneTec.FlexRayMM.KMatrixImporter.ECUNetworkFileInfo", true)]
        [InlineData("Other", "torneTec.FlexRayMM.KMatrixImporter.ECUNetworkFileInfo", false)]
        [InlineData("torneTec.FlexRayMM.KMatrixImporter", "torneTec.FlexRayMM.KMatrixImporter.Other", false)]
        public void GetDeserializationType_MapsStoredFileInfoNames(string assembly, string type, bool known)
        {
            Type result = reader.GetDeserializationType(new AssemblyName(assembly), type);

            Assert.Equal(known ? typeof(ECUNetworkFileInfo) : null, result);
        }

        /// <summary>Each refusal sends its message, then the cancel message, empties the model and throws.</summary>
        [Theory]
        [InlineData(null, MessageIDList.Msg_408_IeoImportFileNotFound)]
        [InlineData("<CANDB VERSION=\"1.0\"/>", MessageIDList.Msg_869_IeoImportAdapterFailure)]
        [InlineData("<fx:FIBEX xmlns:fx=\"http://www.asam.net/xml/fbx\" VERSION=\"2.1.0\"/>", MessageIDList.Msg_868_IeoImportNotSupportedFormat)]
        public void ImportECUNetwork_RefusesMissingUnknownAndUnsupportedFiles(string content, MessageIDList message)
        {
            // A valid import first fills the model, so the emptiness checked at the end comes from
            // the refusal.
            reader.ImportECUNetwork(TestData.File("fibex20_network.xml"), false);
            recorder.Messages.Clear();
            // A null content leaves the file unwritten, which produces the file-not-found case.
            string file = content == null ? Path.Combine(temp, "missing.xml") : Write("file.xml", content);

            // ImportECUNetwork refuses with ApplicationException, whereas the DataObject setter
            // throws ArgumentException.
            Assert.Throws<ApplicationException>(() => reader.ImportECUNetwork(file, false));

            // The specific message always sits between the start message and the cancel message.
            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, message, MessageIDList.Msg_931_IeoImportFileCancelled }, recorder.Ids);
            Assert.Empty(store.Entities.Element.TopNodes);
        }

        /// <summary>A FIBEX root the creator does not find (it looks for "fx:FIBEX") is reported once.</summary>
        [Fact]
        public void ImportECUNetwork_ReportsAFibexRootNotFoundOnce()
        {
            // The root element has no fx prefix and no FIBEX namespace.
            string file = Write("file.xml", "<FIBEX VERSION=\"2.0.1\"/>");

            Assert.Throws<ApplicationException>(() => reader.ImportECUNetwork(file, false));

            // Only M034 appears between start and cancel, with no second message for the same
            // refusal.
            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.M034_KMatrixNotFibexVersion,
                MessageIDList.Msg_931_IeoImportFileCancelled }, recorder.Ids);
        }
    }
}
