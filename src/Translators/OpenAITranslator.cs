/*
 * Translates Chinese text into a target language through an AI chat client, singly or as a
 * sequential batch, then proofreads and improves the result until it scores at or above the
 * configured minimum or the round limit is reached. TranslateAsync runs
 * PerformTranslationWithProofreadAsync, which calls the initial-translation, proofread and
 * improvement steps in that order. Translation and improvement replies are JSON objects, and
 * ParseTranslationResponse reduces each one to its value field. All AI calls read the shared
 * _currentModel field. The flow switches that field to a fallback model for one recursive pass
 * when the primary score is too low, then restores it.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RALVAVEX.AI.Interfaces;
using RALVAVEX.AI.Models;
using RALVAVEX.I18n.Interfaces;
using RALVAVEX.I18n.Configuration;
using RALVAVEX.I18n.Models;
using System.Text.RegularExpressions;

namespace RALVAVEX.I18n.Translators
{
    /// <summary>
    /// OpenAI翻译器实现 - 包含校对步骤，统一使用 JSON 响应格式
    /// </summary>
    public class OpenAITranslator : ITranslator
    {
        private readonly ILogger<OpenAITranslator> _logger;
        /// <summary>
        /// Supplies the primary and fallback model names and the quality settings read by the
        /// properties below.
        /// </summary>
        private readonly II18nConfiguration _configuration;
        private readonly IAIClient _aiClient;
        /// <summary>
        /// Model name passed to every AI call. It starts as the primary model and changes only
        /// through SwitchToFallbackModel and SwitchToPrimaryModel. Because it is instance state, a
        /// switch affects every call made on this instance until it is switched back.
        /// </summary>
        private string _currentModel;

        /// <summary>
        /// These read through to the quality configuration on each access rather than caching.
        /// MinQualityScore is the pass mark for a proofread score, and MaxImprovementRounds bounds
        /// the improve steps. MaxRetryCount is the attempt count per AI call, so a value below 1
        /// means no call is made at all.
        /// </summary>
        private int MinQualityScore => _configuration.QualityConfig.MinQualityScore;
        private int MaxImprovementRounds => _configuration.QualityConfig.MaxImprovementRounds;
        private int MaxRetryCount => _configuration.QualityConfig.MaxRetryCount;

        public OpenAITranslator(
            ILogger<OpenAITranslator> logger,
            II18nConfiguration configuration,
            IAIClient aiClient)
        {
            _logger = logger;
            _configuration = configuration;
            _aiClient = aiClient;
            // The primary model is the starting point; the fallback is entered only from the
            // proofread flow.
            _currentModel = configuration.AiConfig.Model;
        }

        /// <summary>
        /// 切换到备用模型
        /// </summary>
        private void SwitchToFallbackModel()
        {
            // With no fallback name configured, the current model is left unchanged.
            if (string.IsNullOrEmpty(_configuration.AiConfig.OpenAiModel))
            {
                _logger.LogWarning("备用模型未配置，无法进行模型降级");
                return;
            }

            _logger.LogInformation("切换到备用模型: {FallbackModel}", _configuration.AiConfig.OpenAiModel);
            _currentModel = _configuration.AiConfig.OpenAiModel;
        }

        /// <summary>
        /// 切换回主模型
        /// </summary>
        private void SwitchToPrimaryModel()
        {
            _logger.LogDebug("切换回主模型: {PrimaryModel}", _configuration.AiConfig.Model);
            // Resets to the primary model name unconditionally. It is called from a finally block,
            // so the fallback model never outlives a single fallback pass.
            _currentModel = _configuration.AiConfig.Model;
        }

        /// <summary>
        /// 主翻译方法 - 包含校对和迭代优化流程
        /// </summary>
        public async Task<TranslationResponse> TranslateAsync(TranslationRequest request)
        {
            try
            {
                // Any exception from the proofread flow is turned into a failed response here
                // instead of propagating. This includes the initial translation rethrowing on its
                // last attempt.
                _logger.LogInformation("开始翻译: {SourceText} -> {TargetLanguage}",
                    request.SourceText, request.TargetLanguage);

                // 第一步：初始翻译 + 主模型
                var primaryResult = await PerformTranslationWithProofreadAsync(request);

                // The placeholder is the failure marker returned by
                // PerformTranslationWithProofreadAsync, so matching it here, along with empty
                // text, is how an inner failure is detected. The inner ErrorMessage is not carried
                // over.
                if (!string.IsNullOrEmpty(primaryResult.TranslatedText) && primaryResult.TranslatedText != "待翻译")
                {
                    _logger.LogInformation("翻译完成: 质量评分 {QualityScore}, 改进轮数 {ImprovementRounds}",
                        primaryResult.QualityScore, primaryResult.ImprovementRounds);

                    return new TranslationResponse
                    {
                        TranslatedText = primaryResult.TranslatedText,
                        Success = true,
                        QualityScore = primaryResult.QualityScore,
                        Feedback = primaryResult.Feedback,
                        IsImproved = primaryResult.IsImproved,
                        ImprovementRounds = primaryResult.ImprovementRounds
                    };
                }

                // Any inner failure collapses to this generic response with a zero score.
                return new TranslationResponse
                {
                    TranslatedText = "待翻译",
                    Success = false,
                    ErrorMessage = "翻译失败",
                    QualityScore = 0,
                    Feedback = "翻译过程失败"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "翻译失败: {SourceText} -> {TargetLanguage}",
                    request.SourceText, request.TargetLanguage);

                // The exception message is exposed both as ErrorMessage and inside Feedback.
                return new TranslationResponse
                {
                    TranslatedText = "待翻译",       // 确保异常时也使用"待翻译"
                    Success = false,
                    ErrorMessage = ex.Message,
                    QualityScore = 0,
                    Feedback = $"翻译异常: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 批量翻译
        /// </summary>
        public async Task<IEnumerable<TranslationResponse>> TranslateBatchAsync(IEnumerable<TranslationRequest> requests)
        {
            var responses = new List<TranslationResponse>();
            // The input is materialised once, so the count and the index-based loop see a stable
            // list.
            var requestList = requests.ToList();

            _logger.LogInformation("开始批量翻译，共 {Count} 项", requestList.Count);

            // Requests run strictly one after another. TranslateAsync catches its own exceptions,
            // so one failed item does not stop the batch, and the output keeps the input order.
            for (int i = 0; i < requestList.Count; i++)
            {
                var request = requestList[i];
                _logger.LogInformation("批量翻译进度: {Current}/{Total}", i + 1, requestList.Count);

                var response = await TranslateAsync(request);
                responses.Add(response);

                // 添加延迟避免API限制
                if (i < requestList.Count - 1)
                {
                    // The pause is skipped after the last item, so three requests incur two 200 ms
                    // pauses, 400 ms in total.
                    await Task.Delay(200);
                }
            }

            // Only successful responses are averaged. If none succeeded, DefaultIfEmpty(0) makes
            // the average 0 instead of letting Average throw on an empty sequence.
            _logger.LogInformation("批量翻译完成，平均质量评分: {AvgScore}",
                responses.Where(r => r.Success).Select(r => r.QualityScore).DefaultIfEmpty(0).Average());

            return responses;
        }

        /// <summary>
        /// 执行翻译和校对流程 - 主要逻辑
        /// </summary>
        private async Task<TranslationResponse> PerformTranslationWithProofreadAsync(TranslationRequest request, bool enableFallback = true)
        {
            // The language code is looked up as a name, and that name is embedded in all three
            // prompts.
            var targetLanguageName = LanguageConfig.GetLanguageName(request.TargetLanguage);
            // 获取翻译上下文信息
            var context = GetTranslationContext(request);

            _logger.LogDebug("开始初始翻译: {SourceText}, 类型: {Type}", request.SourceText, request.Type);

            // 第一步：初始翻译
            var currentTranslation = await PerformInitialTranslationAsync(request.SourceText, targetLanguageName, request.Type);

            // Empty means every initial attempt ended without a value and the last one did not
            // throw. The placeholder response lets TranslateAsync recognise this as a failure.
            if (string.IsNullOrEmpty(currentTranslation))
            {
                return new TranslationResponse
                {
                    TranslatedText = "待翻译",           // 确保失败时使用"待翻译"
                    Success = false,
                    ErrorMessage = "初始翻译失败",
                    QualityScore = 0
                };
            }

            _logger.LogDebug("初始翻译完成: {Translation}", currentTranslation);

            // 第二步：开始校对流程
            var currentScore = 0;
            // currentScore starts at 0, so if the first proofread yields nothing the score stays 0
            // and goes on to the fallback check below. improvementRounds counts improve steps, not
            // proofreads.
            var improvementRounds = 0;
            var wasImproved = false;
            var feedback = "";

            // 循环直到达到合格标准或达到最大改进轮数
            while (improvementRounds <= MaxImprovementRounds)
            {
                // Each pass proofreads once, and the loop test lets the counter reach
                // MaxImprovementRounds. With a limit of 2 there can be three proofreads (rounds 0,
                // 1 and 2) and two improvements, with the last proofread scoring the
                // twice-improved text.
                _logger.LogDebug("开始第 {Round} 轮校对", improvementRounds + 1);

                // 执行校对
                var proofreadResult = await PerformProofreadAsync(
                    request.SourceText, currentTranslation, targetLanguageName, context);

                // Null means every proofread attempt came back unsuccessful. The loop stops with
                // the previous score, which is 0 on the first round.
                if (proofreadResult == null)
                {
                    _logger.LogWarning("校对失败，使用当前翻译");
                    break;
                }

                // Score and feedback are overwritten each round, so the returned values describe
                // the latest proofread, not the best one seen.
                currentScore = proofreadResult.QualityScore;
                feedback = proofreadResult.Feedback;

                _logger.LogDebug("第 {Round} 轮评分: {Score}分, 反馈: {Feedback}",
                    improvementRounds + 1, currentScore, feedback);

                // 检查是否达到合格标准
                if (currentScore >= MinQualityScore && !proofreadResult.NeedsImprovement)
                {
                    // Passing needs both a score at or above the minimum and no improvement flag.
                    // For example, with a minimum of 85, a score of 88 with needsImprovement true
                    // still goes on to another improvement.
                    _logger.LogDebug("达到合格标准 (评分: {Score})，结束改进", currentScore);
                    break;
                }

                // 检查是否已达最大改进轮数
                if (improvementRounds >= MaxImprovementRounds)
                {
                    // This check comes after the pass test, so the last round's text is still
                    // scored before the loop stops.
                    _logger.LogWarning("已达最大改进轮数，最终评分: {Score}", currentScore);
                    break;
                }

                // 进入改进轮次
                improvementRounds++;
                // Marked before the improvement call, so it stays true even when that call returns
                // empty and the loop breaks.
                wasImproved = true;

                _logger.LogDebug("开始第 {Round} 轮改进", improvementRounds);

                // 根据反馈改进翻译
                var improvedTranslation = await PerformImprovementAsync(
                    request.SourceText, currentTranslation, proofreadResult.Feedback,
                    targetLanguageName, context);

                // Empty text ends the loop with the last scored translation.
                // PerformImprovementAsync returns the unchanged translation when its final attempt
                // throws, and in that case the loop continues and re-proofreads the same text.
                if (!string.IsNullOrEmpty(improvedTranslation))
                {
                    currentTranslation = improvedTranslation;
                    _logger.LogDebug("第 {Round} 轮改进完成: {Translation}", improvementRounds, currentTranslation);
                }
                else
                {
                    _logger.LogWarning("第 {Round} 轮改进失败，保持原翻译", improvementRounds);
                    break;
                }
            }

            // 检查是否需要启用备用模型
            if (enableFallback && currentScore < MinQualityScore && !string.IsNullOrEmpty(_configuration.AiConfig.OpenAiModel))
            {
                // The fallback runs only on the outermost call, only when the final score is below
                // the minimum, and only when a fallback model name is configured.
                _logger.LogInformation("主模型未达到质量标准 (评分: {Score})，尝试使用备用模型", currentScore);

                // The finally block restores the primary model whether the fallback pass succeeds,
                // fails or throws. The shared model field is therefore back to primary before this
                // method returns.
                try
                {
                    // 切换到备用模型
                    SwitchToFallbackModel();

                    // 使用备用模型重新执行翻译流程（禁用降级）
                    _logger.LogInformation("使用备用模型进行翻译: {SourceText}", request.SourceText);
                    // Passing enableFallback false stops the nested call from starting another
                    // fallback. It reruns the whole translate, proofread and improve sequence on
                    // the fallback model.
                    var fallbackResult = await PerformTranslationWithProofreadAsync(request, enableFallback: false);

                    // A failed fallback pass, which returns the placeholder with Success false, is
                    // ignored and the primary result is kept.
                    if (fallbackResult.Success && !string.IsNullOrEmpty(fallbackResult.TranslatedText))
                    {
                        var fallbackScore = fallbackResult.QualityScore;
                        _logger.LogInformation("备用模型评分: {FallbackScore}分", fallbackScore);

                        // 比较主模型和备用模型的评分，选择更高的
                        if (fallbackScore > currentScore)
                        {
                            // Only a strictly higher score replaces the primary result; a tie
                            // keeps the primary text. Example: the primary ends at 70 after 2
                            // rounds and the fallback at 82 after 1 round. The result is then the
                            // fallback text with score 82, 3 rounds and feedback carrying the
                            // fallback prefix.
                            _logger.LogInformation("备用模型翻译质量更好，采用备用模型结果");
                            currentTranslation = fallbackResult.TranslatedText;
                            currentScore = fallbackScore;
                            feedback = $"[备用模型] {fallbackResult.Feedback}";
                            wasImproved = true;
                            // Rounds from both passes are summed, so the total can reach twice
                            // MaxImprovementRounds.
                            improvementRounds += fallbackResult.ImprovementRounds;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "备用模型翻译失败，保持主模型结果");
                }
                finally
                {
                    // 恢复主模型
                    SwitchToPrimaryModel();
                }
            }

            // Reached whenever the initial translation produced text, so Success is true even when
            // the score stays below the minimum. Callers must check QualityScore to see whether
            // the bar was met.
            return new TranslationResponse
            {
                TranslatedText = currentTranslation,
                Success = true,
                QualityScore = currentScore,
                Feedback = feedback,
                IsImproved = wasImproved,
                ImprovementRounds = improvementRounds
            };
        }

        /// <summary>
        /// 校对结果结构
        /// </summary>
        private class ProofreadResult
        {
            /// <summary>
            /// Holds one proofread verdict. It is filled by the client's typed call in
            /// PerformProofreadAsync or built by ParseProofreadResponse and AnalyzeProofreadText.
            /// The improvement loop reads QualityScore, NeedsImprovement and Feedback.
            /// </summary>
            public int QualityScore { get; set; }
            public bool NeedsImprovement { get; set; }
            public string Feedback { get; set; } = string.Empty;
            public string Suggestions { get; set; } = string.Empty;
        }

        /// <summary>
        /// 获取翻译上下文
        /// </summary>
        private string GetTranslationContext(TranslationRequest request)
        {
            // The base description comes from the request itself. Extra Context is appended after
            // a dash, so base X with context Y gives X - Y.
            var baseContext = request.GetContextDescription();
            
            // 如果有额外的上下文信息，则添加
            if (!string.IsNullOrEmpty(request.Context))
            {
                return $"{baseContext} - {request.Context}";
            }
            
            return baseContext;
        }

        /// <summary>
        /// 根据翻译类型获取翻译提示模板 - JSON 格式
        /// </summary>
        private string GetTranslationPrompt(TranslationType type)
        {
            // Enum and ErrorMessage get their own system prompts, while UIText, General and any
            // other type share one prompt wording. All of them ask for a JSON object whose value
            // field ParseTranslationResponse extracts.
            return type switch
            {
                TranslationType.Enum => GetEnumTranslationPrompt(),
                TranslationType.ErrorMessage => GetErrorMessageTranslationPrompt(),
                TranslationType.UIText => """
                                          **角色与使命** 🧑‍💻
                                          你是一名顶尖的软件本地化专家，并且精通国际货代行业的专业术语和业务情景。你的核心任务是将为货代软件提供的中文界面文本（特别是枚举值和其描述），精准地翻译成指定的目标语言。

                                          **翻译准则** ✍️

                                          1.  **术语精准**：必须使用目标语言国家最地道、最专业的货代行业术语，杜绝任何口语化或非行业内的日常用语。
                                          2.  **忠于原文**：100% 保持原文的准确含义、专业语气和软件界面的上下文语境。译文需自然流畅，完全符合当地用户的语言习惯。
                                          3.  **保持一致**：在所有翻译中，确保相同的术语和概念保持严格一致。

                                          **输出要求** 🚫
                                          严格按照下面的 JSON 结构返回结果，不要添加任何额外的解释或非 JSON 内容。

                                          ```json
                                          {
                                            "value": "...",
                                            "description": "此处填写该术语在目标语言中的专业解释，或对其用法的简要说明。"
                                          }
                                          ```
                                          这是一项对专业性要求极高的任务，请全力以赴，以最高标准完成。✨
                                          """,
                TranslationType.General => """
                                           **角色与使命** 🧑‍💻
                                           你是一名顶尖的软件本地化专家，并且精通国际货代行业的专业术语和业务情景。你的核心任务是将为货代软件提供的中文界面文本（特别是枚举值和其描述），精准地翻译成指定的目标语言。

                                           **翻译准则** ✍️

                                           1.  **术语精准**：必须使用目标语言国家最地道、最专业的货代行业术语，杜绝任何口语化或非行业内的日常用语。
                                           2.  **忠于原文**：100% 保持原文的准确含义、专业语气和软件界面的上下文语境。译文需自然流畅，完全符合当地用户的语言习惯。
                                           3.  **保持一致**：在所有翻译中，确保相同的术语和概念保持严格一致。

                                           **输出要求** 🚫
                                           严格按照下面的 JSON 结构返回结果，不要添加任何额外的解释或非 JSON 内容。

                                           ```json
                                           {
                                             "value": "...",
                                             "description": "此处填写该术语在目标语言中的专业解释，或对其用法的简要说明。"
                                           }
                                           ```
                                           这是一项对专业性要求极高的任务，请全力以赴，以最高标准完成。✨
                                           """,
                _ => """
                     **角色与使命** 🧑‍💻
                     你是一名顶尖的软件本地化专家，并且精通国际货代行业的专业术语和业务情景。你的核心任务是将为货代软件提供的中文界面文本（特别是枚举值和其描述），精准地翻译成指定的目标语言。

                     **翻译准则** ✍️

                     1.  **术语精准**：必须使用目标语言国家最地道、最专业的货代行业术语，杜绝任何口语化或非行业内的日常用语。
                     2.  **忠于原文**：100% 保持原文的准确含义、专业语气和软件界面的上下文语境。译文需自然流畅，完全符合当地用户的语言习惯。
                     3.  **保持一致**：在所有翻译中，确保相同的术语和概念保持严格一致。

                     **输出要求** 🚫
                     严格按照下面的 JSON 结构返回结果，不要添加任何额外的解释或非 JSON 内容。

                     ```json
                     {
                       "value": "...",
                       "description": "此处填写该术语在目标语言中的专业解释，或对其用法的简要说明。"
                     }
                     ```
                     这是一项对专业性要求极高的任务，请全力以赴，以最高标准完成。✨
                     """
            };
        }

        /// <summary>
        /// 根据翻译类型获取用户提示模板
        /// </summary>
        private string GetUserPrompt(string sourceText, string targetLanguageName, TranslationType type)
        {
            // The source text is wrapped in a triple-backtick fence inside the user message, and
            // the wording varies by type. The default branch covers General and any other value.
            return type switch
            {
                TranslationType.Enum => $"请将以下枚举值翻译成{targetLanguageName}，要求简洁准确:\n```{sourceText}```",
                TranslationType.ErrorMessage => $"请将以下系统提示信息翻译成{targetLanguageName}，要求用户友好:\n```{sourceText}```",
                TranslationType.UIText => $"请将以下界面文本翻译成{targetLanguageName}:\n```{sourceText}```",
                _ => $"请将以下中文翻译成{targetLanguageName}:内容如下 \n```{sourceText}```"
            };
        }

        /// <summary>
        /// 获取枚举翻译专用提示 - JSON 格式
        /// </summary>
        private string GetEnumTranslationPrompt()
        {
            // Asks for the same value and description keys as the shared prompt, so one parser
            // handles every type.
            return """
                   **角色与使命** 🧑‍💻
                   你是一名顶尖的软件本地化专家，专精于国际货代行业的枚举值翻译。你的任务是将中文枚举值精准地翻译成指定的目标语言。

                   **枚举翻译准则** ✍️

                   1. **简洁性**：枚举值应该简洁明了，避免冗长的描述
                   2. **专业性**：必须使用目标语言国家最地道、最专业的货代行业术语
                   3. **一致性**：相同概念的枚举值在所有翻译中保持严格一致
                   4. **可读性**：翻译结果应该便于程序员理解和使用

                   **输出要求** 🚫
                   严格按照下面的 JSON 结构返回结果，不要添加任何额外的解释或非 JSON 内容。

                   ```json
                   {
                     "value": "简洁的枚举值翻译",
                     "description": "该枚举值的专业解释"
                   }
                   ```

                   这是枚举值翻译任务，请确保结果简洁专业。✨
                   """;
        }

        /// <summary>
        /// 获取错误消息翻译专用提示 - JSON 格式
        /// </summary>
        private string GetErrorMessageTranslationPrompt()
        {
            // Uses the same JSON shape as the other prompts; only the guidance differs, aiming at
            // user-facing wording.
            return """
                   **角色与使命** 🧑‍💻
                   你是一名顶尖的软件本地化专家，专精于国际货代系统的用户提示信息翻译。你的任务是将中文提示信息翻译成用户友好的目标语言。

                   **提示信息翻译准则** ✍️

                   1. **用户友好**：翻译应该对最终用户友好，易于理解
                   2. **准确性**：准确传达原始信息的含义和语气
                   3. **专业性**：使用货代行业的专业术语，但保持可理解性
                   4. **一致性**：相同类型的提示信息保持风格一致

                   **输出要求** 🚫
                   严格按照下面的 JSON 结构返回结果，不要添加任何额外的解释或非 JSON 内容。

                   ```json
                   {
                     "value": "用户友好的提示信息翻译",
                     "description": "该提示信息的使用场景说明"
                   }
                   ```

                   这是系统提示信息翻译任务，请确保结果用户友好且专业。✨
                   """;
        }

        /// <summary>
        /// 第一步：使用 JSON 模式进行初始翻译
        /// </summary>
        private async Task<string> PerformInitialTranslationAsync(string sourceText, string targetLanguageName, TranslationType translationType = TranslationType.General)
        {
            // The system prompt sets the role and output shape, and the user prompt carries the
            // text. The same message list is resent unchanged on every attempt.
            var translationPrompt = GetTranslationPrompt(translationType);
            var userPrompt = GetUserPrompt(sourceText, targetLanguageName, translationType);

            var messages = new List<ChatMessage>
            {
                ChatMessage.System(translationPrompt),
                ChatMessage.User(userPrompt)
            };

            // 使用配置的重试次数上限
            for (var retryCount = 1; retryCount <= MaxRetryCount; retryCount++)
            {
                try
                {
                    // Attempts run from 1 to MaxRetryCount. A reply that is unsuccessful, empty or
                    // has no parsable value falls through to the warning and the delay.
                    var result = await _aiClient.ChatAsync(
                        messages,
                        new AIOptions
                        {
                            Model = _currentModel,
                            Temperature = 0.3,
                            ResponseFormat = "json_object"
                        });

                    // 解析 JSON 响应
                    if (result.Success && !string.IsNullOrEmpty(result.Data))
                    {
                        var parsedText = ParseTranslationResponse(result.Data);
                        if (!string.IsNullOrEmpty(parsedText))
                        {
                            return parsedText;
                        }
                    }

                    _logger.LogWarning("第 {RetryCount} 次翻译解析失败: {Response}", retryCount, result.Data);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "第 {RetryCount} 次翻译请求失败", retryCount);

                    // Only an exception on the last attempt is rethrown. It reaches the catch in
                    // TranslateAsync, or the fallback catch when this runs inside the fallback
                    // pass. Earlier exceptions are logged and retried.
                    if (retryCount == MaxRetryCount)
                    {
                        throw;
                    }
                }

                // Linear back-off: attempt n waits n seconds, so three failed attempts wait 1, 2
                // and 3 seconds, 6 s in total. The wait also follows a final attempt that failed
                // without throwing.
                await Task.Delay(1000 * retryCount); // 退避策略
            }

            // Reached when every attempt failed and the last did not throw. The caller treats
            // empty as an initial translation failure.
            return string.Empty;
        }

        /// <summary>
        /// 第二步：使用 JSON 模式进行校对
        /// </summary>
        private async Task<ProofreadResult?> PerformProofreadAsync(
            string originalText, string translatedText, string targetLanguageName, string context)
        {
            // 校对提示词，要求 JSON 格式输出
            var basePrompt = $$"""
                              **校对任务** 📋
                              评估翻译质量并给出准确评分
                              
                              **输入信息**：
                              - 原文：{{originalText}}
                              - 翻译结果：{{translatedText}}
                              - 源语言：中文
                              - 目标语言：{{targetLanguageName}}
                              - 专业领域：国际货代
                              - 使用场景：{{context}}
                              
                              **评估标准**：
                              - 术语准确性 (专业程度)
                              - 含义忠实度 (是否准确)
                              - 语言流畅性 (表达自然)
                              - 使用场景适配 (是否合适)
                              
                              **输出格式** 📊
                              严格按JSON格式返回：
                              
                              ```json
                              {
                                "qualityScore": 85,
                                "needsImprovement": false,
                                "feedback": "详细的评估反馈",
                                "suggestions": "具体改进建议"
                              }
                              ```
                              
                              **评分标准**：
                              - 90-100分：优秀翻译，完全符合要求
                              - 85-89分：良好翻译，基本符合要求
                              - 80-84分：合格翻译，有小幅改进空间
                              - 70-79分：需要改进，存在明显问题
                              - 70分以下：翻译质量差，需要重新翻译
                              
                              请严格按标准评估翻译质量。
                              """;

            // The $$ raw string interpolates with double braces, so the single braces of the
            // sample JSON stay literal. Both texts and the context sit in the system message,
            // while the user message is a fixed request.
            var messages = new List<ChatMessage>
            {
                ChatMessage.System(basePrompt),
                ChatMessage.User(
                    "请评估上述翻译的质量。")
            };

            // 使用配置的重试次数上限
            for (var retryCount = 1; retryCount <= MaxRetryCount; retryCount++)
            {
                try
                {
                    // The typed overload hands back a ProofreadResult directly, so no text parsing
                    // happens in this method.
                    var result =
                        await _aiClient.ChatAsync<ProofreadResult>(
                            messages,
                            new AIOptions
                            {
                                Model = _currentModel,
                                Temperature = 0.2,
                                ResponseFormat = typeof(ProofreadResult)
                            });

                    // A successful call returns its data as received.
                    if (result.Success)
                    {
                        return result.Data;
                    }

                    _logger.LogWarning("第 {RetryCount} 次校对解析失败: {Response}", retryCount, result.Data);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "第 {RetryCount} 次校对请求失败", retryCount);

                    // When the last attempt throws, this neutral verdict of 80 is returned with no
                    // improvement requested. With a minimum of 80 or less it passes and ends the
                    // loop. With a minimum such as 85 it fails the pass test, so an improvement
                    // round follows if any remain, and a final 80 can trigger the fallback.
                    if (retryCount == MaxRetryCount)
                    {
                        // 返回默认校对结果而不是抛出异常
                        return new ProofreadResult
                        {
                            QualityScore = 80,
                            NeedsImprovement = false,
                            Feedback = "校对服务暂时不可用，使用默认评分"
                        };
                    }
                }

                await Task.Delay(1000 * retryCount);
            }

            // Null after all attempts returned unsuccessful results without the last one throwing;
            // the loop then keeps the current translation.
            return null;
        }

        /// <summary>
        /// 第三步：使用 JSON 模式进行改进
        /// </summary>
        private async Task<string> PerformImprovementAsync(
            string originalText, string currentTranslation, string feedback,
            string targetLanguageName, string context)
        {
            // 改进提示词，要求 JSON 格式输出
            var basePrompt =
                $$"""
                 **改进任务** 🔧
                 根据反馈改进翻译，目标评分: 85分以上
                 
                 **输入信息**：
                 - 原文：{{originalText}}
                 - 当前翻译：{{currentTranslation}}
                 - 改进建议：{{feedback}}
                 - 目标语言：{{targetLanguageName}}
                 - 专业领域：国际货代
                 - 使用场景：{{context}}
                 
                 **改进要求**：
                 1. 仔细分析反馈中的具体问题
                 2. 确保翻译完整准确，不要遗漏任何内容
                 3. 使用专业术语，符合国际货代领域习惯
                 4. 确保语言自然流畅
                 5. 只输出改进后的完整翻译，不要添加解释
                 
                 **输出格式**：
                 严格按照下面的 JSON 结构返回结果，不要添加任何额外的解释或非 JSON 内容。
                 
                 ```json
                 {
                   "value": "改进后的翻译内容",
                   "description": "改进说明"
                 }
                 ```
                 """;

            // The feedback is the latest proofread text, embedded together with the current
            // translation. Each round therefore improves on the previous output rather than on the
            // first one.
            var messages = new List<ChatMessage>
            {
                ChatMessage.System(basePrompt),
                ChatMessage.User("请根据反馈改进翻译。")
            };

            // 使用配置的重试次数上限
            for (var retryCount = 1; retryCount <= MaxRetryCount; retryCount++)
            {
                try
                {
                    // Uses the same options, retry count and linear delay as the initial
                    // translation, and the reply goes through the same value-field parser.
                    var result = await _aiClient.ChatAsync(
                        messages,
                        new AIOptions
                        {
                            Model = _currentModel,
                            Temperature = 0.3,
                            ResponseFormat = "json_object"
                        });

                    // 解析 JSON 响应
                    if (result.Success && !string.IsNullOrEmpty(result.Data))
                    {
                        var parsedText = ParseTranslationResponse(result.Data);
                        if (!string.IsNullOrEmpty(parsedText))
                        {
                            return parsedText;
                        }
                    }

                    _logger.LogWarning("第 {RetryCount} 次改进解析失败: {Response}", retryCount, result.Data);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "第 {RetryCount} 次改进请求失败", retryCount);

                    if (retryCount == MaxRetryCount)
                    {
                        // When the last attempt throws, the unchanged translation is returned.
                        // Being non-empty, it keeps the improvement loop going with the same text.
                        return currentTranslation; // 改进失败时返回当前翻译
                    }
                }

                await Task.Delay(1000 * retryCount);
            }

            // Empty tells the loop that the improvement failed, which ends the loop.
            return string.Empty;
        }

        /// <summary>
        /// 解析翻译响应 - 统一 JSON 格式处理
        /// </summary>
        private string ParseTranslationResponse(string responseText)
        {
            // Accepts either a reply containing a fenced json block or a bare JSON object. The
            // lazy single-line regex takes the first fenced block even across line breaks. For
            // example, a fence around {"value":"X"} yields that object and then X.
            try
            {
                // 尝试提取 JSON 代码块内容
                var jsonMatch = Regex.Match(responseText, @"```json\s*(.*?)\s*```", RegexOptions.Singleline);
                string jsonContent;
                
                if (jsonMatch.Success)
                {
                    // 从代码块中提取 JSON
                    jsonContent = jsonMatch.Groups[1].Value;
                }
                else if (responseText.Trim().StartsWith('{'))
                {
                    // 直接是 JSON 格式
                    jsonContent = responseText.Trim();
                }
                else
                {
                    // 无法识别的格式，返回空结果
                    _logger.LogWarning("无法识别的响应格式: {Response}", responseText);
                    // Text that is neither fenced nor starting with a brace yields empty, which
                    // callers count as a failed attempt and retry.
                    return string.Empty;
                }

                // 统一使用 JSON 解析
                var result = JsonConvert.DeserializeObject<TranslationOpenAiResponse>(jsonContent);
                // A missing or null value yields empty. Malformed JSON throws into the catch and
                // also yields empty, so parse errors do not reach the retry loops.
                return result?.Value ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "解析翻译响应失败: {Response}", responseText);
                return string.Empty;
            }
        }

        /// <summary>
        /// 解析校对响应 - 统一 JSON 格式处理
        /// </summary>
        private ProofreadResult? ParseProofreadResponse(string responseText)
        {
            // Uses the same fence-or-bare-JSON detection as ParseTranslationResponse. Instead of
            // returning nothing, it falls back to keyword scoring when no JSON is found or parsing
            // throws.
            try
            {
                // 尝试提取 JSON 代码块内容
                var jsonMatch = Regex.Match(responseText, @"```json\s*(.*?)\s*```", RegexOptions.Singleline);
                string jsonContent;
                
                if (jsonMatch.Success)
                {
                    // 从代码块中提取 JSON
                    jsonContent = jsonMatch.Groups[1].Value;
                }
                else if (responseText.Trim().StartsWith('{'))
                {
                    // 直接是 JSON 格式
                    jsonContent = responseText.Trim();
                }
                else
                {
                    // 降级处理：如果没有 JSON 格式，使用文本分析方法
                    return AnalyzeProofreadText(responseText);
                }

                // 统一使用 JSON 解析
                dynamic result = JsonConvert.DeserializeObject(jsonContent);
                // The ?? defaults apply when a field reads as null: score 80, no improvement
                // needed, and empty feedback and suggestions.
                if (result == null) return null;

                return new ProofreadResult
                {
                    QualityScore = (int)(result.qualityScore ?? 80),
                    NeedsImprovement = result.needsImprovement ?? false,
                    Feedback = result.feedback ?? "",
                    Suggestions = result.suggestions ?? ""
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "解析校对响应失败: {Response}", responseText);
                // A parse or conversion error falls back to keyword analysis of the raw reply.
                return AnalyzeProofreadText(responseText);
            }
        }

        /// <summary>
        /// 分析校对文本内容 - 根据关键词估算评分
        /// </summary>
        private ProofreadResult AnalyzeProofreadText(string responseText)
        {
            // Lower-casing changes only letters that have case, so the Chinese keywords match as
            // written. Because && binds tighter than ||, the text counts as negative if it has any
            // of the five hint words, or if it has neither approval word. A reply that only calls
            // the translation 准确 scores 88; a reply containing neither approval word scores 75.
            var text = responseText.ToLower();

            // 简单的文本分析逻辑
            var hasNegativeIndicators = text.Contains("需改进") ||
                                        text.Contains("建议") ||
                                        text.Contains("不够") ||
                                        text.Contains("可以更") ||
                                        text.Contains("应该") ||
                                        !text.Contains("准确") &&
                                        !text.Contains("合适");

            // 根据反馈质量设置分数
            var estimatedScore = hasNegativeIndicators ? 75 : 88;

            // A negative reading scores 75 and also sets NeedsImprovement, so it never passes the
            // loop's test. The positive reading passes only when the minimum is 88 or lower. The
            // whole reply becomes the feedback for the next improvement prompt.
            return new ProofreadResult
            {
                QualityScore = estimatedScore,
                NeedsImprovement = hasNegativeIndicators,
                Feedback = responseText,
                Suggestions = hasNegativeIndicators ? "建议根据反馈进行改进" : ""
            };
        }
    }
}
