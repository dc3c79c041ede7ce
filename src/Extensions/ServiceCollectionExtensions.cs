/*
 * Registers the I18n tool services and offers a check of the I18n configuration section.
 * AddOHLI18nTools adds the AI services first. It then adds a singleton II18nConfiguration bound
 * from the given configuration and scoped resource, report and localization services. The
 * extractor, translator and enum processor are added only when EnableI18nTools allows it.
 * ValidateI18nConfiguration builds its own I18nConfiguration and reports problems as false instead
 * of throwing.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RALVAVEX.AI.Extensions;
using RALVAVEX.I18n.Configuration;
using RALVAVEX.I18n.Interfaces;
using RALVAVEX.I18n.Processors;
using RALVAVEX.I18n.Services;
using RALVAVEX.I18n.Translators;
using RALVAVEX.I18n.Extractors;

namespace RALVAVEX.I18n.Extensions
{
    /// <summary>
    /// IServiceCollection 扩展方法
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// 添加 RALVAVEX I18n 工具服务
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <param name="configuration">配置对象</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddOHLI18nTools(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            // 首先注册 RALVAVEX.AI 服务
            services.AddOHLAI(configuration);

            // 注册配置
            services.AddSingleton<II18nConfiguration>(provider =>
                new I18nConfiguration(configuration));

            // 注册资源文件管理和报告服务（无条件注册）
            services.AddScoped<IResourceFileManager, ResourceFileManager>();
            services.AddScoped<IReportGenerator, ReportGenerator>();

            // 注册提取、翻译和枚举处理服务（仅在启用时注册）
            if (configuration.GetValue<bool>("EnableI18nTools", true))
            {
                // EnableI18nTools defaults to true when the key is absent, so these three are
                // registered unless the key is explicitly false. ILocalizationService below is
                // registered either way.
                services.AddScoped<ILocalizationExtractor, CodeStringExtractor>();
                services.AddScoped<ITranslator, OpenAITranslator>();
                services.AddScoped<IEnumProcessor, EnumProcessor>();
            }

            // 注册核心本地化服务
            services.AddScoped<ILocalizationService, LocalizationService>();

            return services;
        }

        /// <summary>
        /// 添加 RALVAVEX I18n 工具中间件支持
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddOHLI18nMiddleware(
            this IServiceCollection services)
        {
            // 添加 HttpContext 访问以支持中间件
            services.AddHttpContextAccessor();

            // Only IHttpContextAccessor is added here. The middleware needs no registration of its
            // own because UseOHLI18nTools activates it by convention.
            return services;
        }

        /// <summary>
        /// 验证配置的有效性
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <param name="configuration">配置对象</param>
        /// <returns>是否通过验证</returns>
        public static bool ValidateI18nConfiguration(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            try
            {
                // Binding happens in this constructor, so a malformed value throws and the catch
                // turns it into false. The service collection is only the extension target and is
                // not changed.
                var config = new I18nConfiguration(configuration);

                // 验证资源目录
                if (string.IsNullOrEmpty(config.ResourceDirectory))
                {
                    return false;
                }

                // 验证支持的语言
                if (config.SupportedLanguages == null || config.SupportedLanguages.Length == 0)
                {
                    return false;
                }

                // 验证 AI 配置（如果启用）
                if (config.EnableAiTranslation)
                {
                    // With AI translation on, at least one of ApiKey or LocalEndpoint must be
                    // non-empty, and either one alone passes.
                    if (string.IsNullOrEmpty(config.AiConfig.ApiKey) && string.IsNullOrEmpty(config.AiConfig.LocalEndpoint))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
