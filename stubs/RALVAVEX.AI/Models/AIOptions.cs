// 替代件：外部 RALVAVEX.AI 程序集未随本项目发布，此处仅按调用方（OpenAITranslator、ServiceCollectionExtensions）所用成员，
// 以 OpenAI 官方 .NET 包实现一个真实的 chat-completions 客户端。
namespace RALVAVEX.AI.Models
{
    /// <summary>
    /// 单次对话请求选项
    /// </summary>
    public class AIOptions
    {
        /// <summary>
        /// 模型名称
        /// </summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// 采样温度
        /// </summary>
        public double Temperature { get; set; }

        /// <summary>
        /// 响应格式："json_object"，或按其生成 JSON Schema 的类型
        /// </summary>
        public object? ResponseFormat { get; set; }
    }

    /// <summary>
    /// 对话结果
    /// </summary>
    public class AIResult<T>
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 结果数据
        /// </summary>
        public T? Data { get; set; }
    }
}
