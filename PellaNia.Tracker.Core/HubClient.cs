using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Core;

/// <summary>What the hub answered to a job POST.</summary>
public enum PostOutcome
{
	/// <summary>201: stored now.</summary>
	Created,
	/// <summary>200: the hub had this job already.</summary>
	Duplicate,
	/// <summary>401: the token was removed.</summary>
	Unauthorized,
	/// <summary>400/422: refused for good; never retried.</summary>
	Rejected,
	/// <summary>Anything else, or no answer: keep it queued.</summary>
	TryLater,
}

/// <summary>What GET /me said of the stored token.</summary>
public enum TokenState
{
	Valid,
	Revoked,
	Unreachable,
}

/// <summary>Outcome of a job POST.</summary>
public sealed record PostResult(PostOutcome Outcome, string? Detail = null);

/// <summary>Result of a successful pairing.</summary>
public sealed record PairResult(string Token, string DeviceName, string AccountName);

/// <summary>What the stored token turned out to be when we asked GET /me.</summary>
public sealed record MeResult(
    TokenState State,
    string? AccountName = null,
    string? VtcName = null,
    bool UsesTrucky = false);

/// <summary>Pairing failed — carries the human-readable reason.</summary>
public sealed class PairingFailedException(string reason) : Exception(reason)
{
	public string Reason { get; } = reason;
}

/// <summary>
/// Speaks the PellaNia tracker hub API. The same class pairs the device and later reports
/// over the token obtained here.
/// </summary>
public sealed class HubClient
{
	private readonly HttpClient http;

	public HubClient(HttpClient http, string? token = null)
	{
		this.http = http;

		// The token goes on the shared HttpClient's default headers, so every request through that
		// client carries it afterwards.
		if (token is not null) {
			http.DefaultRequestHeaders.Authorization = new("Bearer", token);
		}
	}

	/// <summary>Exchange a pairing code for a device token.</summary>
	public static async Task<PairResult> PairAsync(
		HttpClient http, string code, string deviceName, CancellationToken ct = default)
	{
		HttpResponseMessage response;

		try {
			response = await http.PostAsJsonAsync("api/tracker/pair", new { code, deviceName }, HubJson.Options, ct);
		} catch (HttpRequestException e) {
			throw new PairingFailedException("unreachable: " + e.Message);
		} catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
			throw new PairingFailedException("unreachable: timed out");
		}

		using (response) {
			if (!response.IsSuccessStatusCode) {
				// Prefers the server's "error" text; falls back to a code such as "http_403" when
				// the body has none or is not JSON.
				throw new PairingFailedException(await ReadError(response, ct) ?? $"http_{(int)response.StatusCode}");
			}

			JsonElement body = await response.Content.ReadFromJsonAsync<JsonElement>(HubJson.Options, ct);

			return new(
				body.GetProperty("token").GetString()!,
				body.GetProperty("device").GetProperty("name").GetString()!,
				body.GetProperty("account").GetProperty("name").GetString()!);
		}
	}

	/// <summary>Ask "whoami" of the stored token.</summary>
	public async Task<MeResult> MeAsync(CancellationToken ct = default)
	{
		try {
			using HttpResponseMessage response = await http.GetAsync("api/tracker/me", ct);

			// Only 401 marks the token revoked; every other failure maps to Unreachable so a
			// server outage never discards a stored token.
			if (response.StatusCode == HttpStatusCode.Unauthorized) {
				return new(TokenState.Revoked);
			}

			if (!response.IsSuccessStatusCode) {
				return new(TokenState.Unreachable);
			}

			JsonElement body = await response.Content.ReadFromJsonAsync<JsonElement>(HubJson.Options, ct);
			// "vtc" may be absent or JSON null; only an object carries a name.
			string? vtc = body.TryGetProperty("vtc", out JsonElement v) && v.ValueKind == JsonValueKind.Object
				? v.GetProperty("name").GetString() : null;
			bool trucky = body.TryGetProperty("trackerSource", out JsonElement s) && s.GetString() == "trucky";

			return new(TokenState.Valid, body.GetProperty("account").GetProperty("name").GetString(), vtc, trucky);
		} catch (HttpRequestException) {
			return new(TokenState.Unreachable);
		} catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
			return new(TokenState.Unreachable);
		} catch (JsonException) {
			return new(TokenState.Unreachable);
		}
	}

	/// <summary>
	/// POST a finalized job. Network failure → TryLater (keep it queued); never throws for an HTTP
	/// status — those are the contract.
	/// </summary>
	public async Task<PostResult> PostJobAsync(JobPayload job, CancellationToken ct = default)
	{
		try {
			using HttpResponseMessage response = await http.PostAsJsonAsync("api/tracker/jobs", job, HubJson.Options, ct);

			// The status code is the contract: 201 means newly stored, 200 means the server
			// already had this job, so both end the retry cycle.
			switch (response.StatusCode) {
				case HttpStatusCode.Created:
					return new(PostOutcome.Created);
				case HttpStatusCode.OK:
					return new(PostOutcome.Duplicate);
				case HttpStatusCode.Unauthorized:
					return new(PostOutcome.Unauthorized);
				case HttpStatusCode.BadRequest:
				case HttpStatusCode.UnprocessableEntity:
					// The raw body is kept as the rejection detail because 400 and 422 are not
					// retried.
					string detail = await response.Content.ReadAsStringAsync(ct);
					return new(PostOutcome.Rejected, detail);
				// Any other status, including 5xx and 429, is treated as transient so the job
				// stays queued rather than being dropped.
				default:
					return new(PostOutcome.TryLater, $"http {(int)response.StatusCode}");
			}
		} catch (HttpRequestException e) {
			return new(PostOutcome.TryLater, e.Message);
		} catch (TaskCanceledException e) when (!ct.IsCancellationRequested) {
			return new(PostOutcome.TryLater, "timed out: " + e.Message);
		}
	}

	/// <summary>Position ping. Failure is reported as false, never thrown.</summary>
	public async Task<bool> PostPositionAsync(PositionPayload position, CancellationToken ct = default)
	{
		try {
			using HttpResponseMessage response = await http.PostAsJsonAsync("api/tracker/position", position, HubJson.Options, ct);
			// Any non-success status counts as a failed ping; callers only learn true or false.
			return response.IsSuccessStatusCode;
		} catch (HttpRequestException) {
			return false;
		} catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
			return false;
		}
	}

	private static async Task<string?> ReadError(HttpResponseMessage response, CancellationToken ct)
	{
		try {
			JsonElement body = await response.Content.ReadFromJsonAsync<JsonElement>(HubJson.Options, ct);
			return body.TryGetProperty("error", out JsonElement e) ? e.GetString() : null;
		} catch (JsonException) {
			return null;
		}
	}
}
