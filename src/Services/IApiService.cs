namespace TaldeNo.Services
{
    /// <summary>
    /// REST calls to the mobile API. Authorized calls carry the stored Basic header; a non-success
    /// answer comes back as default(T).
    /// </summary>
    public interface IApiService
    {
        Task<T> GetAsync<T>(string endpoint, bool authorizedEndpoint = true);

        Task<T> PostAsync<T>(string endpoint, HttpContent content, bool authorizedEndpoint = true);

        Task<T> PutAsync<T>(string endpoint, HttpContent content, bool authorizedEndpoint = true);

        /// <summary>
        /// Sends PATCH.
        /// </summary>
        Task<T> SendAsync<T>(string endpoint, HttpContent content, bool authorizedEndpoint = true);

        /// <summary>
        /// Sends PATCH and reports only whether the server accepted it.
        /// </summary>
        Task<bool> SendAsyncWithNoDataReturn(string endpoint, HttpContent content, bool authorizedEndpoint = true);

        Task<T> DeleteAsync<T>(string endpoint, bool authorizedEndpoint = true);
    }
}
