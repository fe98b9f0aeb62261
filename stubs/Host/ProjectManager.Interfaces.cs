// Stand-in for the host program's project manager interface
// (namespace torneTec.FlexRayMM.ProjectManager.Interfaces).
// The importer only implements IProjectComponent and calls none of its members.

namespace torneTec.FlexRayMM.ProjectManager.Interfaces
{
    /// <summary>Marks a component the project manager can hold.</summary>
    public interface IProjectComponent
    {
    }
}
