/*
 * Exercises the extraction patterns and the i18n middleware's branches and error paths. The
 * pattern tests write one snippet to a temporary directory and run a CodeStringExtractor over it
 * through ExtractAsync. The other tests start an I18nTestHost, seed its code or resource
 * directories, and drive it through /api/i18n routes or resolved services. They then check the
 * HTTP responses and read back the JSON and resx files. Each host is disposed through await using
 * when its test ends.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using RALVAVEX.I18n.Extractors;
using RALVAVEX.I18n.Interfaces;
using RALVAVEX.I18n.Models;
using Xunit;

namespace RALVAVEX.I18n.Tests;

/// <summary>
/// 功能所依赖的规则、分支与错误路径
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Each row pairs a snippet with the one pattern and key it should yield. Interpolated forms
    /// keep their placeholder braces as literal text, so $"订单{id}不存在" gives the key 订单{id}不存在.
    /// </summary>
    [Theory]
    [InlineData("""return ToFailResult("用户不存在");""", ExtractionPattern.ToFailResultBasic, "用户不存在")]
    [InlineData("""return "用户不存在".ToFailResult();""", ExtractionPattern.ToFailResultBasic, "用户不存在")]
    [InlineData("""return ToFailResult($"订单{id}不存在");""", ExtractionPattern.ToFailResultFormatted, "订单{id}不存在")]
    [InlineData("""return $"订单{id}不存在".ToFailResult();""", ExtractionPattern.ToFailResultFormatted, "订单{id}不存在")]
    [InlineData("""var t = L("保存成功");""", ExtractionPattern.Localizer, "保存成功")]
    [InlineData("""var t = _localizer["删除成功"];""", ExtractionPattern.OtherLocalizer, "删除成功")]
    [InlineData("""var r = new Result { Code = 1, Msg = "参数错误" };""", ExtractionPattern.MsgPropertyInit, "参数错误")]
    [InlineData("""result.Message = "操作失败";""", ExtractionPattern.MsgPropertyAssignment, "操作失败")]
    [InlineData("""var r = new Output { ErrorMessage = "网络异常" };""", ExtractionPattern.OtherMessageProperty, "网络异常")]
    [InlineData("""throw new BusinessException("余额不足");""", ExtractionPattern.ExceptionConstructor, "余额不足")]
    public async Task DefaultPatterns_CatchTheirOwnForm(string code, ExtractionPattern pattern, string text)
    {
        var items = await ExtractAsync(code);

        // Contains proves the expected pattern matched. The All check then requires every
        // extracted item, including a match by any other pattern, to carry the same key, so no
        // stray text slips out.
        Assert.Contains(items, item => item.Pattern == pattern && item.Key == text);
        Assert.All(items, item => Assert.Equal(text, item.Key));
    }

    [Fact]
    public async Task DefaultPatterns_IgnoreTextWithoutChinese_AndFormsOutsideThePatterns()
    {
        // English-only text is skipped even inside a matched form. Console.WriteLine fits no
        // pattern, so its Chinese text must also produce nothing.
        var items = await ExtractAsync("""
            return ToFailResult("user not found");
            throw new Exception("balance too low");
            Console.WriteLine("普通输出");
            """);

        Assert.Empty(items);
    }

    [Fact]
    public async Task Middleware_PassesOtherPaths_AndAnswers404ForUnknownI18nPath()
    {
        await using var host = await I18nTestHost.StartAsync();

        // Paths outside /api/i18n fall through to the app's own handler. An unknown route under
        // the prefix gets a 404 with a fixed message.
        Assert.Equal("应用自身的管道", await host.Client.GetStringAsync("/hello"));
        var unknown = await host.Client.GetAsync("/api/i18n/unknown");
        Assert.Equal(404, (int)unknown.StatusCode);
        Assert.Equal("未找到指定的扫描端点", await unknown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Middleware_Answers503_WhenToolsAreNotRegistered()
    {
        // Without tool registration the i18n route answers 503, while /hello still works because
        // only the prefix is short-circuited.
        await using var host = await I18nTestHost.StartAsync(registerTools: false);

        var response = await host.Client.GetAsync("/api/i18n/extract");

        Assert.Equal(503, (int)response.StatusCode);
        Assert.Equal("I18n 工具服务未启用", await response.Content.ReadAsStringAsync());
        Assert.Equal("应用自身的管道", await host.Client.GetStringAsync("/hello"));
    }

    [Fact]
    public async Task DisabledTools_LeaveExtractionAndEnumsUnregistered()
    {
        // With EnableI18nTools set to false, the localization service still resolves but reports
        // exactly one error per call because the extractor and enum processor are missing. The all
        // endpoint then reports zero files, no JSON directory appears, and host.AI records no
        // model.
        await using var host = await I18nTestHost.StartAsync(s => s["EnableI18nTools"] = "false");
        host.WriteCode("A.cs", """L("保存成功");""");
        var service = host.Resolve<ILocalizationService>();

        Assert.Contains("提取器服务未注册", Assert.Single((await service.ExtractAndTranslateCodeStringsAsync()).Errors));
        Assert.Contains("枚举处理器服务未注册", Assert.Single((await service.ProcessEnumLanguagesAsync()).Errors));
        Assert.Contains("枚举处理器服务未注册", Assert.Single((await service.ProcessEnumLanguagesByCodesAsync("TestPayType")).Errors));
        Assert.EndsWith("总共更新: 0个资源文件", await host.Client.GetStringAsync("/api/i18n/all"));
        Assert.False(Directory.Exists(host.JsonDirectory));
        Assert.Empty(host.AI.Models);
    }

    [Fact]
    public async Task JsonUpdate_KeepsExistingValues_AndAddsOnlyNewKeys()
    {
        await using var host = await I18nTestHost.StartAsync();
        Directory.CreateDirectory(host.JsonDirectory);
        // The seeded en-US file holds one key that also appears in code and one manual key that
        // does not. After extraction both keep their values, and only 删除成功 is added, with the
        // value EN: plus the key.
        File.WriteAllText(Path.Combine(host.JsonDirectory, "CustomStringLocalizer.en-US.json"),
            """{ "保存成功": "Saved", "手工条目": "Manual" }""");
        host.WriteCode("A.cs", """L("保存成功"); L("删除成功");""");

        await host.Client.GetStringAsync("/api/i18n/extract");

        Assert.Equal(new Dictionary<string, string> { ["保存成功"] = "Saved", ["手工条目"] = "Manual", ["删除成功"] = "EN:删除成功" },
            host.ReadJson("en-US"));
        // The zh-CN file holds only the two keys from code. They are sorted ordinally so the
        // comparison does not depend on file order.
        Assert.Equal(new[] { "保存成功", "删除成功" }, host.ReadJson("zh-CN").Keys.Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task ResxUpdate_KeepsExistingEntriesAndComments_AndAddsOnlyNewKeys()
    {
        await using var host = await I18nTestHost.StartAsync();
        Directory.CreateDirectory(host.ResourceDirectory);
        // The seeded resx has a manual key and an enum entry whose comment was edited by hand.
        // Both must survive the update unchanged.
        File.WriteAllText(Path.Combine(host.ResourceDirectory, "EnumLanguage.en.resx"), """
            <?xml version="1.0" encoding="utf-8"?>
            <root>
              <resheader name="resmimetype"><value>text/microsoft-resx</value></resheader>
              <data name="Manual_Key" xml:space="preserve"><value>Manual</value><comment>手工注释</comment></data>
              <data name="Enum_TestPayType_Cash" xml:space="preserve"><value>Cash</value><comment>人工校对</comment></data>
            </root>
            """, Encoding.UTF8);

        // The response reports five updated files for the two enum codes. The English file ends
        // with four entries, two seeded and two added, and a new entry uses the Chinese text as
        // its comment.
        Assert.Equal("总共更新5个资源文件", await host.Client.GetStringAsync("/api/i18n/enum?codes=TestPayType,TestOrderStatus"));

        var english = host.ReadResx("EnumLanguage.en.resx");
        Assert.Equal(("Manual", "手工注释"), english["Manual_Key"]);
        Assert.Equal(("Cash", "人工校对"), english["Enum_TestPayType_Cash"]);
        Assert.Equal(("EN:待支付", "待支付"), english["Enum_TestOrderStatus_Pending"]);
        Assert.Equal(4, english.Count);
    }

    [Fact]
    public async Task Extraction_ScansANestedScanDirectoryOnce()
    {
        // The second scan root sits inside the first, so Sub/A.cs is reachable twice. It must
        // still yield a single item.
        await using var host = await I18nTestHost.StartAsync(s => s["ScanDirectories:1"] = Path.Combine(s["ScanDirectories:0"]!, "Sub"));
        Directory.CreateDirectory(Path.Combine(host.CodeDirectory, "Sub"));
        host.WriteCode(Path.Combine("Sub", "A.cs"), """L("保存成功");""");

        var items = await host.Resolve<ILocalizationExtractor>().ExtractAsync();

        Assert.Equal("保存成功", Assert.Single(items).Key);
    }

    [Fact]
    public async Task MalformedResourceFiles_AreLeftUntouched()
    {
        await using var host = await I18nTestHost.StartAsync();
        Directory.CreateDirectory(host.JsonDirectory);
        Directory.CreateDirectory(host.ResourceDirectory);
        var json = Path.Combine(host.JsonDirectory, "CustomStringLocalizer.en-US.json");
        var resx = Path.Combine(host.ResourceDirectory, "EnumLanguage.en.resx");
        // The JSON has a numeric value and the resx lacks its closing root tag. After the all
        // endpoint runs, both files must hold exactly the same text as before.
        File.WriteAllText(json, """{ "保存成功": "Saved", "数量": 1 }""");
        File.WriteAllText(resx, """<root><data name="Enum_TestPayType_Cash"><value>Cash</value></data>""");
        host.WriteCode("A.cs", """L("删除成功");""");

        await host.Client.GetStringAsync("/api/i18n/all");

        Assert.Equal("""{ "保存成功": "Saved", "数量": 1 }""", File.ReadAllText(json));
        Assert.Equal("""<root><data name="Enum_TestPayType_Cash"><value>Cash</value></data>""", File.ReadAllText(resx));
    }

    private static async Task<List<LocalizationItem>> ExtractAsync(string code)
    {
        // A fresh temporary directory is made for each call and deleted recursively in finally,
        // even when extraction throws.
        var directory = Directory.CreateTempSubdirectory("ralvavex-extract-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(directory, "Sample.cs"), code);
            // The configuration is empty, so the extractor runs on I18nConfiguration's defaults,
            // which are the patterns these theories check.
            var configuration = new I18nConfiguration(new ConfigurationBuilder().Build());
            var extractor = new CodeStringExtractor(NullLogger<CodeStringExtractor>.Instance, configuration);
            return (await extractor.ExtractFromDirectoryAsync(directory)).ToList();
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
