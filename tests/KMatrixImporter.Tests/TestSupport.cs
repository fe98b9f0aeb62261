using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.MessageManager.Interfaces;

// CBDIAdapter builds ids in a static StringBuilder, so two imports must not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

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

    /// <summary>A host message manager: the importer's own messages go to the recorder, the bus-data importer's numbered ones are kept.</summary>
    internal sealed class MessageSaver : IMessageManagerMessageSaver
    {
        private readonly MessageRecorder m_Recorder;
        public readonly List<(int Id, MessagePriority Priority, string Parameters)> Numbered = new List<(int, MessagePriority, string)>();

        public MessageSaver(MessageRecorder recorder) => m_Recorder = recorder;

        public void SendMessage(MessageIDList messageId, MessagePriority priority, object source, params object[] parameters) =>
            m_Recorder.Send(messageId, priority, source, parameters);

        public void SendMessage(int messageId, MessagePriority priority, int mainModuleNumber, int subModuleNumber, System.Globalization.CultureInfo culture, params object[] messageParameters) =>
            Numbered.Add((messageId, priority, string.Join(" ", messageParameters)));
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
