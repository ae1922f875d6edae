namespace Soltetor.OnlineSzamla.Data.V2
{
    /// <summary>
    /// Accepted invoices of a chain: their count, the line count of the last one read, and all
    /// their lines.
    /// </summary>
    public class talalt_szamlak
    {
        public int szamlak;
        public int utolsoSorokszama;
        public int sorokszama;
    }
}
