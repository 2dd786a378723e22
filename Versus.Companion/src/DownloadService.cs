/*
 * Downloads the Windows player installer from the official route, following redirects by hand so
 * that DownloadPolicy checks each hop. Check resolves the route and reports the build and host of
 * the final URL without reading the body. Download streams the body to a .partial file in a new
 * folder, enforces a size cap, length and header checks, then renames and hashes the file.
 * VerifyInHelper relaunches this executable with --verify-signature, waits up to 25 seconds and
 * parses its stdout as a JSON SignatureResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Versus.Runtime;

namespace Versus.Companion
{
    internal static class DownloadService
    {
        /// <summary>
        /// Each public method builds and disposes its own client, so no connection or cookie state
        /// carries over between calls.
        /// </summary>
        private static HttpClient Client()
        {
            // No cookies and no automatic redirects; every hop is checked in Resolve.
            var handler = new HttpClientHandler { AllowAutoRedirect=false, UseCookies=false };
            var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(25);
            return client;
        }
        private static async Task<HttpResponseMessage> Resolve(HttpClient client, CancellationToken token)
        {
            var uri = new Uri("https://www.roblox.com/download/client?os=win");
            // At most six requests go out: the first one plus up to five redirects. A sixth
            // response that is still a redirect falls through to the "too many" error.
            for (var hop=0; hop<6; hop++)
            {
                token.ThrowIfCancellationRequested();
                // This check runs before every request, so it covers the starting URL as well as
                // each redirect target.
                if (!DownloadPolicy.IsAllowed(uri)) throw new InvalidDataException("Download redirected outside the approved HTTPS hosts; no file was executed.");
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    request.Headers.UserAgent.ParseAdd("VersusCompanion/0.1");
                    // ResponseHeadersRead returns once the headers arrive, which lets Check skip
                    // the body and lets Download stream it.
                    var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                    var code = (int)response.StatusCode;
                    if (code>=300 && code<=399)
                    {
                        var location = response.Headers.Location; response.Dispose();
                        if (location==null) throw new InvalidDataException("Redirect has no Location header.");
                        uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                        continue;
                    }
                    if (!response.IsSuccessStatusCode) { response.Dispose(); throw new HttpRequestException("Official download returned HTTP "+code+"."); }
                    // The returned response is still open and belongs to the caller, which must
                    // dispose it.
                    if (!DownloadPolicy.IsInstaller(uri)) { response.Dispose(); throw new InvalidDataException("The official route did not resolve to a supported installer URL. Use Open official download page."); }
                    return response;
                }
            }
            throw new InvalidDataException("Too many download redirects.");
        }
        /// <summary>Checks the current official Windows package build without downloading the installer.</summary>
        public static async Task<OfferedBuild> Check(CancellationToken token)
        {
            using (var client=Client()) using(var response=await Resolve(client,token).ConfigureAwait(false))
                return new OfferedBuild { Build=DownloadPolicy.BuildFromUrl(response.RequestMessage.RequestUri), Host=response.RequestMessage.RequestUri.Host, CheckedUtc=DateTime.UtcNow };
        }
        public static async Task<DownloadedInstaller> Download(IProgress<string> progress, CancellationToken token)
        {
            // The folder name joins the UTC time with 8 hex characters of a new GUID, so two
            // downloads in the same second still get different folders.
            AppPaths.Ensure(); var dir = Path.Combine(AppPaths.Downloads, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
            Directory.CreateDirectory(dir);
            var tempFile = Path.Combine(dir,"RobloxPlayerInstaller.exe.partial");
            var finalFile = Path.Combine(dir,"RobloxPlayerInstaller.exe");
            try
            {
                using (var linked=CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The linked token fires on the caller's cancellation or after 3 minutes,
                    // whichever comes first.
                    linked.CancelAfter(TimeSpan.FromMinutes(3));
                    using (var client = Client()) using(var response = await Resolve(client,linked.Token).ConfigureAwait(false))
                    {
                        // Without a Content-Length this is -1, which skips the size precheck here
                        // and the exact-length check below.
                        var total = response.Content.Headers.ContentLength ?? -1L;
                        if (total>100L*1024*1024) throw new InvalidDataException("Installer exceeds the 100 MiB safety limit.");
                        long done=0;
                        var timer=Stopwatch.StartNew();
                        // CreateNew throws if the .partial file already exists instead of
                        // overwriting it.
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            var buffer=new byte[65536];
                            while(true)
                            {
                                var read=await input.ReadAsync(buffer,0,buffer.Length,linked.Token).ConfigureAwait(false);
                                if(read==0) break;
                                done+=read;
                                // The running total enforces the cap even when the header was
                                // missing or understated the size.
                                if(done>100L*1024*1024) throw new InvalidDataException("Installer exceeds the 100 MiB safety limit.");
                                await output.WriteAsync(buffer,0,read,linked.Token).ConfigureAwait(false);
                                // Progress is reported at most about every 200 ms, so the final
                                // chunks may never be reported.
                                if(timer.ElapsedMilliseconds>200)
                                {
                                    // For example, done = 5,242,880 and total = 10,485,760 give
                                    // "5.0 MiB / 10.0 MiB".
                                    progress.Report(string.Format("Downloading official installer: {0:0.0} MiB{1}", done/1048576.0, total>0?" / "+(total/1048576.0).ToString("0.0")+" MiB":""));
                                    timer.Restart();
                                }
                            }
                        }
                        // If Content-Length said 2,000,000 but only 1,999,000 bytes arrived, the
                        // download is rejected. Any body under 1 KiB is also rejected.
                        if(done<1024 || (total>=0 && done!=total)) throw new InvalidDataException("Incomplete installer download.");
                        // Windows executables begin with the two bytes 'M','Z'.
                        using (var s=File.OpenRead(tempFile)) { if(s.ReadByte()!='M' || s.ReadByte()!='Z') throw new InvalidDataException("The response is not a Windows executable.");}
                        // The .exe name only appears after the size, length and header checks have
                        // all passed.
                        File.Move(tempFile,finalFile);
                        return new DownloadedInstaller { Path=finalFile, Bytes=done, Sha256=WindowsMemoryReader.Sha256(finalFile), Build=DownloadPolicy.BuildFromUrl(response.RequestMessage.RequestUri) };
                    }
                }
            }
            catch
            {
                // Only the .partial file is removed here; the timestamped folder is left behind.
                if(File.Exists(tempFile)) File.Delete(tempFile);
                throw;
            }
        }
        /// <summary>Verifies the file's signature in a separate helper process and reads its JSON result.</summary>
        public static async Task<SignatureResult> VerifyInHelper(string path, CancellationToken token)
        {
            // The path is wrapped in quotes so that spaces in it survive argument parsing.
            var info = new ProcessStartInfo { FileName=System.Windows.Forms.Application.ExecutablePath, Arguments="--verify-signature \""+path+"\"", UseShellExecute=false, RedirectStandardOutput=true, RedirectStandardError=true, CreateNoWindow=true };
            using (var process=Process.Start(info))
            {
                if(process==null) throw new IOException("Could not start signature verifier.");
                // Both pipes are drained from the start, so the helper cannot block on a full
                // output buffer while this method waits for it to exit.
                var stdoutTask=process.StandardOutput.ReadToEndAsync(); var stderrTask=process.StandardError.ReadToEndAsync();
                var timer=Stopwatch.StartNew();
                try
                {
                    // The loop polls every 100 ms, checking for cancellation and the 25-second
                    // limit on each pass.
                    while(!process.HasExited)
                    {
                        token.ThrowIfCancellationRequested();
                        if(timer.Elapsed>TimeSpan.FromSeconds(25)) throw new TimeoutException("Windows signature verification timed out. The file has NOT been run.");
                        await Task.Delay(100,token);
                    }
                }
                finally { if(!process.HasExited) try { process.Kill(); } catch {} }
                var stdout=await stdoutTask; var stderr=await stderrTask;
                // A nonzero exit code or empty stdout is reported together with the helper's
                // stderr text.
                if(process.ExitCode!=0 || string.IsNullOrWhiteSpace(stdout)) throw new IOException("Signature helper failed. "+stderr);
                using(var ms=new MemoryStream(Encoding.UTF8.GetBytes(stdout))) return (SignatureResult)new DataContractJsonSerializer(typeof(SignatureResult)).ReadObject(ms);
            }
        }
    }
}
