// Stand-in for the timeline server, which can't be had here. It answers only the calls the client's
// WebRemoteTimelineSynchronizationDatabase and ServerHttpClientFactory make, and keeps each user's
// timelines and their public change logs in memory, for as long as it runs.
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 --user NAME:PASSWORD [--user …]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

// Runs an in-memory HTTP service. Each --user NAME:PASSWORD argument becomes an account, and a
// password sign-in hands out a random token mapped to that account. The middleware passes other
// calls on only with that bearer token, one at a time per account. The endpoints read, create and
// delete an account's timelines and append public changes. An append is accepted only when schema,
// home environment and last change id all match what is stored, and no other lock key holds the
// timeline.
ServerStandIn.Build(args).Run();

public static class ServerStandIn
{
    public static WebApplication Build(string[] args)
    {
        var accounts = args.Select((a, i) => (a, i)).Where(x => x.a == "--user" && x.i + 1 < args.Length)
            .Select(x => args[x.i + 1].Split(':', 2))
            .ToDictionary(u => u[0], u => new Account(u[1]));
        var tokens = new ConcurrentDictionary<string, Account>();

        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        app.MapPost("/api/v3/token", (HttpRequest request) =>
        {
            var form = request.Form;
            if (form["grant_type"] != "password" || !accounts.TryGetValue(form["username"].ToString(), out var account) || account.Password != form["password"])
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            }

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = account;
            return Results.Json(new { token });
        });

