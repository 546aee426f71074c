/*
 * Tests the custom-title document retriever through PluginHost. Each test uses a new data folder
 * and, with Start, writes tab-separated rules into the plug-in's local rules file. It then tracks
 * a window and reads the retriever's answer. The tests cover moving in the old rules file at
 * start, choosing document and group from the title, reloading an edited rules file, and the
 * jump-list setting that turns a file name into its full path.
 */
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    /// <summary>
    /// With this rule the title "a.txt - Notepad" yields the document "a.txt".
    /// </summary>
    private const string Notepad = "notepad\t^(.*) - Notepad$";

    private static string LocalRules(string dataDir) => Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "CustomTitleRules.txt");

    // A host whose local rules file holds the given rules, one a line (rules are read at the first window).
    private static PluginHost Start(params string[] rules)
    {
        var host = new PluginHost(TestData.NewFolder());
        // No folder is created here: the start test shows that starting the host already writes
        // the default rules file, and this overwrites it.
        File.WriteAllText(LocalRules(host.DataDir), string.Join(Environment.NewLine, rules));
        return host;
    }

    /// <summary>
    /// Index 1 is the custom-title retriever, because the socket retriever comes first in the order
    /// PluginLoadingTests asserts. Tests pass a new pid where they need an answer for a process not
    /// asked about before.
    /// </summary>
    private static DocumentInfo? Document(PluginHost host, string process, string title, int? pid = 1) => host.Track(process, pid, title).Documents[1];

    /// <summary>
    /// For example, (Notepad, "mine") keeps the existing local file and leaves the old xml.
    /// (Notepad, "default") replaces the local default rules with the old ones and removes the old
    /// file.
    /// </summary>
    [Theory] // old file in the data folder, local file before start -> local file after start, old file left
    [InlineData(null, null, "default", false)]
    [InlineData(Notepad, null, Notepad, false)]
    [InlineData(Notepad, "default", Notepad, false)]
    [InlineData(Notepad, "mine", "mine", true)]
    [InlineData("default", null, "default", false)]
    public void StartWritesTheDefaultRulesOrMovesTheOldOnesIn(string? old, string? local, string expected, bool oldLeft)
    {
        // "default" stands for the plug-in's built-in rules, so rows can name them without
        // repeating their text.
        string Text(string s) => s == "default" ? Resource.DefaultRules : s;
        var dataDir = TestData.NewFolder();
        var oldFile = Path.Combine(dataDir, "CustomTitleRules.xml");
        if (old != null)
            File.WriteAllText(oldFile, Text(old));
        if (local != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LocalRules(dataDir))!);
            File.WriteAllText(LocalRules(dataDir), Text(local));
        }

        using var host = new PluginHost(dataDir);

        Assert.Equal(Text(expected), File.ReadAllText(host.Resolve<CustomTitleRetreiver>().GetLocalRulesFilePath()));
        Assert.Equal(oldLeft, File.Exists(oldFile));
        // Only the Notepad rules give a document for this title, while the default rules and
        // "mine" give null.
        Assert.Equal(expected == Notepad ? "a.txt" : null, Document(host, "notepad", "a.txt - Notepad")?.DocumentName);
    }

    /// <summary>
    /// For example, "Book1 - Excel" fails the first excel rule, which needs ".xlsx", and falls to
    /// the second one. "Untitled" and the calc process match no rule and get no document.
    /// </summary>
    [Theory] // first rule that gives a group wins; process names in any case
    [InlineData("NotePad", "a.txt - Notepad", "a.txt", "a.txt")]
    [InlineData("code", "main.cs - proj - Code", "main.cs", "proj")]
    [InlineData("excel", "b.xlsx - Excel", "b.xlsx!", "book b")]
    [InlineData("excel", "Book1 - Excel", "Book1", "Book1")]
    [InlineData("notepad", "Untitled", null, null)]
    [InlineData("calc", "a.txt - Notepad", null, null)]
    public void RulesGiveDocumentAndGroupFromTheTitle(string process, string title, string? document, string? group)
    {
        using var host = Start(Notepad,
            "code\t^.* - (\\S+) - Code$\t\t\t^(\\S+) - ",
            "excel\t^(.*)\\.xlsx - Excel$\t\t\t^(.*) - Excel$\t\t$1!\tbook $1",
            "excel\t^(.*) - Excel$");

        var answer = Document(host, process, title);

        Assert.Equal((document, group), (answer?.DocumentName, answer?.DocumentGroupName));
        // Every document found gets the type "F".
        Assert.Equal(document == null ? null : "F", answer?.DocumentType);
    }

    [Theory] // saved in place, or written to another file that is then renamed onto it
    [InlineData(false)]
    [InlineData(true)]
    public void AnEditedRulesFileIsReadAgain(bool renamedOntoIt)
    {
        using var host = Start(Notepad);
        Assert.Equal("a.txt", Document(host, "notepad", "a.txt - Notepad")?.DocumentName);

        // In the renamed case the text goes to a .tmp file that then replaces the rules file, as
        // editors that save through a temporary file do.
        var saved = LocalRules(host.DataDir) + (renamedOntoIt ? ".tmp" : "");
        File.WriteAllText(saved, "notepad\t^(.*)\\.txt - Notepad$");
        if (renamedOntoIt)
            File.Move(saved, LocalRules(host.DataDir), true);

        string? name = null;
        // Polls for up to about 5 s, 50 ms apart. Each try uses a new pid, so every lookup is for
        // a process not asked about before.
        for (var pid = 2; pid < 100 && name != "a"; pid++, Thread.Sleep(50))
            name = Document(host, "notepad", "a.txt - Notepad", pid)?.DocumentName;
        Assert.Equal("a", name);
    }

    [Fact]
    public void WithTheSettingOnTheLatestJumpListEntryGivesTheFullPath()
    {
        // On Unix, .NET takes the ApplicationData folder from XDG_CONFIG_HOME. Pointing it at a
        // new folder gives a Recent\AutomaticDestinations folder holding only the file below. The
        // finally block puts back the old value.
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            var appData = TestData.NewFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            var folder = Directory.CreateDirectory(Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations"));
            // Two entries match "report.docx" in different case. The later one, of March, is
            // expected to win. notes.docx is newer but its name does not match.
            JumpListFile.Write(Path.Combine(folder.FullName, "word.automaticDestinations-ms"),
                (@"C:\old\Report.docx", new DateTime(2024, 1, 1)),
                (@"C:\Users\me\report.docx", new DateTime(2024, 3, 1)),
                (@"C:\Users\me\notes.docx", new DateTime(2024, 5, 1)));
            using var host = Start("winword\t^(.*) - Word$");
            // Without the setting, the document is only the name taken from the title.
            Assert.Equal("report.docx", Document(host, "winword", "report.docx - Word", 7)?.DocumentName);

            host.Settings.Set("general", "enable-file-title-hack", true);

            var answer = Document(host, "winword", "report.docx - Word", 8);
            Assert.Equal((@"C:\Users\me\report.docx", "report.docx"), (answer?.DocumentName, answer?.DocumentGroupName));
            // draft.docx has no jump-list entry, so its name from the title stays.
            Assert.Equal("draft.docx", Document(host, "winword", "draft.docx - Word", 8)?.DocumentName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }
    }
}
