using Microsoft.Extensions.Configuration;
using RALVAVEX.I18n.Configuration;

namespace RALVAVEX.I18n.Interfaces
{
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
        /// 兼容旧名称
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
