using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
	#region Class Public Members

	/// <summary>
	/// Class for conversion of an external representation to the internal KMatrix
	/// </summary>
	internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
	{
		#region Conversion Utilities

		#region Channel

		/// <summary>
		/// Converts source channel name to a char
		/// </summary>
		/// <param name="sourceChannel"> Channel object of the source model. </param>
		/// <param name="targetCluster"> Cluster object of the target model. </param>
		/// <returns>Channel object of the target model.</returns>
		private TorneTec.Hbc.Data.IObjectBase GetChannel(IFlexRayChannel sourceChannel, TorneTec.Hbc.Data.IObjectBase targetCluster)
		{
			IKMatrixChannel channelAccessor = kMatrixEntities.Channel;
			TorneTec.Hbc.Data.IObjectBase returnObject;

			string currentId = sourceChannel.ID;
			// Channels are keyed by their source ID, so a channel referenced by many timings is
			// created and validated only once.
			if (!channelAccessor.ContainsEntity(currentId))
			{
				returnObject = channelAccessor.Generate(currentId);
				channelAccessor.Data.FibexId.SetValue(returnObject, sourceChannel.ID);
				TransferNamedElementProperties(sourceChannel, returnObject);
				// A channel without a name is accepted only when its cluster has exactly one
				// channel; it then becomes channel 'A' and a normal-priority notice is sent.
				if (EFlexRayChannelName.None == sourceChannel.ChannelName)
				{
					if (null != sourceChannel.Cluster)
					{
						if (1 == sourceChannel.Cluster.Channels.Count)
						{
							channelAccessor.Data.FlexRayChannelName.SetValue(returnObject,'A');
							m_SendMessage(MessageIDList.MMCMID_CHANNELNAMENODE_NOT_SET_ASSIGNED_CHANNEL_A, MessagePriority.Normal, this, FibexIdAcc.GetValue(targetCluster));
						}
						else
						{
							m_SendMessage(MessageIDList.MMCMID_CHANNELNAMENODE_NOT_SET, MessagePriority.Error, this, FibexIdAcc.GetValue(targetCluster));
							// With several channels there is no way to tell which one is meant, so
							// the import is stopped.
							throw new InvalidDataException();
						}
					}
					else
					{
						m_SendMessage(MessageIDList.MMCMID_CLSTRREF_NOT_SET, MessagePriority.Error, this, FibexIdAcc.GetValue(targetCluster));
						throw new InvalidDataException();
					}
				}
				else
				{
					channelAccessor.Data.FlexRayChannelName.SetValue(returnObject, FlexRayChannelName(sourceChannel.ChannelName));
				}
				// The cluster relation is added only for a newly generated channel; a reused
				// channel keeps its existing parent.
				kMatrixEntities.Cluster.Relations.IsParentOfKMatrixChannel.Add(returnObject, targetCluster, null);
			}
			else
			{
				returnObject = channelAccessor.GetEntity(currentId);
			}
			return returnObject;
		}
		#endregion

		#region Absolutely Scheduled Timing

		/// <summary>
		/// Builds the Absolute Scheduled Timing Identificator
		/// </summary>
		/// <param name="FrameId">Id of the LPDU</param>
		/// <param name="FrameSlotId">Slot ID of the LPDU</param>
		/// <param name="FrameBC">Base cycle of the LPDU</param>
		/// <param name="FrameCR">Cycle repetition of the LPDU</param>
		/// <param name="ChannelId">Id of the channel</param>
		/// <param name="Postfix">The last 4 digits of the AST ID</param>
		private static string AbsolutelySchedulingTimingIdBuilder(string FrameId, int FrameSlotId, int FrameBC, int FrameCR, string ChannelId, string Postfix)
		{
			// The builder is a shared static buffer, so it is cleared first and the result copied
			// out with ToString before any other builder call reuses it.
			m_StringBld.Length = 0;
			m_StringBld.Append("AST_");
			m_StringBld.Append(FrameId);
			m_StringBld.Append('_');
			m_StringBld.Append(FrameSlotId);
			m_StringBld.Append('_');
			m_StringBld.Append(FrameBC);
			m_StringBld.Append('_');
			m_StringBld.Append(FrameCR);
			m_StringBld.Append('_');
			m_StringBld.Append(ChannelId);
			m_StringBld.Append(Postfix);
			return m_StringBld.ToString();
		}

		/// <summary>
		/// Converts source absolutely scheduled timing to target timing.
		/// </summary>
		/// <param name="sourceAST">Absoulte scheduled timing of the source model.</param>
		/// <param name="FrameSlotId">ID of the FrameSlot of the target model.</param>
		/// <param name="FrameBC">Base cycle of the target model.</param>
		/// <param name="FrameCR">Cycle repetition of the target model.</param>
		/// <param name="FrameId">Fibex ID of the target model.</param>
		/// <returns>Absoulte scheduled timing of the target model.</returns>
		private TorneTec.Hbc.Data.IObjectBase CreateAbsolutelyScheduledTiming(IAbsolutelyScheduledTiming sourceAST, string FrameId, out
			int FrameSlotId, out int FrameBC, out int FrameCR)
		{
			IKMatrixAbsolutelyScheduledTiming astAccessLocal = kMatrixEntities.AbsolutelyScheduledTiming;

			ParseAbsolutelyScheduledTimingParameters(sourceAST, out FrameSlotId, out FrameBC, out FrameCR);

			TorneTec.Hbc.Data.IObjectBase returnObject;
			string FrameASTId;
			string LocalChannelName;
			// The timing's channel is always attached to the first top cluster, whichever cluster
			// the source channel refers to.
			TorneTec.Hbc.Data.IObjectBase localTopCluster = kMatrixEntities.Cluster.TopNodes.First();
			IFlexRayChannel localSourceChannel = (IFlexRayChannel) sourceAST.FlexRayFrameTriggering.Channel;
			TorneTec.Hbc.Data.IObjectBase localTargetChannel = GetChannel(localSourceChannel, localTopCluster);
			// Every channel name other than 'A' maps to "ChB", so the key only separates channel A
			// from the rest.
			if (kMatrixEntities.Channel.Data.FlexRayChannelName.GetValue(localTargetChannel).Equals('A'))
			{
				LocalChannelName = "ChA";
			}
			else
			{
				LocalChannelName = "ChB";
			}
			// Example: frame "F1", slot 5, base cycle 0, repetition 4 on channel A gives
			// "AST_F1_5_0_4_ChA_0000".
			FrameASTId = AbsolutelySchedulingTimingIdBuilder(FrameId, FrameSlotId, FrameBC, FrameCR, LocalChannelName,
			                                                 "_0000");
			if (!astAccessLocal.ContainsEntity(FrameASTId))
			{
				returnObject = astAccessLocal.Generate(FrameASTId);
				astAccessLocal.Data.FibexId.SetValue(returnObject, sourceAST.FlexRayFrameTriggering.ID);
				astAccessLocal.Data.BaseCycle.SetValue(returnObject, FrameBC);
				astAccessLocal.Data.CycleRepetition.SetValue(returnObject, FrameCR);
			}
			else
			{
				returnObject = astAccessLocal.GetEntity(FrameASTId);
				// An existing timing under the same key must come from the same frame triggering;
				// a different triggering ID with identical frame, slot, cycles and channel is
				// treated as conflicting data and stops the import.
				if (!FibexIdAcc.GetValue(returnObject).Equals(sourceAST.FlexRayFrameTriggering.ID))
				{
					m_SendMessage(MessageIDList.MMCMID_ABSOLUTELYSCHEDULEDTIMING_EXCEPTION, MessagePriority.Error,
					              this, "ABSOLUTELY-SCHEDULED-TIMING", FrameId);
					throw new InvalidDataException();
				}
			}
			return returnObject;
		}
		#endregion

		#region Frame LPDU

		/// <summary>
		/// Builds the Element LPDU Identifier
		/// </summary>
		/// <param name="FrameId">Id of the LPDU</param>
		/// <param name="FrameSlotId">Slot ID of the LPDU</param>
		/// <param name="FrameBC">Base cycle of the LPDU</param>
		/// <param name="FrameCR">Cycle repetition of the LPDU</param>
		/// <returns>A string to identify an LPDU</returns>
		private static string ElementLPDUIdBuilder(string FrameId, int FrameSlotId, int FrameBC, int FrameCR)
		{
			// Shares the static buffer with the timing ID builder; clearing it first keeps text
			// from a previous ID out of this one.
			m_StringBld.Length = 0;
			m_StringBld.Append(FrameId);
			m_StringBld.Append('_');
			m_StringBld.Append(FrameSlotId);
			m_StringBld.Append('_');
			m_StringBld.Append(FrameBC);
			m_StringBld.Append('_');
			m_StringBld.Append(FrameCR);
			return m_StringBld.ToString();
		}


		/// <summary>
		/// Converts source frame and sets PDU.
		/// </summary>
		/// <param name="sourceFrame"> Frame Object of the underlying Model </param>
		/// <param name="targetLPDU"> PDU Object of the internal model </param>
		private void ExploreFrame(IFrame sourceFrame, TorneTec.Hbc.Data.IObjectBase targetLPDU)
		{
			IKMatrixLPDU lPduAccessLocal = kMatrixEntities.LPDU;
			TransferNamedElementProperties(sourceFrame, targetLPDU);
			if (sourceFrame.FrameType_isSet)
			{
				lPduAccessLocal.Data.FrameContentType.SetValue(targetLPDU,FrameContentType(sourceFrame.FrameType));
			}
			else
			{
				// A missing frame type is stored as Unknown rather than rejected, unlike a missing
				// payload length.
				lPduAccessLocal.Data.FrameContentType.SetValue(targetLPDU, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EFrameContentType.Unknown);
			}
			if (sourceFrame.PayloadLength_isSet)
			{
				// Converted with the adapter's format provider; values outside the unsigned 32-bit
				// range make the conversion throw.
				lPduAccessLocal.Data.PayloadLength.SetValue(targetLPDU, System.Convert.ToUInt32(sourceFrame.PayloadLength, m_formatProvider));
			}
			else
			{
				m_SendMessage(MessageIDList.MMCMID_PAYLOAD_NOT_SET, MessagePriority.Error, this, FibexIdAcc.GetValue(targetLPDU));
				throw new InvalidDataException();
			}
		}

		/// <summary>
		/// Returns the frame of the triggering.
		/// </summary>
		/// <param name="sourceFrameTriggering"> FrameTriggering entity from the underlying model. </param>
		/// <returns> Das LPDU-Element des EcuTriggerings.</returns>
		private IList<TorneTec.Hbc.Data.IObjectBase> GetFrames(IFlexRayFrameTriggering sourceFrameTriggering)
		{
			IKMatrixLPDU lPduAccessLocal = kMatrixEntities.LPDU;
			IList<TorneTec.Hbc.Data.IObjectBase> retrunObject = new List<TorneTec.Hbc.Data.IObjectBase>();
			IList<IAbsolutelyScheduledTiming> sourceASTs;
			IFrame sourceFrame = sourceFrameTriggering.Frame;
			int SlotId;
			int BC;
			int CR;
			string strTmpFibexID;

			if (sourceFrame != null)
			{
				strTmpFibexID = sourceFrame.ID;
			}
			else
			{
				m_SendMessage(MessageIDList.MMCMID_EXP_FRAME_FRAMETRIGGERING, MessagePriority.Error, this, sourceFrameTriggering.ID);
				throw new InvalidDataException();
			}
			sourceASTs = sourceFrameTriggering.AbsolutelyScheduledTimings;
			// A triggering without any timing would produce no LPDU, so it is reported and the
			// import is stopped.
			if (sourceASTs.Count == 0)
			{
				m_SendMessage(MessageIDList.MMCMID_NO_ABSOLUTELYSCHEDULEDTIMING, MessagePriority.Error, this, sourceFrameTriggering.ID);
				throw new InvalidDataException();
			}
			foreach (IAbsolutelyScheduledTiming sourceAST in sourceASTs)
			{
                TorneTec.Hbc.Data.IObjectBase returnObject;
				TorneTec.Hbc.Data.IObjectBase astTmp = CreateAbsolutelyScheduledTiming(sourceAST, strTmpFibexID, out SlotId, out BC, out CR);
				// The LPDU key has no channel part, so the same frame with the same slot and
				// cycles on channels A and B resolves to one LPDU that gets both timings as
				// children.
				string LPDUId = ElementLPDUIdBuilder(strTmpFibexID, SlotId, BC, CR);
				if (!lPduAccessLocal.ContainsEntity(LPDUId))
				{
					returnObject = lPduAccessLocal.Generate(LPDUId);
					lPduAccessLocal.Data.FibexId.SetValue(returnObject, strTmpFibexID);
					lPduAccessLocal.Data.SlotId.SetValue(returnObject, SlotId);
					lPduAccessLocal.Data.BaseCycle.SetValue(returnObject, BC);
					lPduAccessLocal.Data.CycleRepetition.SetValue(returnObject, CR);
					// Name, content type and payload length are copied only when the LPDU is first
					// created; a reused LPDU keeps the values from its first triggering.
					ExploreFrame(sourceFrame, returnObject);
				}
				else
				{
					returnObject = lPduAccessLocal.GetEntity(LPDUId);
				}
				// Several timings can resolve to the same LPDU, so the list is kept free of
				// duplicates.
				if (!retrunObject.Contains(returnObject))
				{
					retrunObject.Add(returnObject);
				}
				// The relation check prevents linking the same timing twice when a triggering
				// repeats an existing combination.
				if (!lPduAccessLocal.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(returnObject).Contains(astTmp))
				{
					lPduAccessLocal.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(astTmp, returnObject, null);
				}
			}
			return retrunObject;
		}
		#endregion
		#endregion
	}
	#endregion
}
