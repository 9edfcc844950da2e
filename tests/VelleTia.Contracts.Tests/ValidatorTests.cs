/*
 * Tests the contract validators: qualified table names, the connection timeout, Google Analytics
 * extract definitions, the unsafe-download switch, file locations, the Access source rules and log
 * filter matching. Most validators return a problem text or null, and the tests check whether one
 * is there. The settings-based ones read a JsonElement parsed from a small object.
 */
using System.Text.Json;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.ExtractDefinitions;
using VelleTia.Contracts.Logs;
using VelleTia.Contracts.Messages.ServerToBrowser;
using VelleTia.Contracts.Serialization;
using VelleTia.Contracts.Sources;
using VelleTia.Contracts.Warehouse;

namespace VelleTia.Contracts.Tests;

public class ValidatorTests
{
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// A schema.name stays as given. A bare name is trimmed and takes the given default schema, or
    /// dbo when none is given. An empty name, three parts, MAIN as the schema, or a leading digit
    /// in either part is refused.
    /// </summary>
    [Theory]
    [InlineData("Sales.SOOrder", null, "Sales.SOOrder")]
    [InlineData(" SOOrder ", null, "dbo.SOOrder")]
    [InlineData("_t1", "acu2", "acu2._t1")]
    [InlineData("", null, null)]
    [InlineData("a.b.c", null, null)]
    [InlineData("MAIN.T", null, null)]
    [InlineData("1s.T", null, null)]
    [InlineData("dbo.1T", null, null)]
    public void NowTableNameIsSchemaDotNameOrNameInTheDefaultSchema(string text, string? defaultSchema, string? qualified)
    {
        var ok = NowTableName.TryParse(text, defaultSchema, out var schema, out var name, out var problem);

        // Success and a problem text are exact opposites, and Of rebuilds the qualified text from
        // the two parts.
        Assert.Equal(qualified is not null, ok);
        Assert.Equal(qualified is null, problem is not null);
        if (ok) Assert.Equal(qualified, NowTableName.Of(schema, name));
    }

    /// <summary>
    /// A missing or null timeout gives no seconds and no problem. Whole numbers from 0 through 3600
    /// are accepted. 3601, a negative number, a fraction or a string is refused.
    /// </summary>
    [Theory]
    [InlineData("{}", null, false)]
    [InlineData("""{"connection_timeout_seconds":null}""", null, false)]
    [InlineData("""{"connection_timeout_seconds":0}""", 0, false)]
    [InlineData("""{"connection_timeout_seconds":3600}""", 3600, false)]
    [InlineData("""{"connection_timeout_seconds":3601}""", null, true)]
    [InlineData("""{"connection_timeout_seconds":-1}""", null, true)]
    [InlineData("""{"connection_timeout_seconds":30.5}""", null, true)]
    [InlineData("""{"connection_timeout_seconds":"30"}""", null, true)]
    public void ConnectionTimeoutIsWholeSecondsUpToAnHour(string config, int? seconds, bool refused)
    {
        Assert.Equal(seconds, ConnectionTimeout.SecondsOf(Json(config)));
        var problem = ConnectionTimeout.Problem("access", Json(config));
        Assert.Equal(refused, problem is not null);
        // The source kind passed in, here access, starts the problem text.
        if (refused) Assert.StartsWith("An access source", problem);
    }

    /// <summary>
    /// A report name is matched trimmed and ignoring case, and may not come with its own metrics.
    /// Without a report, metrics are needed. Custom dimensions with a colon are accepted and
    /// trimmed. A metric repeated in another case, a leading digit, ten dimensions, month 13 or a
    /// lookback of 31 days is refused, while 30 days passes.
    /// </summary>
    [Theory]
    [InlineData("""{"report":" Daily_Overview ","lookback_days":30}""", true)]
    [InlineData("""{"report":"nope"}""", false)]
    [InlineData("""{"report":"daily_overview","metrics":[]}""", false)]
    [InlineData("""{"dimensions":["date"]}""", false)]
    [InlineData("""{"dimensions":["date"," customEvent:plan "],"metrics":["sessions"],"start_date":"7daysAgo"}""", true)]
    [InlineData("""{"metrics":["sessions","Sessions"]}""", false)]
    [InlineData("""{"metrics":["1sessions"]}""", false)]
    [InlineData("""{"dimensions":["a","b","c","d","e","f","g","h","i","j"],"metrics":["sessions"]}""", false)]
    [InlineData("""{"metrics":["sessions"],"start_date":"2019-13-01"}""", false)]
    [InlineData("""{"metrics":["sessions"],"lookback_days":31}""", false)]
    public void GoogleAnalyticsDefinitionNamesAReportOrItsOwnColumns(string json, bool valid)
    {
        var definition = NowContractsJson.Deserialize<GoogleAnalyticsExtractDefinition>(json)!;

        Assert.Equal(valid, definition.Problem() is null);
    }

