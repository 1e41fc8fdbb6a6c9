/*
 * Models a receipt read from JSON, mapping snake_case keys to properties and accepting numeric
 * fields sent as strings. Assigning OriginalFilename decodes Base64 MIME encoded words, and
 * FileSizeFormatted, IsPdf and IsImage derive display values from FileSize and MimeType.
 */
using System.Text.Json.Serialization;

namespace AccountingSaaS.UI.Models;

public class Receipt
{
    [JsonPropertyName("id")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int Id { get; set; }
    
    [JsonPropertyName("original_filename")]
    public string OriginalFilename 
    { 
        get => _originalFilename; 
        // The decoded form is what gets stored; null or empty input is stored unchanged.
        set => _originalFilename = DecodeMimeString(value); 
    }

    private string DecodeMimeString(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        
        try
        {
            // 匹配 MIME Encoded Words 标准: =?charset?encoding?text?=
            // 例如: =?GBK?B?xxxxx?= 或 =?UTF-8?Q?xxxxx?=
            var regex = new System.Text.RegularExpressions.Regex(@"=\?([A-Za-z0-9\-_]+)\?([BbQq])\?(.+?)\?=");
            // The lazy text group stops at the first "?=", so several encoded words are replaced
            // one by one and text around them stays, as in "a =?UTF-8?B?<b64>?= b" keeping "a "
            // and " b".
            return regex.Replace(input, match =>
            {
                var charsetName = match.Groups[1].Value;
                var encoding = match.Groups[2].Value.ToUpper();
                var text = match.Groups[3].Value;

                try
                {
                    // An unknown charset or invalid Base64 throws here, and the inner catch keeps
                    // just that encoded word unchanged.
                    var charset = System.Text.Encoding.GetEncoding(charsetName);
                    byte[] bytes;

                    if (encoding == "B")
                    {
                        bytes = Convert.FromBase64String(text);
                    }
                    else
                    {
                        // Q-encoding is not decoded; keep the original encoded word
                        return match.Value;
                    }

                    return charset.GetString(bytes);
                }
                catch
                {
                    return match.Value; // Fallback to original encoded word
                }
            });
        }
        catch
        {
            // If the replacement itself fails, the whole input is kept.
            return input;
        }
    }

    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;
    
    private string _originalFilename = string.Empty;
    
    [JsonPropertyName("file_size")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int FileSize { get; set; }
    
    [JsonPropertyName("mime_type")]
    public string MimeType { get; set; } = string.Empty;
    
    /// <summary>
    /// 关联的交易ID（手动上传的票据此字段可能为空）
    /// </summary>
    [JsonPropertyName("transaction_id")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? TransactionId { get; set; }
    
    /// <summary>
    /// 备注
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }
    
    [JsonPropertyName("uploaded_at")]
    public string? UploadedAt { get; set; }
    
    /// <summary>
    /// 获取人类可读的文件大小格式
    /// </summary>
    public string FileSizeFormatted
    {
        get
        {
            // Binary units: 1023 gives "1023 B", 1536 gives "1.5 KB", 1048576 gives "1.00 MB",
            // with the current culture's decimal separator.
            if (FileSize < 1024) return $"{FileSize} B";
            if (FileSize < 1024 * 1024) return $"{FileSize / 1024.0:F1} KB";
            return $"{FileSize / (1024.0 * 1024.0):F2} MB";
        }
    }
    
    /// <summary>
    /// 判断是否为PDF文件
    /// </summary>
    public bool IsPdf => MimeType == "application/pdf";
    
    /// <summary>
    /// 判断是否为图片文件
    /// </summary>
    public bool IsImage => MimeType.StartsWith("image/");
}
