using System.Collections.Generic;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    //==================================================================================
    //** Purpose: All PDU instances will be top-down sorted per FIBEX-ID(Key), Slot-ID(Key), Sender-ID(Key) and Channel(Key).
    internal class IPduInstancesPerFibexId : Dictionary<string, IPduInstancesPerSlotId>
    {
    }


    /// <summary>
    /// Second level, keyed by slot ID.
    /// </summary>
    internal class IPduInstancesPerSlotId : Dictionary<int, IPduInstancesPerSenderId>
    {
    }


    /// <summary>
    /// Third level, keyed by sender ID.
    /// </summary>
    internal class IPduInstancesPerSenderId : Dictionary<string, IPduInstancesPerChannel>
    {
    }


    /// <summary>
    /// Innermost level, keyed by a channel character; each list holds the instances that share all
    /// four keys.
    /// </summary>
    internal class IPduInstancesPerChannel : Dictionary<char, IList<IObjectBase>>
    {
    }


}
