/*
 * Tests each I18n feature through the assembled test host: the extract, enum, enum-by-codes and
 * all endpoints, the saved full report, the language list, configuration validation, and the
 * translator's improvement and fallback rounds. Each test starts its own host, so files and
 * recorded AI calls never carry over. Two tests replace the scripted reply to steer the
 * proofreading scores. Assertions pin the exact response texts, the resource keys, values and
 * comments written, and the number of AI calls.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RALVAVEX.I18n.Extensions;
using RALVAVEX.I18n.Interfaces;
using RALVAVEX.I18n.Models;
using Xunit;

namespace RALVAVEX.I18n.Tests;

/// <summary>
/// 每个功能一个测试，经由宿主组装的方式调用
/// </summary>
public class JobTests
{
    [Fact]
    public async Task Extract_WritesOneJsonPerLanguage_AndSecondRunAddsNothing()
    {
        await using var host = await I18nTestHost.StartAsync();
        // There are three calls but only two distinct texts: 订单不存在 appears once in an exception
        // constructor and once in L(), and it is expected as a single key.
        host.WriteCode("OrderService.cs", """
            public class OrderService
            {
                public object Get(int id) => throw new BusinessException("订单不存在");
                public string Title => L("订单列表");
                public string Other => L("订单不存在");
            }
            """);

        Assert.Equal("总共更新2个资源文件", await host.Client.GetStringAsync("/api/i18n/extract"));

        // The zh-CN file keeps each key as its value, while en-US gets the scripted EN:
        // translation.
        var expectedChinese = new Dictionary<string, string> { ["订单不存在"] = "订单不存在", ["订单列表"] = "订单列表" };
        Assert.Equal(expectedChinese, host.ReadJson("zh-CN"));
        var expectedEnglish = new Dictionary<string, string> { ["订单不存在"] = "EN:订单不存在", ["订单列表"] = "EN:订单列表" };
        Assert.Equal(expectedEnglish, host.ReadJson("en-US"));

        // An unchanged call count after the rerun shows that keys already present are not
        // translated again. The English file also stays the same.
        var calls = host.AI.Models.Count;
        await host.Client.GetStringAsync("/api/i18n/extract");
        Assert.Equal(calls, host.AI.Models.Count);
        Assert.Equal(expectedEnglish, host.ReadJson("en-US"));
    }

    [Fact]
    public async Task Enum_WritesResxPerLanguage_WithCodeKeysAndDescriptionComments()
    {
        await using var host = await I18nTestHost.StartAsync();

        Assert.Equal("总共更新6个资源文件", await host.Client.GetStringAsync("/api/i18n/enum"));

        // The neutral file keeps the member name as the value and the Description as the comment.
        // The English file holds the translation with the same comment.
        var neutral = host.ReadResx("EnumLanguage.resx");
        Assert.Equal(("Pending", "待支付"), neutral["Enum_TestOrderStatus_Pending"]);
        var english = host.ReadResx("EnumLanguage.en.resx");
        // Keys are Enum_, then the enum code, then the member name. TestPayType, tagged without a
        // code, appears under its type name. The keys are sorted ordinally so that file order does
        // not matter.
        Assert.Equal(
            new[] { "Enum_TestOrderStatus_Pending", "Enum_TestOrderStatus_Shipped", "Enum_TestPayType_Cash" },
            english.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(("EN:已发货", "已发货"), english["Enum_TestOrderStatus_Shipped"]);
        Assert.Equal(("EN:现金", "现金"), english["Enum_TestPayType_Cash"]);
    }

    [Fact]
    public async Task EnumByCodes_WritesOnlyNamedEnums_AndUnknownCodeWritesNothing()
    {
        await using var host = await I18nTestHost.StartAsync();

        // An unknown code selects no enum, so the resource folder must be absent or empty.
        Assert.Equal("总共更新0个资源文件", await host.Client.GetStringAsync("/api/i18n/enum?codes=Unknown"));
        Assert.False(Directory.Exists(host.ResourceDirectory) && Directory.EnumerateFiles(host.ResourceDirectory).Any());

        // The test expects blank items and surrounding spaces to be dropped and case to be
        // ignored, so ", testpaytype ," selects only TestPayType.
        Assert.Equal("总共更新2个资源文件", await host.Client.GetStringAsync("/api/i18n/enum?codes=, testpaytype ,"));
        Assert.Equal(new[] { "Enum_TestPayType_Cash" }, host.ReadResx("EnumLanguage.en.resx").Keys);
    }

    [Fact]
    public async Task All_RunsExtractionAndEnums_AndAnswersWithSummary()
    {
        await using var host = await I18nTestHost.StartAsync();
        host.WriteCode("A.cs", """var r = new Result { Msg = "保存成功" };""");

        // The summary lines are joined with \n, and the total is the sum 1 + 6 = 7.
        Assert.Equal("代码字符串提取: 1个文件\n枚举处理: 6个文件\n总共更新: 7个资源文件",
            await host.Client.GetStringAsync("/api/i18n/all"));
        Assert.Equal("EN:保存成功", host.ReadJson("en-US")["保存成功"]);
        Assert.True(File.Exists(Path.Combine(host.ResourceDirectory, "EnumLanguage.en.resx")));
    }

    [Fact]
    public async Task FullReport_IsSavedWithSummaryFigures()
    {
        await using var host = await I18nTestHost.StartAsync();
        // The two strings come from an exception constructor and a .Message assignment that ends
        // in a semicolon.
        host.WriteCode("A.cs", """throw new Exception("库存不足"); x.Message = "已取消";""");

        // This goes to the service directly, not through HTTP, and it also saves
        // LocalizationReport.txt in the resource directory.
        var report = await host.Resolve<ILocalizationService>().GenerateFullReportAsync();

        Assert.Equal(2, report.Summary["提取字符串数量"]);
        Assert.Equal(2, report.Summary["翻译字符串数量"]);
        var text = File.ReadAllText(Path.Combine(host.ResourceDirectory, "LocalizationReport.txt"));
        Assert.Contains("提取字符串数量: 2", text);
        Assert.Contains("更新文件数量: 2", text);
        Assert.Contains("处理状态: 成功", text);
    }

    [Fact]
    public async Task SupportedLanguages_HaveNames_AndOnlyChineseUsesKeyAsValue()
    {
        // xx-YY is added as a third language to check the fallback name.
        await using var host = await I18nTestHost.StartAsync(s => s["SupportedLanguages:2"] = "xx-YY");

        var languages = host.Resolve<ILocalizationService>().GetSupportedLanguages()
            .Select(l => (l.Code, l.Name, l.UseKeyAsValue));

        // Only zh-CN uses keys as values, and the unknown code is named after itself.
        Assert.Equal(new[] { ("zh-CN", "简体中文", true), ("en-US", "英语", false), ("xx-YY", "xx-YY", false) }, languages);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("ResourceDirectory", false)]
    [InlineData("SupportedLanguages", false)]
    [InlineData("AiConfig:LocalEndpoint", false)]
    public void ValidateConfiguration_FailsWhenACheckedKeyIsMissing(string? missingKey, bool expected)
    {
        // The host is used only for its Settings. It is never started, so there is no app or
        // folder to dispose.
        var settings = new I18nTestHost().Settings();
        // Removes every key that starts with the given name, so SupportedLanguages drops both
        // indexed entries. null removes nothing, and the full settings must pass.
        foreach (var key in settings.Keys.Where(k => missingKey != null && k.StartsWith(missingKey)).ToList())
        {
            settings.Remove(key);
        }
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();

        Assert.Equal(expected, new ServiceCollection().ValidateI18nConfiguration(configuration));
    }

    [Fact]
    public async Task Translate_TakesTheImprovementRound_WhenProofreadScoresUnderMinimum()
    {
        await using var host = await I18nTestHost.StartAsync();
        // Scripted trace: the draft 草稿 scores 60 and needs improvement. The improvement prompt
        // that carries the feedback 太生硬 returns 改进版. Proofreading of 改进版 matches the second branch
        // and scores 92, so the result is one improvement round.
        host.AI.Reply = (system, user) =>
            system.Contains("- 翻译结果：草稿") ? """{"qualityScore": 60, "needsImprovement": true, "feedback": "太生硬"}"""
            : system.Contains("- 翻译结果：") ? """{"qualityScore": 92, "needsImprovement": false, "feedback": "好"}"""
            : system.Contains("- 改进建议：太生硬") ? """{"value": "改进版"}"""
            : """{"value": "草稿"}""";

        var response = await host.Resolve<ITranslator>().TranslateAsync(
            new TranslationRequest { SourceText = "订单", TargetLanguage = "en-US", Type = TranslationType.UIText });

        Assert.True(response.Success);
        Assert.Equal("改进版", response.TranslatedText);
        Assert.Equal(92, response.QualityScore);
        Assert.True(response.IsImproved);
        Assert.Equal(1, response.ImprovementRounds);
    }

    [Fact]
    public async Task Translate_TakesTheFallbackModel_WhenItScoresHigher()
    {
        await using var host = await I18nTestHost.StartAsync(s =>
        {
            s["AiConfig:Model"] = "primary";
            s["AiConfig:OpenAiModel"] = "backup";
            // Two improvement rounds are allowed. Any proofread text other than backup still
            // scores 50.
            s["QualityConfig:MaxImprovementRounds"] = "2";
        });
        // Reply runs after the model is recorded, so each translation echoes the model that asked
        // for it. The primary text scores 50 and backup scores 90, and the higher-scoring backup
        // text with [备用模型] feedback is expected.
        host.AI.Reply = (system, user) =>
            system.Contains("- 翻译结果：backup") ? """{"qualityScore": 90, "needsImprovement": false, "feedback": "好"}"""
            : system.Contains("- 翻译结果：") ? """{"qualityScore": 50, "needsImprovement": true, "feedback": "差"}"""
            : $$"""{"value": "{{host.AI.Models.Last()}}"}""";

        var response = await host.Resolve<ITranslator>().TranslateAsync(
            new TranslationRequest { SourceText = "订单", TargetLanguage = "en-US", Type = TranslationType.Enum });

        Assert.Equal("backup", response.TranslatedText);
        Assert.Equal(90, response.QualityScore);
        Assert.StartsWith("[备用模型]", response.Feedback);
        // The first call goes to the primary model, so the backup model was only a second attempt.
        Assert.Equal("primary", host.AI.Models.First());
    }
}
