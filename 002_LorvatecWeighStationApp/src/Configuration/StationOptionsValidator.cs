using Lorvatec.WeighStation.Core.Identity;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// Rejects a Station:* configuration that would otherwise surface as an opaque fault inside a device
/// adapter or a serial port several layers from its cause.
/// </summary>
public sealed class StationOptionsValidator : IValidateOptions<StationOptions>
{
    /// <summary>
    /// Collects every failure instead of stopping at the first, so one start reports all bad
    /// settings together. The name argument is ignored: every named instance of StationOptions gets
    /// the same rules.
    /// </summary>
    public ValidateOptionsResult Validate(string? name, StationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Each check appends here; an empty list at the end is the only path to Success.
        var failures = new List<string>();

        if (!GroupNumber.IsValidStationCode(options.StationId))
        {
            failures.Add(
                $"Station:StationId '{options.StationId}' must be 1 to 4 characters from 0-9 A-Z (ADR 0004).");
        }

        if (string.IsNullOrWhiteSpace(options.TimeZone))
        {
            failures.Add("Station:TimeZone must name an IANA or Windows time zone.");
        }
        else
        {
            try
            {
                // Only the lookup's success matters; the result is discarded. Lookup depends on
                // the machine's time zone data, so a value valid on one host can fail on another.
                _ = TimeZoneInfo.FindSystemTimeZoneById(options.TimeZone);
            }
            catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                failures.Add($"Station:TimeZone '{options.TimeZone}' is not a time zone this machine knows.");
            }
        }

        // Zero is rejected as well as negative values.
        if (options.OrphanAfter <= TimeSpan.Zero)
        {
            failures.Add("Station:OrphanAfter must be greater than zero (ARCHITEKTUR.md 8.1).");
        }

        // Only presence is checked here; whether the file or its directory exists is not.
        if (string.IsNullOrWhiteSpace(options.Database.Path))
        {
            failures.Add("Station:Database:Path must name the SQLite file that holds the weighing log (ADR 0008).");
        }

        // Every module is checked even after earlier failures, so the message list is complete.
        ValidateScale(options.Scale, failures);
        ValidatePrinter(options.Printer, failures);
        // Trigger and CommandInput carry only the common adapter settings, so only those rules
        // apply to them.
        ValidateAdapter(options.Trigger, "Trigger", failures);
        ValidateAdapter(options.CommandInput, "CommandInput", failures);
        ValidateSignal(options.Signal, failures);
        ValidateWebhook(options.Webhook, failures);

