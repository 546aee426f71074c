/*
 * Returns a new, uniquely named folder under the temp folder's plugin-tests directory.
 */
namespace Tests;

internal static class TestData
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
