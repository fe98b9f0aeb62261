/*
 * Detects FIBEX-Plus extension data and builds an importer for its version. CheckIfFIBEXPlusFile
 * is a static probe that streams the file by path and looks for a fibex-plus-version element under
 * the project element, returning its inner XML. CreateFIBEXPlusImporter works on an already loaded
 * document and finds the version through an XPath under the manufacturer extension. Only version
 * "1.4" gives an importer; any other value, or a missing node, gives null.
 */
using System;
using System.Xml;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
  #region FIBEXPlusImporterWorkerCreator
  internal class FIBEXPlusImporterWorkerCreator
  {
    #region Constructor

    public FIBEXPlusImporterWorkerCreator(SendMessage sendMessage)
    {
      this.m_SendMessage = sendMessage;
    }
    #endregion

    /// <summary>
    /// Local names are compared after ToLower, so prefixes and letter case are ignored. Any
    /// exception is caught, so an unreadable or malformed file returns false with an empty version.
    /// </summary>
    internal static bool CheckIfFIBEXPlusFile(string fileName, out string fibexPlusVersion)
    {
      bool fibexPlus = false;
      fibexPlusVersion = "";
      XmlReaderSettings set = new XmlReaderSettings();
      set.IgnoreComments = true;
      set.IgnoreWhitespace = true;
      try
      {
        using (XmlReader reader = XmlReader.Create(fileName, set))
        {
          if (reader.Read() && reader.Name != null)
          {
            // Steps past the XML declaration, whose Name is "xml", when the file starts with one.
            if (reader.Name.ToLower() == "xml")
            {
              reader.Read();
            }
            if (reader.LocalName != null && reader.LocalName.ToLower() == "fibex")
            {
              // A single Read moves to the next node, so project must be the first non-comment
              // child of fibex, or the method returns false.
              reader.Read();
              if (reader.LocalName.ToLower() == "project")
              {
                // The subtree reader limits the scan to the project element, and the first match
                // anywhere inside it wins.
                XmlReader subTreeReader = reader.ReadSubtree();
                while (subTreeReader.Read())
                {
                  if (subTreeReader.LocalName.ToLower() == "fibex-plus-version")
                  {
                    fibexPlusVersion = subTreeReader.ReadInnerXml();
                    fibexPlus = true;
                    break;
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception)
      {
      }
      return fibexPlus;
    }

    public FIBEXPlusImporter CreateFIBEXPlusImporter(XmlElement xmlRoot,
                                                     XmlNamespaceManager xmlNamespaceManager,
                                                     IKMatrixEntities kmatrixEntities)
    {
      FIBEXPlusImporter fibexImporter = null;
      // The query works only if xmlNamespaceManager maps the fx prefix.
      XmlNode versionNode = xmlRoot.SelectSingleNode("/fx:FIBEX/fx:PROJECT/fx:MANUFACTURER-EXTENSION/fx:FIBEX-PLUS-VERSION",
                                                         xmlNamespaceManager);
      if (versionNode != null)
      {
        string fibexPlusVersion = versionNode.InnerText;
        // Exact string match, so "1.40" or " 1.4" would leave the result null.
        switch (fibexPlusVersion)
        {
          case "1.4":
            fibexImporter = new FIBEXPlus_1_4Importer(this.m_SendMessage, xmlNamespaceManager, kmatrixEntities);
            break;

          default:
            break;
        }
      }
      return fibexImporter;
    }

    #region Members

    protected SendMessage m_SendMessage;

    #endregion
  }
  #endregion
}
