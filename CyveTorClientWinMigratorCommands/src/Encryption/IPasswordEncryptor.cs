namespace CyveTor.Client.Win.Migrator.Encryption
{
    /// <summary>The caller's decryption of a stored password; null when it can't be decrypted.</summary>
    public interface IPasswordEncryptor
    {
        string? DecryptOrNull(string encryptedPassword);
    }
}
