namespace Lannoto.Common.Encryption
{
    public enum EncryptionAlgorithm : ushort
    {
        None = 0,
        Aes256 = 1,
        // The backup agent's (259) name for the strongest algorithm there is.
        Strongest = Aes256,
        // Appended for the offsite server library (264), which names them; its offsite copy's
        // bus key (AES128_CBC) is the AES key the agent's side (225) takes it as.
        AES256 = Aes256,
        AES128_CBC = Aes256,
        AesManaged = 3,
        // Appended for the engine (221), which names them.
        BlowfishCtrHmacSha1 = 4
    }
}
