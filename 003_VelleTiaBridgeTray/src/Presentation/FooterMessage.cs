namespace VelleTia.Bridge.Tray.Presentation;

/// <summary>A footer line: the text and whether it reports a failure.</summary>
public sealed record FooterLine(string Text, bool IsError);

/// <summary>
/// The dialog footer: the last user action, the last reported tunnel refusal and the
/// configuration error rank by recency, and a connection error out-ranks them all.
/// </summary>
public sealed class FooterMessage
{
    private long _sequence;
    private (FooterLine Line, long Order)? _action;
    private (FooterLine Line, long Order)? _configuration;
    private (FooterLine Line, long Order)? _refusal;
    private DateTimeOffset? _refusalAt;
    private FooterLine? _connection;

    /// <summary>The line the footer shows now, or null when it is empty.</summary>
    public FooterLine? Current => _connection ?? new[] { _action, _configuration, _refusal }
        .Where(m => m is not null).OrderByDescending(m => m!.Value.Order).FirstOrDefault()?.Line;

    /// <summary>
    /// Shows the service's last tunnel refusal, once per time stamp. Each refusal
    /// replaces the last, and any later <see cref="Report"/> out-ranks it.
    /// </summary>
    public void ObserveRefusal(DateTimeOffset? at, string? message)
    {
        // The stamp is recorded only when a message accompanies it, so a refusal first seen with
        // no text is still shown once its text arrives.
        if (at is not { } stamp || string.IsNullOrWhiteSpace(message) || stamp == _refusalAt)
        {
            return;
        }

        _refusalAt = stamp;
        // The time stamp is shown in local time, hours and minutes only, e.g. "14:05 – message";
        // the sequence number ranks it against actions and the configuration line.
        _refusal = (new FooterLine($"{stamp.ToLocalTime():HH:mm} – {message}", true), ++_sequence);
    }

    /// <summary>Records the message of an operation just performed, replacing the last one.</summary>
    public void Report(OperationOutcome outcome) =>
        _action = (new FooterLine(outcome.Message, !outcome.Succeeded), ++_sequence);

    /// <summary>
    /// Sets the two persistent lines after a refresh; a line changes only when its
    /// own error text does, so a repeated refresh cannot move the footer's ranking.
    /// </summary>
    public void Observe(string? connectionError, string? configurationError)
    {
        // The connection line carries no order because it always wins in Current; it is replaced
        // on every refresh.
        _connection = string.IsNullOrEmpty(connectionError) ? null : new FooterLine(connectionError, true);
        if (string.IsNullOrEmpty(configurationError))
        {
            _configuration = null;
        }
        else if (_configuration?.Line.Text != configurationError)
        {
            _configuration = (new FooterLine(configurationError, true), ++_sequence);
        }
    }
}
