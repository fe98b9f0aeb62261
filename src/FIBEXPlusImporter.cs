using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// The base class for readers of vendor-specific extensions. Each override must assign all of
    /// its out parameters on every path, including when it returns false, because the language
    /// requires it.
    /// </summary>
    internal abstract class FIBEXPlusImporter
    {
        /// <summary>
        /// Stored as passed and never checked for null, so derived readers get whatever the caller
        /// supplied.
        /// </summary>
        protected SendMessage m_SendMessage;
        /// <summary>
        /// Starts as null and is set only through FIBEXPlusVersion. Derived readers see null until
        /// a caller sets it.
        /// </summary>
        protected string m_FIBEXPlusVersion;
        /// <summary>
        /// Kept so derived readers can resolve namespace prefixes when they query extension nodes.
        /// </summary>
        protected XmlNamespaceManager m_XmlNamespaceManager;
        protected IKMatrixEntities kmatrixEntities;

        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="xmlNamespaceManager"></param>
        public FIBEXPlusImporter(SendMessage sendMessage, XmlNamespaceManager xmlNamespaceManager, IKMatrixEntities kmatrixEntities)
        {
            // The constructor only stores the three references. It does no parsing and no
            // validation, so a null here surfaces only when a derived reader uses it.
            this.m_SendMessage = sendMessage;
            this.m_XmlNamespaceManager = xmlNamespaceManager;
            this.kmatrixEntities = kmatrixEntities;
        }

        /// <summary>
        /// Property for the FIBEXPLUS version
        /// </summary>
        public string FIBEXPlusVersion
        {
            // A plain pass-through to m_FIBEXPlusVersion, so a value assigned here is what derived
            // readers see in that field.
            get { return this.m_FIBEXPlusVersion; }
            set { this.m_FIBEXPlusVersion = value; }
        }

        /// <summary>
        /// Parses the manufacturer extensions of the element AbsolutelyScheduledTimingExtension
        /// </summary>
        /// <param name="xmlManufacturerExtension"></param>
        /// <param name="PDUPosition"></param>
        /// <param name="PDUUpdateBitPosition"></param>
        public abstract bool ParseAbsolutelyScheduledTimingExtension(XmlNode xmlManufacturerExtension, out ushort PDUPosition, out short PDUUpdateBitPosition);

        /// <summary>
        /// Parses the manufacturer extensions of the element SignalInstanceExtension
        /// </summary>
        /// <param name="xmlManufacturerExtension"></param>
        /// <returns></returns>
        public abstract bool ParseSignalInstanceExtension(XmlNode xmlManufacturerExtension, out short updateBitPosition);

        /// <summary>
        /// Parses the manufacturer extensions of the element SignalType
        /// </summary>
        /// <param name="xmlManufacturerExtension"></param>
        /// <returns></returns>
        public abstract bool ParseSignalExtension(XmlNode xmlManufacturerExtension, out string clamp15off);
        
        /// <summary>
        /// Parses the FlexRayControllerExtension for the property isLeadingColdStarter
        /// </summary>
        /// <param name="xmlManufacturerExtension"></param>
        /// <param name="isLeadingColdStarter"></param>
        /// <returns></returns>
        public abstract bool ParseControllerExtension(XmlNode xmlManufacturerExtension, out bool isLeadingColdStarter);
        
        
        /// <summary>
        /// Perform the postchecking and repair actions
        /// </summary>
        public abstract void PostChecking();

    }

}
