/*
 * Exposes one process-wide RecordDispatcher, created lazily and thread-safely on the first read of
 * Context; the private constructor stops any other instance from being made.
 */
using System;


namespace BusinessIntelligenceDesktopRecorder
{
	public sealed class BusinessIntelligenceAdapter : RecordDispatcher
	{
		private static readonly Lazy<BusinessIntelligenceAdapter> LazyInstance = new Lazy<BusinessIntelligenceAdapter>(() => new BusinessIntelligenceAdapter());

		public static BusinessIntelligenceAdapter Context => LazyInstance.Value;


		BusinessIntelligenceAdapter()
		{

		}
	}
}
