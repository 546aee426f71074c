/*
 * Turns a successful authentication into a stored timeline. It returns false and leaves the state
 * untouched until IsAuthSuccess is true. Otherwise it creates a new Exchange calendar timeline, or
 * reuses the edited one, and copies the title, refresh interval, colour and cached credentials
 * onto it. It then adds the timeline to the wizard state, or updates it there.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    using Finkit.ManicTime.Common.Localization;
    using Finkit.ManicTime.Shared.Helpers;
    using System;
    using System.Linq;

    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        private bool IsConnectionValid()
        {
            if (!this.IsAuthSuccess)
            {
                return false;
            }

            ExchangeCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                timeline = (ExchangeCalendarTimeline)this.timelineFactory.Create(
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["NewExchangeCalendarTimeline"] : this.Title;
            // UpdateInterval must hold whole seconds, because int.Parse throws on anything else;
            // CanMoveToNextPage resets a bad value before calling here, and "86400" becomes one
            // day.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(this.UpdateInterval));
            timeline.Color = GetUserSelectedColor();
            timeline.AccessToken = this.credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.credentials.ValidUntilUtc);
            // Each byte of the token cache is widened to an int, so the bytes {1, 255} are stored
            // as {1, 255}.
            timeline.SerializedTokenCache = this.credentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = this.credentials.SerializedTokenCacheFormat;

            // The same check runs again so that a new timeline is added once and an edited one is
            // updated in place.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }
    }
}
