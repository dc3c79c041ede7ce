namespace RALVAVEX.I18n.Interfaces
{
    /// <summary>
    /// 资源文件管理服务
    /// </summary>
    public interface IResourceFileManager
    {
        /// <summary>
        /// 加载 JSON 资源文件
        /// </summary>
        Task<Dictionary<string, string>> LoadResourceFileAsync(string filePath);

        /// <summary>
        /// 保存 JSON 资源文件
        /// </summary>
        Task<bool> SaveResourceFileAsync(string filePath, Dictionary<string, string> resources);

        /// <summary>
        /// 更新 JSON 资源文件，只新增不存在的键，返回新增条目数
        /// </summary>
        Task<int> UpdateResourceFileAsync(string filePath, Dictionary<string, string> newResources);

        /// <summary>
        /// 加载 ResX 资源文件
        /// </summary>
        Dictionary<string, string> LoadResXResourceFile(string filePath);

        /// <summary>
        /// 保存 ResX 资源文件
        /// </summary>
        bool SaveResXResourceFile(string filePath, Dictionary<string, (string value, string? comment)> resources);

        /// <summary>
        /// 加载 ResX 资源文件（返回包含注释的对象）
        /// </summary>
        Dictionary<string, object> LoadResXResourceFileAsObjects(string filePath);

        /// <summary>
        /// 更新 ResX 资源文件（合并新条目，保留注释）
        /// </summary>
        bool UpdateResXResourceFile(string filePath, Dictionary<string, object> existingResources, Dictionary<string, object> newResources);
    }
}
