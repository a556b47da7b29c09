/*
 * Interfaces for feature and product activation. Products are looked up and requested by name,
 * subscription scopes are released through a handle, and a status enum lists product states.
 */
namespace TeldeTix.Activation {
    public interface IFeedbackActivationManager {
        bool IsFeedbackClassActive(string feedbackClassName);

        IFeedbackClassRegistry FeedbackClassRegistry { get; }
    }

    public interface IProduct {
        ProductStatus Status { get; }

        string Version { get; }

        string Name { get; }

        string Description { get; }
    }

    /// <summary>
    /// Both request methods return nothing, so their outcome has to be observed later, for example
    /// through the Status of the product GetProduct returns.
    /// </summary>
    public interface IProductActivationManager {
        void RequestProductActivation(string productName);

        void RequestProductInformation(string productName);

        IProduct GetProduct(string productName);
    }

    public interface ISubscriptionScopeHandle {
        void Release();

        string FeatureName { get; }
    }

    /// <summary>
    /// Pending is first, so its value is 0 and it is also the default for an unset ProductStatus.
    /// </summary>
    public enum ProductStatus {
        Pending,
        NotRegistered,
        UnusedTrial,
        Trial,
        Registered,
        PassedTrial,
    }
}