    /// <summary>
    /// Only JSON true turns it on. Null or a missing switch is off with no problem, while a string
    /// or a number is off and is also reported as a problem.
    /// </summary>
    [Theory]
    [InlineData("""{"allow_unsafe_download":true}""", true, false)]
    [InlineData("""{"allow_unsafe_download":false}""", false, false)]
    [InlineData("""{"allow_unsafe_download":null}""", false, false)]
    [InlineData("{}", false, false)]
    [InlineData("""{"allow_unsafe_download":"true"}""", false, true)]
    [InlineData("""{"allow_unsafe_download":1}""", false, true)]
    public void UnsafeDownloadIsOnOnlyForTrue(string config, bool on, bool refused)
    {
        Assert.Equal(on, UnsafeDownload.IsOn(Json(config)));
        Assert.Equal(refused, UnsafeDownload.Problem("odata", Json(config)) is not null);
    }

    [Fact]
    public void UnsafeDownloadOfAFileIsOnThroughEitherSwitchAndBothMayNotDisagree()
    {
        // Both switches set and disagreeing is a conflict, while an unset second one is not. The
        // file location's own switch is enough to turn it on.
        Assert.NotNull(UnsafeDownload.FileConflict("csv", true, false));
        Assert.Null(UnsafeDownload.FileConflict("csv", true, null));
        Assert.True(UnsafeDownload.FileIsOn(null, new FileLocation("x", AllowUnsafeDownload: true)));
    }

    /// <summary>
    /// The scheme comes back trimmed and lowercased with its "://". A drive path or a file URL
    /// gives null. A trailing slash or backslash counts as a separator, and blank text never ends
    /// in one.
    /// </summary>
    [Theory]
    [InlineData(" SFTP://host/dir/ ", "sftp://", true)]
    [InlineData("https://host/file.csv", "https://", false)]
    [InlineData(@"C:\data\", null, true)]
    [InlineData("file:///data/x.csv", null, false)]
    [InlineData("  ", null, false)]
    public void FileLocationSchemeAndTrailingSeparator(string location, string? scheme, bool endsWithSeparator)
    {
        Assert.Equal(scheme, FileLocation.SchemeOf(location));
        Assert.Equal(endsWithSeparator, FileLocation.EndsWithSeparator(location));
    }

    [Fact]
    public void FileLocationRefusesAnUnknownField()
    {
        Assert.Throws<JsonException>(() => NowContractsJson.Deserialize<FileLocation>("""{"location":"x","bogus":1}"""));
    }

    /// <summary>
    /// Exactly one of a path and a file is needed, and a path of spaces counts as absent, so spaces
    /// plus a file is valid.
    /// </summary>
    [Theory]
    [InlineData(null, false, false)]
    [InlineData("  ", false, false)]
    [InlineData(@"C:\data\sales.accdb", true, false)]
    [InlineData(@"C:\data\sales.accdb", false, true)]
    [InlineData("  ", true, true)]
    public void AccessSourceNeedsExactlyOneOfPathAndFile(string? path, bool hasFile, bool valid)
    {
        var config = new AccessSourceConfig(path, hasFile ? new FileLocation("sftp://h/sales.mdb") : null);

        Assert.Equal(valid, AccessSourceConfig.LocationProblem(config) is null);
    }

    /// <summary>
    /// The extension is matched ignoring case, after a percent-encoded dot is decoded, and before
    /// the query string. An .mdb in the query does not count, and .mdbx is not an Access extension.
    /// </summary>
    [Theory]
    [InlineData(@"\\server\share\SALES.ACCDB", true)]
    [InlineData("https://host/sales%2Eaccdb?sig=a.txt", true)]
    [InlineData("https://host/data.csv?name=x.mdb", false)]
    [InlineData(@"C:\data\sales.mdbx", false)]
    public void AccessFileHasAnAccessExtension(string location, bool matches)
    {
        Assert.Equal(matches, AccessSourceConfig.HasAccessExtension(location));
    }

    /// <summary>
    /// Each set field must match the entry below. A quoted description must appear as a phrase
    /// ignoring case, while the listed words match here though only DISK appears. Result types and
    /// the job id must hold its values. User and dw match partly ignoring case, so " ALICE " finds
    /// alice@pc and sal finds Sales. From and to are inclusive: equal times match, and one second
    /// earlier misses.
    /// </summary>
    [Theory]
    [InlineData("{}", true)]
    [InlineData("""{"desc":"\"disk full\""}""", true)]
    [InlineData("""{"desc":"\"full disk\""}""", false)]
    [InlineData("""{"desc":"nothing DISK"}""", true)]
    [InlineData("""{"result_types":[1,3]}""", false)]
    [InlineData("""{"result_types":[2],"job_id":5}""", true)]
    [InlineData("""{"job_id":6}""", false)]
    [InlineData("""{"device_user":" ALICE ","dw":"sal"}""", true)]
    [InlineData("""{"dw":"hr"}""", false)]
    [InlineData("""{"from":"2024-01-01T12:00:00Z","to":"2024-01-01T12:00:00Z"}""", true)]
    [InlineData("""{"to":"2024-01-01T11:59:59Z"}""", false)]
    public void LogFilterMatchesEverySetCriterion(string filter, bool matches)
    {
        var entry = new EntityLogEntry(1, new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.Zero), "step", LogSource.Agent,
            LogLevel.Error, "Disk full on D:", JobId: 5, ResultType: 2, DeviceUser: "alice@pc", Dw: "Sales");

        Assert.Equal(matches, NowContractsJson.Deserialize<LogFilter>(filter)!.Matches(entry));
    }
}
