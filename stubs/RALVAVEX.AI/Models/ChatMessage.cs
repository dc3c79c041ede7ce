// 替代件：外部 RALVAVEX.AI 程序集未随本项目发布，此处仅按调用方（OpenAITranslator、ServiceCollectionExtensions）所用成员，
// 以 OpenAI 官方 .NET 包实现一个真实的 chat-completions 客户端。
namespace RALVAVEX.AI.Models
{
    /// <summary>
    /// 对话消息
    /// </summary>
    public class ChatMessage
    {
        /// <summary>
        /// 角色：system、user
        /// </summary>
        public string Role { get; init; } = string.Empty;

        /// <summary>
        /// 消息内容
        /// </summary>
        public string Content { get; init; } = string.Empty;

        /// <summary>
        /// 创建系统消息
        /// </summary>
        public static ChatMessage System(string content) => new() { Role = "system", Content = content };

        /// <summary>
        /// 创建用户消息
        /// </summary>
        public static ChatMessage User(string content) => new() { Role = "user", Content = content };
    }
}
