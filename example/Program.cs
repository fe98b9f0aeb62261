// The host's part, and no more: it creates the K-Matrix model and a console message sink, hands
// both to ECUNetworkFileReader, imports the file given on the command line and prints the result.
using System;
using System.IO;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;

/// <summary>
/// Console host that imports one K-Matrix file and lists what landed in the model, so the whole run
/// happens in Main.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit code 2 means wrong usage, 1 means the importer refused the file, and 0 means the
    /// listing was printed.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
            return 2;
        }

        // The reader fills the model handed to it through SetDataStructureReference, and the
        // listing below reads it back through model.Entities.
        KMatrixStore model = new KMatrixStore();
        ECUNetworkFileReader reader = new ECUNetworkFileReader(new ConsoleMessageSaver());
        reader.SetDataStructureReference(model);

        // Only an IOException is caught here, so the import below is still attempted. {3:u} prints
        // the modification time, converted to UTC first, in sortable universal form.
        try
        {
            IECUNetworkFileInfo info = reader.GetFileInfo(args[0]);
            Console.WriteLine("File: {0}, {1} {2}, {3:u}, support {4}, schema validation {5}", info.FileName, info.FileFormat,
                info.FileVersion, info.FileModificationTime.ToUniversalTime(), info.FileSupportInfo, info.SchemaValidationSupported);
        }
        catch (IOException exc)
        {
            // The import below sends its own messages about such a file.
            Console.WriteLine("File: {0}", exc.Message);
        }

        Console.WriteLine("Messages:");
        try
        {
            // Every message the import sends goes through ConsoleMessageSaver, so it appears under
            // the "Messages:" heading. false is passed as acceptPDUFormatsOnly.
            reader.ImportECUNetwork(args[0], false);
        }
        catch (ApplicationException)
        {
            Console.WriteLine("Import refused.");
            return 1;
        }

        IKMatrixEntities e = model.Entities;
        // Labels an object by its short name, or by its ID when the short name is null.
        Func<IObjectBase, string> name = o => e.Element.Data.ShortName.GetValue(o) ?? e.Element.Data.Id.GetValue(o);
        foreach (IObjectBase cluster in e.Cluster.TopNodes)
        {
            Console.WriteLine("Cluster {0}: speed {1}, cycle {2}, static slots {3}", name(cluster), e.Cluster.Data.Speed.GetValue(cluster),
                e.Cluster.Data.GdCycle.GetValue(cluster), e.Cluster.Data.GNumberOfStaticSlots.GetValue(cluster));
        }
        foreach (IObjectBase channel in e.Channel.TopNodes)
        {
            Console.WriteLine("Channel {0} ({1})", name(channel), e.Channel.Data.FlexRayChannelName.GetValue(channel));
        }
        foreach (IObjectBase ecu in e.ECU.TopNodes)
        {
            Console.WriteLine("ECU {0}: controllers {1}", name(ecu),
                string.Join(", ", e.ECU.Relations.IsParentOfKMatrixCommunicationController.Children(ecu).Select(name)));
        }
        // LPDUs are listed by slot ID, and each one is followed by its frames and their signal
        // instances.
        foreach (IObjectBase lpdu in e.LPDU.TopNodes.OrderBy(l => e.LPDU.Data.SlotId.GetValue(l)))
        {
            // ", dynamic" is added only when the flag is true; false and null both add nothing.
            Console.WriteLine("LPDU {0}: slot {1}, base cycle {2}, repetition {3}, length {4}{5}", name(lpdu), e.LPDU.Data.SlotId.GetValue(lpdu),
                e.LPDU.Data.BaseCycle.GetValue(lpdu), e.LPDU.Data.CycleRepetition.GetValue(lpdu), e.LPDU.Data.PayloadLength.GetValue(lpdu),
                e.LPDU.Data.IsDynamicFlexRayFrame.GetValue(lpdu) == true ? ", dynamic" : "");
            foreach (IObjectBase frame in e.LPDU.Relations.IsParentOfKMatrixFrame.Children(lpdu))
            {
                Console.WriteLine("  Frame {0}: length {1}", name(frame), e.Frame.Data.PayloadLength.GetValue(frame));
                foreach (IObjectBase instance in e.Frame.Relations.IsParentOfKMatrixSignalInstance.Children(frame))
                {
                    // An instance can link to any number of signals, so all their names are
                    // joined, and the list may be empty.
                    Console.WriteLine("    Signal {0}: bit position {1}",
                        string.Join(", ", e.SignalInstance.Relations.IsChildOfKMatrixSignal.Children(instance).Select(name)),
                        e.SignalInstance.Data.BitPosition.GetValue(instance));
                }
            }
        }
        Console.WriteLine("Signals: {0}", string.Join(", ", e.Signal.TopNodes.Select(name)));
        return 0;
    }
}

/// <summary>The host's message manager: prints the importer's messages and the bus-data importer's numbered ones.</summary>
internal sealed class ConsoleMessageSaver : IMessageManagerMessageSaver
{
    /// <summary>
    /// The source object is ignored; only the ID, priority and parameters are printed.
    /// </summary>
    public void SendMessage(MessageIDList messageId, MessagePriority priority, object source, params object[] parameters) =>
        Print(messageId, priority, parameters);

    /// <summary>
    /// The module numbers and culture are ignored, so the numbered messages print just like the
    /// others.
    /// </summary>
    public void SendMessage(int messageId, MessagePriority priority, int mainModuleNumber, int subModuleNumber,
        System.Globalization.CultureInfo culture, params object[] messageParameters) => Print(messageId, priority, messageParameters);

    /// <summary>
    /// A null parameter array prints as an empty list, and Convert.ToString turns a null parameter
    /// into an empty string.
    /// </summary>
    private static void Print(object id, MessagePriority priority, object[] parameters) =>
        Console.WriteLine("  message {0} ({1}) {2}", id, priority, string.Join(", ", (parameters ?? new object[0]).Select(p => Convert.ToString(p))));
}
