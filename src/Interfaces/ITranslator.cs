using RALVAVEX.I18n.Models;

namespace RALVAVEX.I18n.Interfaces
{
    /// <summary>
    /// 翻译器
    /// </summary>
    public interface ITranslator
    {
        /// <summary>
        /// 翻译单条文本
        /// </summary>
        Task<TranslationResponse> TranslateAsync(TranslationRequest request);

        /// <summary>
        /// 批量翻译
        /// </summary>
        Task<IEnumerable<TranslationResponse>> TranslateBatchAsync(IEnumerable<TranslationRequest> requests);
    }
}
