using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    }
}
