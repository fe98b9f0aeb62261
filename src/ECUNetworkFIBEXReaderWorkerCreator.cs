/*
 * Identifies a FIBEX network description file and picks the importer that can read it.
 * CollectECUNetworkFileInfo reads XML nodes until it reaches the fx:FIBEX element, then records
 * the format, its VERSION attribute, the file name and the last write time.
 * CreateECUNetworkFileReader then switches on that version string to choose an importer, so the
 * info must be collected first. A missing file, a file without that element, or malformed XML each
 * send a message through m_SendMessage and then throw InvalidDataException.
 */
using System.IO;
using System.Xml;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
  #region ECUNetworkFIBEXReaderWorkerCreator
  class ECUNetworkFIBEXReaderWorkerCreator : ECUNetworkFileReaderWorkerCreator
  {
    #region Constructors
    /// <summary>
    /// When m_MessageHandler is non-null, the 3.x branch of CreateECUNetworkFileReader builds its
    /// CBDIAdapter from the handler instead of from m_SendMessage.
    /// </summary>
    public ECUNetworkFIBEXReaderWorkerCreator(IMessageManagerMessageSaver messageHandler)
      :
      base(messageHandler)
    {
      // Nothing really to add
    }

    public ECUNetworkFIBEXReaderWorkerCreator(SendMessage sendMessage)
      :
      base(sendMessage)
    {
    }
    #endregion Constructors

    #region ECUNetworkFileReaderWorkerCreator Members
    /// <summary>
    /// The result depends only on readOperationType and FileInfo.FileVersion; inputFileName is not
    /// read here. For example, "2.0.1" gives an ECUNetworkFIBEX2_0Importer, while "2.0.0a", a null
    /// version or any non-Import operation returns null.
    /// </summary>
    public override ECUNetworkFileReaderWorker CreateECUNetworkFileReader(string inputFileName,
                                                                          EReadOperationType readOperationType,
                                                                          ECUNetworkFileInfo FileInfo)
    {
      // Cleared first so that a reader from an earlier call is not returned when no case matches.
      m_ECUNetworkFileReader = null;
      switch (readOperationType)
      {
        // Import Operation
        case EReadOperationType.Import:
          // Exact, case-sensitive string match; FileInfo must be non-null or this throws
          // NullReferenceException.
          switch (FileInfo.FileVersion)
          {
            case "1.1.5a":
            case "1.2.0":
            case "1.2.0a":
              {
                // OLD Format
                m_ECUNetworkFileReader = new ECUNetworkFIBEX1_2Importer(m_SendMessage);
              }
              break;
            case "2.0.0b":
            case "2.0.0d":
            case "2.0.0e":
            case "2.0.1":
              {
                m_ECUNetworkFileReader = new ECUNetworkFIBEX2_0Importer(m_SendMessage);
              }
              break;
            case "3.0.0":
            case "3.1.0":
            case "3.1.1":
              {
                // The 3.x versions share one adapter type, and it is built from whichever message
                // sink is available.
                m_ECUNetworkFileReader = m_MessageHandler == null ? new CBDIAdapter(m_SendMessage) : new CBDIAdapter(m_MessageHandler);
              }
              break;
          }
          break;
      }
      return m_ECUNetworkFileReader;
    }

    public override ECUNetworkFileInfo CollectECUNetworkFileInfo(string inputFileName)
    {
      ECUNetworkFileInfo fileInfo = new ECUNetworkFileInfo();
      ;

      // The message carries the file name, and the exception tells the caller that no info could
      // be collected.
      if (!File.Exists(inputFileName))
      {
        m_SendMessage(MessageIDList.M032_KMatrixNotFibexFormat, default(MessagePriority), this, inputFileName);
        throw new System.IO.InvalidDataException();
      }

      XmlTextReader xmlFileReader = new XmlTextReader(inputFileName);
      xmlFileReader.WhitespaceHandling = WhitespaceHandling.None;
      // With no resolver, the reader does not fetch external resources such as DTDs while
      // scanning.
      xmlFileReader.XmlResolver = null;
      try
      {
        // Try to move in to the main section !
        while (xmlFileReader.Name != "fx:FIBEX")
        {
          try
          {
            if (!xmlFileReader.Read())
            {
              m_SendMessage(MessageIDList.M034_KMatrixNotFibexVersion, default(MessagePriority), this, null);
              throw new System.IO.InvalidDataException();
            }
          }
          catch (XmlException)
          {
            m_SendMessage(MessageIDList.M034_KMatrixNotFibexVersion, default(MessagePriority), this, null);
            throw new System.IO.InvalidDataException();
          }
        }
        fileInfo.FileFormat = "FIBEX";
        // GetAttribute returns null when VERSION is absent, and the null then matches no case in
        // CreateECUNetworkFileReader.
        fileInfo.FileVersion = xmlFileReader.GetAttribute("VERSION");
        fileInfo.FileName = inputFileName;
        fileInfo.FileModificationTime = File.GetLastWriteTime(inputFileName);
      }
      finally
      {
        // Closing in finally releases the file handle on both the success path and the throwing
        // paths.
        xmlFileReader.Close();
      }
      return fileInfo;
    }
    #endregion ECUNetworkFileReaderWorkerCreator Members
  }
  #endregion ECUNetworkFIBEXReaderWorkerCreator
}
