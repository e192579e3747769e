/*
 * Turns recorder inputs into one-object JSON text for the record file. HitDataContract picks a
 * contract class by overload: an account id, an event whose count is 1, or a page-view duration
 * whose count holds the seconds. Each contract stores its fields, and Serializer concatenates
 * them, writing enum values as integers through the D format.
 */
using System;

namespace BusinessIntelligenceDesktopRecorder.CustomizeInfoBuilder
{
	sealed class AccountIdDataContract
	{
		public AccountIdDataContract(string id)
		{
			ID = id;
		}

		public string Serializer()
		{
			String format = "\"BRIVERIA_CUS_ID\": " + "\"" + ID + "\"";
			return "{" + format + "}";
		}

		public String ID { get; set; }
	};

	sealed class EventDataContract
	{
		public EventDataContract(string category, string appId, USER_BI_BEHAVIOR behavior,
															USER_VIEW_PAGES page,
															APP_SUBJECTS subject)
		{
			EventAction = behavior;
			EventCatalog = category;
			EventPage = page;
			EventSubject = subject;
			AppId = appId;
		}

		public string Serializer()
		{
			// Example: subject Unknown, category "menu", appId "1", Click and Store_Homepage give
			// {"EventSubject": 0,"EventCatalog": "menu","EventAppID": 1,"EventAction":
			// 3,"EventPage": 2,"EventCount": 1}. Because appId is a string, D leaves it as given,
			// and it appears unquoted.
			String format = string.Format("\"EventSubject\": {0:D},\"EventCatalog\": \"{1}\",\"EventAppID\": {2:D},\"EventAction\": {3:D},\"EventPage\": {4:D},\"EventCount\": 1",
																EventSubject, EventCatalog, AppId, EventAction, EventPage);

			return "{" + format + "}";
		}

		public String EventCatalog { get; set; }
		public string AppId { get; set; }
		public USER_BI_BEHAVIOR EventAction { get; set; }
		public USER_VIEW_PAGES EventPage { get; set; }
		public APP_SUBJECTS EventSubject { get; set; }
	};

	sealed class PageViewDurationContract
	{
		public PageViewDurationContract(string category, USER_VIEW_PAGES page, APP_SUBJECTS subject, int duration)
		{
			EventCatalog = category;
			EventPage = page;
			EventSubject = subject;
			Duration = duration;
		}

		public string Serializer()
		{
			String format = string.Format("\"EventSubject\": {0:D},\"EventCatalog\": \"{1}\",\"EventAppID\": {2:D},\"EventAction\": {3:D},\"EventPage\": {4:D},\"EventCount\": {5:D}",
																EventSubject, EventCatalog, AppId, EventAction, EventPage, Duration);

			return "{" + format + "}";
		}

		public String EventCatalog { get; set; }

		/// <summary>
		/// Fixed to Timing (12), and below the app id is fixed to "0", so every duration hit reads
		/// as a timing action whatever page it describes.
		/// </summary>
		private USER_BI_BEHAVIOR EventAction { get; set; } = USER_BI_BEHAVIOR.Timing;

		private string AppId { get; set; } = "0";

		public APP_SUBJECTS EventSubject { get; set; }

		public USER_VIEW_PAGES EventPage { get; set; }

		/// <summary>
		/// Seconds spent on the page; it fills the EventCount slot of the output.
		/// </summary>
		private int Duration { get; set; }
	};

	/// <summary>
	/// This class static compose the customize user behavior data-hit, 
	/// it be used on the User Behaviors Recorder.
	/// </summary>
	public sealed class HitDataContract
	{
		public static string Builder(string category,
											string appId,
											USER_BI_BEHAVIOR behavior,
											USER_VIEW_PAGES page,
											APP_SUBJECTS subject)
		{
			return (new EventDataContract(category, appId, behavior, page, subject).Serializer());
		}

		public static string Builder(string category,
											USER_VIEW_PAGES page,
											APP_SUBJECTS subject,
											int duration)
		{
			return (new PageViewDurationContract(category, page, subject, duration).Serializer());
		}

		public static string Builder(string id)
		{
			return new AccountIdDataContract(id).Serializer();
		}
	}
}
