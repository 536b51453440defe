namespace evtaTix.QMSL_NET
{
    /// <summary>
    /// Result codes that the library's NV definition, filter, load and write steps hand back.
    /// QCPhone casts them to this enum only to name them in its failure messages.
    /// </summary>
    public enum QMSL_NV_RESULT_CODE
    {
        QMSL_NV_RESULT_SUCCESS = 0,
        QMSL_NV_RESULT_FILE_NOT_FOUND = 1,
        QMSL_NV_RESULT_XML_ERROR = 2,
        QMSL_NV_RESULT_NOT_CONNECTED = 3,
        QMSL_NV_RESULT_FILE_WRITE_ERROR = 4
    }
}
