namespace torneTec.FlexRayMM.KMatrixImporter.Interfaces
{
    using System;

    /// <summary>
    /// Read-only description of an ECU network file: name, time, format, version and how far the
    /// importer supports it.
    /// </summary>
    public interface IECUNetworkFileInfo
    {
        string FileName { get; }

        DateTime FileModificationTime { get; }

        string FileFormat { get; }

        string FileVersion { get; }

        EKMatrixFileSupportInfo FileSupportInfo { get; }

        bool SchemaValidationSupported { get; }
    }
}
