/*
 * Caches accessor and entity interface references from an IKMatrixData model once, so importer
 * code can reach them through short properties. The constructor calls InitializeAccessors, which
 * reads Entities. For most entity kinds it stores the entity interface together with its Data and
 * Relations sub-interfaces. Root and Element are stored only as entity interfaces, and the string
 * accessors cover shared fields such as Id and ShortName. Every property has a private setter and
 * is assigned only during construction, so the cached references stay fixed for the life of the
 * instance.
 */
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

namespace torneTec.FlexRayMM.KMatrixImporter.Internal
{
  #region BDASAccessors
  /// <summary>
  /// Cashing of the eMIP attribute or reference accessors for easier guaranteed access in case of eMIP changes.
  /// </summary>

  internal class BDASAccessors
  {
    #region Data Accessors
    #region IElementData acessors
    /// <summary>
    /// String field accessors. Id, FibexId, ShortName and EntityTypeName are read from the Element
    /// data interface.
    /// </summary>
    internal IDataAccessor<string> IdAcc { get; private set; }
    internal IDataAccessor<string> FibexIdAcc { get; private set; }
    internal IDataAccessor<string> ShortNameAcc { get; private set; }
    /// <summary>
    /// LongNameEn, LongNameDe, DescriptionEn and DescriptionDe are assigned from the Cluster data
    /// interface in InitializeAccessors.
    /// </summary>
    internal IDataAccessor<string> LongNameEnAcc { get; private set; }
    internal IDataAccessor<string> LongNameDeAcc { get; private set; }
    internal IDataAccessor<string> DescriptionEnAcc { get; private set; }
    internal IDataAccessor<string> DescriptionDeAcc { get; private set; }
    internal IDataAccessor<string> EntityTypeAcc { get; private set; }
    #endregion
    #endregion
    #region Entities Accessors
    /// <summary>
    /// Root is cached without a Data or Relations pair.
    /// </summary>
    internal IKMatrixRoot rootIfc { get; private set; }
    /// <summary>
    /// From here on, the properties come in groups of three per entity kind: the entity interface,
    /// then its Data and Relations interfaces.
    /// </summary>
    internal IKMatrixAbstractFrame abstractFrameIfc { get; private set; }
    internal IKMatrixAbstractFrameData abstractFrameDataIfc { get; private set; }
    internal IKMatrixAbstractFrameRelations abstractFrameRelIfc { get; private set; }
    internal IKMatrixAbstractPort abstractPortIfc { get; private set; }
    internal IKMatrixAbstractPortData abstractPortDataIfc { get; private set; }
    internal IKMatrixAbstractPortRelations abstractPortRelIfc { get; private set; }
    internal IKMatrixAbsolutelyScheduledTiming astIfc { get; private set; }
    internal IKMatrixAbsolutelyScheduledTimingData astDataIfc { get; private set; }
    internal IKMatrixAbsolutelyScheduledTimingRelations astRelIfc { get; private set; }
    internal IKMatrixCommunicationController ccIfc { get; private set; }
    internal IKMatrixCommunicationControllerData ccDataIfc { get; private set; }
    internal IKMatrixCommunicationControllerRelations ccRelIfc { get; private set; }
    internal IKMatrixChannel channelIfc { get; private set; }
    internal IKMatrixChannelData channelDataIfc { get; private set; }
    internal IKMatrixChannelRelations channelRelIfc { get; private set; }
    internal IKMatrixCluster clusterIfc { get; private set; }
    internal IKMatrixClusterData clusterDataIfc { get; private set; }
    internal IKMatrixClusterRelations clusterRelIfc { get; private set; }
    internal IKMatrixCoding codingIfc { get; private set; }
    internal IKMatrixCodingData codingDataIfc { get; private set; }
    internal IKMatrixCodingRelations codingRelIfc { get; private set; }
    internal IKMatrixECU ecuIfc { get; private set; }
    internal IKMatrixECUData ecuDataIfc { get; private set; }
    internal IKMatrixECURelations ecuRelIfc { get; private set; }
    /// <summary>
    /// Element has no Data or Relations pair here; its field accessors are the string properties
    /// above.
    /// </summary>
    internal IKMatrixElement elementIfc { get; private set; }
    internal IKMatrixFrame frameIfc { get; private set; }
    internal IKMatrixFrameData frameDataIfc { get; private set; }
    internal IKMatrixFrameRelations frameRelIfc { get; private set; }
    internal IKMatrixInPort inportIfc { get; private set; }
    internal IKMatrixInPortData inportDataIfc { get; private set; }
    internal IKMatrixInPortRelations inportRelIfc { get; private set; }
    internal IKMatrixLPDU lpduIfc { get; private set; }
    internal IKMatrixLPDUData lpduDataIfc { get; private set; }
    internal IKMatrixLPDURelations lpduRelIfc { get; private set; }
    internal IKMatrixFrameMultiplexer multiPlexerIfc { get; private set; }
    internal IKMatrixFrameMultiplexerData multiPlexerDataIfc { get; private set; }
    internal IKMatrixFrameMultiplexerRelations multiPlexerRelIfc { get; private set; }
    internal IKMatrixOutPort outportIfc { get; private set; }
    internal IKMatrixOutPortData outportDataIfc { get; private set; }
    internal IKMatrixOutPortRelations outportRelIfc { get; private set; }
    internal IKMatrixSubFrame subFrameIfc { get; private set; }
    internal IKMatrixSubFrameData subFrameDataIfc { get; private set; }
    internal IKMatrixSubFrameRelations subFrameRelIfc { get; private set; }
    internal IKMatrixSignal signalIfc { get; private set; }
    internal IKMatrixSignalData signalDataIfc { get; private set; }
    internal IKMatrixSignalRelations signalRelIfc { get; private set; }
    internal IKMatrixSignalInstance signalInstanceIfc { get; private set; }
    internal IKMatrixSignalInstanceData signalInstanceDataIfc { get; private set; }
    internal IKMatrixSignalInstanceRelations signalInstanceRelIfc { get; private set; }

