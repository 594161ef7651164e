using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;

namespace Tests;

public class LegacyTimelinesTests
{
    [Fact]
    public void TextDataIsWrittenAndReadBack()
    {
        dynamic other = new ExpandoObject();
        other.color = "red";

        string textData = LegacyEntityTextDataHelper.GetTextDataFromActivity("Tag", "Activity", 5, "note", other);

        Assert.Equal("<TagActivityTextData><Color>red</Color><RelatedActivityId>5</RelatedActivityId><Notes>note</Notes></TagActivityTextData>", textData);
        Assert.Equal(
            [new("color", "red"), new("relatedActivityId", 5), new("notes", "note")],
            LegacyEntityTextDataHelper.GetValuesFromTextData("\uFEFF" + textData).ToArray());
    }
}
