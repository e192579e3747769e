namespace BusinessIntelligenceUploader
{
    using System;

    /// <summary>
    /// Process-wide singleton reached through Context; the private constructor keeps callers from
    /// building a second controller.
    /// </summary>
    public sealed class BusinessIntelligenceController : ControlManager, IDisposable
    {
        private static Lazy<BusinessIntelligenceController> LazyInstance = new Lazy<BusinessIntelligenceController>(() => new BusinessIntelligenceController());

        private BusinessIntelligenceController()
        {
        }

        public static BusinessIntelligenceController Context =>
            LazyInstance.Value;

        public void Dispose()
        {
            // Replacing the shared Lazy first means later Context reads get a new instance, and a
            // second Dispose call does nothing.
            var instance = LazyInstance;
            LazyInstance = new Lazy<BusinessIntelligenceController>(() => new BusinessIntelligenceController());
            if (instance != null && instance.IsValueCreated && !ReferenceEquals(instance.Value, this))
            {
                instance.Value.Dispose();
            }
            GC.SuppressFinalize(this);
        }
    }
}
