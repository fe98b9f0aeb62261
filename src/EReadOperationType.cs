/*
 * Defines the read operation kinds; Import is the only member.
 */
using System.Xml.XPath;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    enum EReadOperationType { Import }
}
