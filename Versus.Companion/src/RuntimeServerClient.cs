using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Versus.Companion
{
    /// <summary>
    /// Talks to the backend's runtime service: GET /health and /schemas, POST /decode.
    /// </summary>
    internal static class RuntimeServerClient
    {
        /// <summary>
        /// The cap on an answer body is 262144 bytes (256 * 1024). Bytes past it are never
        /// buffered, so a larger answer never reaches the JSON reader.
        /// </summary>
        public const int MaximumAnswerBytes = 256 * 1024;
        /// <summary>
        /// Every request shares this client. The 10-second limit for each request comes from the
        /// linked token in SendAsync, not from this client.
        /// </summary>
        private static readonly HttpClient client = CreateClient();

        /// <summary>
        /// Accepts only an absolute http or https address without query or fragment, and drops the
        /// trailing slash, so "http://127.0.0.1:5080/" becomes "http://127.0.0.1:5080".
        /// </summary>
        public static string NormalizeBaseUrl(string value)
        {
            Uri uri;
            // A null value becomes an empty string, which fails TryCreate and ends in the
            // ArgumentException below.
            if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            {
                throw new ArgumentException(
                    "The backend address must be an absolute http:// or https:// address without query, "
                    + "for example http://127.0.0.1:5080. Correct it on the Settings page.");
            }

            return uri.AbsoluteUri.TrimEnd('/');
        }

        public static async Task<RuntimeServerCheck> CheckAsync(string baseUrl, CancellationToken token)
        {
            // An invalid address throws ArgumentException here, before any request is sent.
            string root = NormalizeBaseUrl(baseUrl);
            // Each call has its own 10-second limit, so a check can take up to about 20 seconds. A
            // failing /health throws before /schemas is asked.
            RuntimeHealthResponse health = await SendAsync<RuntimeHealthResponse>(
                HttpMethod.Get, root + "/health", null, token).ConfigureAwait(false);
            RuntimeSchemasResponse schemas = await SendAsync<RuntimeSchemasResponse>(
                HttpMethod.Get, root + "/schemas", null, token).ConfigureAwait(false);
            // A body of JSON null reads as a null object. This check means callers never get a
            // check result whose Schemas is null.
            if (health == null || !health.Ok || schemas == null || !schemas.Ok || schemas.Schemas == null)
            {
                throw new InvalidDataException("The runtime service reported that it is not ready.");
            }

            return new RuntimeServerCheck
            {
                Service = health.Service,
                ApiVersion = health.ApiVersion,
                AuthenticationRequired = health.AuthenticationRequired,
                Schemas = schemas.Schemas
            };
        }

        public static async Task<RuntimeRemoteSnapshot> DecodeAsync(
            string baseUrl,
            RuntimeDecodeRequest request,
            CancellationToken token)
        {
            string root = NormalizeBaseUrl(baseUrl);
            RuntimeDecodeResponse answer = await SendAsync<RuntimeDecodeResponse>(
                HttpMethod.Post, root + "/decode", request, token).ConfigureAwait(false);
            // Every nested object read below is checked here, so building the snapshot cannot hit
            // a null reference. String fields such as Name may still be null.
            if (answer == null || !answer.Ok || answer.Readable == null || answer.Readable.Process == null
                || answer.Readable.Player == null || answer.Readable.Player.Position == null)
            {
                throw new InvalidDataException("The runtime service returned an incomplete decode answer.");
            }

            return new RuntimeRemoteSnapshot
            {
                SchemaId = answer.SchemaId,
                ObservedUtc = answer.ObservedUtc,
                Pid = answer.Readable.Process.Pid,
                Session = answer.Readable.Process.Session,
                Name = answer.Readable.Player.Name,
                Speed = answer.Readable.Player.Speed,
                X = answer.Readable.Player.Position.X,
                Y = answer.Readable.Player.Position.Y,
                Z = answer.Readable.Player.Position.Z,
                Heartbeat = answer.Readable.Heartbeat,
                Sequence = answer.Readable.Sequence
            };
        }

        /// <summary>
        /// Sends one request of at most 10 seconds. A non-success answer throws with the message of
        /// its RuntimeErrorResponse body, or with the HTTP status when the body has none.
        /// </summary>
        private static async Task<T> SendAsync<T>(HttpMethod method, string url, object body, CancellationToken token)
        {
            // The attempt ends on the caller's cancellation or after 10 seconds, whichever comes
            // first. Either way the caller sees a cancellation exception.
            using (CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (HttpRequestMessage request = new HttpRequestMessage(method, new Uri(url, UriKind.Absolute)))
            {
                attempt.CancelAfter(TimeSpan.FromSeconds(10));
                if (body != null)
                {
                    // The body is serialized with its runtime type, so the contract of the actual
                    // object decides the JSON fields.
                    request.Content = new ByteArrayContent(Write(body));
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                }

                // With ResponseHeadersRead the client does not buffer the body itself, which
                // leaves ReadBoundedAsync to enforce the size cap.
                using (HttpResponseMessage response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false))
                {
                    // The body is read before the status check, so error answers are capped too
                    // and can supply the message.
                    byte[] answer = await ReadBoundedAsync(response.Content, attempt.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        RuntimeErrorResponse error = null;
                        try
                        {
                            error = Read<RuntimeErrorResponse>(answer);
                        }
                        catch (Exception)
                        {
                            // A body that is not an error object falls back to the status below.
                        }

                        throw new HttpRequestException(error != null && !string.IsNullOrWhiteSpace(error.Message)
                            ? error.Message
                            : "The runtime service returned HTTP " + (int)response.StatusCode + ".");
                    }

                    try
                    {
                        // Only SerializationException is wrapped. Any other exception from reading
                        // passes through unchanged.
                        return Read<T>(answer);
                    }
                    catch (System.Runtime.Serialization.SerializationException error)
                    {
                        throw new InvalidDataException("The runtime service returned an unreadable answer.", error);
                    }
                }
            }
        }

        private static byte[] Write(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        private static T Read<T>(byte[] json)
        {
            using (MemoryStream stream = new MemoryStream(json))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken token)
        {
            using (Stream input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    // The check comes before the write, so an answer of exactly MaximumAnswerBytes
                    // passes and one byte more throws.
                    if (output.Length + read > MaximumAnswerBytes)
                    {
                        throw new InvalidDataException("The runtime service answer is too large.");
                    }

                    output.Write(buffer, 0, read);
                }

                // An empty body gives an empty array.
                return output.ToArray();
            }
        }

        /// <summary>
        /// With automatic decompression, the size cap counts decompressed bytes. With redirects
        /// off, a 3xx answer fails as a non-success status in SendAsync.
        /// </summary>
        private static HttpClient CreateClient()
        {
            // Redirects are not followed, like the release feed's client.
            HttpClient created = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            created.DefaultRequestHeaders.UserAgent.ParseAdd("VersusExternalLab/1.0.0");
            return created;
        }
    }
}
