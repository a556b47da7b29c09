/*
 * Generic helper contracts: typed cloning, asynchronous request status and result, and parsing and
 * formatting values for static properties.
 */
namespace TeldeTix {
    public interface ICloneable<T> {
        /// <summary>
        /// The caller picks the returned type, which the constraint limits to T or a type derived
        /// from it.
        /// </summary>
        TClone Clone<TClone>() where TClone : T;
    }

    /// <summary>
    /// None is 0, so a RequestStatus that was never set reads as None.
    /// </summary>
    public enum RequestStatus {
        None,
        Pending,
        Complete,
    }

    public interface IRequest<T> {
        RequestStatus Status { get; }

        T Result { get; }
    }

    public interface IStaticPropertyValueHandler<T> {
        bool TryParse(string str, out T parsedValue);

        string ToString(T value);
    }

    public interface IStaticProperty<T> {
        IStaticPropertyValueHandler<T> ValueHandler { get; }
    }
}
