/*
 * Exposes the localization service's extraction and enum processing as plain-text HTTP endpoints
 * inside the request pipeline. UseOHLI18nTools adds I18nToolsMiddleware. InvokeAsync passes
 * requests outside /api/i18n/ to the next component and hands the rest to HandleI18nRequestAsync.
 * That method resolves ILocalizationService from the request's scoped services and routes to
 * HandleScanRequestAsync, which picks extract, enum or all by path prefix and writes a count
 * summary. Errors are caught at two levels: the inner handler answers 200 with the error text, and
 * the outer one answers 500.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RALVAVEX.I18n.Interfaces;
using RALVAVEX.I18n.Models;
using Microsoft.Extensions.Logging;

namespace RALVAVEX.I18n.Extensions
{
    /// <summary>
    /// IApplicationBuilder 扩展方法
    /// </summary>
    public static class ApplicationBuilderExtensions
    {
        /// <summary>
        /// 使用 RALVAVEX I18n 工具中间件
        /// </summary>
        /// <param name="app">应用构建器</param>
        /// <returns>应用构建器</returns>
        public static IApplicationBuilder UseOHLI18nTools(this IApplicationBuilder app)
        {
            return app.UseMiddleware<I18nToolsMiddleware>();
        }
    }

    /// <summary>
    /// I18n 工具中间件
    /// </summary>
    public class I18nToolsMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<I18nToolsMiddleware> _logger;

        public I18nToolsMiddleware(RequestDelegate next, ILogger<I18nToolsMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        /// <summary>
        /// Only a path value beginning with the case-sensitive prefix /api/i18n/ is diverted. A
        /// null path value makes the comparison null == false, which is false, so that request also
        /// reaches the handler and ends there as a 404.
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            // 检查是否是 I18n 相关的请求
            if (context.Request.Path.Value?.StartsWith("/api/i18n/") == false)
            {
                await _next(context);
                return;
            }

            try
            {
                await HandleI18nRequestAsync(context);
            }
            catch (Exception ex)
            {
                // Catches what the handler lets through, such as failures while resolving the
                // service, and returns the exception message with status 500.
                _logger.LogError(ex, "处理 I18n 请求时发生错误");
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync($"错误: {ex.Message}");
            }
        }

        private async Task HandleI18nRequestAsync(HttpContext context)
        {
            var path = context.Request.Path.Value;
            // GetService returns null when no ILocalizationService is registered, and that case is
            // reported as 503 instead of throwing.
            var localizationService = context.RequestServices.GetService<ILocalizationService>();

            if (localizationService == null)
            {
                context.Response.StatusCode = 503;
                await context.Response.WriteAsync("I18n 工具服务未启用");
                return;
            }

            // 处理扫描请求
            if (path?.StartsWith("/api/i18n/") == true)
            {
                // Every non-null path that got past InvokeAsync carries this prefix, so this
                // branch is taken for all of them. The 404 below is reached only when the path
                // value is null.
                await HandleScanRequestAsync(context, localizationService);
                return;
            }

            context.Response.StatusCode = 404;
            await context.Response.WriteAsync("未找到指定的端点");
        }

        private async Task HandleScanRequestAsync(HttpContext context, ILocalizationService localizationService)
        {
            var path = context.Request.Path.Value;
            // Set before any branch so the summaries, the 404 text and the error dump all go out
            // as UTF-8 plain text.
            context.Response.ContentType = "text/plain; charset=utf-8";

            try
            {
                // GET /api/i18n/extract
                if (path?.StartsWith("/api/i18n/extract") == true)
                {
                    // Matching is by prefix with no HTTP method check, so any verb and a path such
                    // as /api/i18n/extractAll land here. Extract is tested before enum and all.
                    var result = await localizationService.ExtractAndTranslateCodeStringsAsync();

                    context.Response.StatusCode = 200;
                    await context.Response.WriteAsync($"总共更新{result.ExtractedCount}个资源文件");
                    return;
                }

                // GET /api/i18n/enum
                if (path?.StartsWith("/api/i18n/enum") == true)
                {
                    // Only the first value of the codes query parameter is used. A missing, empty
                    // or whitespace-only value switches to the enum codes from configuration.
                    var codesParam = context.Request.Query["codes"].FirstOrDefault();
                    ScanResult enumResult;

                    if (!string.IsNullOrWhiteSpace(codesParam))
                    {
                        // 使用指定的枚举代码
                        enumResult = await localizationService.ProcessEnumLanguagesByCodesAsync(codesParam);
                    }
                    else
                    {
                        // 使用配置中的枚举代码
                        enumResult = await localizationService.ProcessEnumLanguagesAsync();
                    }

                    context.Response.StatusCode = 200;
                    await context.Response.WriteAsync($"总共更新{enumResult.ExtractedCount}个资源文件");
                    return;
                }

                // GET /api/i18n/all
                if (path?.StartsWith("/api/i18n/all") == true)
                {
                    // 先执行代码提取
                    var extractResult = await localizationService.ExtractAndTranslateCodeStringsAsync();
                    
                    // 然后执行枚举处理
                    var codesParam = context.Request.Query["codes"].FirstOrDefault();
                    ScanResult enumResult;

                    if (!string.IsNullOrWhiteSpace(codesParam))
                    {
                        // 使用指定的枚举代码
                        enumResult = await localizationService.ProcessEnumLanguagesByCodesAsync(codesParam);
                    }
                    else
                    {
                        // 使用配置中的枚举代码
                        enumResult = await localizationService.ProcessEnumLanguagesAsync();
                    }

                    // Example: 3 files from extraction and 2 from enums give a total of 5. The two
                    // steps run in sequence, so an exception in the enum step replaces this
                    // summary with the error text.
                    var totalCount = extractResult.ExtractedCount + enumResult.ExtractedCount;
                    context.Response.StatusCode = 200;
                    await context.Response.WriteAsync(
                        $"代码字符串提取: {extractResult.ExtractedCount}个文件\n" +
                        $"枚举处理: {enumResult.ExtractedCount}个文件\n" +
                        $"总共更新: {totalCount}个资源文件");
                    return;
                }

                context.Response.StatusCode = 404;
                await context.Response.WriteAsync("未找到指定的扫描端点");
            }
            catch (Exception ex)
            {
                // Service errors end here rather than in InvokeAsync. They are logged through the
                // static Serilog logger and returned with status 200, together with the message
                // and stack trace.
                Serilog.Log.Error(ex, "扫描请求处理时发生错误");
                context.Response.StatusCode = 200; // 保持200以确保错误信息能被看到
                await context.Response.WriteAsync(ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
