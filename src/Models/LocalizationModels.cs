using System;
using System.Collections.Generic;

namespace RALVAVEX.I18n.Models
{
    /// <summary>
    /// 本地化项
    /// </summary>
    public class LocalizationItem
    {
        /// <summary>
        /// 关键字
        /// </summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// 注释
        /// </summary>
        public string? Comment { get; set; }

        /// <summary>
        /// 源文件
        /// </summary>
        public string? SourceFile { get; set; }

        /// <summary>
        /// 行号
        /// </summary>
        public int LineNumber { get; set; }

        /// <summary>
        /// 提取模式
        /// </summary>
        public ExtractionPattern Pattern { get; set; }
    }

    /// <summary>
    /// 扫描结果
    /// </summary>
    public class ScanResult
    {
        /// <summary>
        /// 提取的项目数量
        /// </summary>
        public int ExtractedCount { get; set; }

        /// <summary>
        /// 翻译的项目数量
        /// </summary>
        public int TranslatedCount { get; set; }

        /// <summary>
        /// 处理时间
        /// </summary>
        public TimeSpan ProcessingTime { get; set; }

        /// <summary>
        /// 更新的文件列表
        /// </summary>
        public List<string> UpdatedFiles { get; set; } = new List<string>();

        /// <summary>
        /// 各文件新增的条目数
        /// </summary>
        public Dictionary<string, int> FileUpdateCounts { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// 处理的语言列表
        /// </summary>
        public List<string> ProcessedLanguages { get; set; } = new List<string>();

        /// <summary>
        /// 错误信息
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// 翻译请求
    /// </summary>
    public class TranslationRequest
    {
        /// <summary>
        /// 原始文本
        /// </summary>
        public string SourceText { get; set; } = string.Empty;

        /// <summary>
        /// 目标语言
        /// </summary>
        public string TargetLanguage { get; set; } = string.Empty;

        /// <summary>
        /// 翻译类型
        /// </summary>
        public TranslationType Type { get; set; }

        /// <summary>
        /// 上下文
        /// </summary>
        public string? Context { get; set; }

        /// <summary>
        /// 获取翻译上下文描述
        /// </summary>
        /// <returns>上下文描述字符串</returns>
        public string GetContextDescription()
        {
            // Unlisted or undefined TranslationType values, e.g. an integer cast to the enum, fall
            // back to the general description, the same as General.
            return Type switch
            {
                TranslationType.Enum => "枚举值翻译",
                TranslationType.ErrorMessage => "系统提示信息翻译",
                TranslationType.UIText => "界面文本翻译",
                TranslationType.General => "通用翻译",
                _ => "通用翻译"
            };
        }
    }

    /// <summary>
    /// 翻译响应
    /// </summary>
    public class TranslationResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 翻译后的文本
        /// </summary>
        public string TranslatedText { get; set; } = string.Empty;

        /// <summary>
        /// 错误信息
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// 用户反馈内容
        /// </summary>
        public string Feedback { get; set; } = string.Empty;

        /// <summary>
        /// 质量分数 (0-100)
        /// </summary>
        public int QualityScore { get; set; }

        /// <summary>
        /// 是否经过改进
        /// </summary>
        public bool IsImproved { get; set; }

        /// <summary>
        /// 改进轮数
        /// </summary>
        public int ImprovementRounds { get; set; }
    }

    /// <summary>
    /// 语言信息
    /// </summary>
    public class LanguageInfo
    {
        /// <summary>
        /// 语言代码
        /// </summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// 语言名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 是否使用 key 作为 value
        /// </summary>
        public bool UseKeyAsValue { get; set; }
    }

    /// <summary>
    /// 枚举信息
    /// </summary>
    public class EnumInfo
    {
        /// <summary>
        /// 枚举类型
        /// </summary>
        public Type EnumType { get; set; } = null!;

        /// <summary>
        /// 枚举代码 (如Manufacturer)
        /// </summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// 枚举成员字典 (成员名 -> 显示文本)
        /// </summary>
        public Dictionary<string, string> Members { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// 处理报告
    /// </summary>
    public class ProcessingReport
    {
        /// <summary>
        /// 报告标题
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// 生成时间
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 摘要信息
        /// </summary>
        public Dictionary<string, object> Summary { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// 详细信息
        /// </summary>
        public List<string> Details { get; set; } = new List<string>();

        /// <summary>
        /// 文件更新统计
        /// </summary>
        public Dictionary<string, int> FileUpdates { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// OpenAI 翻译响应模型（包含值和描述）
    /// </summary>
    public class TranslationOpenAiResponse
    {
        /// <summary>
        /// 翻译后的值
        /// </summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// 翻译描述（用于生成 XML 注释）
        /// </summary>
        public string Description { get; set; } = string.Empty;
    }
}
