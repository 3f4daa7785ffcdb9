/*
 * Checks the webhook service's answers and the rows it writes on MySQL or PostgreSQL. Most tests
 * work in one scope and never commit. They read back through that scope's active transaction
 * (QueuedRows, the raw counts) so the uncommitted rows are visible. Only the first test commits,
 * and it reads in a second scope to show the receiver lasts. Fresh keys from TestHost.NewKey keep
 * the tests' rows apart in the shared databases.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Types;
using Jalvavik.Api.Data.Provider;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Webhook.Infrastructure.Tests;

public class ReceiverAndQueueTests
{
    private static readonly ApiWebhookInfrastructureChannel Default = ApiWebhookInfrastructureChannel.Default;
    /// <summary>
    /// A second channel, so tests can show that work on Default leaves its receivers out.
    /// </summary>
    private static readonly ApiWebhookInfrastructureChannel Billing = "Billing".AsTyped<ApiWebhookInfrastructureChannel>();

    /// <summary>
    /// Commits in one scope and lists in a new one, whose transaction sees only committed rows. The
    /// Id must parse as a GUID.
    /// </summary>
    [Fact]
    public async Task Created_receiver_lasts_after_the_host_commits()
    {
        using var app = TestHost.Build(UnitOfWorkDriverType.PostgreSql);
        var key = TestHost.NewKey();
        using (var scope = app.Services.CreateScope())
        {
            var created = await TestHost.Service(scope).CreateWebhookReceiverAsync(TestHost.Receiver(key, "http://localhost/created"));
            Assert.Equal(ResponseErrorCode.NoError, created.Code);
            TestHost.UnitOfWork(scope).CommitActiveTransaction();
        }

        using (var scope = app.Services.CreateScope())
        {
            var receiver = Assert.Single((await TestHost.Service(scope).ListAsync(key, Default, 0, 10)).Items);
            Assert.True(Guid.TryParse(receiver.Id, out _));
            Assert.Equal("http://localhost/created", receiver.WebhookUrl);
        }
    }

    /// <summary>
    /// Receivers a, b and c are created in that order on Default, plus one on Billing. Newest
    /// first, Default reads c, b, a. Begin 1, count 1 gives b, and Total 3 leaves out the Billing
    /// receiver.
    /// </summary>
    [Fact]
    public async Task List_pages_the_channel_newest_first_with_the_secret_masked()
    {
        using var app = TestHost.Build(UnitOfWorkDriverType.PostgreSql);
        using var scope = app.Services.CreateScope();
        var service = TestHost.Service(scope);
        var key = TestHost.NewKey();
        foreach (var url in new[] { "http://localhost/a", "http://localhost/b", "http://localhost/c" })
            await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, url, "abcdefghijkl"));
        await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, "http://localhost/billing", channel: Billing));

        var page = await service.ListAsync(key, Default, 1, 1);

        Assert.Equal((ResponseErrorCode.NoError, 3, 1, 1), (page.Code, page.Total, page.Begin, page.Count));
        var receiver = Assert.Single(page.Items);
        Assert.Equal("http://localhost/b", receiver.WebhookUrl);
        // The 12-character secret keeps its first 3 and last 4 characters, with 5 asterisks
        // between: "abc" + "*****" + "ijkl".
        Assert.Equal("abc*****ijkl", receiver.MaskedSecretKey);
        // Serialized as object, so the runtime type's properties are written. The channel must
        // appear as its plain name, and the full secret must not appear anywhere.
        var json = JsonSerializer.Serialize<object>(page);
        Assert.Contains("\"Channel\":\"Default\"", json);
        Assert.DoesNotContain("abcdefghijkl", json);
    }

    [Fact]
    public async Task Delete_removes_a_stored_receiver_and_answers_an_unknown_id_with_UnexpectedError()
    {
        using var app = TestHost.Build(UnitOfWorkDriverType.MySql);
        using var scope = app.Services.CreateScope();
        var service = TestHost.Service(scope);
        var key = TestHost.NewKey();
        await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, "http://localhost/deleted"));
        var id = Assert.Single((await service.ListAsync(key, Default, 0, 10)).Items).Id;

        Assert.Equal(ResponseErrorCode.NoError, (await service.DeleteWebhookReceiverAsync(id)).Code);
        // The first delete removed the row, so the same id now answers UnexpectedError rather than
        // NoError.
        Assert.Equal(ResponseErrorCode.UnexpectedError, (await service.DeleteWebhookReceiverAsync(id)).Code);
        Assert.Empty((await service.ListAsync(key, Default, 0, 10)).Items);
    }

    /// <summary>
    /// Two receivers share the key on Default and a third is on Billing, so only the first two
    /// should get rows.
    /// </summary>
    [Theory]
    [InlineData(UnitOfWorkDriverType.MySql)]
    [InlineData(UnitOfWorkDriverType.PostgreSql)]
    public async Task Queue_for_a_receiver_key_writes_a_pending_row_for_each_receiver_on_the_channel(UnitOfWorkDriverType driver)
    {
        using var app = TestHost.Build(driver);
        using var scope = app.Services.CreateScope();
        var service = TestHost.Service(scope);
        var key = TestHost.NewKey();
        await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, "http://localhost/one"));
        await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, "http://localhost/two"));
        await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, "http://localhost/billing", channel: Billing));
        // As a host reads it from a request body.
        var request = JsonSerializer.Deserialize<QueueWebhookRequest>(
            $$"""{"linkedToKey":"{{key}}","linkedToType":"Reciever","channel":"Default","webhookContent":"{\"event\":\"paid\",\"amount\":5}"}""",
            JsonSerializerOptions.Web)!;

        var response = await service.QueueWebhookAsync(request);

        Assert.Equal(ResponseErrorCode.NoError, response.Code);
        var rows = QueuedRows(scope, key);
        // Sorted, because the order of the written rows is not part of what is checked.
        Assert.Equal(["http://localhost/one", "http://localhost/two"], rows.Select(r => r.WebhookUrl).Order());
        Assert.All(rows, row =>
        {
            Assert.Equal((false, 0), (row.Delivered, row.RetryCount));
            // Compared as JSON trees, so key order and whitespace in the stored content do not
            // matter.
            Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"event":"paid","amount":5}"""), JsonNode.Parse(row.WebhookContent)));
        });
    }

    /// <summary>
    /// One receiver on Default and one on Billing are both added to a new group key. Queuing by
    /// that group key should reach both, the Billing one included.
    /// </summary>
    [Theory]
    [InlineData(UnitOfWorkDriverType.MySql)]
    [InlineData(UnitOfWorkDriverType.PostgreSql)]
    public async Task Queue_for_a_group_key_writes_a_pending_row_for_each_row_of_the_group(UnitOfWorkDriverType driver)
    {
        using var app = TestHost.Build(driver);
        using var scope = app.Services.CreateScope();
        var service = TestHost.Service(scope);
        var (key, groupKey) = (TestHost.NewKey(), TestHost.NewKey());
        await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, "http://localhost/one"));
        await service.CreateWebhookReceiverAsync(TestHost.Receiver(key, "http://localhost/two", channel: Billing));
        var transaction = TestHost.UnitOfWork(scope).GetActiveTransaction();
        var connection = transaction.Connection!;
        // Runs in the scope's own transaction, so it sees the uncommitted receivers and the
        // service later sees the group rows.
        foreach (var id in connection.Query<string>("SELECT Id FROM WebhookReceiver WHERE ReceiverKey = @key", new { key }, transaction))
            connection.Execute(
                "INSERT INTO WebhookGroup (Id, ReceiverId, GroupKey, CreatedAt, UpdatedAt) VALUES (@Id, @ReceiverId, @GroupKey, @Now, @Now)",
                new { Id = Guid.NewGuid().ToString(), ReceiverId = id, GroupKey = groupKey, Now = DateTime.UtcNow }, transaction);

        var response = await service.QueueWebhookAsync(TestHost.Queue(groupKey, ApiWebhookInfrastructureLinkedToType.Group, "{}"));

        Assert.Equal(ResponseErrorCode.NoError, response.Code);
        Assert.Equal(["http://localhost/one", "http://localhost/two"], QueuedRows(scope, key).Select(r => r.WebhookUrl).Order());
    }

    /// <summary>
    /// Covers both linked-to types. Each should give InvalidData with "Invalid linked to id" and
    /// add no WebhookRetry row.
    /// </summary>
    [Fact]
    public async Task Queue_for_an_unknown_key_answers_InvalidData_and_writes_nothing()
    {
        using var app = TestHost.Build(UnitOfWorkDriverType.MySql);
        using var scope = app.Services.CreateScope();
        var service = TestHost.Service(scope);
        var transaction = TestHost.UnitOfWork(scope).GetActiveTransaction();
        var connection = transaction.Connection!;
        // Counted in the scope's transaction, so any row the service wrote in it would show in the
        // second count.
        var rowsBefore = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM WebhookRetry", transaction: transaction);

        foreach (var type in new[] { ApiWebhookInfrastructureLinkedToType.Reciever, ApiWebhookInfrastructureLinkedToType.Group })
        {
            var response = await service.QueueWebhookAsync(TestHost.Queue(TestHost.NewKey(), type, "{}"));
            Assert.Equal((ResponseErrorCode.InvalidData, "Invalid linked to id"), (response.Code, response.Message));
        }

        Assert.Equal(rowsBefore, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM WebhookRetry", transaction: transaction));
    }

    /// <summary>
    /// Reads through the scope's active transaction, so rows the service wrote but never committed
    /// are included.
    /// </summary>
    private static List<QueuedRow> QueuedRows(IServiceScope scope, string receiverKey)
    {
        var transaction = TestHost.UnitOfWork(scope).GetActiveTransaction();
        return transaction.Connection!.Query<QueuedRow>(
            @"SELECT r.WebhookUrl, w.WebhookContent, w.Delivered, w.RetryCount
              FROM WebhookRetry w JOIN WebhookReceiver r ON r.Id = w.ReceiverId WHERE r.ReceiverKey = @receiverKey",
            new { receiverKey }, transaction).ToList();
    }

    private sealed class QueuedRow
    {
        public string WebhookUrl { get; set; } = "";
        public string WebhookContent { get; set; } = "";
        public bool Delivered { get; set; }
        public int RetryCount { get; set; }
    }
}
