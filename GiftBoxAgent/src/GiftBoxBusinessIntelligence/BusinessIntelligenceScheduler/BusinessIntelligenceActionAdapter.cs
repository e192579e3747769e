/*
 * Lazily creates a single instance of a ControlManager subclass. Context and CreateBIController
 * return that same object.
 */
using System;

namespace GiftBoxBusinessIntelligence.BusinessIntelligenceScheduler
{
    public sealed class BusinessIntelligenceActionAdapter : BusinessIntelligenceUploader.ControlManager
    {
        private static readonly Lazy<BusinessIntelligenceActionAdapter> LazyInstance = new Lazy<BusinessIntelligenceActionAdapter>(() => new BusinessIntelligenceActionAdapter());
        public static BusinessIntelligenceActionAdapter Context
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        private BusinessIntelligenceActionAdapter biContext;

        /// <summary>
        /// The constructor is private, so LazyInstance is the only creator. biContext refers to the
        /// instance itself.
        /// </summary>
        private BusinessIntelligenceActionAdapter()
        {
            this.biContext = this;
        }

        public BusinessIntelligenceActionAdapter CreateBIController()
        {
            return this.biContext;
        }
    }
}
