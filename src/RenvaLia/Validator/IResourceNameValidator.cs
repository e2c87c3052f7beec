using IxbeRex.Metrics;

namespace RenvaLia.Validator
{
    /// <summary>
    /// Refuses the names of files and folders that the storage provider does not take.
    /// </summary>
    public interface IResourceNameValidator
    {
        /// <exception cref="IxbeRex.Cache.Exceptions.InvalidResourceNameException">the name is refused</exception>
        void ValidateResourceName(string resourcePath, MetricsReport metricsReport);
    }
}
