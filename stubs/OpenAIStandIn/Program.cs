// 替身：本环境无法访问真实的 chat 模型服务，此程序是一个最小的 OpenAI 风格 chat-completions 服务，
// 仅供 RALVAVEX.AI 客户端在本机联调。回复内容由请求计算得出，并非真实翻译：
// - 翻译请求：{"value": "[语言] 原文", "description": "..."}
// - 校对请求：译文非空且不同于原文时 90 分、无需改进，否则 60 分、需要改进
// - 改进请求：{"value": "[目标语言] 原文"}
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/chat/completions", (JsonObject request) =>
{
    var messages = request["messages"]!.AsArray();
    var system = Content(messages, "system");
    var user = Content(messages, "user");
    string content;

    if (system.Contains("- 翻译结果："))
    {
        var original = Line(system, "原文");
        var translation = Line(system, "翻译结果");
        var passed = translation.Length > 0 && translation != original;
        content = JsonSerializer.Serialize(new
        {
            qualityScore = passed ? 90 : 60,
            needsImprovement = !passed,
            feedback = passed ? "译文非空且不同于原文" : "译文为空或与原文相同",
            suggestions = passed ? "" : "请给出目标语言的译文"
        });
    }
    else if (system.Contains("- 当前翻译："))
    {
        content = JsonSerializer.Serialize(new
        {
            value = $"[{Line(system, "目标语言")}] {Line(system, "原文")}",
            description = "按反馈改进"
        });
    }
    else
    {
        var language = Regex.Match(user, "翻译成(.+?)[，:]").Groups[1].Value;
        var text = Regex.Match(user, "```(.*)```", RegexOptions.Singleline).Groups[1].Value;
        content = JsonSerializer.Serialize(new { value = $"[{language}] {text}", description = $"{language} 译文" });
    }

    // Token usage is always reported as zero, and the requested response_format and temperature
    // are ignored, whereas the OpenAI service reports real counts and enforces the requested
    // format.
    return Results.Json(new
    {
        id = $"chatcmpl-{Guid.NewGuid():N}",
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = (string?)request["model"] ?? string.Empty,
        choices = new[]
        {
            new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" }
        },
        usage = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 }
    });
});

app.Run();

static string Content(JsonArray messages, string role) =>
    string.Concat(messages.Where(m => (string?)m!["role"] == role).Select(m => (string?)m!["content"]));

static string Line(string prompt, string label) =>
    Regex.Match(prompt, $@"^\s*- {label}：(.*?)\s*$", RegexOptions.Multiline).Groups[1].Value;
