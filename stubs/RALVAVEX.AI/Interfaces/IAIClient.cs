// 替代件：外部 RALVAVEX.AI 程序集未随本项目发布，此处仅按调用方（OpenAITranslator、ServiceCollectionExtensions）所用成员，
// 以 OpenAI 官方 .NET 包实现一个真实的 chat-completions 客户端。
using RALVAVEX.AI.Models;

namespace RALVAVEX.AI.Interfaces
{
    /// <summary>
    /// AI 对话客户端
    /// </summary>
    public interface IAIClient
    {
        /// <summary>
        /// 发送对话，返回回复文本
        /// </summary>
        Task<AIResult<string>> ChatAsync(List<ChatMessage> messages, AIOptions options);

        /// <summary>
        /// 发送对话，将回复的 JSON 读为 T
        /// </summary>
        Task<AIResult<T>> ChatAsync<T>(List<ChatMessage> messages, AIOptions options);
    }
}
