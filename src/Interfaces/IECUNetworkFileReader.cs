namespace torneTec.FlexRayMM.KMatrixImporter.Interfaces
{
    using System;
    using System.Collections;
    using System.Reflection;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

    /// <summary>
    /// What the host calls on the K-Matrix importer: it hands in the data model, asks for file
    /// info and imports an ECU network file into the model.
    /// </summary>
    public interface IECUNetworkFileReader
    {
        object DataObject { get; set; }

        void SetDataStructureReference(IKMatrixData kMatrixData);

        IECUNetworkFileInfo GetFileInfo(string fileName);

        void ImportECUNetwork(string fileName, bool acceptPDUFormatsOnly);

        ICollection GetSupportedFileFormats();

        ICollection GetSupportedFileFormatVersion(string fileFormat);

        void ClearDataStructure();

        Type GetDeserializationType(AssemblyName assemblyName, string typeName);
    }
}
