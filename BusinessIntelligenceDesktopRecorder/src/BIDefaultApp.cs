/*
 * Holds two fixed app entries as read-only static properties, each a name and a string ID ("0" and
 * "1").
 */
namespace BusinessIntelligenceDesktopRecorder
{
	public static class BIDefaultApp
	{
		public static class GiftBox
		{
			public static string Name { get; private set; } = "[GiftBox]";
			public static string ID { get; private set; } = "0";
		}

		public static class Hello
		{
			public static string Name { get; private set; } = "[BRIVERIA Hello]";
			public static string ID { get; private set; } = "1";
		}
	}
}
