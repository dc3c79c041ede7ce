/*
 * Builds an in-process test server that wires the I18n tools to a scripted AI client and keeps
 * every file it writes under a fresh temporary folder. StartAsync takes the base settings, lets a
 * test change them, registers the tools, and then registers the scripted client last. It starts
 * the app so that tests can call its endpoints through an in-memory HttpClient. EnumAssemblyName
 * is set to this test assembly's file name, where the two tagged enums below live. The reader
 * helpers parse the JSON and ResX output, and DisposeAsync stops the app before it deletes the
 * folder.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RALVAVEX.AI.Interfaces;
using RALVAVEX.AI.Models;
using RALVAVEX.I18n.Extensions;
using RALVAVEX.Utility;

namespace RALVAVEX.I18n.Tests;

/// <summary>
/// This enum has an explicit code and TestPayType has none, so tests cover both forms; they expect
/// keys Enum_TestOrderStatus_* and Enum_TestPayType_*.
/// </summary>
[EnumLanguage("TestOrderStatus")]
public enum TestOrderStatus
{
    /// <summary>
    /// The Description text is the Chinese source: the enum tests expect it as the comment of each
    /// entry and as the text sent for translation, as in EN:已发货.
    /// </summary>
    [Description("待支付")] Pending,
    [Description("已发货")] Shipped
}

[EnumLanguage]
public enum TestPayType
{
    [Description("现金")] Cash
}

/// <summary>
/// 按脚本回复的 IAIClient：默认把 ``` 中的原文译为 "EN:原文"，校对给 95 分
/// </summary>
public sealed class ScriptedAIClient : IAIClient
{
    /// <summary>
    /// By default, a system prompt with a "- 翻译结果：" line is proofreading and gets a score of 95.
    /// Anything else is a translation whose value is EN: plus the text between the first and last
    /// ``` of the user message: ```订单``` gives EN:订单, and no fences give just EN:.
    /// </summary>
    public Func<string, string, string> Reply { get; set; } = (system, user) =>
        system.Contains("- 翻译结果：")
            ? """{"qualityScore": 95, "needsImprovement": false, "feedback": "好"}"""
            : JsonSerializer.Serialize(new { value = "EN:" + Regex.Match(user, "```(.*)```", RegexOptions.Singleline).Groups[1].Value });

    /// <summary>
    /// Holds each requested model in call order. Tests compare its count to show that a rerun made
    /// no AI calls.
    /// </summary>
    public List<string> Models { get; } = new();

    public Task<AIResult<string>> ChatAsync(List<ChatMessage> messages, AIOptions options)
    {
        // Recorded before Reply runs, so a Reply that reads Models.Last() sees the model of the
        // current call.
        Models.Add(options.Model);
        // Single throws unless exactly one system and one user message are sent, so a different
        // prompt shape fails the test.
        var system = messages.Single(m => m.Role == "system").Content;
        var user = messages.Single(m => m.Role == "user").Content;
        return Task.FromResult(new AIResult<string> { Success = true, Data = Reply(system, user) });
    }

    /// <summary>
    /// Unlike OpenAIChatClient, a reply that is not valid JSON throws here instead of giving an
    /// unsuccessful result.
    /// </summary>
    public async Task<AIResult<T>> ChatAsync<T>(List<ChatMessage> messages, AIOptions options)
    {
        var reply = await ChatAsync(messages, options);
        return new AIResult<T> { Success = true, Data = JsonSerializer.Deserialize<T>(reply.Data!, JsonSerializerOptions.Web) };
    }
}

/// <summary>
/// 以 AddOHLI18nTools + UseOHLI18nTools 组装的测试宿主，所有文件写入临时目录
/// </summary>
public sealed class I18nTestHost : IAsyncDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps the files of each host apart.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ralvavex-i18n-" + Guid.NewGuid().ToString("N"));
    public string CodeDirectory => Path.Combine(Root, "code");
    public string ResourceDirectory => Path.Combine(Root, "resources");
    /// <summary>
    /// The per-language JSON files land under the UtilityProjectName folder set in Settings.
    /// </summary>
    public string JsonDirectory => Path.Combine(Root, "utility", "Resources", "RALVAVEXLocalization");
    public ScriptedAIClient AI { get; } = new();
    public WebApplication App { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    /// <summary>
    /// Each call returns a new dictionary, so a test can add or remove keys without affecting other
    /// hosts. The indexed keys such as SupportedLanguages:0 are how configuration expresses a list.
    /// </summary>
    public Dictionary<string, string?> Settings() => new()
    {
        ["EnableAiTranslation"] = "true",
        ["ScanDirectories:0"] = CodeDirectory,
        ["EnumAssemblyName"] = Path.GetFileName(typeof(I18nTestHost).Assembly.Location),
        ["ResourceDirectory"] = ResourceDirectory,
        ["UtilityProjectName"] = Path.Combine(Root, "utility"),
        ["SupportedLanguages:0"] = "zh-CN",
        ["SupportedLanguages:1"] = "en-US",
        ["AiConfig:Provider"] = "Local",
        ["AiConfig:LocalEndpoint"] = "http://127.0.0.1:9/v1"
    };

    /// <summary>
    /// configure runs after the defaults are built, so it can override a key or add one such as
    /// SupportedLanguages:2. When registerTools is false, the services are left out, but
    /// UseOHLI18nTools and /hello are still mapped.
    /// </summary>
    public static async Task<I18nTestHost> StartAsync(Action<Dictionary<string, string?>>? configure = null, bool registerTools = true)
    {
        var host = new I18nTestHost();
        Directory.CreateDirectory(host.CodeDirectory);
        var settings = host.Settings();
        configure?.Invoke(settings);

        var builder = WebApplication.CreateBuilder();
        // TestServer replaces Kestrel, so requests stay in memory and no port is opened.
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(settings);
        if (registerTools)
        {
            builder.Services.AddOHLI18nTools(builder.Configuration);
            builder.Services.AddOHLI18nMiddleware();
            // Added after AddOHLI18nTools, so resolving a single IAIClient returns this scripted
            // instance.
            builder.Services.AddSingleton<IAIClient>(host.AI);
        }

        host.App = builder.Build();
        host.App.UseOHLI18nTools();
        host.App.MapGet("/hello", () => "应用自身的管道");
        await host.App.StartAsync();
        // Taken after StartAsync, because the test client needs the running server.
        host.Client = host.App.GetTestClient();
        return host;
    }

    public void WriteCode(string fileName, string code) => File.WriteAllText(Path.Combine(CodeDirectory, fileName), code);

    /// <summary>
    /// For en-US, this reads CustomStringLocalizer.en-US.json.
    /// </summary>
    public Dictionary<string, string> ReadJson(string language) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(JsonDirectory, $"CustomStringLocalizer.{language}.json")))!;

    /// <summary>
    /// Comment is null when a data element has no comment. A missing name attribute or value
    /// element throws.
    /// </summary>
    public Dictionary<string, (string Value, string? Comment)> ReadResx(string fileName) =>
        XDocument.Load(Path.Combine(ResourceDirectory, fileName)).Root!.Elements("data").ToDictionary(
            data => (string)data.Attribute("name")!,
            data => (data.Element("value")!.Value, data.Element("comment")?.Value));

    /// <summary>
    /// Each call opens a new scope, so scoped services are not shared between calls.
    /// </summary>
    public T Resolve<T>() where T : notnull => App.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        // Runs after the app is disposed, and the recursive delete removes the code, resource and
        // utility output together.
        Directory.Delete(Root, true);
    }
}
