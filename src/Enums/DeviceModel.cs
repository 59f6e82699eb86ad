namespace MW_340.Enums
{
    /// <summary>
    /// Reader models, in the order of the model digit the device reports (0 to 3).
    /// </summary>
    public enum DeviceModel
    {
        MW340,
        MW341,
        MW8840,
        MW8040
    }
}
