using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorneTor.Tests
{
    /// <summary>
    /// Starts the stand-in backend (stubs/Backend, built by tests/run-tests.sh) once per test run on the
    /// address App.config points at, and seeds what a test needs through its test-only routes.
    /// </summary>
    public static class BackendServer
    {
        private static readonly object startLock = new object();
        private static Process process;

        public static void EnsureStarted()
        {
            lock (startLock)
            {
                if (process != null)
                {
                    return;
                }
                var root = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "DesktopClient.slnx")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
                }
                var dll = Path.Combine(root, "stubs", "Backend", "bin", "Release", "net10.0", "Backend.dll");
                var info = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {TestKernel.BackendUri}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                process = Process.Start(info);
                AppDomain.CurrentDomain.DomainUnload += (s, e) => Stop();
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Backend listening"))
                {
                }
                if (line == null)
                {
                    throw new InvalidOperationException("The stand-in backend did not start: " + dll);
                }
                process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            }
        }

        private static void Stop()
        {
            try
            {
                process?.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Calls a test-only route of the stand-in and returns its JSON answer.
        /// </summary>
        public static JToken Call(string method, string path, object body = null)
        {
            EnsureStarted();
            using (var client = new TestRouteClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var answer = method == "GET"
                    ? client.DownloadString(TestKernel.BackendUri + path)
                    : client.UploadString(TestKernel.BackendUri + path, method, body == null ? "" : JsonConvert.SerializeObject(body));
                return string.IsNullOrEmpty(answer) ? null : JToken.Parse(answer);
            }
        }

        /// <summary>
        /// Accepts the stand-in's self-signed certificate for its own requests only, so the program's
        /// requests still depend on its disableCertificateCheck setting.
        /// </summary>
        private class TestRouteClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = (HttpWebRequest)base.GetWebRequest(address);
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                request.KeepAlive = false;
                return request;
            }
        }

        /// <summary>
        /// Creates a login with one user in the named tenant; returns {id, email, tenantId, role}.
        /// </summary>
        public static JToken CreateUser(string email, string password, string tenant = null, string totpSecret = null)
        {
            return Call("POST", "/test/users", new { email, password, tenant, totpSecret });
        }
    }
}
