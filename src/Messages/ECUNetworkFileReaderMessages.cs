namespace torneTec.FlexRayMM.KMatrixImporter.Messages
{
    using torneTec.FlexRayMM.MessageManager.Interfaces;

    /// <summary>
    /// Message ids of the checks the FIBEX 1.x importer runs after reading. The FIBEX 2.0 importer
    /// sends the same checks with these ids.
    /// </summary>
    internal static class ECUNetworkFileReaderMessages
    {
        /// <summary>
        /// A static-segment LPDU is longer than twice the cluster's static payload length.
        /// </summary>
        public const MessageIDList FibexImporterPostStaticStringBeyondMinValue = MessageIDList.DSMSG_IMPORT_KMATRIX_FRAMELENGTH_GREATER_THAN_CLUSTER_ERROR_UNBOUNDED;

        /// <summary>
        /// A dynamic-segment LPDU is longer than 254 bytes.
        /// </summary>
        public const MessageIDList FibexImporterPostDynamicStringBeyondMax = MessageIDList.DSMSG_IMPORT_KMATRIX_FRAMELENGTH_DYNMSG_LENGTH_GREATER_THAN_254_WORDS_ERROR;

        /// <summary>
        /// A schema validation error in the input file.
        /// </summary>
        public const MessageIDList FibexImporterCheckingFileXmlError = MessageIDList.DSMSG_COMMON_KMATRIX_VALIDATION_ERROR;

        /// <summary>
        /// A schema validation warning in the input file.
        /// </summary>
        public const MessageIDList FibexImporterCheckingFileXmlWarning = MessageIDList.DSMSG_COMMON_KMATRIX_VALIDATION_WARNING;
    }
}
