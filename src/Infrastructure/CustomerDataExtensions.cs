/*
 * Normalizes raw contact strings. A phone number is returned without its leading '+' when the rest
 * is all digits, and as null otherwise. An email becomes a MailAddress, or null when parsing
 * fails.
 */
using System.Net.Mail;

namespace PublisherBackend.TokenRetriever.App.Infrastructure;

public static class CustomerDataExtensions
{
    public static string GetPhoneNumberOrDefault(this string phone)
    {
        if (phone is null)
        {
            return default;
        }

        var phoneSpan = phone.AsSpan();

        if (phoneSpan.IsEmpty)
        {
            return default;
        }

        if (phoneSpan[0] != '+')
        {
            return default;
        }

        // A lone "+" is rejected here, so the result is never an empty string.
        if (phoneSpan.Length < 2)
        {
            return default;
        }

        var phoneNumberSpan = phoneSpan[1..];

        for (var i = 0; i < phoneNumberSpan.Length; i++)
        {
            // char.IsDigit accepts any Unicode decimal digit, and a single space, dash or bracket
            // rejects the whole number.
            if (!char.IsDigit(phoneNumberSpan[i]))
            {
                return default;
            }
        }

        // The returned text is every digit after '+': "+79991234567" gives "79991234567".
        return phoneNumberSpan.ToString();
    }

    public static MailAddress GetEmailOrDefault(this string email)
    {
        try
        {
            return new MailAddress(email);
        }
        catch
        {
            return null;
        }
    }
}
