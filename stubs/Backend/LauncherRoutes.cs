// Stand-in backend: sign-in, device binding, status, news, policy, modpack and optional mod routes
// (the manifest is in FilesRoutes), answered from data.json ("accounts", "status", "news", "policy",
// "modpack", "optionalMods"). Keys are only
// checked against the accounts, never issued.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Backend.Stub;

public static class LauncherRoutes
{
    private sealed record Binding(string Id, string PollToken, string MotherboardId, DateTimeOffset ExpiresAt)
    {
        public JsonObject? Account { get; set; }
    }

    public static void MapLauncherRoutes(this WebApplication app, StubData data)
    {
        var accounts = data.Root["accounts"]?.AsArray() ?? [];
        var bindings = new ConcurrentDictionary<string, Binding>();
        var gate = new object();

        JsonObject? Find(string field, string? value) => accounts.OfType<JsonObject>().FirstOrDefault(a =>
            string.Equals((string?)a[field], value?.Trim(), StringComparison.OrdinalIgnoreCase));

        // Blocked or expired accounts are refused whatever else is asked.
        IResult? Refusal(JsonObject account)
        {
            if ((bool?)account["blocked"] == true)
                return Results.Json(new { success = false, blocked = true, code = "ACCOUNT_BLOCKED",
                    error = (string?)account["blockReason"] ?? "Аккаунт заблокирован" }, statusCode: 403);
            if (DateTimeOffset.TryParse((string?)account["subscriptionExpiresAt"], out var expires) && expires < DateTimeOffset.UtcNow)
                return Results.Json(new { success = false, code = "SUBSCRIPTION_EXPIRED",
                    error = $"Подписка истекла {expires:dd.MM.yyyy}" }, statusCode: 403);
            return null;
        }

        object Verified(JsonObject account, bool success, string? code = null, string? error = null) => new
        {
            success, code, error,
            username = (string?)account["username"], userId = (string?)account["userId"],
            donateTier = (string?)account["donateTier"], subscriptionExpiresAt = (string?)account["subscriptionExpiresAt"],
            motherboardId = (string?)account["motherboardId"]
        };

        app.MapGet("/api/launcher/status", () => data.Root["status"]);
        app.MapGet("/api/launcher/policy", () => data.Root["policy"]);
        app.MapGet("/api/launcher/news", () => data.Root["news"] ?? new JsonArray());
        app.MapGet("/api/launcher/modpack", () => data.Root["modpack"]);
        app.MapGet("/api/launcher/mods/optional", () => data.Root["optionalMods"] ?? new JsonArray());
        // A mod's file: a few bytes standing in for the jar of a listed mod.
        app.MapGet("/api/launcher/mods/optional/{file}", (string file) =>
            (data.Root["optionalMods"]?.AsArray() ?? []).Any(m => (string?)m?["name"] + ".jar" == file)
                ? Results.Bytes(System.Text.Encoding.UTF8.GetBytes("stand-in " + file), "application/java-archive")
                : Results.NotFound());

        app.MapPost("/api/launcher/verify-key", (JsonObject body) =>
        {
            var board = (string?)body["motherboardId"] ?? "";
            lock (gate)
            {
                if (Find("key", (string?)body["key"]) is not { } account)
                    return Results.Json(new { success = false, code = "KEY_NOT_FOUND", error = "Ключ не найден" }, statusCode: 404);
                if (Refusal(account) is { } refused)
                    return refused;

                var bound = (string?)account["motherboardId"];
                // A proof from the previous installation moves the key to this board.
                var migration = body["migration"];
                if (!string.IsNullOrEmpty(bound) && (string?)migration?["legacyMotherboardId"] == bound
                    && string.Equals((string?)migration?["previousKey"], (string?)account["key"], StringComparison.OrdinalIgnoreCase))
                    bound = null;
                if (string.IsNullOrEmpty(bound))
                {
                    account["motherboardId"] = board;
                    return Results.Json(Verified(account, true));
                }
                return bound == board
                    ? Results.Json(Verified(account, false, "KEY_USED"), statusCode: 409)
                    : Results.Json(Verified(account, false, "KEY_USED", "Ключ уже привязан к другому устройству"), statusCode: 409);
            }
        });

        app.MapPost("/api/launcher/auth", (JsonObject body) =>
        {
            var account = Find("login", (string?)body["login"]);
            if (account is null || (string?)account["password"] != (string?)body["password"])
                return Results.Json(new { error = "Неверный логин или пароль" }, statusCode: 401);
            if (Refusal(account) is { } refused)
                return refused;
            var secondFactor = (string?)account["twoFactorCode"];
            var code = (string?)body["twoFactorCode"];
            if (!string.IsNullOrEmpty(secondFactor) && string.IsNullOrEmpty(code))
                return Results.Json(new { name = (string?)account["username"], has2Fa = true });
            if (!string.IsNullOrEmpty(secondFactor) && code != secondFactor)
                return Results.Json(new { name = (string?)account["username"], has2Fa = true, error = "Неверный код" }, statusCode: 401);
            return Results.Json(new
            {
                name = (string?)account["username"], uuid = (string?)account["userId"], isAuth = true,
                accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16))
            });
        });

        app.MapPost("/api/launcher/skin", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var account = Find("key", form["key"]);
            return account is null || (string?)account["motherboardId"] != form["motherboardId"] || form.Files["skin"] is null
                ? Results.StatusCode(403)
                : Results.Ok();
        });

        app.MapPost("/api/launcher/device-binding", (JsonObject body) =>
        {
            var binding = new Binding(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                (string?)body["motherboardId"] ?? "", DateTimeOffset.UtcNow.AddMinutes(10));
            bindings[binding.Id] = binding;
            return Results.Json(new
            {
                sessionId = binding.Id, pollToken = binding.PollToken, expiresAt = binding.ExpiresAt,
                monitorExpiresAt = binding.ExpiresAt, verificationPath = $"/bind/{binding.Id}", motherboardId = binding.MotherboardId
            });
        });

        app.MapGet("/api/launcher/device-binding/{id}", (string id, string? pollToken) =>
        {
            if (!bindings.TryGetValue(id, out var binding) || binding.PollToken != pollToken)
                return Results.Json(new { ok = false, error = "Сессия привязки не найдена" }, statusCode: 404);
            if (binding.Account is not { } account)
                return binding.ExpiresAt < DateTimeOffset.UtcNow
                    ? Results.Json(new { ok = false, error = "Сессия истекла. Повторите привязку." }, statusCode: 410)
                    : Results.Json(new { ok = true, bound = false, state = "pending" });
            // A board bound elsewhere since then reads as unbound.
            var bound = (string?)account["motherboardId"] == binding.MotherboardId;
            return Results.Json(new
            {
                ok = true, bound, state = bound ? "bound" : "unbound", username = (string?)account["username"],
                userId = (string?)account["userId"], motherboardId = binding.MotherboardId
            });
        });

        // The page where the player confirms the binding with the account's key.
        app.MapGet("/bind/{id}", (string id) => Results.Content(
            $"<!doctype html><meta charset=utf-8><title>Привязка устройства</title><form method=post action=\"/bind/{WebUtility.HtmlEncode(id)}\">" +
            "<p>Ключ доступа: <input name=key autofocus> <button>Привязать</button></p></form>", "text/html; charset=utf-8"));

        app.MapPost("/bind/{id}", async (string id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!bindings.TryGetValue(id, out var binding) || binding.ExpiresAt < DateTimeOffset.UtcNow)
                return Results.Content("Сессия истекла. Повторите привязку в лаунчере.", "text/plain; charset=utf-8", statusCode: 410);
            lock (gate)
            {
                if (Find("key", form["key"]) is not { } account)
                    return Results.Content("Ключ не найден.", "text/plain; charset=utf-8", statusCode: 404);
                if (Refusal(account) is not null)
                    return Results.Content("Аккаунт заблокирован или подписка истекла.", "text/plain; charset=utf-8", statusCode: 403);
                account["motherboardId"] = binding.MotherboardId;
                binding.Account = account;
            }
            return Results.Content("Устройство привязано. Вернитесь в лаунчер.", "text/plain; charset=utf-8");
        });
    }
}
