/*
 * Tests OutlookGroups: a category string picks the group named by its first category, and any
 * other string gets the default group. A second default replaces the first in the collection. It
 * also checks that colour numbers 0 to 25 map to distinct RGB values and that numbers outside that
 * range throw.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests;

public class OutlookGroupsTests
{
    [Fact]
    public void AnItemsFirstCategoryPicksItsGroupAndAnyOtherTheDefault()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Red" }, new Group { DisplayName = "Blue" } };
        // Before a default group is set, even a known category throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));

        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(new Group { DisplayName = "Replaced" });
        groups.SetDefaultGroup(calendar);

        // Only the first category counts: "Blue" is taken from "Blue, Red".
        Assert.Equal("Blue", groups.GetGroup("Blue, Red").DisplayName);
        Assert.Same(calendar, groups.GetGroup("Green"));
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.DoesNotContain(groups, g => g.DisplayName == "Replaced");
    }

    [Fact]
    public void TheTwentySixOutlookColoursMapAndNoOther()
    {
        var colours = Enumerable.Range(0, 26).Select(OutlookGroups.MapOutlookColorToColor).ToArray();

        Assert.Equal(0xD60000, colours[0]);
        Assert.Equal(0x0F8B6B, colours[25]);
        Assert.Equal(26, colours.Distinct().Count());
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
