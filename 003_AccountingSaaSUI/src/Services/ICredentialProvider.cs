namespace AccountingSaaS.UI.Services
{
    /// <summary>
    /// SDK認証情報プロバイダーのインターフェース
    /// IAppStateを直接参照せず、認証情報にアクセスするための抽象化
    /// </summary>
    public interface ICredentialProvider
    {
        /// <summary>
        /// 認証済みかどうか
        /// </summary>
        bool HasCredentials => CurrentUserId.HasValue && (!string.IsNullOrEmpty(CurrentToken) || !string.IsNullOrEmpty(CurrentPassword));

        /// <summary>
        /// トークンが存在するかどうか
        /// </summary>
        bool HasToken => !string.IsNullOrEmpty(CurrentToken);

        /// <summary>
        /// 暗号化キーが存在するかどうか
        /// </summary>
        bool HasEncryptionKey => !string.IsNullOrEmpty(CurrentEncryptionKey);

        /// <summary>
        /// 現在のユーザーID
        /// </summary>
        int? CurrentUserId { get; }

        /// <summary>
        /// 現在のAPIトークン（SDK認証用）
        /// </summary>
        string? CurrentToken { get; }

        /// <summary>
        /// 現在のPIN（後方互換性のため残す）
        /// </summary>
        [Obsolete("Use CurrentToken instead for API authentication")]
        string? CurrentPassword { get; }

        /// <summary>
        /// 現在のデータ暗号化キー
        /// </summary>
        string? CurrentEncryptionKey { get; }

        /// <summary>
        /// ログアウトイベント
        /// </summary>
        event Action? OnLogout;
    }
}
