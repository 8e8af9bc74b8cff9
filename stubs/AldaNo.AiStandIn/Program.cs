using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

// A plain stand-in for a remote OpenAI-compatible AI provider, which these machines can't reach (a language model
// can't be rebuilt here). It answers the two calls AldaNo's "OpenAI / Local" provider makes, GET {base}/models and
// POST {base}/chat/completions (streamed as server-sent events), with replies worked out from the request: the DAX
// assistant gets a query over a table of the model in its prompt, the documentation generator a description for
// each object it lists, and the model review a finding for each undescribed column with a source-style name. No key
// is checked.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "5180"}");
var app = builder.Build();

string[] offered = ["stand-in-assistant", "stand-in-writer"];
var json = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

// The base URL may end in /v1 or not; both spellings answer.
foreach (var prefix in new[] { "", "/v1" })
{
    app.MapGet(prefix + "/models", () => Results.Json(new
    {
        @object = "list",
        data = offered.Select(id => new { id, @object = "model", created = 0, owned_by = "stand-in" }),
    }));

    app.MapPost(prefix + "/chat/completions", async (HttpContext http) =>
    {
        var request = (await JsonNode.ParseAsync(http.Request.Body))!;
        var messages = request["messages"]!.AsArray();
        var system = string.Join("\n", messages.Where(m => (string?)m!["role"] == "system").Select(m => Text(m!["content"])));
        var user = string.Join("\n", messages.Where(m => (string?)m!["role"] != "system").Select(m => Text(m!["content"])));
        var reply = (string?)request["response_format"]?["type"] != "json_object" ? Query(system, user)
            : system.Contains("\"descriptions\"") ? Descriptions(user) : Findings(user);

        var (id, created, model) = ($"chatcmpl-{Guid.NewGuid():N}", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), (string?)request["model"]);
        http.Response.ContentType = "text/event-stream";
        async Task Send(object[] choices, object? usage = null)
        {
            var chunk = new { id, @object = "chat.completion.chunk", created, model, choices, usage };
            await http.Response.WriteAsync($"data: {JsonSerializer.Serialize(chunk, json)}\n\n");
            await http.Response.Body.FlushAsync();
        }
        foreach (var piece in Regex.Split(reply, @"(?<=\s)"))
            await Send([new { index = 0, delta = new { content = piece } }]);
        await Send([new { index = 0, delta = new { }, finish_reason = "stop" }]);
        await Send([], new { prompt_tokens = Words(system + user), completion_tokens = Words(reply), total_tokens = Words(system + user + reply) });
        await http.Response.WriteAsync("data: [DONE]\n\n");
    });
}

app.Run();

// A message's content is a string or a list of text parts.
static string Text(JsonNode? content) => content is JsonArray parts
    ? string.Concat(parts.Select(p => (string?)p?["text"]))
    : (string?)content ?? "";

static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

// The JSON object in a prompt that starts at its first "{\"tables\"" (the assistant's schema is camel-cased too).
static JsonArray Tables(string prompt)
{
    var start = prompt.IndexOf("{\"tables\"", StringComparison.Ordinal);
    return start < 0 ? [] : (JsonNode.Parse(prompt[start..])?["tables"] as JsonArray ?? []);
}

// The DAX assistant: the table the question names, else the schema's first table.
static string Query(string system, string user)
{
    var tables = Tables(system).Select(t => (string)t!["name"]!).ToList();
    if (tables.Count == 0) return "The model in this request has no tables to query.";
    var question = user[Math.Max(0, user.LastIndexOf("[Question]", StringComparison.Ordinal))..];
    var table = tables.FirstOrDefault(t => question.Contains(t, StringComparison.OrdinalIgnoreCase)) ?? tables[0];
    return $"""
        This returns the first 10 rows of '{table}', one of the model's {tables.Count} table(s).

        ```dax
        EVALUATE TOPN(10, '{table.Replace("'", "''")}')
        ```
        """;
}

// The documentation generator: one description for each table, column and measure of the schema it sends.
static string Descriptions(string user)
{
    var items = new JsonArray();
    foreach (var table in Tables(user))
    {
        var name = (string)table!["name"]!;
        var (columns, measures) = (table["columns"]!.AsArray(), table["measures"]!.AsArray());
        items.Add(Item("Table", name, name, $"The {name} table, with {columns.Count} column(s) and {measures.Count} measure(s)."));
        foreach (var column in columns)
            items.Add(Item("Column", name, (string)column!["name"]!, $"The {column["name"]} of each {name} row ({column["dataType"]})."));
        foreach (var measure in measures)
            items.Add(Item("Measure", name, (string)measure!["name"]!, $"{measure["name"]}, computed as {measure["expression"]}."));
    }
    return new JsonObject { ["descriptions"] = items }.ToJsonString();

    static JsonObject Item(string kind, string table, string name, string description) =>
        new() { ["kind"] = kind, ["table"] = table, ["name"] = name, ["description"] = description };
}

// The model review: its compact schema has "table <name>" lines with "  col <name> : <type>" lines under them,
// and " — <description>" after described objects. Undescribed columns whose names have no capital letter or have
// an underscore (source-system names) are reported.
static string Findings(string user)
{
    var findings = new JsonArray();
    var table = "";
    foreach (var line in user.Split('\n').Select(l => l.TrimEnd('\r')))
    {
        if (line.StartsWith("table", StringComparison.Ordinal))
            table = line[(line.IndexOf(' ') + 1)..].Split(" — ")[0];
        else if (line.StartsWith("  col ", StringComparison.Ordinal) && !line.Contains(" — ") && findings.Count < 20)
        {
            var column = line[6..line.LastIndexOf(" : ", StringComparison.Ordinal)];
            if (column.Contains('_') || !column.Any(char.IsUpper))
                findings.Add(new JsonObject
                {
                    ["name"] = "Unclear column name", ["detail"] = $"'{column}' in '{table}' reads like a source-system name.",
                    ["severity"] = "Suggestion", ["objectType"] = "Column", ["objectPath"] = $"Tables/{table}/Columns/{column}",
                    ["recommendation"] = "Rename it in business terms or describe it.",
                });
        }
    }
    return new JsonObject { ["findings"] = findings }.ToJsonString();
}
