/*
 * Carries the outcome of processing a customer. One constructor fills the customer id, algorithm
 * and check mechanics and marks success; the other holds only an error.
 */
namespace PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo;

public sealed record LandedCustomerInfo
{
    public LandedCustomerInfo(string customerId, string jalvevoAlgorithm, string[] userCheckMechanics)
    {
        IsSuccess = true;
        CustomerId = customerId;
        JalvevoAlgorithm = jalvevoAlgorithm;
        UserCheckMechanics = userCheckMechanics;
    }

    /// <summary>
    /// Leaves IsSuccess false and the customer fields null, so callers should check IsSuccess
    /// before reading them.
    /// </summary>
    public LandedCustomerInfo(string error)
    {
        Error = error;
    }

    public string CustomerId { get; set; }

    public string JalvevoAlgorithm { get; set; }

    public string[] UserCheckMechanics { get; set; }

    public string Error { get; set; }

    public bool IsSuccess { get; set; }

    public static LandedCustomerInfo ErrorResult(string error) => new(error);
}
