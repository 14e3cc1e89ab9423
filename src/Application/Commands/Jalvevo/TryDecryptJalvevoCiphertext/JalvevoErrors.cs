/*
 * Defines the error codes for decrypting a ciphertext, each paired with a readable description for
 * reporting.
 */
using System.Collections.Generic;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.TryDecryptJalvevoCiphertext
{
    public static class JalvevoErrors
    {
        /// <summary>
        /// nameof makes each code's value equal to its own field name, for example "WrongPadding".
        /// </summary>
        public static string EmptyQueryRequest = nameof(EmptyQueryRequest);
        public static string AuthorizationNotSupported = nameof(AuthorizationNotSupported);
        public static string WrongBytesLength = nameof(WrongBytesLength);
        public static string WrongPadding = nameof(WrongPadding);
        public static string DeserializeError = nameof(DeserializeError);
        public static string EmptyDecryptedUserContactId = nameof(EmptyDecryptedUserContactId);
        public static string EmptyDTEFlexParameter6CAndUserCheckMechanic = nameof(EmptyDTEFlexParameter6CAndUserCheckMechanic);
        public static string CustomerCampaignError = nameof(CustomerCampaignError);

        /// <summary>
        /// Static initializers run in textual order, so the code fields above are already set when
        /// they are used as keys here. Moving this dictionary above them would make those keys
        /// null, and adding a null key throws. Look up a description with a code field, for example
        /// ErrorsDescriptions[JalvevoErrors.WrongPadding].
        /// </summary>
        public static Dictionary<string, string> ErrorsDescriptions = new()
        {
            { EmptyQueryRequest, "No query parameter was provided in the request." },
            { AuthorizationNotSupported, "The specified authorization method is not supported by the server." },
            { WrongBytesLength, "Failed to convert data to Base64 string due to incorrect byte length." },
            { WrongPadding, "Invalid padding in the ciphertext." },
            { DeserializeError, "Unable to deserialize the decrypted ciphertext." },
            { EmptyDecryptedUserContactId, "ContactId parameter not found in the decrypted data." },
            { EmptyDTEFlexParameter6CAndUserCheckMechanic, "DTE_FlexParameter6__c and userCheckMechanic parameters not found in the decrypted data." },
            { CustomerCampaignError, "The campaigns specified in the request do not match the user's available campaigns." }
        };
    }
}
