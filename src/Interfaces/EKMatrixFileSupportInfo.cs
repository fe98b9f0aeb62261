namespace torneTec.FlexRayMM.KMatrixImporter.Interfaces
{
    /// <summary>
    /// How far the importer supports a file. The values are stored with a project's file info,
    /// so they keep their numbers.
    /// </summary>
    public enum EKMatrixFileSupportInfo
    {
        Complete = 0,
        Minimal = 1,
        NotSupported = 2
    }
}
