/*
 * Reads the FIBEX signal instances of one frame node and builds K-Matrix signal-instance entities.
 * Each instance is linked to the frame, to its signal (created with its coding the first time it
 * is met) and, when a fourth child is present on a static frame, to a sub-frame under a frame
 * multiplexer. Signal, coding and sub-frame XML comes from SignalDictionary, CodingDictionary and
 * SubFramesDictionary, which must be filled before ExploreSignalInstances runs; a missing entry
 * sends a critical message and throws InvalidDataException. The helpers parse xs:duration text of
 * the form PT<seconds>S and store a timing value with relative or absolute tolerance bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter {
  internal partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
  {
    #region Explore signal instances 
    /// <summary>
    /// This method reads details of signal instances of frame and stores it in K-Matrix known as entities.
    /// </summary>
    /// <param name="XmlFrame">Xml Element pointing to Frame</param>
    /// <param name="frame">K-Matrix entity of type frame</param>
    void ExploreSignalInstances(XmlNode XmlFrame, IObjectBase frame)
    {
      IKMatrixSignal signal             = kMatrixEntities.Signal;
      IKMatrixSignalInstance signalInst = kMatrixEntities.SignalInstance;
      IKMatrixCoding coding             = kMatrixEntities.Coding;
      IKMatrixSubFrame subFrame         = kMatrixEntities.SubFrame;
      IKMatrixFrameMultiplexer frameMux = kMatrixEntities.FrameMultiplexer;
      IKMatrixFrame kmatrixFrame = kMatrixEntities.Frame;
      IKMatrixElement element = kMatrixEntities.Element;
      int SubFrameCount  = 0;

      XmlNodeList XmlInstances = XmlFrame.SelectNodes("./fx:SIGNAL-INSTANCES/fx:SIGNAL-INSTANCE", this.m_XmlNamespaceManager);
      
      // NM or ISO frames are expected to carry exactly three signal instances; any other count
      // only raises a warning and the import goes on.
      if(kmatrixFrame.Data.FrameContentType.GetValue(frame).Value == EFrameContentType.NmOrIso && XmlInstances.Count != 3)
      {
        m_SendMessage(MessageIDList.KMI_FLX_ERR810, MessagePriority.Warning, this, IdAcc.GetValue(frame));
      }

      foreach(XmlNode XmlInstance in XmlInstances)
      {
        // The instance's ID attribute becomes the key of the new signal-instance entity.
        string instanceRef = XmlInstance.Attributes["ID"].InnerText.Trim();
        IObjectBase signalInstance = signalInst.Generate(instanceRef);

        kmatrixFrame.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, frame);

        signalInst.Data.ShortName.SetValue(signalInstance, "");
        // Children of an instance are read by position: the first holds the bit position, parsed
        // as an unsigned value with the importer's format provider.
        signalInst.Data.BitPosition.SetValue(signalInstance, Convert.ToUInt32(XmlInstance.FirstChild.InnerText.Trim(),this.formatProvider));

        // The second child is the byte-order flag; "true" or "1" selects Motorola, any other text
        // selects Intel.
        if(XmlInstance.FirstChild.NextSibling.InnerText.Trim() == "true" || XmlInstance.FirstChild.NextSibling.InnerText.Trim() == "1")
        {
          signalInst.Data.Endianess.SetValue(signalInstance, EEndianessType.Motorola);
        }
        else
        {
          signalInst.Data.Endianess.SetValue(signalInstance, EEndianessType.Intel);
        }

        // A leading SEQUENCE-NUMBER element shifts the positional layout, so it aborts the import
        // with a critical message.
        if(XmlInstance.FirstChild.LocalName == "SEQUENCE-NUMBER")
        {
          m_SendMessage(MessageIDList.KMI_FLX_ERR812, MessagePriority.Critical, this, IdAcc.GetValue(frame));//This proprietary attribute is not supported in current K-Matrix data model ===> SEQ NUMBER
          throw new InvalidDataException();
        }
        
        // The third child references the signal through its ID-REF attribute.
        XmlNode XmlSignal = XmlInstance.FirstChild.NextSibling.NextSibling;
        string signalRef = XmlSignal.Attributes["ID-REF"].InnerText.Trim();
        
        // The signal and its coding are built only the first time a reference is met; later
        // instances only link to the existing signal.
        if(!element.ContainsEntity(signalRef))
        {
          IObjectBase kSignal = signal.Generate(signalRef);

          if(!SignalDictionary.TryGetValue(signalRef, out XmlNode pduElement))
          {
            m_SendMessage(MessageIDList.KMI_FLX_ERR808, MessagePriority.Critical, this);
            throw new InvalidDataException();
          }
          // Common details of the signal are read from the first child of its XML definition.
          ExploreXmlCommonElementDetails(pduElement.FirstChild, kSignal);
          
          string CodingRef = pduElement.SelectSingleNode("./fx:CODING-REF/@ID-REF", this.m_XmlNamespaceManager).InnerText.Trim();

          if(!CodingDictionary.TryGetValue(CodingRef, out XmlNode codingElement))
          {
            m_SendMessage(MessageIDList.KMI_FLX_ERR808, MessagePriority.Critical, this);
            throw new InvalidDataException();
          }
          IObjectBase kCoding;
          // A coding can be shared by several signals, so an existing coding entity is reused
          // instead of being generated and explored again.
          if(!coding.ContainsEntity(CodingRef))
          {
            kCoding = coding.Generate(CodingRef);
            ExploreCoding(codingElement, kCoding);
          }
          else
          {
            kCoding = coding.GetEntity(CodingRef);
          }

          signal.Relations.IsParentOfKMatrixCoding.Add(kCoding, kSignal);
        }
        else if(!SignalDictionary.TryGetValue(signalRef, out XmlNode pduElement))
        {
          // Even when the signal entity already exists, its XML definition must still be present
          // in SignalDictionary.
          m_SendMessage(MessageIDList.KMI_FLX_ERR808, MessagePriority.Critical, this);
          throw new InvalidDataException();
        }
        // GetEntity covers both branches, returning the signal that was just generated or the one
        // already present.
        IObjectBase sgnl = signal.GetEntity(signalRef);
        signal.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, sgnl);

        // The optional fourth child references a sub-frame; when it is absent, the instance stays
        // attached to the frame alone.
        XmlNode XmlFrameTiming = XmlInstance.FirstChild.NextSibling.NextSibling.NextSibling;
        
        if(XmlFrameTiming != null)
        {
          // Only statically triggered frames may place instances in sub-frames; any other
          // triggering type stops the import.
          if(kmatrixFrame.Data.FrameTriggeringType.GetValue(frame).Value != EFrameTriggeringType.Static)
          {
            m_SendMessage(MessageIDList.KMI_FLX_ERR807, MessagePriority.Critical, this, IdAcc.GetValue(frame));
            throw new InvalidDataException();
          }
          
          string ISFrameRef = XmlFrameTiming.Attributes["ID-REF"].Value.Trim();
          IObjectBase isframe;
          // A sub-frame entity is built and filled once per reference; later instances only look
          // it up.
          if(!element.ContainsEntity(ISFrameRef))
          {
            isframe = subFrame.Generate(ISFrameRef);
            
            subFrame.Data.FibexId.SetValue(isframe, ISFrameRef);
            subFrame.Data.SubPDUContentType.SetValue(isframe, EFrameContentType.None);
            subFrame.Data.SubPDUType.SetValue(isframe, ESubPDUType.DATA);

            if(!SubFramesDictionary.TryGetValue(ISFrameRef, out XmlNode XmlISFrame))
            {
              m_SendMessage(MessageIDList.KMI_FLX_ERR808, MessagePriority.Critical, this);
              throw new InvalidDataException();
            }
            // Three ParentNode steps climb from the sub-frame element to its multiplexer element,
            // so this relies on the FIBEX nesting depth.
            XmlNode XmlMultiplexer = XmlISFrame.ParentNode.ParentNode.ParentNode;

            // An ISFrame Ref should be present only in one multiplexer in KMatrix
            if(XmlMultiplexer.ParentNode.ChildNodes.Count > 1)
            {
              
              m_SendMessage(MessageIDList.KMI_FLX_ERR809, MessagePriority.Critical, this, IdAcc.GetValue(frame));
              throw new InvalidDataException();
            }
            // StringBld is shared and is cleared before reuse. With SubFrameCount at 0, frame ID
            // "F12" gives muxRef "F121", so the reference depends only on the frame and later
            // sub-frames of the same frame find the multiplexer through ContainsEntity.
            StringBld.Length = 0;
            StringBld.Append(IdAcc.GetValue(frame));
            StringBld.Append((SubFrameCount + 1).ToString());
            string muxRef = StringBld.ToString();

            IObjectBase mux;
            if(!element.ContainsEntity(muxRef))
            {
              mux = frameMux.Generate(muxRef);
              // The multiplexer keeps the FIBEX ID of the sub-frame that first created it.
              frameMux.Data.FibexId.SetValue(mux, ISFrameRef);
              kmatrixFrame.Relations.IsParentOfKMatrixFrameMultiplexer.Add(mux, frame);
              frameMux.Data.ShortName.SetValue(mux, XmlMultiplexer.FirstChild.FirstChild.InnerText.Trim());
              // XmlMultiplexer is reused to point at BIT-LENGTH under the multiplexer's first
              // child; the "ho" prefix must be registered in m_XmlNamespaceManager for this XPath
              // to run.
              XmlMultiplexer = XmlMultiplexer.FirstChild.SelectSingleNode("./ho:BIT-LENGTH", this.m_XmlNamespaceManager);
              ExploreLayoutDetails(XmlMultiplexer, mux);
            }
            else
            {
              mux = frameMux.GetEntity(muxRef);
            }              
            // The sub-frame is linked to the multiplexer whether that multiplexer was just created
            // or reused.
            frameMux.Relations.IsParentOfKMatrixSubFrame.Add(isframe, mux);
            
            ExploreXmlCommonElementDetails(XmlISFrame.FirstChild, isframe);
            
            XmlNode XmlSwitchCode = XmlISFrame.SelectSingleNode("./fx:SWITCH-CODE", this.m_XmlNamespaceManager);
            // The switch code is parsed as a signed 32-bit integer with the importer's format
            // provider.
            subFrame.Data.SwitchCode.SetValue(isframe, Convert.ToInt32(XmlSwitchCode.InnerText.Trim(),this.formatProvider));
            
            // Climbs two levels from SWITCH-CODE and takes the preceding sibling as the layout
            // node of the sub-frame.
            XmlISFrame                           = XmlSwitchCode.ParentNode.ParentNode.PreviousSibling;
            ExploreLayoutDetails(XmlISFrame, isframe);
          }
          else
          {
            // For an existing sub-frame, this lookup only checks that its reference is still known
            // in SubFramesDictionary.
            if(!SubFramesDictionary.TryGetValue(ISFrameRef, out XmlNode XmlISFrame))
            {
              m_SendMessage(MessageIDList.KMI_FLX_ERR808, MessagePriority.Critical, this);
              throw new InvalidDataException();
            }
            isframe = subFrame.GetEntity(ISFrameRef);
          }

          subFrame.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, isframe);
        }    
      }
    }

    #endregion

      #region Helper

      /// <summary>
      /// Returns the double value of duration by parsing.
      /// </summary>
      /// <param name="duration">duration in string format of type xs:duration</param>
      double ParseDuration(string duration)
      {
        //supported type PT0.123S 
        if(duration[duration.Length - 1] != 'S' && duration[duration.Length - 1] != 's')
        {
          // Only durations in seconds are accepted, so the last character must be 'S' or 's'.
          m_SendMessage(MessageIDList.KMI_FLX_ERR802, MessagePriority.Critical, this);
          throw new InvalidDataException();  
        }

        // The prefix is compared after upper-casing with the en-US culture, so "pt" passes as
        // well; a one-character input makes Substring throw before this comparison.
        if(duration.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("en-US")).Substring(0, 2) != "PT")
        {
          m_SendMessage(MessageIDList.KMI_FLX_ERR802, MessagePriority.Critical, this);
          throw new InvalidDataException();
        }
        // Strips "PT" and the trailing unit, so "PT0.123S" becomes "0.123" and returns 0.123; text
        // such as "PT1M2S" leaves "1M2", which Convert rejects.
        duration = duration.Remove(0, 2);
        duration = duration.Remove(duration.Length - 1);
        return Convert.ToDouble(duration, this.formatProvider);
      }

      /// <summary>
      /// This methods sets timing values including tolerance contained in XmlNodeList and stores its
      /// entities inside the provided object.
      /// This methods support FIBEX types.
      /// </summary>
      /// <param name="XmlTiming">Node list containing timing elements</param>
      /// <param name="frame">Entity on which values are to be set</param>
      /// <param name="timingType">Kind of timing whose values are set</param>
      void ExploreTimingValueAndTolerance(XmlNodeList XmlTiming, IObjectBase frame, string timingType)
      {
        IKMatrixFrame kmatrixFrame   = kMatrixEntities.Frame;
        double timeValue;

        // Only the first node of the list is read. Its VALUE and TOLERANCE children are handled in
        // document order, and any other child is ignored. Because the tolerance branch reads the
        // stored value back, VALUE must come before TOLERANCE, or the bounds are computed from
        // whatever value was stored earlier.
        foreach(XmlNode XmlTimeValue in XmlTiming[0].ChildNodes)
        {
          switch(XmlTimeValue.LocalName)
          {
            case "VALUE":
              this.GetTimeRangeDataAccessor(timingType, "").SetValue(frame, ParseDuration(XmlTimeValue.InnerText.Trim()));
              break;

            case "TOLERANCE":
              // A RELATIVE tolerance is a percentage of the timing value; the accessor flag false
              // is used for it and true for the absolute case.
              if(XmlTimeValue.ChildNodes[0].LocalName == "RELATIVE")
              {
                timeValue = Convert.ToDouble(XmlTimeValue.ChildNodes[0].InnerText.Trim(),this.formatProvider);
                this.GetToleranceDataAccessor(timingType, false).SetValue(frame, timeValue);

                double timingValue = Convert.ToDouble(this.GetTimeRangeDataAccessor(timingType, "").GetValue(frame), this.formatProvider);
                // For example, a value of 0.01 with 5 percent gives min 0.0095 and max 0.0105.
                double min = timingValue - (timingValue * ((double)timeValue / 100));
                double max = timingValue + (timingValue * ((double)timeValue / 100));

                this.GetToleranceMinMaxDataAccessor(timingType, "", false).SetValue(frame, min);
                this.GetToleranceMinMaxDataAccessor(timingType, "", true).SetValue(frame, max);
              }
              else
              {
                timeValue = Convert.ToDouble(XmlTimeValue.ChildNodes[0].InnerText.Trim(), this.formatProvider);
                this.GetToleranceDataAccessor(timingType, true).SetValue(frame, timeValue);

                // Absolute Tolerance calculation.     
                double timingValue = Convert.ToDouble(this.GetTimeRangeDataAccessor(timingType, "").GetValue(frame), this.formatProvider);
                // An absolute tolerance is added and subtracted directly, so 0.01 with 0.001 gives
                // min 0.009 and max 0.011.
                double min = timingValue - timeValue;
                double max = timingValue + timeValue;

                this.GetToleranceMinMaxDataAccessor(timingType, "", false).SetValue(frame, min);
                this.GetToleranceMinMaxDataAccessor(timingType, "", true).SetValue(frame, max);
              }
              break;
          }
        }
      }
      #endregion
  }
}
