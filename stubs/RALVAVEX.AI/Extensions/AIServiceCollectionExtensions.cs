// 替代件：外部 RALVAVEX.AI 程序集未随本项目发布，此处仅按调用方（OpenAITranslator、ServiceCollectionExtensions）所用成员，
// 以 OpenAI 官方 .NET 包实现一个真实的 chat-completions 客户端。
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RALVAVEX.AI.Interfaces;
using RALVAVEX.AI.Services;

namespace RALVAVEX.AI.Extensions
{
    /// <summary>
    /// IServiceCollection 扩展方法
    /// </summary>
    public static class AIServiceCollectionExtensions
    {
        /// <summary>
        /// 注册 AI 对话客户端
        /// </summary>
        public static IServiceCollection AddOHLAI(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IAIClient>(provider =>
                new OpenAIChatClient(provider.GetRequiredService<ILogger<OpenAIChatClient>>(), configuration));
            return services;
        }
    }
}
