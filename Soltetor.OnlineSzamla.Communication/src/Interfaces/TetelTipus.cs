namespace Soltetor.OnlineSzamla.Communication.Interfaces
{
    /// <summary>
    /// Line (tetel_tipus) codes as stored in the invoicing databases; only the members the V1 data
    /// code reads.
    /// </summary>
    public enum TetelTipus
    {
        normal = 0,
        raktarkeszlet = 1,
        kulfoldi_raktarkeszlet = 5,
        kulfoldi_normal = 6,
        raktarkeszlet_tobb_TB = 7,
        egyszeru = 8,
        elolegszamla = 10,
        letetiszamla = 11
    }
}
