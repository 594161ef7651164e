/*
 * Builds entity values for legacy folders, groups, group lists and activities from their server
 * resources. References to folders, groups and group lists are resolved from resource ids to
 * entity ids through the supplied change dictionaries. The referenced changes must already be in
 * those dictionaries, or the lookup throws KeyNotFoundException. Values parsed from text data by
 * LegacyEntityTextDataHelper are combined with resource properties and passed to
 * EntityValues.CreateNonNullValues.
 */
using System.Dynamic;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string, object?>("name", folder.DisplayName),
            new KeyValuePair<string, object?>("color", folder.Color),
            new KeyValuePair<string, object?>("key", folder.DisplayKey));
    }

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var groupTextDataValues = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();

        // DisplayName is added as the name only when text data has no non-null name entry. For
        // example, text data holding name "Work" keeps that value, and no second name is appended.
        if (groupTextDataValues.All(a => a.Key != "name" || a.Value == null))
        {
            groupTextDataValues = groupTextDataValues.Append(new KeyValuePair<string, object?>("name", group.DisplayName)).ToArray()!;
        }

        return EntityValues.CreateNonNullValues(
            groupTextDataValues
                .Append(new KeyValuePair<string, object?>("color", group.Color))
                .Append(new KeyValuePair<string, object?>("skipColor", group.SkipColor))
                .Append(new KeyValuePair<string, object?>("icon16", group.Icon16))
                .Append(new KeyValuePair<string, object?>("icon32", group.Icon32))
                .Append(new KeyValuePair<string, object?>("folderId", group.FolderId == null ? null : (int?) folders[group.FolderId].EntityId))
                .Append(new KeyValuePair<string, object?>("key", group.DisplayKey))
                .ToArray());
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object?>("color", groupList.Color),
                new KeyValuePair<string, object?>("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
            );
    }

    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        // An activity whose start and end do not form a valid interval gets no values, so the
        // caller receives null and must skip it.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null)
        {
            return null;
        }

        return EntityValues.CreateNonNullValues(
                LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                    .Append(new KeyValuePair<string, object?>("name", setName ? activity.DisplayName : null))
                    .Append(new KeyValuePair<string, object?>("groupId", activity.GroupId == null ? null : (int?) groups[activity.GroupId].EntityId))
                    .Append(new KeyValuePair<string, object?>("groupListId", activity.GroupListId == null ? null : (int?) groupLists[activity.GroupListId].EntityId))
                    .Append(new KeyValuePair<string, object?>("isActive", activity.IsActive))
                    .Append(timeInterval.CreateFieldValue())
                    .ToArray())
            ;
    }
}
