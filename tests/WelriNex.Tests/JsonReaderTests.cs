using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace WelriNex.Tests;

// The lenient readers over the server's loose JSON (JsonFields):
// what each reads from a field that is missing, null, of the wrong kind, or a number given as text.
// Rows write JSON with ' for " to stay readable; the field read is always "v".
public class JsonReaderTests
{
    static JsonElement E(string json) { using var doc = JsonDocument.Parse(json.Replace('\'', '"')); return doc.RootElement.Clone(); }
    static string Show(JsonElement x) => x.ValueKind == JsonValueKind.Undefined ? "undefined" : x.GetRawText();

    [Theory]
    [InlineData("{'v':'abc'}", "abc")]
    [InlineData("{'v':12.50}", "12.50")]        // a number keeps its own text
    [InlineData("{'v':true}", "True")]         // .NET's own spelling
    [InlineData("{'v':{'a':1}}", "{'a':1}")]    // an object gives its raw JSON
    [InlineData("{'v':null}", "")]
    [InlineData("{}", "")]
    [InlineData("['v']", "")]                   // not an object
    public void TextReadsAnyValueAndMissingOrNullAsEmpty(string json, string expected)
        => Assert.Equal(expected.Replace('\'', '"'), JsonFields.S(E(json), "v"));

    [Theory]
    [InlineData("{'v':42}", 42)]
    [InlineData("{'v':'42'}", 42)]
    [InlineData("{'v':'-7'}", -7)]
    [InlineData("{'v':12.5}", 0)]               // fractional
    [InlineData("{'v':3000000000}", 0)]         // past int
    [InlineData("{'v':'abc'}", 0)]
    [InlineData("{'v':true}", 0)]
    [InlineData("{'v':null}", 0)]
    [InlineData("{}", 0)]
    [InlineData("42", 0)]
    public void WholeNumbersReadFromNumbersOrTextElseZero(string json, int expected) => Assert.Equal(expected, JsonFields.I(E(json), "v"));

    [Theory]
    [InlineData("{'v':9000000000}", 9000000000L)]
    [InlineData("{'v':'9000000000'}", 9000000000L)]
    [InlineData("{'v':1.5}", 0L)]
    [InlineData("{'v':'x'}", 0L)]
    public void LongReadsPastIntTheSameWay(string json, long expected) => Assert.Equal(expected, JsonFields.L(E(json), "v"));

    [Theory]
    [InlineData("{'v':1.5}", 1.5)]
    [InlineData("{'v':'2.25'}", 2.25)]
    [InlineData("{'v':'1,234.5'}", 1234.5)]
    [InlineData("{'v':'abc'}", 0)]
    [InlineData("{'v':true}", 0)]
    [InlineData("{'v':null}", 0)]
    [InlineData("{}", 0)]
    public void DecimalsReadWithTheInvariantCultureWhateverTheUsersCulture(string json, double expected)
    {
        Ui.InCulture(Ui.DecimalComma, () =>
        {
            Assert.Equal(expected, JsonFields.D(E(json), "v"));
            Assert.Equal(expected, JsonFields.N(E(json), "v"));
        });
    }

    [Theory]
    [InlineData("{'v':true}", true)]
    [InlineData("{'v':'true'}", true)]
    [InlineData("{'v':'True'}", true)]
    [InlineData("{'v':'1'}", true)]
    [InlineData("{'v':1}", true)]
    [InlineData("{'v':false}", false)]
    [InlineData("{'v':'TRUE'}", false)]
    [InlineData("{'v':'yes'}", false)]
    [InlineData("{'v':2}", false)]
    [InlineData("{'v':0}", false)]
    [InlineData("{'v':null}", false)]
    [InlineData("{}", false)]
    public void OnlyTrueOneAndTheWordTrueReadAsTrue(string json, bool expected) => Assert.Equal(expected, JsonFields.B(E(json), "v"));

    [Theory]
    [InlineData("{'v':'x'}", "fb", "x")]
    [InlineData("{'v':0}", "fb", "0")]
    [InlineData("{'v':''}", "fb", "fb")]
    [InlineData("{'v':null}", "fb", "fb")]
    [InlineData("{}", "fb", "fb")]
    public void TextFallbackStandsInForWhatReadsAsEmpty(string json, string fallback, string expected)
        => Assert.Equal(expected, JsonFields.S(E(json), "v", fallback));

