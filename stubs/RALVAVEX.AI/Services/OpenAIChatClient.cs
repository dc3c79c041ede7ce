// 替代件：外部 RALVAVEX.AI 程序集未随本项目发布，此处仅按调用方（OpenAITranslator、ServiceCollectionExtensions）所用成员，
// 以 OpenAI 官方 .NET 包实现一个真实的 chat-completions 客户端。
using System.ClientModel;
using System.Text.Json;
using System.Text.Json.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenAI;
using OpenAI.Chat;
using RALVAVEX.AI.Interfaces;
using RALVAVEX.AI.Models;

namespace RALVAVEX.AI.Services
{
    /// <summary>
    /// 基于 OpenAI chat-completions 接口的 AI 客户端
    /// </summary>
    public class OpenAIChatClient : IAIClient
    {
        private readonly ILogger<OpenAIChatClient> _logger;
        private readonly OpenAIClient _client;

        /// <param name="logger">日志</param>
        /// <param name="configuration">读取 AiConfig:Provider、AiConfig:LocalEndpoint、AiConfig:ApiKey</param>
        public OpenAIChatClient(ILogger<OpenAIChatClient> logger, IConfiguration configuration)
        {
            _logger = logger;
            var aiConfig = configuration.GetSection("AiConfig");
            var clientOptions = new OpenAIClientOptions();
            if (string.Equals(aiConfig["Provider"], "Local", StringComparison.OrdinalIgnoreCase))
            {
                clientOptions.Endpoint = new Uri(aiConfig["LocalEndpoint"] ?? string.Empty);
            }

            // 本地服务通常不校验密钥，未配置时发送占位值
            var apiKey = aiConfig["ApiKey"];
            _client = new OpenAIClient(new ApiKeyCredential(string.IsNullOrEmpty(apiKey) ? "local" : apiKey), clientOptions);
        }

        public async Task<AIResult<string>> ChatAsync(List<Models.ChatMessage> messages, AIOptions options)
        {
            try
            {
                var completion = await _client.GetChatClient(options.Model).CompleteChatAsync(
                    messages.Select(ToOpenAIMessage),
                    new ChatCompletionOptions
                    {
                        Temperature = (float)options.Temperature,
                        ResponseFormat = options.ResponseFormat switch
                        {
                            Type type => ChatResponseFormat.CreateJsonSchemaFormat(type.Name,
                                BinaryData.FromString(JsonSerializerOptions.Web.GetJsonSchemaAsNode(type).ToJsonString())),
                            "json_object" => ChatResponseFormat.CreateJsonObjectFormat(),
                            _ => null
                        }
                    });

                return new AIResult<string>
                {
                    Success = true,
                    Data = string.Concat(completion.Value.Content.Select(part => part.Text))
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AI 对话请求失败，模型: {Model}", options.Model);
                return new AIResult<string>();
            }
        }

        public async Task<AIResult<T>> ChatAsync<T>(List<Models.ChatMessage> messages, AIOptions options)
        {
            var reply = await ChatAsync(messages, options);
            if (!reply.Success)
            {
                return new AIResult<T>();
            }

            try
            {
                return new AIResult<T> { Success = true, Data = JsonSerializer.Deserialize<T>(reply.Data!, JsonSerializerOptions.Web) };
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "AI 回复不是有效的 JSON: {Reply}", reply.Data);
                return new AIResult<T>();
            }
        }

        private static OpenAI.Chat.ChatMessage ToOpenAIMessage(Models.ChatMessage message)
        {
            return message.Role == "system"
                ? new SystemChatMessage(message.Content)
                : new UserChatMessage(message.Content);
        }
    }
}
