/*
 * For every example fixture, the message catalog must know its type name. Valid fixtures then
 * deserialize to that type with the contracts' JSON options, and invalid ones must throw a
 * JsonException.
 */
using System.Text.Json;
using VelleTia.Contracts.Fixtures;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Tests;

public class FixtureTests
{
    [Fact]
    public void ValidFixturesBindToTheirCatalogTypeAndInvalidOnesAreRefused()
    {
        // Both lists must be non-empty, so the loop cannot pass by checking nothing.
        Assert.NotEmpty(ExampleFixtures.Valid);
        Assert.NotEmpty(ExampleFixtures.Invalid);
        foreach (var fixture in ExampleFixtures.All)
        {
            Assert.True(MessageCatalog.TryResolve(fixture.TypeName, out var type), fixture.Name);
            // A local function lets the same call be checked directly or handed to ThrowsAny as a
            // delegate.
            object? Bind() => JsonSerializer.Deserialize(fixture.Json, type, NowContractsJson.Options);
            if (fixture.IsValid)
                Assert.IsType(type, Bind());
            else
                Assert.ThrowsAny<JsonException>(Bind);
        }
    }
}
