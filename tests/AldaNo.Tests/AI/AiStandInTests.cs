/*
 * Runs the entry point of the AldaNo.AiStandIn assembly on a loopback port, points the saved AI
 * settings at it as an OpenAI-style endpoint, and then runs the DAX assistant and the
 * documentation generator over a copy of the sample model. The port comes from binding a listener
 * to port 0 and releasing it at once, so the server started next can take it. Model discovery is
 * retried until the server answers, and the first model it offers is saved as the chosen one. The
 * test then expects the assistant's DAX to begin with a TOPN over one of the model's tables, and
 * every table, column and measure to have a description once the suggestions are applied.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Ai;
using AldaNo.Core.Services.Interfaces;
using AldaNo.Tests.Core;
using AldaNo.Tests.Start;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace AldaNo.Tests.AI;

/// <summary>
/// The AI jobs on the program's composition against the AI provider stand-in (stubs/AldaNo.AiStandIn), started here
/// on a free loopback port and chosen as Settings → AI chooses it: "OpenAI / Local", its base URL, Refresh, a model.
/// </summary>
public sealed class AiStandInTests : BunitContext
{
    public AiStandInTests() => StartTests.Compose(this);

    [Fact]
    public async Task AssistantQueriesAndDescriptionsComeFromTheStandIn()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The entry point runs on a pool thread and is never awaited, so the server keeps serving
        // for the rest of the test. Its one argument is the string array a Main method takes, here
        // "--port" and the chosen number.
        _ = Task.Run(() => Assembly.Load("AldaNo.AiStandIn").EntryPoint!.Invoke(null, [new[] { "--port", $"{port}" }]));

        var settings = Services.GetRequiredService<ISettingsService>();
        settings.Settings.AiProvider = AiProvider.OpenAI;
        settings.Settings.AiOpenAiBaseUrl = $"http://127.0.0.1:{port}/v1";
        IReadOnlyList<string> offered = [];
        // There are up to 150 attempts, 200 ms apart, so about 30 seconds while the server starts.
        // A refused connection shows up as HttpRequestException. If no attempt returns a model,
        // offered stays empty and indexing it on the next line throws.
        for (var i = 0; offered.Count == 0 && i < 150; i++)
            try { offered = await Services.GetRequiredService<OpenAiModelDiscoveryService>().ListModelsAsync(settings.Settings.AiOpenAiBaseUrl, null); }
            catch (HttpRequestException) { await Task.Delay(200); }
        settings.Settings.AiOpenAiModel = offered[0];
        await settings.SaveAsync();

        using var files = new CoreHost();
        var model = (await Services.GetRequiredService<IModelService>().OpenTmdlFolderAsync(files.CopySample().Tmdl)).TomModel!.Model;
        var turn = DaxAssistantContextBuilder.BuildTurn(new DaxAssistantContext("Sample", "", "", ""), "Top 10 products");
        var reply = await Services.GetRequiredService<DaxAssistantService>().AskAsync(model, [new AiChatMessage(AiChatRole.User, turn)]);
        var docs = await Services.GetRequiredService<IAiDocumentationService>().GenerateAsync(model, "A small shop's sales");
        AiDocumentationApplier.Apply(model, docs.Suggestions);

        Assert.Contains(model.Tables, t => DaxAssistantService.ExtractDax(reply.Text)!.StartsWith($"EVALUATE TOPN(10, '{t.Name}')"));
        Assert.All(model.Tables.SelectMany(t => t.Columns.Select(c => c.Description).Concat(t.Measures.Select(m => m.Description)).Append(t.Description)),
            description => Assert.False(string.IsNullOrEmpty(description)));
    }
}
