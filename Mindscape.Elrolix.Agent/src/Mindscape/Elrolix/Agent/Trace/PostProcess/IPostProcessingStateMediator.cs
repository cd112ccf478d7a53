namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
    /// <summary>
    /// Central State Mediator for sharing data across different filters.
    /// Uses a composite key of BundleId + Key to ensure isolation between bundles.
    /// </summary>
    public interface IPostProcessingStateMediator
    {
        /// <summary>
        /// Values are scoped per bundle key, so the same name in two bundles never collides.
        /// </summary>
        T? Get<T>(string bundleKey, string name);

        void Set<T>(string bundleKey, string name, T value);

        /// <summary>
        /// Drops every value stored under the bundle key.
        /// </summary>
        void Clear(string bundleKey);
    }
}
