/*
 * Tests how Api turns HTTP answers into ApiError or a JsonElement. A fixed-answer
 * HttpMessageHandler replaces the network, so each case controls the exact status and body.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Tierfamilie.Core.Account;
using Xunit;

namespace Tierfamilie.Tests.Server;

/// <summary>How Api turns the server's answers into results and errors.</summary>
public class ApiTests
{
    /// <summary>Answers every request with one status and body, or fails to connect.</summary>
    sealed class Answer(int status, string body, bool offline = false) : HttpMessageHandler
    {
        /// <summary>
        /// With offline set, every request throws HttpRequestException, as a failed connection
        /// does.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => offline ? throw new HttpRequestException("weg")
                : Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8) });
    }

    /// <summary>
    /// A JSON error with string "error" and "message" keeps them as Code and Message. Wrong types
    /// or a non-JSON body give a generic text naming the status. A 200 that isn't JSON gets its own
    /// text.
    /// </summary>
    [Theory]
    [InlineData(409, """{"error":"taken","message":"Schon vergeben."}""", 409, "Schon vergeben.", "taken")]
    [InlineData(400, """{"error":7,"message":["x"]}""", 400, "Der Server antwortet nicht wie erwartet (400).", null)]
    [InlineData(502, "<html>Bad Gateway</html>", 502, "Der Server antwortet nicht wie erwartet (502).", null)]
    [InlineData(200, "<html>Anmeldung im WLAN</html>", 200, "Die Antwort des Servers ist kein JSON.", null)]
    public async Task FailuresCarryTheServersWordsOrNameTheStatus(int status, string body, int wantStatus, string message, string? code)
    {
        var e = await Assert.ThrowsAsync<ApiError>(() => new Api("test", new Answer(status, body)).Call("GET", "me"));

        Assert.Equal((wantStatus, message, code), (e.Status, e.Message, e.Code));
    }

    [Fact]
    public async Task NoConnectionIsStatusZeroAndAnEmptySuccessIsAnEmptyObject()
    {
        // A connection failure becomes status 0 with a "Keine Verbindung" message.
        var e = await Assert.ThrowsAsync<ApiError>(() => new Api("test", new Answer(0, "", offline: true)).Call("GET", "me"));
        // A 204 with an empty body comes back as an empty JSON object, not an error.
        var empty = await new Api("test", new Answer(204, "")).Call("DELETE", "me/delete-request");

        Assert.Equal(0, e.Status);
        Assert.StartsWith("Keine Verbindung", e.Message);
        Assert.Equal(JsonValueKind.Object, empty.ValueKind);
    }
}