    [Theory]
    [InlineData("{'v':5}", 5)]
    [InlineData("{'v':'5'}", 5)]
    [InlineData("{'v':0}", 14)]
    [InlineData("{'v':'x'}", 14)]
    [InlineData("{}", 14)]
    public void NumberFallbackStandsInForWhatReadsAsZero(string json, int expected)
    {
        Assert.Equal(expected, JsonFields.I(E(json), "v", 14));
        Assert.Equal(expected, JsonFields.N(E(json), "v", 14));
    }

    [Theory]
    [InlineData("{'run_id':7,'id':3}", 7)]
    [InlineData("{'run_id':0,'id':3}", 3)]
    [InlineData("{'id':'3'}", 3)]
    [InlineData("{}", 0)]
    public void SecondFieldIsReadWhenTheFirstReadsAsZero(string json, int expected)
        => Assert.Equal(expected, JsonFields.I(E(json), "run_id", "id"));

    [Theory]
    [InlineData("{'v':true}", false, true)]
    [InlineData("{'v':false}", true, false)]
    [InlineData("{'v':'no'}", true, false)]
    [InlineData("{'v':'1'}", false, true)]
    [InlineData("{'v':null}", true, true)]
    [InlineData("{}", true, true)]
    [InlineData("{}", false, false)]
    public void FlagFallbackStandsInOnlyForAMissingOrNullField(string json, bool fallback, bool expected)
    {
        Assert.Equal(expected, JsonFields.B(E(json), "v", fallback));
        Assert.Equal(expected, JsonFields.Bool(E(json), "v", fallback));
    }

    [Theory]
    [InlineData("{'v':[1,'a',{}]}", "1|\"a\"|{}")]
    [InlineData("{'v':[]}", "")]
    [InlineData("{'v':{'a':1}}", "")]
    [InlineData("{'v':'ab'}", "")]
    [InlineData("{'v':null}", "")]
    [InlineData("{}", "")]
    [InlineData("[[1]]", "")]
    public void ListsAreTheArraysItemsElseEmpty(string json, string expected)
        => Assert.Equal(expected, string.Join("|", JsonFields.List(E(json), "v").Select(Show)));

    [Fact]
    public void ArrayReadersKeepOrDropItemsByTheirKind()
    {
        var e = E("{'v':['a',1,true,null,'2.5','x'],'rows':[['a',1],'skip',[null],{}]}");
        // Strings keep every item (null as ""); Doubles drops what is no number.
        Assert.Equal(new[] { "a", "1", "True", "", "2.5", "x" }, JsonFields.Strings(e, "v"));
        Assert.Equal(new[] { 1d, 2.5 }, JsonFields.Doubles(e, "v"));
        // Rows skips non-array rows and keeps non-string cells as their text.
        Assert.Equal(new[] { "a,1", "" }, JsonFields.Rows(e).Select(r => string.Join(",", r)));
    }

    [Theory]
    [InlineData("{'v':[1]}", "[1]")]
    [InlineData("{'v':null}", "null")]
    [InlineData("{}", "undefined")]
    [InlineData("[1]", "undefined")]
    public void FieldElementIsTheValueAsItIsElseUndefined(string json, string expected)
        => Assert.Equal(expected, Show(JsonFields.O(E(json), "v")));

    [Theory]
    [InlineData("[1,2]", 1, "2")]
    [InlineData("[1,2]", 2, "undefined")]
    [InlineData("[1,2]", -1, "undefined")]
    [InlineData("{'a':1}", 0, "undefined")]
    public void ItemAtIndexIsUndefinedOutsideTheArray(string json, int index, string expected)
        => Assert.Equal(expected, Show(JsonFields.EL(E(json), index)));

    [Theory]
    [InlineData("{'v':null}", "null", true)]
    [InlineData("{'v':0}", "0", true)]
    [InlineData("{}", "absent", false)]
    [InlineData("[1]", "absent", false)]
    public void FindAndHasTellAMissingFieldFromANullOne(string json, string expected, bool has)
    {
        Assert.Equal(expected, JsonFields.Find(E(json), "v") is { } v ? v.GetRawText() : "absent");
        Assert.Equal(has, JsonFields.Has(E(json), "v"));
    }

    [Theory]
    [InlineData(3, "a")]     // "3" as text matches too, and the first match wins
    [InlineData(4, "c")]
    [InlineData(9, "")]
    public void FindByIdGivesTheFirstItemWhoseIdReadsAsIt(int id, string expected)
        => Assert.Equal(expected, JsonFields.S(JsonFields.Find(E("[{'id':'3','n':'a'},{'id':3,'n':'b'},{'id':4,'n':'c'}]"), id), "n"));

