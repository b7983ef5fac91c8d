/*
 * Exercises the REST clients the kernel builds, against the backend BackendServer starts, with
 * users seeded through its test routes. Each test signs in a new user, either with the OAuth
 * client alone or through LoginResource, and then checks one behaviour. The behaviours are
 * password and TOTP sign-in, mapping error answers to exception types with their data, whole and
 * ranged downloads, rate limits from the settings, and timeline scrolling. Uploads go through a
 * temporary file in the kernel's data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Link;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Sync;
using Xunit;

namespace TorneTor.Tests
{
    /// <summary>
    /// The REST clients as the kernel builds them, against the stand-in backend: the web sign-in and the
    /// error mapping, transfers and timeline the services rest on.
    /// </summary>
    public class RestClientTests : IClassFixture<TestKernel>
    {
        private const string Password = "Secret-1";

        private readonly TestKernel kernel;

        public RestClientTests(TestKernel kernel)
        {
            this.kernel = kernel;
        }

        [Fact]
        public void SignInWithPasswordGivesATokenOfTheLoginAndAWrongPasswordIsRefused()
        {
            var email = NewEmail();
            var userId = (string)BackendServer.CreateUser(email, Password, "Tenant " + email)["id"];
            var client = kernel.Get<ExtendedOAuthRestClient>();

            var token = client.Authenticate(email, Password);

            Assert.Equal(userId, kernel.Get<IUserRestClient>().GetLoggedInUserData(token).Id);
            // A wrong password must raise UnauthorizedException instead of returning a token.
            Assert.Throws<UnauthorizedException>(() => client.Authenticate(email, Password + "x"));
        }

        [Fact]
        public void SignInWithTotpAsksForTheCodeAndRefusesAWrongOne()
        {
            // The same secret goes to the backend for the user and to the test route that computes
            // the current code.
            const string secret = "JBFHX9CSUMMI2IFV";
            var email = NewEmail();
            var userId = (string)BackendServer.CreateUser(email, Password, "Tenant " + email, secret)["id"];
            var client = kernel.Get<ExtendedOAuthRestClient>();

            // The first step only reports that a second factor is needed. Its Context carries the
            // sign-in over to AuthenticateTotp.
            var context = Assert.Throws<MfaRequiredException>(() => client.Authenticate(email, Password)).Context;
            var code = (string)BackendServer.Call("GET", "/test/totp?secret=" + secret)["code"];
            // Shifts the sixth digit by 5 modulo 10, so the code is wrong but keeps its form. For
            // example, a last digit 7 becomes (7 + 5) % 10 = 2, and 3 becomes 8.
            var wrongCode = code.Substring(0, 5) + (char)('0' + (code[5] - '0' + 5) % 10);

            // After the refused attempt, the same context must still accept the right code.
            Assert.Throws<UnauthorizedException>(() => client.AuthenticateTotp(context, wrongCode));
            var token = client.AuthenticateTotp(context, code);

            Assert.Equal(userId, kernel.Get<IUserRestClient>().GetLoggedInUserData(token).Id);
        }

        [Fact]
        public void ErrorAnswersBecomeTheExceptionsTheirStatusNames()
        {
            var user = SignInNewUser();
            var documentId = Upload(user.Id, null, "note.txt", "content").Id;
            // Sets link rules on the user's tenant that a link with an empty LinkAccessControl
            // cannot meet.
            BackendServer.Call("PUT", "/test/tenants/" + user.TenantId, new
            {
                linkRules = new { mandatoryFields = new[] { "password" }, minLength = 8, requiredCharacters = new[] { "digit" } }
            });

            var forbidden = Assert.Throws<ForbiddenException>(() =>
                kernel.Get<ILinksRestClient>().CreateDocumentLink(user.Id, documentId, new LinkAccessControl()));
            // The code and data from the answer body travel on the exception, and this code does
            // not count as permission related.
            Assert.Equal(322, forbidden.ErrorResponse.Code);
            Assert.False(forbidden.IsPermissionRelated());
            var data = forbidden.ErrorResponse.GetData<JObject>();
            // The data keys keep the backend's hyphenated names.
            Assert.Equal(new[] { "password" }, data["mandatory-fields"].ToObject<string[]>());
            Assert.Equal(8, (int)data["password"]["min-length"]);

            Assert.Throws<NotFoundException>(() => kernel.Get<IDocumentRestClient>().GetDocumentMetadata(user.Id, "no-such-document"));

            // Once the user is marked deleted on the backend, even the user's own document is
            // refused as unauthorized.
            BackendServer.Call("PUT", "/test/users/" + user.Id, new { status = "deleted" });
            Assert.Throws<UnauthorizedException>(() => kernel.Get<IDocumentRestClient>().GetDocumentMetadata(user.Id, documentId));
        }

        [Fact]
        public void UploadedDocumentIsDownloadedWholeAndResumedFromAByte()
        {
            var user = SignInNewUser();
            var documents = kernel.Get<IDocumentRestClient>();
            var uploaded = Upload(user.Id, null, "report.txt", "0123456789");

            // With no start byte, the whole content comes back. From byte 5 of "0123456789" the
            // result is "56789", and byte 10 lies past the last byte, so that range is refused.
            Assert.Equal("0123456789", Read(documents.DownloadDocument(user.Id, uploaded.Id, uploaded.Version, null)));
            Assert.Equal("56789", Read(documents.DownloadDocument(user.Id, uploaded.Id, uploaded.Version, 5)));
            Assert.Throws<RequestedRangeNotSatisfiableException>(() => documents.DownloadDocument(user.Id, uploaded.Id, uploaded.Version, 10));
        }

        [Fact]
        public void DocumentUploadsAndDownloadsKeepToTheRateLimitsOfTheSettings()
        {
            var user = SignInNewUser();
            var settings = kernel.Get<SettingsResource>();
            var documents = kernel.Get<IDocumentRestClient>();
            // 30 * 1024 = 30720 characters of 'x', one byte each in UTF-8.
            var content = new string('x', 30 * 1024);
            UploadDocumentResponse uploaded = null;
            Func<Action, long> timed = action => { var watch = Stopwatch.StartNew(); action(); return watch.ElapsedMilliseconds; };
            Action upload = () => uploaded = Upload(user.Id, null, "limited.txt", content);
            Action download = () => Assert.Equal(content, Read(documents.DownloadDocument(user.Id, uploaded.Id, uploaded.Version, null)));

            // With both limits at 30, the bounds expect each transfer of this content to take one
            // to five seconds.
            settings.UploadRateLimit = 30;
            settings.DownloadRateLimit = 30;
            try
            {
                Assert.InRange(timed(upload), 1000, 5000);
                Assert.InRange(timed(download), 1000, 5000);
            }
            finally
            {
                // Zero lifts the limits. It is reset in finally so a failed check does not slow
                // the other tests.
                settings.UploadRateLimit = 0;
                settings.DownloadRateLimit = 0;
            }
            // Without limits, the same transfers must finish within half a second.
            Assert.InRange(timed(upload), 0, 500);
            Assert.InRange(timed(download), 0, 500);
        }

        [Fact]
        public void TimelineScrollReturnsTheUploadAndNothingAfterIt()
        {
            var user = SignInNewUser();
            var collectionId = kernel.Get<ICollectionsRestClient>().CreateCollection(user.Id, "Scrolled").Id;
            var documentId = Upload(user.Id, collectionId, "timeline.txt", "x").Id;
            var timeline = kernel.Get<ITimelineRestClient>();
            var types = new List<string> { TimelineEvents.DOCUMENT_ADDED_TO_COLLECTION };

            // A null start scrolls from the beginning. The new user's only event of this type is
            // the upload into the collection.
            var entry = timeline.Scroll(user.Id, null, types, timeline.MaxRows).Entries.Single();

            Assert.Equal(documentId, entry.GetStringDetail("document-id"));
            Assert.Equal(collectionId, entry.GetStringDetail("collection"));
            // Scrolling from that entry's id returns what follows it, which is nothing.
            Assert.Empty(timeline.Scroll(user.Id, entry.Id, types, timeline.MaxRows).Entries);
        }

        /// <summary>
        /// A new login with one user in its own tenant, signed in as the program does; returns that user.
        /// </summary>
        private TenantUser SignInNewUser()
        {
            var email = NewEmail();
            var created = BackendServer.CreateUser(email, Password, "Tenant " + email);
            // The later client calls pass only the user id, so the sign-in goes through
            // LoginResource first, as the program's does.
            kernel.Get<LoginResource>().Login(kernel.Get<ExtendedOAuthRestClient>().Authenticate(email, Password));
            return new TenantUser { Id = (string)created["id"], TenantId = (string)created["tenantId"] };
        }

        private UploadDocumentResponse Upload(string userId, string collectionId, string fileName, string content)
        {
            // A GUID file name keeps uploads from overwriting one another.
            var path = Path.Combine(kernel.DataRoot, Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, content);
            // Without a collection id, no list is passed at all rather than an empty one.
            var collections = collectionId == null ? null : new List<string> { collectionId };
            return kernel.Get<IDocumentsRestClient>().UploadDocument(userId, fileName, path, null, collections, null, false, CancellationToken.None);
        }

        private static string Read(Stream stream)
        {
            // Disposing the reader also closes the download stream.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static string NewEmail()
        {
            return Guid.NewGuid().ToString("N") + "@example.org";
        }

        private class TenantUser
        {
            public string Id { get; set; }

            public string TenantId { get; set; }
        }
    }
}
