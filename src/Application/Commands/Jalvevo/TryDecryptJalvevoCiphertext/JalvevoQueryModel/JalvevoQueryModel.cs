/*
 * Shapes the JSON that the decryption handler deserializes with Newtonsoft.Json: a response holds
 * a user, whose nested contact carries the identifiers and parameters the handler reads.
 * JsonProperty attributes map contact fields to the payload's suffixed names, and the other
 * properties bind by name.
 */
namespace PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.TryDecryptJalvevoCiphertext.JalvevoQueryModel;

using System;
using Newtonsoft.Json;

public sealed class JalvevoResponse
{
    public DateTime Timestamp { get; set; }
    public string Origin { get; set; }
    public JalvevoUser User { get; set; }
}

public sealed class JalvevoUser
{
    public JalvevoAttributes Attributes { get; set; }
    public string ContactId { get; set; }
    public string Id { get; set; }
    public JalvevoContact Contact { get; set; }
}

public sealed class JalvevoContact
{
    public JalvevoAttributes Attributes { get; set; }
    public string Id { get; set; }
    /// <summary>
    /// Required to be non-empty; the handler drops its first three characters to form the customer
    /// id.
    /// </summary>
    [JsonProperty("DTE_Contact_Id__c")]
        
    public string ContactId { get; set; }
    
    [JsonProperty("DTE_FlexParameter4__c")]
    public string FlexParameter4 { get; set; }

    [JsonProperty("DTE_FlexParameter6__c")]

    public string FlexParameter6 { get; set; }

    [JsonProperty("userCheckMechanic")]
    public string UserCheckMechanic { get; set; }
}

public sealed class JalvevoAttributes
{
    public string Type { get; set; }
    public string Url { get; set; }
}
