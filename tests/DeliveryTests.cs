/*
 * Drives the module's background delivery end to end against MySQL and PostgreSQL. Each test
 * queues webhooks through the service in a committed scope, starts the host, and watches a
 * loopback HTTP receiver for the posts. WaitForAsync and RowsAsync then poll the WebhookRetry rows
 * through fresh connections, so they see only what the service and the background work have
 * committed. Every receiver key comes from TestHost.NewKey, which keeps one test's rows apart from
 * others in the shared databases.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Dapper;
using Jalvavik.Api.Data.Provider;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Webhook.Infrastructure.Tests;

public class DeliveryTests
{
    [Theory]
    [InlineData(UnitOfWorkDriverType.MySql)]
    [InlineData(UnitOfWorkDriverType.PostgreSql)]
    public async Task Background_service_posts_a_queued_webhook_signed_and_marks_it_delivered(UnitOfWorkDriverType driver)
    {
        using var receiver = new TestReceiver(HttpStatusCode.OK);
        using var app = TestHost.Build(driver);
        var key = TestHost.NewKey();
        // Queued and committed before StartAsync, so the row is already pending when the
        // background work first looks for due rows.
        await QueueAsync(app, key, receiver.Url, "whsec-0123456789");

        await app.StartAsync();
        // Waits up to 30 seconds for the first post; with none, the read is cancelled and the test
        // fails with OperationCanceledException.
        var post = await receiver.NextAsync();
        await WaitForAsync(driver, rows => rows.All(r => r.Delivered), key);
        await app.StopAsync();

        Assert.Equal("application/json", post.ContentType);
        // Spaces are stripped only for this comparison, so a body sent as {"event": "paid"} still
        // matches. The signature below is computed over the raw body as received.
        Assert.Equal("""{"event":"paid"}""", post.Body.Replace(" ", ""));
        // Expected signature: HMAC-SHA256 keyed by the receiver's secret over the exact body
        // bytes, written as lower-case hex after "sha256=".
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes("whsec-0123456789"), Encoding.UTF8.GetBytes(post.Body));
        Assert.Equal("sha256=" + Convert.ToHexStringLower(hash), post.Signature);
        Assert.Equal(("Default", key), (post.Channel, post.Receiver));
        // Exactly one post for this key by the time the host stopped, so a delivered row is not
        // posted again.
        Assert.Single(receiver.PostsTo(key));
    }

    /// <summary>
    /// Three receivers fail in different ways. The failing one answers 500. The lastAttempt one
    /// also gets 500, but starts at RetryCount 4, so its failure is the fifth. The unreachable one
    /// points at a port that was released at once.
    /// </summary>
    [Fact]
    public async Task Failed_deliveries_back_off_and_stop_after_the_fifth_attempt()
    {
        const UnitOfWorkDriverType driver = UnitOfWorkDriverType.MySql;
        using var receiver = new TestReceiver(HttpStatusCode.InternalServerError);
        using var app = TestHost.Build(driver);
        var (failing, lastAttempt, unreachable) = (TestHost.NewKey(), TestHost.NewKey(), TestHost.NewKey());
        await QueueAsync(app, failing, receiver.Url, "whsec-0123456789");
        // The empty secret should make its post unsigned; see the Null check at the end.
        await QueueAsync(app, lastAttempt, receiver.Url, "");
        await QueueAsync(app, unreachable, $"http://127.0.0.1:{FreePort()}/", "whsec-0123456789");
        // Runs on a plain connection with no transaction, so the change is in place before the
        // host starts.
        using (var connection = TestHost.Open(driver))
            connection.Execute("UPDATE WebhookRetry SET RetryCount = 4 WHERE ReceiverId IN (SELECT Id FROM WebhookReceiver WHERE ReceiverKey = @lastAttempt)",
                new { lastAttempt });
        // Kept so the end can show that the fifth failure leaves RetryAt as queued.
        var lastAttemptDue = (await RowsAsync(driver, lastAttempt)).Single().RetryAt;

        await app.StartAsync();
        // Each row goes from 0 to 1 on an ordinary failure, or from 4 to 5 on the last attempt.
        // These rows are read before the extra row below is queued, so each key still has a single
        // row.
        var rows = await WaitForAsync(driver, rows => rows.All(r => r.RetryCount is 1 or 5), failing, lastAttempt, unreachable);
        // One more row for the failing receiver: its post shows that the next pass has run.
        await QueueAsync(app, failing, receiver.Url, "whsec-0123456789");
        // Each NextAsync takes one arrival from any receiver, first-pass posts included. The loop
        // ends when a second post to the failing key shows that a later pass has run. That pass
        // did not post lastAttempt again, though the row was due when first posted and its RetryAt
        // is unchanged.
        while (receiver.PostsTo(failing).Count < 2)
            await receiver.NextAsync();
        await app.StopAsync();

        var backedOff = rows.Single(r => r.ReceiverKey == failing);
        Assert.False(backedOff.Delivered);
        // The backoff is about two minutes from the failure. A failure at t gives RetryAt t+120 s;
        // asserting at t+10 s accepts t+100 s to t+130 s. The 30-second slack covers the time from
        // the failure to this line.
        Assert.InRange(backedOff.RetryAt, DateTime.UtcNow.AddMinutes(2).AddSeconds(-30), DateTime.UtcNow.AddMinutes(2));
        Assert.Equal(1, rows.Single(r => r.ReceiverKey == unreachable).RetryCount);
        var exhausted = rows.Single(r => r.ReceiverKey == lastAttempt);
        Assert.Equal((false, 5, lastAttemptDue), (exhausted.Delivered, exhausted.RetryCount, exhausted.RetryAt));
        // Assert.Single also returns the one post. With no secret, no X-Webhook-Signature header
        // is sent, so it reads as null.
        var unsigned = Assert.Single(receiver.PostsTo(lastAttempt));
        Assert.Null(unsigned.Signature);
    }

    /// <summary>
    /// The receiver never answers, so the post is still open when StopAsync cancels it. The row
    /// must keep its queued state: not delivered, no attempt counted, RetryAt unchanged.
    /// </summary>
    [Fact]
    public async Task A_post_cut_short_by_the_host_stopping_is_not_counted_as_an_attempt()
    {
        const UnitOfWorkDriverType driver = UnitOfWorkDriverType.PostgreSql;
        using var receiver = new TestReceiver(status: null);
        using var app = TestHost.Build(driver);
        var key = TestHost.NewKey();
        await QueueAsync(app, key, receiver.Url, "whsec-0123456789");
        var due = (await RowsAsync(driver, key)).Single().RetryAt;

        await app.StartAsync();
        // Stops only after the post has arrived, so it is cut short mid-flight rather than never
        // sent.
        await receiver.NextAsync();
        await app.StopAsync();

        var row = (await RowsAsync(driver, key)).Single();
        Assert.Equal((false, 0, due), (row.Delivered, row.RetryCount, row.RetryAt));
    }

    /// <summary>Creates a receiver and queues content for its key, committed as a host commits a request.</summary>
    private static async Task QueueAsync(WebApplication app, string key, string url, string secret)
    {
        // A scope of its own, like one request in the example host.
        using var scope = app.Services.CreateScope();
        var service = TestHost.Service(scope);
        // The receiver is created only when the key has none on Default. A second call for the
        // same key then adds another queued row for that one receiver.
        if ((await service.ListAsync(key, ApiWebhookInfrastructureChannel.Default, 0, 1)).Total == 0)
            await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, url, secret));
        await service.QueueWebhookAsync(TestHost.Queue(key, ApiWebhookInfrastructureLinkedToType.Reciever, """{"event":"paid"}"""));
        // Commits as the example host's filter does after each request. The background work and
        // RowsAsync use other connections and would not see uncommitted rows.
        TestHost.UnitOfWork(scope).CommitActiveTransaction();
    }

    private static async Task<List<RetryRow>> WaitForAsync(UnitOfWorkDriverType driver, Func<List<RetryRow>, bool> condition,
        params string[] keys)
    {
        // Checks at once, then every 200 ms, for up to 30 seconds. On timeout it returns the last
        // rows anyway, so the assertions that follow report what was found.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            var rows = await RowsAsync(driver, keys);
            if (condition(rows) || DateTime.UtcNow > deadline)
                return rows;
        }
    }

    /// <summary>
    /// One query per key, each on a new connection. The results are joined in key order, and a key
    /// may have several rows.
    /// </summary>
    private static async Task<List<RetryRow>> RowsAsync(UnitOfWorkDriverType driver, params string[] keys)
    {
        using var connection = TestHost.Open(driver);
        var rows = new List<RetryRow>();
        foreach (var key in keys)
            rows.AddRange(await connection.QueryAsync<RetryRow>(
                @"SELECT r.ReceiverKey, w.Delivered, w.RetryCount, w.RetryAt
                  FROM WebhookRetry w JOIN WebhookReceiver r ON r.Id = w.ReceiverId WHERE r.ReceiverKey = @key", new { key }));
        return rows;
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which is read and then released. A later post
    /// there finds no listener unless something else has bound it meanwhile.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class RetryRow
    {
        public string ReceiverKey { get; set; } = "";
        public bool Delivered { get; set; }
        public int RetryCount { get; set; }
        public DateTime RetryAt { get; set; }
    }

    /// <summary>
    /// Each header is null when the post did not carry it.
    /// </summary>
    private sealed record Post(string Body, string? ContentType, string? Signature, string? Channel, string? Receiver);

    /// <summary>A webhook receiver on loopback that records each post and answers with one status, or never (null).</summary>
    private sealed class TestReceiver : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Channel<Post> _arrivals = Channel.CreateUnbounded<Post>();
        private readonly List<Post> _posts = new();

        public TestReceiver(HttpStatusCode? status)
        {
            // HttpListener prefixes must end with "/", and only requests under /hook/ on this port
            // are accepted.
            Url = $"http://127.0.0.1:{FreePort()}/hook/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Records every post twice: in _posts for PostsTo, under a lock because test code
            // reads it from another thread, and in _arrivals for NextAsync. The content type is
            // cut at ";", so "application/json; charset=utf-8" is kept as "application/json".
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    var post = new Post(await reader.ReadToEndAsync(), context.Request.ContentType?.Split(';')[0],
                        context.Request.Headers["X-Webhook-Signature"], context.Request.Headers["X-Webhook-Channel"],
                        context.Request.Headers["X-Webhook-Receiver"]);
                    lock (_posts)
                        _posts.Add(post);
                    _arrivals.Writer.TryWrite(post);
                    // A null status leaves the response open, so the sender waits until it gives
                    // up or is cancelled.
                    if (status is null)
                        continue;
                    context.Response.StatusCode = (int)status;
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public List<Post> PostsTo(string receiverKey)
        {
            lock (_posts)
                return _posts.Where(p => p.Receiver == receiverKey).ToList();
        }

        /// <summary>
        /// Hands out posts in arrival order, each once, and cancels after 30 seconds with none.
        /// </summary>
        public async Task<Post> NextAsync()
            => await _arrivals.Reader.ReadAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        /// <summary>
        /// Closing the listener also ends the receiving loop, whose pending GetContextAsync then
        /// fails.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
