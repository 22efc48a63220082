namespace Mimerex.ImportLic
{
    /// <summary>
    /// Licence type ids as tblLicHist.LicTypeId holds them.
    /// </summary>
    public enum EnumTransType
    {
        Normal = 1,
        Float = 2,
        Multi = 3,
        OEM = 4,
        CAL = 5,
    }
}
