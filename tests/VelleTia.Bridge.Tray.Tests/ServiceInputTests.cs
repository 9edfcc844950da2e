/*
 * Tests the service dialog's field parser. Each bad field gives its own message and a null input.
 * Good fields come back trimmed, with the port as a number.
 */
using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray.Tests;

public class ServiceInputTests
{
    [Theory]
    [InlineData(" ", "db.local", "5432", "Enter an alias for the service.")]
    [InlineData("db", "db local", "5432", "Enter the host name or IP address, without spaces.")]
    [InlineData("db", "", "5432", "Enter the host name or IP address, without spaces.")]
    [InlineData("db", "db.local", "0", "Enter a TCP port between 1 and 65535.")]
    [InlineData("db", "db.local", "65536", "Enter a TCP port between 1 and 65535.")]
    [InlineData("db", "db.local", "+80", "Enter a TCP port between 1 and 65535.")]
    public void The_dialog_refuses_each_bad_field(string name, string host, string port, string error)
    {
        Assert.False(ServiceInput.TryParse(name, host, port, true, out var input, out var message));
        Assert.Null(input);
        Assert.Equal(error, message);
    }

    [Fact]
    public void Good_fields_are_kept_trimmed()
    {
        // 65535 is the top of the range and is still accepted, and the last flag passes through to
        // the record unchanged.
        Assert.True(ServiceInput.TryParse("  db ", " 127.0.0.1 ", " 65535 ", false, out var input, out var error));
        Assert.Null(error);
        Assert.Equal(new ServiceInput("db", "127.0.0.1", 65535, false), input);
    }
}