    [Theory]
    [InlineData("{'data':{'n':1},'n':2}", 1)]
    [InlineData("{'data':[1],'n':2}", 2)]
    [InlineData("{'data':null,'n':2}", 2)]
    [InlineData("{'n':2}", 2)]
    public void ReplyDataIsItsDataObjectElseTheReplyItself(string json, int expected)
        => Assert.Equal(expected, JsonFields.I(JsonFields.D(E(json)), "n"));

    [Theory]
    [InlineData(12.5, "12.5")]
    [InlineData(-3.25, "-3.25")]
    [InlineData(double.NaN, "0")]
    [InlineData(double.PositiveInfinity, "0")]
    [InlineData(1e30, "0")]
    public void MoneyAsDecimalReadsNonNumbersAndOverflowAsZero(double x, string expected)
        => Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), JsonFields.F(x));

    [Fact]
    public void AbsentReplyReadsAsAnEmptyOne()
    {
        JsonElement? none = null, some = E("{'v':'x','f':true,'l':[1]}");
        Assert.Equal("", JsonFields.S(none, "v"));
        Assert.False(JsonFields.Bool(none, "f"));
        Assert.False(JsonFields.Has(none, "v"));
        Assert.Empty(JsonFields.List(none, "l"));
        Assert.Null(JsonFields.Labels(none));
        Assert.Equal("x", JsonFields.S(some, "v"));
        Assert.True(JsonFields.Bool(some, "f"));
        Assert.True(JsonFields.Has(some, "v"));
        Assert.Single(JsonFields.List(some, "l"));
    }

    [Fact]
    public void ParsedDocumentIsReadAtItsRoot()
    {
        using var doc = JsonDocument.Parse("{\"v\":\"x\",\"l\":[{\"a\":1}]}");
        Assert.Equal("x", JsonFields.S(doc, "v"));
        Assert.Single(JsonFields.List(doc, "l"));
        Assert.Equal("[{\"a\":1}]", JsonFields.O(doc, "l").GetRawText());
        Assert.Equal("undefined", Show(JsonFields.EL(doc, 0)));
    }

    [Fact]
    public void ParsedTextOutlivesItsDocument()
    {
        var e = JsonFields.Parse("{\"record\":{\"daily\":[1,2]}}");
        GC.Collect();
        Assert.Equal(2, JsonFields.List(JsonFields.P(e, "record"), "daily").Count);
    }

    [Theory]
    [InlineData("mon", "no")]
    [InlineData("tue", "yes")]   // null
    [InlineData("wed", "yes")]   // ""
    [InlineData("thu", "yes")]   // missing
    [InlineData("fri", "0")]
    public void EditableObjectFieldsReadByTheSameRules(string day, string expected)
    {
        var obj = JsonFields.Obj(E("{'availability':{'mon':'no','tue':null,'wed':'','fri':0}}"));
        Assert.True(obj.TryGetValue("availability", out var av));
        Assert.Equal(expected, JsonFields.S(av, day, "yes"));
    }

    [Fact]
    public void NonObjectsGiveAnEmptyEditableObjectAndReadAsTheFallback()
    {
        Assert.Empty(JsonFields.Obj(E("[1]")));
        Assert.Equal("yes", JsonFields.S((JsonNode?)null, "mon", "yes"));
        Assert.Equal("yes", JsonFields.S(new JsonArray(1), "mon", "yes"));
    }

    [Theory]
    [InlineData("(555) 123-4567", "5551234567")]
    [InlineData("+1 555.123", "1555123")]
    [InlineData("abc", "")]
    [InlineData(null, "")]
    public void DigitsKeepsOnlyTheDigits(string? raw, string expected) => Assert.Equal(expected, JsonFields.Digits(raw!));

    [Theory]
    [InlineData("", "a@b.com", "Hi & bye", "Line1\nLine2", "mailto:a@b.com?subject=Hi%20%26%20bye&body=Line1%0ALine2")]
    [InlineData("c@d.com", "a@b.com", "s", "", "mailto:a@b.com?cc=c@d.com&subject=s&body=")]
    [InlineData("", "x?y@b.com", "", "", "mailto:x%3Fy@b.com?subject=&body=")]
    public void MailLinkEncodesEveryPart(string cc, string to, string subject, string body, string expected)
        => Assert.Equal(expected, JsonFields.DeepLink(cc, to, subject, body));
}
