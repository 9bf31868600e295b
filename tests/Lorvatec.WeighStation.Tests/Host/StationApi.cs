/*
 * Wraps the test server's HttpClient so each call states the status it expects and gets the JSON
 * answer back. Helpers register a remote and open a group for it, and make the simulated scale and
 * remote produce one press.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lorvatec.WeighStation.Tests.Host;

/// <summary>Calls the station's HTTP API and checks the status before reading the answer.</summary>
internal sealed class StationApi(HttpClient http)
{
    public async Task<JsonElement> SendAsync(HttpMethod method, string path, HttpStatusCode expected, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await http.SendAsync(request);
        // The body is read before the status check, so a wrong status reports the answer text.
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        bool json = response.Content.Headers.ContentType?.MediaType?.Contains("json") == true;
        // Clone lets the element outlive the parsed document. Answers without JSON, such as a 204,
        // return a default element.
        return json ? JsonDocument.Parse(text).RootElement.Clone() : default;
    }

    public Task<JsonElement> GetAsync(string path, HttpStatusCode expected = HttpStatusCode.OK) =>
        SendAsync(HttpMethod.Get, path, expected);

    public Task<JsonElement> PostAsync(string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK) =>
        SendAsync(HttpMethod.Post, path, expected, body);

    public Task<JsonElement> PutAsync(string path, object? body, HttpStatusCode expected = HttpStatusCode.OK) =>
        SendAsync(HttpMethod.Put, path, expected, body);

    /// <summary>Registers A1B2C3 and opens a group for it; returns its number.</summary>
    public async Task<string> OpenGroupAsync(string serial = "A1B2C3")
    {
        // Registering answers 204 with no body, and the group is then opened for that serial.
        await PutAsync("/api/remotes", new { serialNumber = serial, name = $"Stapler {serial}", note = "" }, HttpStatusCode.NoContent);
        var group = await PostAsync("/api/groups", new { remoteSerial = serial });
        return group.GetProperty("number").GetString()!;
    }

    /// <summary>Puts a settled load on the simulated scale and presses the remote, then waits until the group shows it.</summary>
    public async Task<JsonElement> PressAsync(StationFactory station, string number, decimal gross, Func<JsonElement, bool> done, string serial = "A1B2C3")
    {
        await PostAsync("/api/simulator/scale/load", new { gross }, HttpStatusCode.NoContent);
        // Two seconds of fake time let the new load settle before the press samples it.
        station.Time.Advance(TimeSpan.FromSeconds(2));
        await PostAsync($"/api/simulator/remotes/{serial}/press/1", expected: HttpStatusCode.NoContent);
        // The press is handled in the background, so the group is polled until the caller's
        // condition holds.
        return await StationFactory.EventuallyAsync(() => GetAsync($"/api/groups/{number}"), done);
    }
}
