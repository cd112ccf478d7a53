/*
 * Sends agent data to the Elrolix API over an injected HttpClient, and trace and JSON requests use
 * relative paths, so the client needs a base address. Binary trace batches and JSON requests each
 * get up to three attempts, and every request carries the trimmed API key as an x-apikey content
 * header. A file upload to a presigned URL is tried once and throws on a non-success status. The
 * retry loops catch only HttpRequestException, so cancellation and other exceptions reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

#nullable enable

namespace Elrolix.Agent.Core.Transmitters;

public sealed class ElrolixApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ElrolixApiClient> _logger;
    /// <summary>
    /// Parsed once and shared by every request: trace bodies are labeled as raw bytes and uploads
    /// as zip archives.
    /// </summary>
    private static readonly MediaTypeHeaderValue OctetStreamMediaType = MediaTypeHeaderValue.Parse("application/octet-stream");
    private static readonly MediaTypeHeaderValue ZipMediaType = MediaTypeHeaderValue.Parse("application/zip");
    /// <summary>
    /// Counts the first attempt as well, so there are at most two retries, and no delay is placed
    /// between attempts.
    /// </summary>
    private const int MaxAttempts = 3;
    
    /// <summary>
    /// Case-insensitive property matching and enums read and written by name apply to both the
    /// request body and the decoded response.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSettings = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };

    public ElrolixApiClient(ILogger<ElrolixApiClient> logger, HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Returns Delivered on any 2xx status and returns PayloadTooLarge on 413 at once, without
    /// retrying. It returns Failed once every attempt ends in another status or an
    /// HttpRequestException. A new content and request are built on each pass because an
    /// HttpRequestMessage can't be sent twice.
    /// </summary>
    public async Task<TraceSendResult> SendTraces(string apiKey, byte[] payload, CancellationToken token)
    {
        var attempts = 0;
        do
        {
            attempts++;

            try
            {
                using var content = new ByteArrayContent(payload);
            
                content.Headers.Add("x-apikey", apiKey.Trim());
                content.Headers.ContentType = OctetStreamMediaType;
            
                using var request = new HttpRequestMessage(HttpMethod.Post, "/traces/bulk")
                {
                    Content = content
                };
            
                // ResponseHeadersRead returns as soon as the headers arrive; only the status is
                // read, and disposing the response releases the connection without reading the
                // body.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                if (response.IsSuccessStatusCode) 
                {
                    return TraceSendResult.Delivered;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge)
                {
                    return TraceSendResult.PayloadTooLarge;
                }

                // Statuses other than 2xx and 413 are logged on every attempt, whereas exceptions
                // are logged only on the last one.
                _logger.LogWarning("Could not relay traces to Elrolix APM. {StatusCode}", response.StatusCode);
            }
            catch (HttpRequestException e)
            {
                if (attempts == MaxAttempts)
                {
                    _logger.LogError("Could not relay traces to Elrolix APM. {StatusCode} : {Message}", e.StatusCode, e.Message);
                }
            }
        } while (attempts < MaxAttempts);
        return TraceSendResult.Failed;
    }
    
    public Task<TResponse?> Post<TRequest, TResponse>(string apiKey, string path, TRequest payload, CancellationToken token)
    {
        return SendJson<TRequest, TResponse>(apiKey, path, HttpMethod.Post, payload, token);
    }
    
    public Task<TResponse?> Put<TRequest, TResponse>(string apiKey, string path, TRequest payload, CancellationToken token)
    {
        return SendJson<TRequest, TResponse>(apiKey, path, HttpMethod.Put, payload, token);
    }

    /// <summary>
    /// Returns the deserialized body of the first 2xx response, which may itself be null, or
    /// default after three failed attempts, so a null result alone doesn't show which case
    /// happened.
    /// </summary>
    private async Task<TResponse?> SendJson<TRequest, TResponse>(string apiKey, string path, HttpMethod method, TRequest payload, CancellationToken token)
    {
        var attempts = 0;
        do
        {
            attempts++;

            try
            {
                // A null mediaType leaves JsonContent's default of application/json with UTF-8.
                using var content = JsonContent.Create(payload, mediaType: null, _jsonSettings);

                content.Headers.Add("x-apikey", apiKey.Trim());
            
                using var request = new HttpRequestMessage(method, path)
                {
                    Content = content
                };
            
                using var response = await _httpClient.SendAsync(request, token);
                if (response.IsSuccessStatusCode) 
                {
                    // A JsonException from a malformed body isn't caught here, so it propagates
                    // instead of causing a retry.
                    var r = await response.Content.ReadFromJsonAsync<TResponse>(_jsonSettings, token);
            
                    return r;
                }

                _logger.LogWarning("Failed to {Method} to {Path} with status {StatusCode}", method, path, response.StatusCode);

            }
            catch (HttpRequestException e)
            {
                if (attempts == MaxAttempts)
                {
                    _logger.LogError(e, 
                        "{Method} to {Path} threw an exception with status {StatusCode} : {Message}",
                        method, 
                        path, 
                        e.StatusCode, 
                        e.Message
                    );
                }
            }
        } while (attempts < MaxAttempts);
        return default;
    }

    /// <summary>
    /// Each header key is sent as x-amz-meta-&lt;key&gt;; for example, a key named name becomes
    /// x-amz-meta-name. Disposing the StreamContent also disposes fileStream, so the caller can't
    /// reuse the stream after this call.
    /// </summary>
    public async Task UploadToS3Async(string presignedUrl, Stream fileStream, IDictionary<string, string> headers, CancellationToken token)
    {
        using var content = new StreamContent(fileStream);
        foreach (var (key, value) in headers)
        {
            content.Headers.Add($"x-amz-meta-{key}", value);
        }
        
        content.Headers.ContentType = ZipMediaType;
        
        using var response = await _httpClient.PutAsync(presignedUrl, content, token);

        if (!response.IsSuccessStatusCode)
        {
            // Any non-2xx status becomes a plain Exception carrying the status; transport failures
            // propagate as PutAsync throws them.
            throw new Exception($"Failed to upload file to Elrolix with status code: {response.StatusCode}");
        }
        
        _logger.LogInformation("Successfully uploaded file to Elrolix");
    }
}
