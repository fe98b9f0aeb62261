/*
 * Imports a FIBEX XML file into the K-matrix data model. ReadECUNetwork loads the document,
 * registers the XPath prefixes, strips comment nodes and records the file's format, version and
 * time on the root node. It then rejects nested multiplexers and builds the cluster, its channels
 * and the ECUs, followed by derived values, AST optimisation, LPDU creation and post-checks. The
 * XML root and namespace manager must be set before CheckInputFile and the other steps run,
 * because they query through both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
	internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
	{
		/// <summary>
		/// Document element of the loaded file, assigned in ReadECUNetwork before any query uses
		/// it.
		/// </summary>
		private XmlElement m_XmlRoot;

		/// <summary>
		/// Maps the fx, flexray, ho and xsi prefixes, so every prefixed XPath query here must pass
		/// this manager.
		/// </summary>
		private XmlNamespaceManager m_XmlNamespaceManager;

		private XmlDocument FibexDoc;

		/// <summary>
		/// First existing top node, or a newly generated one; the file metadata values are stored
		/// against it.
		/// </summary>
		private IObjectBase Root;

		private StringBuilder StringBld;

		/// <summary>
		/// This and the following lookup dictionaries are created empty in the constructor and are
		/// instance state shared by the import steps.
		/// </summary>
		private Dictionary<string, XmlNode> SignalDictionary;

		private Dictionary<string, XmlNode> FrameTriggeringDictionary;

		private Dictionary<string, XmlNode> SubFramesDictionary;

		private Dictionary<string, XmlNode> CodingDictionary;

		private Dictionary<string, XmlNode> UnitDictionary;

		private Dictionary<string, XmlNode> SignalInstanceDictionary;

		private Dictionary<string, XmlNode> SignalGroupDictionary;

		private Dictionary<string, XmlNode> FrameDictionary;

		private Dictionary<string, XmlNode> FctnInputPortDictionary;

		public FIBEXPlusImporter m_FIBEXPlusImporter;

		/// <summary>
		/// Set true only when the cluster has exactly two channels; nothing here resets it to
		/// false.
		/// </summary>
		private bool isTwoChannelSystem;

		public ECUNetworkFIBEX2_0Importer(SendMessage sendMessage) : base(sendMessage)
		{
			FibexDoc = new XmlDocument();
			StringBld = new StringBuilder();
			SignalDictionary = new Dictionary<string, XmlNode>();
			FrameTriggeringDictionary = new Dictionary<string, XmlNode>();
			SubFramesDictionary = new Dictionary<string, XmlNode>();
			CodingDictionary = new Dictionary<string, XmlNode>();
			UnitDictionary = new Dictionary<string, XmlNode>();
			SignalInstanceDictionary = new Dictionary<string, XmlNode>();
			FrameDictionary = new Dictionary<string, XmlNode>();
			SignalGroupDictionary = new Dictionary<string, XmlNode>();
			FctnInputPortDictionary = new Dictionary<string, XmlNode>();
		}

		public override void ReadECUNetwork(string inputFileName, bool acceptPDUFormatsOnly, IKMatrixData kMatrixData)
		{
			base.ReadECUNetwork(inputFileName, acceptPDUFormatsOnly, kMatrixData);
			IKMatrixRoot data = kMatrixEntities.Root;
			// A missing file is reported through the message callback first, because the thrown
			// exception carries no text of its own.
			if (!File.Exists(inputFileName))
			{
				m_SendMessage(MessageIDList.FIBEX2_0_FIBEXFILENOTFOUND, MessagePriority.INFORM, this, null);
				throw new InvalidDataException();
			}
			try
			{
				// With no resolver, Load does not fetch external DTDs or entities named in the
				// file.
				FibexDoc.XmlResolver = null;
				FibexDoc.Load(inputFileName);
			}
			catch (XmlException)
			{
				// Only XmlException is turned into this message; other load failures propagate
				// unchanged.
				m_SendMessage(MessageIDList.FIBEX2_0_NOTWELLFORMEDXMLDOCUMENT, MessagePriority.INFORM, this, null);
				throw new InvalidDataException();
			}
			m_XmlNamespaceManager = new XmlNamespaceManager(FibexDoc.NameTable);
			m_XmlNamespaceManager.AddNamespace("fx", "http://www.asam.net/xml/fbx");
			m_XmlNamespaceManager.AddNamespace("flexray", "http://www.asam.net/xml/fbx/flexray");
			m_XmlNamespaceManager.AddNamespace("ho", "http://www.asam.net/xml");
			m_XmlNamespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
			// Removing comments keeps FibexDoc.LastChild on the root element even when a comment
			// follows it, which the version lookup below depends on.
			XmlNodeList list = FibexDoc.SelectNodes("//comment()", m_XmlNamespaceManager);
			foreach (XmlNode comment in list)
			{
				comment.ParentNode.RemoveChild(comment);
			}
			m_XmlRoot = FibexDoc.DocumentElement;
			Root = ((kMatrixEntities.Root.TopNodes.Any()) ? kMatrixEntities.Root.TopNodes.First() : kMatrixEntities.Root.Generate());
			FIBEXPlusImporterWorkerCreator fIBEXPlusImporterWorkerCreator = new FIBEXPlusImporterWorkerCreator(m_SendMessage);
			// A null result means the file is treated as plain FIBEX rather than the PDU-based
			// FIBEX+ format.
			m_FIBEXPlusImporter = fIBEXPlusImporterWorkerCreator.CreateFIBEXPlusImporter(m_XmlRoot, m_XmlNamespaceManager, kMatrixEntities);
			// When the caller accepts only PDU formats, a plain FIBEX file is reported and
			// rejected.
			if (acceptPDUFormatsOnly && m_FIBEXPlusImporter == null)
			{
				m_SendMessage(MessageIDList.FIBEX2_0_INTERNALFORMATTYPEISNOTPDUBASEDIN_ERROR, MessagePriority.INFORM, this, null);
				throw new InvalidDataException();
			}
			data.Data.ECUNetworkFileName.SetValue(Root, inputFileName);
			if (m_FIBEXPlusImporter != null)
			{
				data.Data.ECUNetworkFileFormat.SetValue(Root, "FIBEX+");
				data.Data.ECUNetworkFileVersion.SetValue(Root, m_FIBEXPlusImporter.FIBEXPlusVersion);
				data.Data.ECUNetworkFileIsPDUBased.SetValue(Root, true);
			}
			else
			{
				data.Data.ECUNetworkFileFormat.SetValue(Root, "FIBEX");
				// Plain FIBEX takes its version from the trimmed VERSION attribute of the
				// document's last child.
				data.Data.ECUNetworkFileVersion.SetValue(Root, FibexDoc.LastChild.Attributes["VERSION"].Value.Trim());
				data.Data.ECUNetworkFileIsPDUBased.SetValue(Root, false);
			}
			data.Data.ECUNetworkFileTime.SetValue(Root, File.GetLastWriteTime(inputFileName));
			// Runs after the root and namespace manager are set, since the nested-multiplexer
			// check queries through both.
			CheckInputFile(inputFileName);
			GetXmlNodes();
			ExploreProject();
			XmlNode clusterNode = GetClusterNode();
			IObjectBase cluster = GetCluster(clusterNode);
			IList<XmlNode> channels = GetChannels(clusterNode);
			foreach (XmlNode item in channels)
			{
				GetChannel(cluster, item);
			}
			// Example: a cluster with channels A and B counts 2 and sets the flag; one channel
			// leaves it false.
			if (kMatrixEntities.Cluster.Relations.IsParentOfKMatrixChannel.Children(cluster).Count() == 2)
			{
				isTwoChannelSystem = true;
			}
			ExploreECUs();
			CalculateMissingParameter();
			PostChecking();
			if (m_FIBEXPlusImporter != null)
			{
				m_FIBEXPlusImporter.PostChecking();
				// The optimiser gets true on the FIBEX+ path and false for plain FIBEX.
				ASTOptimizer.OptimizeASTs(m_SendMessage, true, kMatrixEntities);
			}
			else
			{
				ASTOptimizer.OptimizeASTs(m_SendMessage, false, kMatrixEntities);
			}
			// LPDUs are built after optimisation, and cycle counting and the LPDU checks follow
			// them.
			LPDUsCreator.CreateLPDUs(kMatrixEntities);
			CalculateNumberOfCycles();
			PostLPDUChecking();
			PostChecker.PerformTwoChannelRelevantPostChecks(m_SendMessage, m_XmlNamespaceManager, kMatrixEntities);
			PostChecker.ConfigureInCycleRepeatedSignals(kMatrixEntities);
		}

		protected override void CheckInputFile(string inputFileName)
		{
			// Matches a MULTIPLEXERS element inside a sub-frame of a frame's multiplexer, that is,
			// a multiplexer nested in another.
			XmlNodeList xmlNodeList = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME/fx:MULTIPLEXERS/fx:MULTIPLEXER/fx:DATA/fx:SUB-FRAMES/fx:SUB-FRAME/fx:MULTIPLEXERS", m_XmlNamespaceManager);
			if (xmlNodeList.Count <= 0)
			{
				return;
			}
			// Six steps up from the inner MULTIPLEXERS (SUB-FRAME, SUB-FRAMES, DATA, MULTIPLEXER,
			// MULTIPLEXERS, FRAME) reach the owning FRAME; only the first match is reported.
			XmlNode parentNode = xmlNodeList[0].ParentNode.ParentNode.ParentNode.ParentNode.ParentNode.ParentNode;
			string value = parentNode.Attributes["ID"].Value;
			string trimId = value.Trim();
			m_SendMessage(MessageIDList.FIBEX2_0_NESTEDMULTIPLEXERISNOTSUPORTED, MessagePriority.INFORM, this, new object[1] { trimId });
			throw new InvalidDataException();
		}
	}
}