    #endregion
    /// <summary>
    /// kMatrixData, its Entities and each entity property read below must be non-null; otherwise
    /// construction fails with NullReferenceException partway through.
    /// </summary>
    public BDASAccessors(IKMatrixData kMatrixData)
    {
      InitializeAccessors(kMatrixData);
    }

    /// <summary>
    /// Initializes all accessors one by one (using the getter properties).
    /// </summary>
    private void InitializeAccessors(IKMatrixData kMatrixData)
    {
      IKMatrixEntities model = kMatrixData.Entities;
      IKMatrixData m = kMatrixData;
      // element data accessors from eMIP 
      IdAcc = m.Entities.Element.Data.Id;
      // Each accessor is fetched once here, and later reads of the property return this same
      // reference without going back through the model.
      FibexIdAcc = m.Entities.Element.Data.FibexId;
      ShortNameAcc = m.Entities.Element.Data.ShortName;
      // These four come from Cluster.Data rather than Element.Data.
      LongNameEnAcc = m.Entities.Cluster.Data.LongNameEn;
      LongNameDeAcc = m.Entities.Cluster.Data.LongNameDe;
      DescriptionEnAcc = m.Entities.Cluster.Data.DescriptionEn;
      DescriptionDeAcc = m.Entities.Cluster.Data.DescriptionDe;
      EntityTypeAcc = m.Entities.Element.Data.EntityTypeName;

      // Cached alone, with no derived interfaces.
      rootIfc = m.Entities.Root;

      // Accessors for AbstractFrame
      abstractFrameIfc = m.Entities.AbstractFrame;
      // Data and Relations are read from the entity reference just stored, so each entity property
      // must be assigned before its pair.
      abstractFrameDataIfc = abstractFrameIfc.Data;
      abstractFrameRelIfc = abstractFrameIfc.Relations;

      // Accessors for AbstractPort
      abstractPortIfc = m.Entities.AbstractPort;
      abstractPortDataIfc = abstractPortIfc.Data;
      abstractPortRelIfc = abstractPortIfc.Relations;


      // Accessors for AbsolutelyScheduledTiming
      astIfc = m.Entities.AbsolutelyScheduledTiming;
      // Same three-step pattern as AbstractFrame: the entity first, then its Data and Relations.
      astDataIfc = astIfc.Data;
      astRelIfc = astIfc.Relations;


      // Accessors for CommunicationController
      ccIfc = m.Entities.CommunicationController;
      ccDataIfc = ccIfc.Data;
      ccRelIfc = ccIfc.Relations;

      // Accessors for Channel
      channelIfc = m.Entities.Channel;
      channelDataIfc = channelIfc.Data;
      channelRelIfc = channelIfc.Relations;


      // Accessors for Cluster
      clusterIfc = m.Entities.Cluster;
      clusterDataIfc = clusterIfc.Data;
      clusterRelIfc = clusterIfc.Relations;


      // Accessors for Coding
      codingIfc = m.Entities.Coding;
      codingDataIfc = codingIfc.Data;
      codingRelIfc = codingIfc.Relations;


      // Accessors for ECU
      ecuIfc = m.Entities.ECU;
      ecuDataIfc = ecuIfc.Data;
      ecuRelIfc = ecuIfc.Relations;


      // Accessors for Element
      elementIfc = m.Entities.Element;


      // Accessors for Frame
      frameIfc = m.Entities.Frame;
      // Frame's Data and Relations are kept apart from AbstractFrame's, so importer code can use
      // either view.
      frameDataIfc = frameIfc.Data;
      frameRelIfc = frameIfc.Relations;


      // Accessors for InPort
      inportIfc = m.Entities.InPort;
      inportDataIfc = inportIfc.Data;
      inportRelIfc = inportIfc.Relations;


      // Accessors for LPDU
      lpduIfc = m.Entities.LPDU;
      lpduDataIfc = lpduIfc.Data;
      lpduRelIfc = lpduIfc.Relations;


      // Accessors for FrameMultiplexer
      multiPlexerIfc = m.Entities.FrameMultiplexer;
      // The multiplexer group follows the same order: entity, then Data, then Relations.
      multiPlexerDataIfc = multiPlexerIfc.Data;
      multiPlexerRelIfc = multiPlexerIfc.Relations;


      // Accessors for OutPort
      outportIfc = m.Entities.OutPort;
      outportDataIfc = outportIfc.Data;
      outportRelIfc = outportIfc.Relations;


      // Accessors for SubFrame
      subFrameIfc = m.Entities.SubFrame;
      subFrameDataIfc = subFrameIfc.Data;
      subFrameRelIfc = subFrameIfc.Relations;


      // Accessors for Signal
      signalIfc = m.Entities.Signal;
      signalDataIfc = signalIfc.Data;
      signalRelIfc = signalIfc.Relations;


      // Accessors for SignalInstance
      signalInstanceIfc = m.Entities.SignalInstance;
      signalInstanceDataIfc = signalInstanceIfc.Data;
      // This is the last assignment; once it runs, every property of the class has been set.
      signalInstanceRelIfc = signalInstanceIfc.Relations;
    }
  }

  #endregion
}
