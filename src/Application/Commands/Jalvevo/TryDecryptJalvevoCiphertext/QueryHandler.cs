/*
 * Turns a Base64 ciphertext into customer details. The key and IV come from the publisher's API
 * config, AES-CBC decrypts the bytes without removing padding, control characters are stripped,
 * and the text is parsed as JSON. Every exception is caught and turned into an error result.
 * Decryption problems map to WrongBytesLength or WrongPadding, and parse or field problems map to
 * one of three JSON-stage errors.
 */
using Newtonsoft.Json;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.TryDecryptJalvevoCiphertext.JalvevoQueryModel;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.TryDecryptJalvevoCiphertext;

/// <summary>
/// Команда для расшифровки зашифрованного сообщения от JALVEVO
/// </summary>
public sealed record Query(Guid PublisherId, string Ciphertext) : IRequest<LandedCustomerInfo>;

/// <summary>
/// Обработчик команды расшифровки зашифрованного сообщения от JALVEVO
/// </summary>
public sealed class QueryHandler: IRequestHandler<Query, LandedCustomerInfo>
{
    public async Task<LandedCustomerInfo> Handle(Query request, CancellationToken cancellationToken)
    {
        var (isDecrypted, decryptedData, error) = await DecryptQuery(request);
        if (isDecrypted)
        {
            try
            {
                var acceptedQuery = JsonConvert.DeserializeObject<JalvevoResponse>(decryptedData);
                // A null deserialization result and a missing user or contact both end here. The
                // contact id is required because it becomes the customer id.
                if (acceptedQuery?.User?.Contact == null || string.IsNullOrEmpty(acceptedQuery.User.Contact.ContactId))
                    return LandedCustomerInfo.ErrorResult(JalvevoErrors.EmptyDecryptedUserContactId);
                // Mechanics arrive as one ';'-separated string, e.g. "a;b" gives two entries. A
                // missing value gives an empty array, while an empty string gives one empty entry,
                // which counts as present in the next check.
                var mechanics = acceptedQuery.User.Contact.UserCheckMechanic?.Split(';') ?? Array.Empty<string>();
                // At least one of FlexParameter6 or the mechanics list must be present.
                if (string.IsNullOrWhiteSpace(acceptedQuery.User.Contact.FlexParameter6) && !mechanics.Any())
                    return LandedCustomerInfo.ErrorResult(JalvevoErrors.EmptyDTEFlexParameter6CAndUserCheckMechanic);

                // The first three characters of the contact id are dropped, e.g. ABC12345 becomes
                // 12345. Ids shorter than three characters throw and are reported as
                // DeserializeError.
                return new LandedCustomerInfo(acceptedQuery.User.Contact.ContactId[3..],
                    acceptedQuery.User.Contact.FlexParameter6,
                    mechanics);
            }
            catch (Exception)
            {
                return LandedCustomerInfo.ErrorResult(JalvevoErrors.DeserializeError);
            }
        }
        else
        {
            return LandedCustomerInfo.ErrorResult(error);
        }
    }

    private async Task<(bool isDecrypted, string decryptedData, string error)> DecryptQuery(Query request)
    {
        try
        {
            // Fetched inside the try, so a failing config read is also reported as WrongPadding.
            var jalvevoApiConfig = await _configHub.GetJalvevoApiConfig(request.PublisherId);

            // Invalid Base64 throws FormatException and ends as WrongPadding. An empty string
            // decodes to an empty array, which the length check below catches.
            var textBytes = Convert.FromBase64String(request.Ciphertext);
            // Check arguments.
            var keyBytes = Encoding.UTF8.GetBytes(jalvevoApiConfig.Key);
            // A null key or vector makes GetBytes throw ArgumentNullException, which is reported
            // as WrongBytesLength like the explicit empty checks.
            var vectorBytes = Encoding.UTF8.GetBytes(jalvevoApiConfig.Vector);
            if (textBytes is not { Length: > 0 })
                throw new ArgumentNullException(nameof(textBytes));
            if (keyBytes is not { Length: > 0 })
                throw new ArgumentNullException(nameof(keyBytes));
            if (vectorBytes is not { Length: > 0 })
                throw new ArgumentNullException(nameof(vectorBytes));

            // Create an Aes object
            // with the specified key and IV.
            using var aesAlg = Aes.Create();
            // These setters accept only valid sizes: 16, 24 or 32 key bytes and 16 IV bytes. Other
            // lengths throw and are reported as WrongPadding, not WrongBytesLength.
            aesAlg.Key = keyBytes;
            aesAlg.IV = vectorBytes;
            aesAlg.Mode = CipherMode.CBC;
            // With no padding mode, the ciphertext must be a whole number of 16-byte blocks, and
            // any pad bytes stay in the output for the regex to remove.
            aesAlg.Padding = PaddingMode.None;
            var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for decryption.
            await using MemoryStream msDecrypt = new MemoryStream(textBytes);
            await using CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using StreamReader srDecrypt = new StreamReader(csDecrypt);

            // Read the decrypted bytes from the decrypting stream.
            var decryptedData = await srDecrypt.ReadToEndAsync();
            // \p{C} covers control, format, private-use and unassigned characters. Removing them
            // strips pad bytes that decode as control characters, and also any such characters
            // elsewhere in the text.
            decryptedData = MatchNonPrintableControlCharacters.Replace(decryptedData, string.Empty);
            return (true, decryptedData, null);
        }
        catch (ArgumentNullException)
        {
            // This catch must stay ahead of the general one, or length failures would be reported
            // as WrongPadding.
            return (false, null, JalvevoErrors.WrongBytesLength);
        }
        catch (Exception)
        {
            // Every other failure, including key size, Base64, block size and stream errors, is
            // reported under this one code.
            return (false, null, JalvevoErrors.WrongPadding);
        }
    }
        
    private readonly IConfigHubClient _configHub;

    public QueryHandler(IConfigHubClient configHub) => _configHub = configHub;
    /// <summary>
    /// Compiled once and shared by every handler instance.
    /// </summary>
    private static readonly Regex MatchNonPrintableControlCharacters = new Regex(@"\p{C}+", RegexOptions.Compiled);
}
