namespace evtaTix.QMSL_NET
{
    /// <summary>
    /// Operating modes that ConvertPhoneModeString names, valued as the phone reports them.
    /// </summary>
    public enum PhoneOperatingMode
    {
        SYS_OPRT_MODE_PWROFF = 0,
        SYS_OPRT_MODE_FTM = 1,
        SYS_OPRT_MODE_ONLINE = 5,
        SYS_OPRT_MODE_LPM = 6
    }
}
