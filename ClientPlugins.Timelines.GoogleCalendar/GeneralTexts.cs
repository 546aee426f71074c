/*
 * Shared error text shown when a required field is left empty.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    public static class GeneralTexts
    {
        public const string RequiredFieldErrorMessage = "This field is required.";
    }
}
