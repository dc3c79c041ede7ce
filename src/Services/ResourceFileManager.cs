/*
 * Reads and writes translation resources in two formats: flat JSON objects mapping string keys to
 * string values, and ResX files handled through System.Resources.NetStandard. The JSON path merges
 * in one call: it loads the file, adds only keys not already present, and rewrites the whole file.
 * The ResX path splits that work: the caller loads entries as data nodes, then hands them back
 * with the new ones to be written out. On failure, the JSON loader and the node loader rethrow,
 * the plain ResX loader logs and returns what it has read, and the savers return false.
 */
using Microsoft.Extensions.Logging;
using RALVAVEX.I18n.Interfaces;
using System.Resources.NetStandard;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RALVAVEX.I18n.Services;

/// <summary>
/// 资源文件管理服务实现
/// </summary>
public class ResourceFileManager : IResourceFileManager
{
    private readonly ILogger<ResourceFileManager> _logger;

    /// <summary>
    /// 构造函数
    /// </summary>
    public ResourceFileManager(ILogger<ResourceFileManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 加载 JSON 资源文件
    /// </summary>
    public async Task<Dictionary<string, string>> LoadResourceFileAsync(string filePath)
    {
        // The caller gets an empty dictionary when the file is missing; a file that exists but
        // cannot be read or parsed throws, so an update never rewrites it with new keys alone.
        var resources = new Dictionary<string, string>();

        try
        {
            if (File.Exists(filePath))
            {
                var json = await File.ReadAllTextAsync(filePath);
                // Any parse failure or a value that is not a string throws and is rethrown below.
                // A JSON null literal deserialises to null and leaves the result empty.
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (data != null)
                {
                    resources = data;
                }
                _logger.LogDebug("加载资源文件: {FilePath}, 条目数: {Count}", filePath, resources.Count);
            }
            else
            {
                _logger.LogDebug("资源文件不存在: {FilePath}", filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载资源文件失败: {FilePath}", filePath);
            throw;
        }

        return resources;
    }

    /// <summary>
    /// 保存 JSON 资源文件
    /// </summary>
    public async Task<bool> SaveResourceFileAsync(string filePath, Dictionary<string, string> resources)
    {
        try
        {
            // 确保目录存在
            var directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName yields an empty string for a bare file name; the file then lands
            // relative to the current directory and no folder is created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            var json = JsonSerializer.Serialize(resources, options);
            // WriteAllTextAsync replaces the whole file, so every key that should be kept must be
            // in the dictionary passed in.
            await File.WriteAllTextAsync(filePath, json);
            
            _logger.LogDebug("保存资源文件: {FilePath}, 条目数: {Count}", filePath, resources.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存资源文件失败: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// 更新 JSON 资源文件
    /// </summary>
    public async Task<int> UpdateResourceFileAsync(string filePath, Dictionary<string, string> newResources)
    {
        try
        {
            // Returns before touching the disk, so an empty update never creates or rewrites the
            // file.
            if (newResources.Count == 0)
            {
                return 0;
            }

            var existing = await LoadResourceFileAsync(filePath);
            var addedCount = 0;

            // Existing keys win. With a file holding {a:1, b:2} and new entries {b:9, c:3}, only c
            // is added, b keeps 2, and the method returns 1.
            foreach (var resource in newResources)
            {
                if (!existing.ContainsKey(resource.Key))
                {
                    existing[resource.Key] = resource.Value;
                    addedCount++;
                }
            }

            if (addedCount > 0)
            {
                // The file is written only when at least one key was added, so an update with
                // nothing new leaves the file unchanged. A failed write returns 0.
                if (!await SaveResourceFileAsync(filePath, existing))
                {
                    return 0;
                }
                _logger.LogInformation("更新资源文件: {FilePath}, 新增 {Count} 个条目", filePath, addedCount);
            }

            return addedCount;
        }
        catch (Exception ex)
        {
            // Reached when the existing file cannot be read or parsed, since LoadResourceFileAsync
            // rethrows; the file is left as it was.
            _logger.LogError(ex, "更新资源文件失败: {FilePath}", filePath);
            return 0;
        }
    }

    /// <summary>
    /// 加载 ResX 资源文件
    /// </summary>
    public Dictionary<string, string> LoadResXResourceFile(string filePath)
    {
        var resources = new Dictionary<string, string>();

        try
        {
            if (File.Exists(filePath))
            {
                // With default reader settings, entries come back as resolved values. Entries
                // whose value is not a string, such as images or other typed data, are skipped by
                // the check below.
                using var reader = new ResXResourceReader(filePath);
                foreach (System.Collections.DictionaryEntry entry in reader)
                {
                    if (entry.Key is string key && entry.Value is string value)
                    {
                        resources[key] = value;
                    }
                }
                _logger.LogDebug("加载 ResX 资源文件: {FilePath}, 条目数: {Count}", filePath, resources.Count);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed here, unlike the JSON loader. The caller receives
            // whatever entries were read before the failure, possibly none.
            _logger.LogError(ex, "加载 ResX 资源文件失败: {FilePath}", filePath);
        }

        return resources;
    }

    /// <summary>
    /// 保存 ResX 资源文件
    /// </summary>
    public bool SaveResXResourceFile(string filePath, Dictionary<string, (string value, string? comment)> resources)
    {
        try
        {
            // 确保目录存在
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The writer creates or overwrites the file, so only the entries passed in survive.
            // The content is produced when the writer is disposed at the end of the try block, so
            // a failure there still lands in the catch and returns false.
            using var writer = new ResXResourceWriter(filePath);
            foreach (var resource in resources)
            {
                var node = new ResXDataNode(resource.Key, resource.Value.value);
                // Null or empty comments are left off the node rather than written as blank
                // comments.
                if (!string.IsNullOrEmpty(resource.Value.comment))
                {
                    node.Comment = resource.Value.comment;
                }
                writer.AddResource(node);
            }

            _logger.LogDebug("保存 ResX 资源文件: {FilePath}, 条目数: {Count}", filePath, resources.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存 ResX 资源文件失败: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// 加载 ResX 资源文件（返回包含注释的对象）
    /// </summary>
    /// <param name="filePath">ResX 文件路径</param>
    /// <returns>资源字典，键为资源名称，值为 ResX 数据节点</returns>
    public Dictionary<string, object> LoadResXResourceFileAsObjects(string filePath)
    {
        var resources = new Dictionary<string, object>();

        try
        {
            if (File.Exists(filePath))
            {
                using var reader = new ResXResourceReader(filePath);
                // Data nodes keep each entry's comment and type information and are not limited to
                // strings. UpdateResXResourceFile writes such nodes back as they are, so comments
                // survive a rewrite.
                reader.UseResXDataNodes = true;
                
                foreach (System.Collections.DictionaryEntry entry in reader)
                {
                    if (entry.Key is string key && entry.Value != null)
                    {
                        resources[key] = entry.Value;
                    }
                }
                
                _logger.LogDebug("加载 ResX 资源文件为对象: {FilePath}, 条目数: {Count}", filePath, resources.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载 ResX 资源文件为对象失败: {FilePath}", filePath);
            // Unlike LoadResXResourceFile, a failure here reaches the caller after logging instead
            // of looking like an empty file.
            throw;
        }

        return resources;
    }

    /// <summary>
    /// 更新 ResX 资源文件（合并新条目，保留注释）
    /// </summary>
    /// <param name="filePath">ResX 文件路径</param>
    /// <param name="existingResources">现有资源</param>
    /// <param name="newResources">待添加的新资源</param>
    /// <returns>是否成功</returns>
    public bool UpdateResXResourceFile(string filePath, Dictionary<string, object> existingResources, Dictionary<string, object> newResources)
    {
        try
        {
            // 确保目录存在
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Opening the writer replaces the file, so existing entries must be passed in to be
            // kept. They are written first, then the new ones.
            using var writer = new ResXResourceWriter(filePath);
            
            // 添加现有资源（保留原始 ResXDataNode 以保持注释）
            foreach (var resource in existingResources)
            {
                // A node is written under its own name with its own comment; the dictionary key is
                // not used for it.
                if (resource.Value is ResXDataNode node)
                {
                    writer.AddResource(node);
                }
                else
                {
                    // Any other value is written under the dictionary key as a plain resource
                    // without a comment.
                    writer.AddResource(resource.Key, resource.Value);
                }
            }
            
            // 添加新资源
            foreach (var resource in newResources)
            {
                if (resource.Value is ResXDataNode node)
                {
                    writer.AddResource(node);
                }
                else
                {
                    writer.AddResource(resource.Key, resource.Value);
                }
            }

            // The logged counts are the sizes of the two input dictionaries, not a count of keys
            // actually added.
            _logger.LogDebug("更新 ResX 资源文件: {FilePath}, 现有: {ExistingCount}, 新增: {NewCount}", 
                filePath, existingResources.Count, newResources.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "更新 ResX 资源文件失败: {FilePath}", filePath);
            return false;
        }
    }
}