        // Every other call needs a token from sign-in; the account's timelines are locked for the call.
        app.Use(async (context, next) =>
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            if (context.Request.Path == "/api/v3/token")
            {
                await next(context);
            }
            else if (authorization.StartsWith("Bearer ") && tokens.TryGetValue(authorization.Substring(7), out var account))
            {
                context.Items[nameof(Account)] = account;
                await account.Lock.WaitAsync();
                try
                {
                    await next(context);
                }
                finally
                {
                    account.Lock.Release();
                }
            }
            else
            {
                context.Response.StatusCode = 401;
            }
        });

        static Account User(HttpContext context) => (Account)context.Items[nameof(Account)]!;

        app.MapGet("/api/v3/timelines/server/{schemaName}", (HttpContext context, string schemaName) =>
            User(context).ServerTimelineKeys.TryGetValue(schemaName, out var key) ? Results.Json(User(context).Timelines[key].State()) : Results.NotFound());

        app.MapGet("/api/v3/timelines/{key}", (HttpContext context, string key) =>
            User(context).Timelines.TryGetValue(key, out var timeline) ? Results.Json(timeline.State()) : Results.NotFound());

        app.MapGet("/api/v3/timelines/{key}/changes", (HttpContext context, string key, string? after, int max) =>
        {
            if (!User(context).Timelines.TryGetValue(key, out var timeline))
            {
                return Results.NotFound();
            }

            // A known id gives the index after its change. An id that matches no change leaves
            // FindIndex at -1, so start is 0 and the reply is JSON null rather than the whole log.
            var start = after == null ? 0 : timeline.Changes.FindIndex(c => ChangeId.Of(c.GetProperty("ChangeId")) == ChangeId.Parse(after)) + 1;
            return start == 0 && after != null
                ? Results.Json<object?>(null)
                : Results.Json(new { changes = timeline.Changes.Skip(start).Take(max), timelineSynchronizationState = timeline.State() });
        });

        app.MapPost("/api/v3/timelines", (HttpContext context, CreateMasterRequest request) =>
        {
            var account = User(context);
            if (request.TimelineKey != null && account.Timelines.ContainsKey(request.TimelineKey) && !request.OverwriteIfExists)
            {
                return Results.Conflict($"Timeline '{request.TimelineKey}' exists.");
            }

            // A master gets a home environment of its own; without a key it is the schema's server timeline.
            var timeline = new ServerTimeline(request.TimelineKey ?? Guid.NewGuid().ToString(), request.Name ?? request.SchemaName, request.SchemaName, Guid.NewGuid().ToString());
            account.Timelines[timeline.Key] = timeline;
            if (request.TimelineKey == null)
            {
                account.ServerTimelineKeys[request.SchemaName] = timeline.Key;
            }

            return Results.Json(timeline.State());
        });

        app.MapDelete("/api/v3/timelines/{key}", (HttpContext context, string key) =>
        {
            var account = User(context);
            foreach (var schema in account.ServerTimelineKeys.Where(s => s.Value == key).Select(s => s.Key).ToList())
            {
                account.ServerTimelineKeys.Remove(schema);
            }

            return account.Timelines.Remove(key) ? Results.NoContent() : Results.NotFound();
        });

        app.MapPost("/api/v3/timelines/{key}/changes", (HttpContext context, string key, AddChangesRequest request) =>
        {
            if (!User(context).Timelines.TryGetValue(key, out var timeline))
            {
                return Results.NotFound();
            }

            if (timeline.LockKey != null && timeline.LockKey != request.LockKey)
            {
                return Results.StatusCode(423);
            }

            // With an empty log the expected last change id must be null. Otherwise it must equal
            // the last change's ChangeId, compared as record values.
            var lastChangeId = timeline.Changes.Count == 0 ? null : ChangeId.Of(timeline.Changes[^1].GetProperty("ChangeId"));
            if (request.SchemaName != timeline.SchemaName || request.ExpectedEnvironmentId != timeline.HomeEnvironmentId || request.ExpectedLastChangeId != lastChangeId)
            {
                return Results.Conflict($"Expected schema '{timeline.SchemaName}', environment '{timeline.HomeEnvironmentId}' and last change '{lastChangeId}'.");
            }

            timeline.Changes.AddRange(request.Changes.Select(c => c.Clone()));
            timeline.LockKey = request.LockKey;
            return Results.Json(timeline.State());
        });

        app.MapPost("/api/v3/timelines/{key}/unlock", (HttpContext context, string key, UnlockRequest request) =>
        {
            if (!User(context).Timelines.TryGetValue(key, out var timeline))
            {
                return Results.NotFound();
            }

            if (timeline.LockKey == request.LockKey)
            {
                timeline.LockKey = null;
            }

            return Results.NoContent();
        });

        return app;
    }

    private class Account
    {
        public readonly string Password;
        public readonly System.Threading.SemaphoreSlim Lock = new System.Threading.SemaphoreSlim(1, 1);
        public readonly Dictionary<string, ServerTimeline> Timelines = new Dictionary<string, ServerTimeline>();
        public readonly Dictionary<string, string> ServerTimelineKeys = new Dictionary<string, string>();

        public Account(string password) => Password = password;
    }

    private class ServerTimeline
    {
        public readonly string Key, Name, SchemaName, HomeEnvironmentId;
        public readonly List<JsonElement> Changes = new List<JsonElement>();
        public string? LockKey;

        public ServerTimeline(string key, string name, string schemaName, string homeEnvironmentId)
        {
            (Key, Name, SchemaName, HomeEnvironmentId) = (key, name, schemaName, homeEnvironmentId);
        }

        public object State() => new
        {
            timelineKey = Key,
            timelineName = Name,
            homeEnvironment = new { environmentId = HomeEnvironmentId },
            schemaType = new { name = SchemaName },
            lastPublicChangeId = Changes.Count == 0 ? (JsonElement?)null : Changes[^1].GetProperty("ChangeId"),
            privateChangeCount = 0,
            lastGarbageCollectedChangeId = (object?)null,
            isMaster = true,
            updateProtocol = "Changes",
        };
    }
}

/// <summary>A change id as the client writes it: a sequence and a random part.</summary>
public record ChangeId(int Sequence, int Random)
{
    public static ChangeId Of(JsonElement element) => new ChangeId(element.GetProperty("Sequence").GetInt32(), element.GetProperty("Random").GetInt32());

    public static ChangeId Parse(string text)
    {
        var parts = text.Split('-');
        return new ChangeId(int.Parse(parts[0]), int.Parse(parts[1], System.Globalization.NumberStyles.HexNumber));
    }
}

public record CreateMasterRequest(string? TimelineKey, string? Name, string SchemaName, bool IsReadOnly, bool OverwriteIfExists);

public record AddChangesRequest(string SchemaName, string ExpectedEnvironmentId, ChangeId? ExpectedLastChangeId, JsonElement[] Changes, string? LockKey);

public record UnlockRequest(string LockKey);
