/*
 * Seeds users, timelines and tags through the program's database context, then drives the timeline
 * list, merge and delete endpoints. SeedAsync builds a known layout. State renders every timeline
 * with its sorted tags plus the total number of tag rows, so a test compares the whole stored
 * state in one assertion. Refused or forbidden actions must leave that string equal to Seeded. The
 * last test uses TimelineLockService directly, without a server.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TimelineTests
{
    /// <summary>
    /// The State string right after SeedAsync: four tag rows over three timelines, with the admin's
    /// timeline having none.
    /// </summary>
    private const string Seeded = "d1=a,b d2=c lone= tags=x total=4";

    // ann (no role) owns d1, d2 and the server tag timeline "tags"; admin owns "lone".
    private static async Task<ServerFactory> SeedAsync()
    {
        var server = new ServerFactory();
        using var scope = server.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<DbDataContext>();
        var ann = new ServerUser { Username = "ann", UserKey = "ann", Password = new PasswordHasher().HashPassword("pw") };
        context.ServerUser.Add(ann);
        // Saved first so the new user's generated Id is known before any timeline refers to it.
        await context.SaveChangesAsync();
        var admin = context.ServerUser.Single(u => u.Username == "admin").Id;
        // Tuples of owner id, key and schema. The display name is the key in upper case, which the
        // list test expects back.
        var timelines = new[] { (ann.Id, "d1", "Device"), (ann.Id, "d2", "Device"), (admin, "lone", "Device"), (ann.Id, "tags", ServerTagTimelineService.SchemaName) }
            .Select(t => new UserTimeline { UserId = t.Item1, TimelineKey = t.Item2, SchemaName = t.Item3, DisplayName = t.Item2.ToUpper(), UpdatedUtcTime = new DateTime(2026, 1, 2) })
            .ToArray();
        context.UserTimeline.AddRange(timelines);
        // This second save gives the timelines their ids, which the tag rows below need.
        // timelines[0] is d1, [1] is d2 and [3] is the server tag timeline.
        await context.SaveChangesAsync();
        context.TimelineTag.AddRange(new TimelineTag { TimelineId = timelines[0].Id, Tag = "a" }, new TimelineTag { TimelineId = timelines[0].Id, Tag = "b" },
            new TimelineTag { TimelineId = timelines[1].Id, Tag = "c" }, new TimelineTag { TimelineId = timelines[3].Id, Tag = "x" });
        await context.SaveChangesAsync();
        return server;
    }

    // Each timeline with its tags, and the count of all tag rows (so that orphaned tags show).
    private static string State(ServerFactory server)
    {
        using var scope = server.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<DbDataContext>();
        // The timelines are materialized before the Select, so each timeline's tags are fetched by
        // a separate query. Tags are sorted so the string does not depend on storage order.
        var timelines = context.UserTimeline.OrderBy(t => t.TimelineKey).ToArray()
            .Select(t => t.TimelineKey + "=" + string.Join(",", context.TimelineTag.Where(g => g.TimelineId == t.Id).Select(g => g.Tag).OrderBy(g => g)));
        // The total counts every tag row, including any left without a timeline, so a delete that
        // leaves orphaned tags fails the comparison.
        return string.Join(" ", timelines) + " total=" + context.TimelineTag.Count();
    }

    [Fact]
    public async Task ListShowsEveryTimelineWithItsActions()
    {
        using var server = await SeedAsync();
        var client = await server.SignInAsync();

        // The admin sees every user's timelines. In the seeded data, merge is offered only for the
        // two device timelines whose owner has a server tag timeline, and delete is offered for
        // all four.
        var rows = await client.GetFromJsonAsync<TimelineViewModel[]>("ui-api/myTimelines");

        Assert.Equal(
            "ann d1 Device D1 2026-01-02 merge:True delete:True|ann d2 Device D2 2026-01-02 merge:True delete:True|" +
            "admin lone Device LONE 2026-01-02 merge:False delete:True|ann tags ServerTags TAGS 2026-01-02 merge:False delete:True",
            string.Join("|", rows!.OrderBy(r => r.TimelineKey).Select(r =>
                $"{r.Username} {r.TimelineKey} {r.SchemaName} {r.DisplayName} {r.UpdatedUtcTime:yyyy-MM-dd} merge:{r.CanMerge} delete:{r.CanDelete}")));
    }

    [Fact]
    public async Task MergeAddsTagsToServerTagTimelineAndDeletesSource()
    {
        using var server = await SeedAsync();
        var client = await server.SignInAsync();

        // Merging d1 deletes it and puts its tags a and b on the owner's server tag timeline. The
        // total stays 4: two rows go with d1 and two appear under tags.
        var response = await client.PostAsync("ui-api/myTimelines/merge?timelineKey=d1", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("d2=c lone= tags=a,b,x total=4", State(server));
        var rows = await client.GetFromJsonAsync<TimelineViewModel[]>("ui-api/myTimelines");
        Assert.DoesNotContain(rows!, r => r.TimelineKey == "d1");
    }

    /// <summary>
    /// Each refusal answers its own status and leaves the seeded state unchanged.
    /// </summary>
    [Theory]
    [InlineData("unknown", HttpStatusCode.NotFound)]
    [InlineData("tags", HttpStatusCode.BadRequest)] // the server tag timeline itself
    [InlineData("lone", HttpStatusCode.BadRequest)] // the owner has no server tag timeline
    public async Task MergeRefusalsChangeNothing(string key, HttpStatusCode expected)
    {
        using var server = await SeedAsync();
        var client = await server.SignInAsync();

        var response = await client.PostAsync("ui-api/myTimelines/merge?timelineKey=" + key, null);

        Assert.Equal(expected, response.StatusCode);
        Assert.Equal(Seeded, State(server));
    }

    [Fact]
    public async Task DeleteRemovesTimelinesWithTheirTags()
    {
        using var server = await SeedAsync();
        var client = await server.SignInAsync();

        // Deleting d2 also removes its one tag row, so the total drops from 4 to 3.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("ui-api/myTimelines?timelineKey=d2")).StatusCode);
        Assert.Equal("d1=a,b lone= tags=x total=3", State(server));

        using (var scope = server.Services.CreateScope())
        {
            var ann = scope.ServiceProvider.GetRequiredService<DbDataContext>().ServerUser.Single(u => u.Username == "ann").Id;
            // Deleting every timeline of that owner removes d1 and the server tag timeline with
            // their three tags. Only the admin's timeline remains, with no tag rows.
            await scope.ServiceProvider.GetRequiredService<ITimelineService>().DeleteTimelinesOfUserAsync(ann, CancellationToken.None);
        }
        Assert.Equal("lone= total=0", State(server));
    }

    [Fact]
    public async Task WithoutEditTimelinesEveryActionIsForbidden()
    {
        using var server = await SeedAsync();
        // This user has no role, so list, merge and delete all answer 403 and the state stays as
        // seeded.
        var client = await server.SignInAsync("ann", "pw");

        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/myTimelines")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("ui-api/myTimelines/merge?timelineKey=d1", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync("ui-api/myTimelines?timelineKey=d1")).StatusCode);
        Assert.Equal(Seeded, State(server));
    }

    [Fact]
    public async Task LockIsPerKeyAndTimesOut()
    {
        // Holding key a makes a second lock on a time out after 10 ms with TimeoutException. Key b
        // locks at once, and a can be taken again after the first lock is disposed.
        var locks = new TimelineLockService();
        using (await locks.LockTimelineForUpdateAsync("a", TimeSpan.Zero, CancellationToken.None))
        {
            await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("a", TimeSpan.FromMilliseconds(10), CancellationToken.None));
            (await locks.LockTimelineForUpdateAsync("b", TimeSpan.Zero, CancellationToken.None)).Dispose();
        }
        (await locks.LockTimelineForUpdateAsync("a", TimeSpan.Zero, CancellationToken.None)).Dispose();
    }
}
