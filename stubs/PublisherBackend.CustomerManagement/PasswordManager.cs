// Stand-in for the company's PublisherBackend.CustomerManagement library: salted PBKDF2 password hashes.
using System.Security.Cryptography;
using System.Text;

namespace PublisherBackend.CustomerManagement.Password;

public interface IPasswordManager
{
    string CreateSalt();

    string CreateHash(string password, string salt);
}

public sealed class PasswordManager : IPasswordManager
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    public string CreateSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(SaltSize));

    public string CreateHash(string password, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            Convert.FromBase64String(salt),
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize));
}
