/*
 * Holds the error text used when the Google client secret is corrupted.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Properties
{
    internal static class Resources
    {
        internal const string MarkIfIdleBetweenEvents_ClientSecret_File_Is_Corrupted = "The Google client secret is corrupted.";
    }
}
