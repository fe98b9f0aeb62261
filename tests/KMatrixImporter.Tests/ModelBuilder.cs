/*
 * Creates objects in one KMatrixStore and links them with the store's parent relations, so tests
 * can build a K-Matrix model piece by piece. Frames hang under out-ports, and timings and signal
 * instances hang under frames. Each method generates a single object under the id it is given,
 * sets a few data fields, adds its relations and returns the object for the next call. Ids reads
 * back element ids in sorted order, so a test can compare a result set without relying on the
 * order the relations return.
 */
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using TorneTec.Hbc.Data;

namespace KMatrixImporter.Tests
{
    /// <summary>Builds small K-Matrix models through the store, linked the way the workers link them.</summary>
    internal sealed class ModelBuilder
    {
        /// <summary>
        /// All objects go into this one store, and E is a shortcut to its entities, so every helper
        /// call adds to the same model.
        /// </summary>
        public readonly KMatrixStore Store = new KMatrixStore();

        public IKMatrixEntities E => Store.Entities;

        public IObjectBase Cluster(uint staticSlots)
        {
            // Only the static slot count is set here, and the cluster is not linked to any channel
            // by this method.
            IObjectBase cluster = E.Cluster.Generate("CL");
            E.Cluster.Data.GNumberOfStaticSlots.SetValue(cluster, staticSlots);
            return cluster;
        }

        public IObjectBase Channel(char name)
        {
            // The id is "CH" followed by the channel letter, so two channels with the same letter
            // would be generated under the same id.
            IObjectBase channel = E.Channel.Generate("CH" + name);
            E.Channel.Data.FlexRayChannelName.SetValue(channel, name);
            return channel;
        }

        /// <summary>A frame (PDU) with its fibex id, slot and payload length in bytes.</summary>
        public IObjectBase Frame(string id, int slot, int payloadLength, string fibexId = null)
        {
            IObjectBase frame = E.Frame.Generate(id);
            // FibexId falls back to the object id when none is given, so Frame("F1", 1, 8) gets
            // FibexId "F1".
            E.Frame.Data.FibexId.SetValue(frame, fibexId ?? id);
            E.Frame.Data.SlotId.SetValue(frame, slot);
            E.Frame.Data.PayloadLength.SetValue(frame, payloadLength);
            return frame;
        }

        public IObjectBase Timing(IObjectBase frame, int baseCycle, int cycleRepetition, ushort? pduPosition = null, short? updateBit = null)
        {
            // The timing id is built from the frame's element id and both cycle values, e.g. frame
            // "F1" with base 0 and repetition 4 gives "F1_AST_0_4".
            IObjectBase ast = E.AbsolutelyScheduledTiming.Generate(E.Element.Data.Id.GetValue(frame) + "_AST_" + baseCycle + "_" + cycleRepetition);
            E.AbsolutelyScheduledTiming.Data.BaseCycle.SetValue(ast, baseCycle);
            E.AbsolutelyScheduledTiming.Data.CycleRepetition.SetValue(ast, cycleRepetition);
            // An omitted pduPosition or updateBit is stored as null rather than a default number.
            E.AbsolutelyScheduledTiming.Data.PDUPosition.SetValue(ast, pduPosition);
            E.AbsolutelyScheduledTiming.Data.PDUUpdateBitPosition.SetValue(ast, updateBit);
            // Relations take the child first and the parent second, here the timing and then its
            // frame.
            E.Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(ast, frame);
            return ast;
        }

        /// <summary>An out-port of the controller on the channel that sends the frame.</summary>
        public IObjectBase OutPort(IObjectBase frame, IObjectBase channel, IObjectBase controller)
        {
            // The port id combines the frame id and the channel id, e.g. "OP_F1_CHA".
            IObjectBase port = E.OutPort.Generate("OP_" + E.Element.Data.Id.GetValue(frame) + "_" + E.Element.Data.Id.GetValue(channel));
            E.Channel.Relations.IsParentOfKMatrixOutPort.Add(port, channel);
            E.CommunicationController.Relations.IsParentOfKMatrixOutPort.Add(port, controller);
            // Making the frame a child of the port is what puts the frame on the port's channel
            // and controller.
            E.AbstractPort.Relations.IsParentOfKMatrixFrame.Add(frame, port);
            return port;
        }

        public IObjectBase SignalInstance(IObjectBase frame, string id, uint bitPosition)
        {
            IObjectBase signalInstance = E.SignalInstance.Generate(id);
            E.SignalInstance.Data.FibexId.SetValue(signalInstance, id);
            E.SignalInstance.Data.BitPosition.SetValue(signalInstance, bitPosition);
            E.Frame.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, frame);
            return signalInstance;
        }

        public string[] Ids(System.Collections.Generic.IEnumerable<IObjectBase> objects) =>
            objects.Select(o => E.Element.Data.Id.GetValue(o)).OrderBy(id => id).ToArray();
    }
}
