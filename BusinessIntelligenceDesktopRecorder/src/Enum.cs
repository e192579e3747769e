/*
 * Defines the codes written into hits. The serializers emit the integer values, so reordering or
 * inserting members changes the recorded numbers. Unknown (0) marks a page that is not yet timed.
 */
#pragma warning disable 1591

namespace BusinessIntelligenceDesktopRecorder
{
	public enum APP_SUBJECTS
	{
		Unknown,
		Giftbox_UWP,
		Giftbox_Service,
		Giftbox_Store_App,
		Hello_API
	}

	public enum USER_BI_BEHAVIOR
	{
		See = 1,
		Hover,
		Click,
		Download,
		Launch,
		Login,
		Logout,
		FirstLaunch,
		Relaunch,
		Suspending,
		InstallSuccess,
		Timing,
		Exit,
		UninstallGiftBox
	}

	public enum USER_VIEW_PAGES
	{
		Unknown,
		OOBE_Api,
		Store_Homepage,
		Carousel,
		Exclusives,
		Collections,
		Subpage,
		Setting_page,
		Search_page,
		Account,
		History
	}
}
