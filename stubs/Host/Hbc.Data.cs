// Stand-in for the host's data-access base types (TorneTec.Hbc.Data, torneTec.DataAccessInterface,
// torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common). Only the members the importer uses.
namespace torneTec.DataAccessInterface
{
    public interface IDataMapper<TObject, TValue>
    {
        TValue GetValue(TObject entity);
        void SetValue(TObject entity, TValue value);
    }
}

namespace TorneTec.Hbc.Data
{
    /// <summary>Opaque handle of one entity of the K-Matrix model.</summary>
    public interface IObjectBase { }

    /// <summary>Reads and writes one value of an entity.</summary>
    public interface IDataAccessor<T> : torneTec.DataAccessInterface.IDataMapper<IObjectBase, T> { }
}

namespace torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common
{
    public interface IBusEntityData
    {
        TorneTec.Hbc.Data.IDataAccessor<string> EntityTypeName { get; }
    }
}
