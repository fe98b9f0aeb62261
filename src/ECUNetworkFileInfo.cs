using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using System;
using System.IO;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Binary serialization stores the compiler-generated backing fields of the auto-properties, so
    /// renaming a property changes the serialized field names.
    /// </summary>
    [Serializable]
    internal class ECUNetworkFileInfo : IComparable, IECUNetworkFileInfo
    {
        #region properties
        #region IECUNetworkFileInfo

        /// <summary>
        /// The setters are internal, so only this assembly assigns the values; callers see them
        /// read-only through IECUNetworkFileInfo.
        /// </summary>
        public string FileName { get; internal set; }
        public DateTime FileModificationTime { get; internal set; }
        public string FileFormat { get; internal set; }
        public string FileVersion { get; internal set; }
        public EKMatrixFileSupportInfo FileSupportInfo { get; internal set; }
        public bool SchemaValidationSupported { get; internal set; }
        #endregion
        #endregion

        #region IComparable Members
        /// <summary>
        /// Compare with other objects
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>
        /// 0: obj and current object is same. 
        /// 1: obj is null or File format or Shot File Name is different.
        /// 2: Short File Names are same but the full name with path is different.
        /// </returns>
        public int CompareTo(object obj)
        {
            // Starts at 0, so any case below that sets nothing else counts as equal.
            int result = 0;
            if (obj == null)
            {
                result = 1;
            }
            else
            {
                ECUNetworkFileInfo info = obj as ECUNetworkFileInfo;
                if (info != null)
                {
                    // The format is checked before the name, so a format mismatch returns 1
                    // whatever the names are. Two null formats compare as equal.
                    if (string.Compare(info.FileFormat, this.FileFormat) != 0)
                    {
                        result = 1;
                    }
                    else if (string.Compare(info.FileName, this.FileName) != 0)
                    {
                        string fileName01 = Path.GetFileName(info.FileName);
                        string fileName02 = Path.GetFileName(this.FileName);
                        if (fileName01.CompareTo(fileName02) != 0)
                        {
                            result = 1;
                        }
                        else
                        {
                            result = 2;
                        }
                    }
                }
            }
            return result;
        }
        #endregion
    }
}
