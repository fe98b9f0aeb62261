using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace KMatrixImporter.Tests
{
    /// <summary>A message sink that keeps what the importer sends, as the host's message manager would.</summary>
    internal sealed class MessageRecorder
    {
        public readonly List<(MessageIDList Id, MessagePriority Priority, object[] Parameters)> Messages =
            new List<(MessageIDList, MessagePriority, object[])>();

        public void Send(MessageIDList messageId, MessagePriority priority, object source, params object[] parameters)
        {
            Messages.Add((messageId, priority, parameters ?? new object[0]));
        }

        public IEnumerable<MessageIDList> Ids => Messages.Select(m => m.Id);
    }

    internal static class TestData
    {
        /// <summary>Full path of a sample file under Data/.</summary>
        public static string File(string name) => Path.Combine(System.AppContext.BaseDirectory, "Data", name);

        /// <summary>Imports a file as the host does: a model and a message sink handed to ECUNetworkFileReader.</summary>
        public static void Import(string file, KMatrixStore store, MessageRecorder recorder, bool acceptPDUFormatsOnly = false)
        {
            ECUNetworkFileReader reader = new ECUNetworkFileReader(new SendMessage(recorder.Send));
            reader.SetDataStructureReference(store);
            reader.ImportECUNetwork(file, acceptPDUFormatsOnly);
        }
    }
}