        return failures.Count == 0
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail(failures);
    }

    /// <summary>
    /// The webhook is an outbox: the worker forwards a stored weighing event, the queue never waits
    /// for anyone (ARCHITEKTUR.md 15.5). A malformed address or a non-positive timeout would fail
    /// every forward, so both are caught before the station starts.
    /// </summary>
    private static void ValidateWebhook(WebhookOptions webhook, List<string> failures)
    {
        // An empty Url passes, so the address is optional; the timeout below is checked either
        // way.
        if (!string.IsNullOrWhiteSpace(webhook.Url))
        {
            if (!Uri.TryCreate(webhook.Url, UriKind.Absolute, out var target))
            {
                failures.Add(
                    $"Station:Webhook:Url '{webhook.Url}' is not an absolute address, for example https://host/pfad.");
            }
            else if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                failures.Add(
                    $"Station:Webhook:Url '{webhook.Url}' must be http or https, not '{target.Scheme}'.");
            }
        }

        // Checked even with no Url configured, so a bad timeout still fails start.
        if (webhook.Timeout <= TimeSpan.Zero)
        {
            failures.Add($"Station:Webhook:Timeout ({webhook.Timeout}) must be greater than zero.");
        }
    }

    private static void ValidateScale(ScaleOptions scale, List<string> failures)
    {
        ValidateAdapter(scale, "Scale", failures);

        // Decimal comparison, so a fractional step such as 0.5 passes and zero or negative fails.
        if (scale.Division <= 0m)
        {
            failures.Add("Station:Scale:Division must be greater than zero — it is the scale's smallest step.");
        }

        // Anything but '.' is rejected at start rather than discovered as a fault weighing the first
        // pallet (ARCHITEKTUR.md 5.2.6; open point E12).
        if (scale.DecimalSeparator != '.')
        {
            failures.Add(
                $"Station:Scale:DecimalSeparator '{scale.DecimalSeparator}' cannot be read: the parser separates the " +
                "indicator's fields on the comma and drops every character it was not told about, so anything but '.' yields a plausible wrong weight rather than a refusal (ARCHITEKTUR.md 5.2.6, open point E12).");
        }

        // Port is checked even when the driver is the simulator.
        if (scale.Port is < 1 or > 65535)
        {
            failures.Add($"Station:Scale:Port {scale.Port} is outside 1 to 65535 (ADR 0032 measured 8081 on the HLK-RM08K).");
        }

        // Exactly 100 ms passes; 99 ms fails.
        if (scale.LivePollInterval < TimeSpan.FromMilliseconds(100))
        {
            failures.Add(
                $"Station:Scale:LivePollInterval ({scale.LivePollInterval}) must be at least 100 ms — the indicator is polled, not streamed (ARCHITEKTUR.md 5.2.7).");
        }
    }

    private static void ValidatePrinter(PrinterOptions printer, List<string> failures)
    {
        ValidateAdapter(printer, "Printer", failures);

        if (printer.Port is < 1 or > 65535)
        {
            failures.Add($"Station:Printer:Port {printer.Port} is outside 1 to 65535 (ADR 0010 uses 9100).");
        }

        if (string.IsNullOrWhiteSpace(printer.Template))
        {
            failures.Add("Station:Printer:Template must name a ZPL template file (ARCHITEKTUR.md 10.3).");
        }
        else if (!IsBareFileName(printer.Template))
        {
            failures.Add(
                $"Station:Printer:Template '{printer.Template}' must be a file name inside Station:Printer:TemplateDirectory, without a path.");
        }

        if (printer.Dpi <= 0)
        {
            failures.Add("Station:Printer:Dpi must be greater than zero — the ZD421 prints at 203.");
        }
    }

    /// <summary>
    /// Checks the signal settings before a value reaches the relay board (ARCHITEKTUR.md 11.3).
    /// </summary>
    private static void ValidateSignal(SignalOptions signal, List<string> failures)
    {
        ValidateAdapter(signal, "Signal", failures);

        // Each count is checked on its own before the pairs are compared, so two zero counts give
        // both the range failure and the equality failure.
        ValidateToneCount(signal.AcceptedTones, nameof(signal.AcceptedTones), failures);
        ValidateToneCount(signal.RejectedTones, nameof(signal.RejectedTones), failures);
        ValidateToneCount(signal.GroupClosedTones, nameof(signal.GroupClosedTones), failures);
        ValidateToneCount(signal.NotLevelTones, nameof(signal.NotLevelTones), failures);

        // Only pairs sounded in the same tone length are compared; a short-tone count may equal a
        // long-tone count.
        if (signal.AcceptedTones == signal.GroupClosedTones)
        {
            failures.Add(
                $"Station:Signal:AcceptedTones and Station:Signal:GroupClosedTones are both {signal.AcceptedTones} — " +
                "both sound in short tones, so an equal count makes an accepted press and a closed group the same signal (ARCHITEKTUR.md 11.3).");
        }

        if (signal.RejectedTones == signal.NotLevelTones)
        {
            failures.Add(
                $"Station:Signal:RejectedTones and Station:Signal:NotLevelTones are both {signal.RejectedTones} — " +
                "both sound in long tones, so an equal count makes a refused press and a platform out of level the same signal (ARCHITEKTUR.md 5.2.5).");
        }

        // The board, the relay on it, and the way of closing it are a wiring description this process
        // needs nothing of, because the simulator sounds no hardware (ADR 0023).
        if (IsSimulator(signal.Driver))
        {
            return;
        }

        // Channel and the timings are only reached for a non-simulator driver, because of the
        // early return above.
        if (signal.Channel < 0)
        {
            failures.Add(
                $"Station:Signal:Channel '{signal.Channel}' must be zero or greater — it is the index of the relay on the board (ADR 0049).");
        }

        if (signal.ShortTone <= TimeSpan.Zero)
        {
            failures.Add(
                "Station:Signal:ShortTone must be greater than zero — a tone of no length is silence, and silence already means something else (ARCHITEKTUR.md 11.3).");
        }

        if (signal.Gap <= TimeSpan.Zero)
        {
            failures.Add(
                "Station:Signal:Gap must be greater than zero — without it two tones are one long one, and the driver counts tones.");
        }

        if (signal.CommandTimeout <= TimeSpan.Zero)
        {
            failures.Add(
                "Station:Signal:CommandTimeout must be greater than zero — it is how long the relay board has to answer one command.");
        }

        // The long tone must be wider than the short one, or the two are not heard as different.
        if (signal.LongTone <= signal.ShortTone)
        {
            failures.Add(
                $"Station:Signal:LongTone ({signal.LongTone}) must be longer than Station:Signal:ShortTone ({signal.ShortTone}) — " +
                "the siren has one note, so length is half of what tells a refusal from an acceptance (ARCHITEKTUR.md 11.3).");
        }
    }

    /// <summary>
    /// A count below one is a signal of no tones, which is silence, and silence already means something
    /// else (ARCHITEKTUR.md 11.3).
    /// </summary>
    private static void ValidateToneCount(int count, string key, List<string> failures)
    {
        if (count < 1)
        {
            failures.Add(
                $"Station:Signal:{key} must be at least 1 — a signal of no tones is silence, and silence already means something else (ARCHITEKTUR.md 11.3).");
        }
    }

    /// <summary>
    /// Whether the module's driver is the simulator, which opens no device.
    /// </summary>
    private static bool IsSimulator(string driver) =>
        string.Equals(driver, "simulator", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A Printer:Template is looked up inside <see cref="PrinterOptions.TemplateDirectory"/>, so only a
    /// file name is honoured.
    /// </summary>
    private static bool IsBareFileName(string value) =>
        value.IndexOfAny(['/', '\\', ':']) < 0 && !Path.IsPathRooted(value);

    /// <summary>
    /// Driver and RingBufferSize are required of every module; Endpoint only of the ones that open a
    /// device, because the simulator is chosen precisely so a station can run without one.
    /// </summary>
    private static void ValidateAdapter(AdapterOptions adapter, string section, List<string> failures)
    {
        if (string.IsNullOrWhiteSpace(adapter.Driver))
        {
            failures.Add($"Station:{section}:Driver must name a driver, for example 'simulator'.");
        }

        // A blank Driver also lands here, so it reports both a missing driver and a missing
        // endpoint.
        if (!IsSimulator(adapter.Driver) && string.IsNullOrWhiteSpace(adapter.Endpoint))
        {
            failures.Add(
                $"Station:{section}:Endpoint must name the device while Driver is '{adapter.Driver}' — " +
                "a serial port such as COM4, or a host name.");
        }

        // Applies to the simulator too, since it does not depend on the driver.
        if (adapter.RingBufferSize < 1)
        {
            failures.Add($"Station:{section}:RingBufferSize must be at least 1 — the technician view reads it (ARCHITEKTUR.md 11.4).");
        }
    }
}
