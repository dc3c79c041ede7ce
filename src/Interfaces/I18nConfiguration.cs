using Microsoft.Extensions.Configuration;
using RALVAVEX.I18n.Configuration;

namespace RALVAVEX.I18n.Interfaces
{
    /// <summary>
    /// I18n 工具配置
    /// </summary>
    public interface II18nConfiguration
    {
        /// <summary>
        /// 要扫描的代码目录；为空时自动发现项目目录
        /// </summary>
        string[] ScanDirectories { get; }

        /// <summary>
        /// 提取正则，顺序与 ExtractionPattern 枚举一致
        /// </summary>
        string[] ExtractionPatterns { get; }

        /// <summary>
        /// 枚举程序集文件名，如 RALVAVEX.Share.Enums.dll
        /// </summary>
        string EnumAssemblyName { get; }

        /// <summary>
        /// 枚举资源目录（相对解决方案根目录）
        /// </summary>
        string ResourceDirectory { get; }

        /// <summary>
        /// 支持的语言代码
        /// </summary>
        string[] SupportedLanguages { get; }

        /// <summary>
        /// 是否启用 AI 翻译
        /// </summary>
        bool EnableAiTranslation { get; }

        /// <summary>
        /// Utility 项目名称（相对解决方案根目录）；为空时自动查找
        /// </summary>
        string UtilityProjectName { get; }

        /// <summary>
        /// AI 服务配置
        /// </summary>
        AiConfiguration AiConfig { get; }

        /// <summary>
        /// 翻译质量配置
        /// </summary>
        TranslationQualityConfiguration QualityConfig { get; }
    }

    /// <summary>
    /// 从 IConfiguration 读取的 I18n 工具配置，键名与属性名一致
    /// </summary>
    public class I18nConfiguration : II18nConfiguration
    {
        public I18nConfiguration(IConfiguration configuration)
        {
            // Binds from the root of the given configuration, so keys must sit at the top level,
            // e.g. "ResourceDirectory" rather than under a section. Property initializers have
            // already run, so absent keys keep those defaults.
            configuration.Bind(this);

            // An empty or absent pattern list gets the built-in defaults. A configured list fully
            // replaces them, and its order must match the ExtractionPattern order used by
            // CodeStringExtractor.
            if (ExtractionPatterns.Length == 0)
            {
                ExtractionPatterns = I18nDefaults.ExtractionPatterns;
            }
        }

        public string[] ScanDirectories { get; set; } = Array.Empty<string>();

        public string[] ExtractionPatterns { get; set; } = Array.Empty<string>();

        public string EnumAssemblyName { get; set; } = string.Empty;

        /// <summary>
        /// Left empty when not configured; ValidateI18nConfiguration treats empty as invalid.
        /// </summary>
        public string ResourceDirectory { get; set; } = string.Empty;

        /// <summary>
        /// An empty list also fails validation.
        /// </summary>
        public string[] SupportedLanguages { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Defaults to false. The API key and endpoint check in validation runs only when this is
        /// true.
        /// </summary>
        public bool EnableAiTranslation { get; set; }

        public string UtilityProjectName { get; set; } = string.Empty;

        public AiConfiguration AiConfig { get; set; } = new AiConfiguration();

        public TranslationQualityConfiguration QualityConfig { get; set; } = new TranslationQualityConfiguration();
    }

    /// <summary>
    /// AI 服务配置
    /// </summary>
    public class AiConfiguration
    {
        /// <summary>
        /// AI 提供者：OpenAI 或 Local
        /// </summary>
        public string Provider { get; set; } = "OpenAI";

        /// <summary>
        /// OpenAI API 密钥
        /// </summary>
        public string ApiKey { get; set; } = string.Empty;

        /// <summary>
        /// Model 模型名称
        /// </summary>
        public string Model { get; set; } = "gpt-3.5-turbo";

        /// <summary>
        /// 备用模型名称，主模型评分低于最低分时使用
        /// </summary>
        public string? OpenAiModel { get; set; }

        /// <summary>
        /// 本地 AI 服务端点
        /// </summary>
        public string? LocalEndpoint { get; set; }
    }

    /// <summary>
    /// 翻译质量配置
    /// </summary>
    public class TranslationQualityConfiguration
    {
        /// <summary>
        /// 最低质量分数 (0-100)
        /// </summary>
        public int MinQualityScore { get; set; } = 85;

        /// <summary>
        /// 最大改进轮数
        /// </summary>
        public int MaxImprovementRounds { get; set; } = 5;

        /// <summary>
        /// 最大重试次数
        /// </summary>
        public int MaxRetryCount { get; set; } = 3;
    }
}
