/*
 * Checks how legacy data is converted. Activity text data is written as XML and read back as
 * name-value pairs. Legacy folder, group, group-list and activity resources become entity value
 * dictionaries, with string ids replaced by change numbers.
 */
using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Tests;

public class LegacyTimelinesTests
{
    [Fact]
    public void TextDataIsWrittenAndReadBack()
    {
        dynamic other = new ExpandoObject();
        other.color = "red";

        // The XML root is built from "Tag", "Activity" and "TextData". The expando's color becomes
        // the Color element, followed by RelatedActivityId 5 and Notes.
        string textData = LegacyEntityTextDataHelper.GetTextDataFromActivity("Tag", "Activity", 5, "note", other);

        Assert.Equal("<TagActivityTextData><Color>red</Color><RelatedActivityId>5</RelatedActivityId><Notes>note</Notes></TagActivityTextData>", textData);
        // Reading back yields camel-case names and the number 5, and a leading byte-order mark is
        // tolerated.
        Assert.Equal(
            [new("color", "red"), new("relatedActivityId", 5), new("notes", "note")],
            LegacyEntityTextDataHelper.GetValuesFromTextData("\uFEFF" + textData).ToArray());
    }

    [Fact]
    public void LegacyEntitiesBecomeEntityValues()
    {
        var start = new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero);
        // The change numbers 1, 2 and 3 are what the string ids "f", "g" and "l" become in
        // references.
        var folders = new Dictionary<string, Change>
        {
            ["f"] = new(1, LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Work", Color = "red", DisplayKey = "w" })),
        };
        var groups = new Dictionary<string, Change>
        {
            ["g"] = new(2, LegacyEntityValueFactory.CreateGroup(
                new GroupResource { DisplayName = "Shown", TextData = "<TagGroupTextData><Name>Own</Name></TagGroupTextData>", SkipColor = true, FolderId = "f" }, folders)),
        };
        var groupLists = new Dictionary<string, Change> { ["l"] = new(3, LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["g"] }, groups)) };
        var activity = new ActivityResource { DisplayName = "Act", StartTime = start, EndTime = start.AddHours(1), GroupId = "g", GroupListId = "l", IsActive = true };

        Assert.Equal(new Dictionary<string, object> { ["name"] = "Work", ["color"] = "red", ["key"] = "w" }, folders["f"].Values.Values);
        // The group's name comes from its TextData ("Own"), not from DisplayName ("Shown"). Its
        // folder id "f" resolves to folder change 1.
        Assert.Equal(new Dictionary<string, object> { ["name"] = "Own", ["skipColor"] = true, ["folderId"] = 1 }, groups["g"].Values.Values);
        // Group id "g" resolves to 2, giving the array [2].
        Assert.Equal(new Dictionary<string, object> { ["groupIds"] = new[] { 2 } }, groupLists["l"].Values.Values);
        Assert.Equal(
            new Dictionary<string, object>
            {
                ["name"] = "Act", ["groupId"] = 2, ["groupListId"] = 3, ["isActive"] = true, ["timeInterval"] = new ActivityTimeInterval(start, start.AddHours(1)),
            },
            LegacyEntityValueFactory.CreateActivity(activity, true, groups, groupLists)!.Values);
        // An activity that ends before it starts yields null.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start, EndTime = start.AddHours(-1) }, true, groups, groupLists));
    }
}
