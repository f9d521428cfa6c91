namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer
{
    /// <summary>
    /// The treatment a file gets by its type alone, before a machine's compression and encryption
    /// settings are added: none, so the settings decide.
    /// </summary>
    public static class DefaultTreatments
    {
        public static Treatment.TreatmentType DefaultLocalTreatment(string sourceFilePath)
        {
            return Treatment.TreatmentType.None;
        }
    }
}
