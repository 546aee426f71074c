namespace ClientPlugins.Timelines.GoogleCalendar.Properties
{
    // The OAuth client registered with Google is the deployer's: fill these in when building for a deployment.
    internal static class Confidential
    {
        internal const string google_client_id = "";
        internal const string google_client_secret = "";
        internal const string google_application_name = "";
    }
}
