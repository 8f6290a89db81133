/*
 * Tests the email and file storage services that TestHost's container resolves. The email tests
 * start a real SMTP server process on a free loopback port and wait until it accepts connections.
 * They then send through IEmailService and parse the stored message with MimeKit, and they check
 * the failure results when no server is configured or none is reachable. The local storage tests
 * cover key normalisation, URL building, reading, repeated deletes and refusal of keys outside the
 * base path. The Google storage tests write a freshly generated service-account key, check that
 * URLs are signed locally under the RCM360 prefix, and check that a missing key file throws on
 * resolution.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaLix.Tests;

public class StorageAndEmailTests
{
    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused port; stopping the listener
    /// frees the port for the caller.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Job 9: the SMTP stand-in is Debian's python3-aiosmtpd, a real SMTP server, here storing what it receives in a maildir.
    [Fact]
    public async Task Email_is_delivered_over_smtp_to_the_configured_server()
    {
        var maildir = Path.Combine(Directory.CreateTempSubdirectory("meldalix-mail-").FullName, "maildir");
        var port = FreePort();
        // aiosmtpd is given -n (no setuid), -l for the listen address, and -c with the Mailbox
        // handler and the maildir as its argument; output is redirected away from the test
        // console.
        using var server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            ["-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", maildir])
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        try
        {
            // This polls at 100 ms intervals, about 10 seconds at most; the exception filter lets
            // the SocketException escape once the tries run out or the server has exited.
            for (var i = 0; ; i++)
            {
                try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); break; }
                catch (SocketException) when (i < 100 && !server.HasExited) { await Task.Delay(100); }
            }
            await using var app = TestHost.Create(new Dictionary<string, string?>
            {
                ["EmailSettings:SmtpServer"] = "127.0.0.1", ["EmailSettings:SmtpPort"] = port.ToString(),
                ["EmailSettings:SenderName"] = "MeldaLix", ["EmailSettings:SenderEmail"] = "noreply@meldalix.example",
            });
            using var scope = app.Services.CreateScope();
            var email = scope.ServiceProvider.GetRequiredService<IEmailService>();

            // The reply-to "not an address" and an empty attachment with a null content type are
            // expected to be dropped, as the asserts on ReplyTo and Attachments show.
            var result = await email.SendAsync(new EmailMessage("ann@x.example", "Your AR report", "<p>Report ready</p>", "not an address",
                [new EmailAttachment("report.txt", "totals"u8.ToArray(), "text/plain"), new EmailAttachment("empty.txt", [], null)]));

            Assert.Equal(new EmailResult(true), result);
            // The Mailbox handler writes each message as a file in the maildir's new folder, so
            // Assert.Single means exactly one message arrived.
            var received = Assert.Single(Directory.GetFiles(Path.Combine(maildir, "new")));
            var mime = await MimeKit.MimeMessage.LoadAsync(received);
            Assert.Equal(("Your AR report", "ann@x.example", "\"MeldaLix\" <noreply@meldalix.example>"), (mime.Subject, mime.To.ToString(), mime.From.ToString()));
            Assert.Empty(mime.ReplyTo);
            Assert.Contains("Report ready", mime.HtmlBody);
            Assert.Equal(new[] { "report.txt" }, mime.Attachments.Select(a => a.ContentDisposition.FileName));
        }
        finally
        {
            // Killing the server in finally stops it from outliving a failed test.
            if (!server.HasExited) server.Kill();
        }
    }

    [Fact]
    public async Task Email_without_a_configured_or_reachable_server_returns_the_failure_result()
    {
        // With no EmailSettings, the service returns "SMTP not configured." without trying to
        // connect.
        await using var unconfigured = TestHost.Create();
        using (var scope = unconfigured.Services.CreateScope())
            Assert.Equal(new EmailResult(false, "SMTP not configured."), await scope.ServiceProvider.GetRequiredService<IEmailService>().SendAsync("a@x.example", "s", "b"));

        // Nothing listens on this fresh port, so the refused connection must come back as a
        // failure result with error text rather than as an exception.
        await using var closed = TestHost.Create(new Dictionary<string, string?> { ["EmailSettings:SmtpServer"] = "127.0.0.1", ["EmailSettings:SmtpPort"] = FreePort().ToString() });
        using (var scope = closed.Services.CreateScope())
        {
            var result = await scope.ServiceProvider.GetRequiredService<IEmailService>().SendAsync("a@x.example", "s", "b");
            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.Error));
        }
    }

    // Job 10
    [Fact]
    public async Task Local_storage_uploads_into_a_folder_and_serves_url_open_and_delete()
    {
        // The "store" folder does not exist yet, so the upload must create it.
        var basePath = Path.Combine(Directory.CreateTempSubdirectory("meldalix-files-").FullName, "store");
        await using var app = TestHost.Create(new Dictionary<string, string?>
        {
            ["FileStorageSettings:BasePath"] = basePath, ["FileStorageSettings:BaseUrl"] = "https://files.example/files/",
        });
        using var scope = app.Services.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<IFileStorageService>();
        Assert.IsType<LocalFileStorageService>(storage);

        // The expected key shows that ".." segments are dropped rather than resolved, so
        // docs/../2024 becomes docs/2024, and the file name keeps only report.pdf; the size is 5,
        // the bytes of "hello".
        var upload = await storage.UploadAsync(new MemoryStream("hello"u8.ToArray()), "../../other/report.pdf", "application/pdf", "docs/../2024");

        Assert.Equal(new FileUploadResult(true, "docs/2024/report.pdf", "https://files.example/files/docs/2024/report.pdf", 5, "application/pdf", null), upload);
        Assert.True(File.Exists(Path.Combine(basePath, "docs", "2024", "report.pdf")));
        // A leading slash on the key gives the same URL, BaseUrl followed by the key.
        Assert.Equal(upload.Url, await storage.GetUrlAsync("/docs/2024/report.pdf"));
        await using (var read = await storage.OpenReadAsync(upload.Key!))
            Assert.Equal("hello", await new StreamReader(read!).ReadToEndAsync());
        Assert.Equal(new FileOperationResult(true), await storage.DeleteAsync(upload.Key!));
        Assert.Null(await storage.OpenReadAsync(upload.Key!));
        // Deleting a key whose file is already gone still reports success.
        Assert.Equal(new FileOperationResult(true), await storage.DeleteAsync(upload.Key!));
        // A whitespace-only key is refused.
        Assert.Equal(new FileOperationResult(false, "Key is required"), await storage.DeleteAsync(" "));
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("docs/../../outside.txt")]
    [InlineData("{absolute}")]
    [InlineData("../store-other/outside.txt")]
    public async Task Local_storage_refuses_a_key_that_escapes_the_base_path(string key)
    {
        var root = Directory.CreateTempSubdirectory("meldalix-files-").FullName;
        key = key.Replace("{absolute}", Path.Combine(root, "outside.txt"));
        // The decoy file goes where the key resolves from store; for example,
        // ../store-other/outside.txt lands in a sibling folder whose name begins with "store".
        var outside = Path.GetFullPath(key, Path.Combine(root, "store"));
        Directory.CreateDirectory(Path.GetDirectoryName(outside)!);
        await File.WriteAllTextAsync(outside, "secret");
        await using var app = TestHost.Create(new Dictionary<string, string?> { ["FileStorageSettings:BasePath"] = Path.Combine(root, "store") });
        using var scope = app.Services.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<IFileStorageService>();

        Assert.Null(await storage.OpenReadAsync(key));
        Assert.Equal(new FileOperationResult(false, "Invalid path."), await storage.DeleteAsync(key));
        // The decoy file must survive the refused delete.
        Assert.True(File.Exists(outside));
    }

    // Job 11: a service-account key made here; signing needs no network, upload/open/delete would reach Google and are not tested.
    private static string WriteServiceAccountKey()
    {
        // A fresh 2048-bit RSA key is exported as PKCS#8 PEM into the private_key field.
        using var rsa = RSA.Create(2048);
        var path = Path.Combine(Directory.CreateTempSubdirectory("meldalix-gcs-").FullName, "service-account.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = "meldalix-test", ["private_key_id"] = "k1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = "storage@meldalix-test.iam.gserviceaccount.com",
            ["client_id"] = "1", ["token_uri"] = "https://oauth2.googleapis.com/token",
        }));
        return path;
    }

    [Theory]
    [InlineData("reports/a b.pdf", "/meldalix-bucket/RCM360/reports/a%20b.pdf")]
    [InlineData("/RCM360/reports/x.pdf", "/meldalix-bucket/RCM360/reports/x.pdf")]
    [InlineData("rcm360/x.pdf", "/meldalix-bucket/RCM360/rcm360/x.pdf")]
    public async Task Google_storage_signs_urls_locally_under_the_key_prefix(string key, string expectedPath)
    {
        await using var app = TestHost.Create(new Dictionary<string, string?>
        {
            ["BucketSettings:BucketName"] = "meldalix-bucket", ["FileStorageSettings:CredentialsPath"] = WriteServiceAccountKey(),
        });
        using var scope = app.Services.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<IFileStorageService>();
        Assert.IsType<GoogleCloudStorageService>(storage);

        // A 10-minute lifetime appears as X-Goog-Expires=600.
        var url = new Uri((await storage.GetUrlAsync(key, TimeSpan.FromMinutes(10)))!);

        // Each key is placed under RCM360/, and a key that already starts with /RCM360/ is not
        // prefixed twice; the lowercase rcm360/ still gets the prefix, so the check is
        // case-sensitive, and the space is percent-encoded.
        Assert.Equal(("storage.googleapis.com", expectedPath), (url.Host, url.AbsolutePath));
        // This splits the query into a map of names to unescaped values; the credential begins
        // with the client_email, followed by a slash.
        var query = url.Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        Assert.StartsWith("storage@meldalix-test.iam.gserviceaccount.com/", query["X-Goog-Credential"]);
        Assert.Equal("600", query["X-Goog-Expires"]);
        // 512 hex characters are 256 bytes, the size of an RSA-2048 signature.
        Assert.Matches("^[0-9a-f]{512}$", query["X-Goog-Signature"]);
        Assert.Null(await storage.GetUrlAsync(" "));
    }

    [Fact]
    public async Task Google_storage_without_its_key_file_fails_at_construction()
    {
        // The credentials path points into a random folder that does not exist.
        await using var app = TestHost.Create(new Dictionary<string, string?>
        {
            ["BucketSettings:BucketName"] = "meldalix-bucket", ["FileStorageSettings:CredentialsPath"] = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing.json"),
        });
        using var scope = app.Services.CreateScope();

        // Resolving the service throws, because its construction reads the key file, and the error
        // message names that file.
        var error = Assert.Throws<InvalidOperationException>(() => scope.ServiceProvider.GetRequiredService<IFileStorageService>());
        Assert.Contains("missing.json", error.Message);
    }
}
