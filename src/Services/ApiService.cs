/*
 * Wraps one HttpClient for typed REST calls: each public method first sets or clears the Basic
 * authorization header, then sends the request. HandleResponse deserializes the body on success
 * and gives default(T) otherwise. A cancellation or timeout is reported to App Center Crashes and
 * returns default(T) or false. Other exceptions are reported and rethrown, except in
 * SendAsyncWithNoDataReturn, which returns false. The header lives on the shared client, so the
 * authorization step runs before every send.
 */
using TaldeNo.Extensions;
using TaldeNo.Interfaces;
using Microsoft.AppCenter.Crashes;
using System.Net.Http.Headers;

namespace TaldeNo.Services {
    public class ApiService : IApiService {
        #region Properties
        private HttpClient Client { get; set; }
        #endregion
        #region Constructor
        public ApiService() {
            if (Client == null) {
                Client = new HttpClient();
                // A request running past 120 seconds is cancelled, and HttpClient raises a
                // TaskCanceledException, which the OperationCanceledException handlers below
                // catch.
                Client.Timeout = TimeSpan.FromSeconds(120);
            }
        }
        #endregion
        #region Implementation of IApiService
        /// <summary>
        /// Returns default(T) both for a non-success status and for a cancelled or timed-out
        /// request.
        /// </summary>
        public async Task<T> GetAsync<T>(string endpoint, bool authorizedEndpoint = true) {
            try {
                await AddOrRemoveAuthorization(authorizedEndpoint);
                var response = await Client.GetAsync(endpoint);
                return await HandleResponse<T>(response);
            }
            catch (OperationCanceledException e) {
                Crashes.TrackError(e);
                return default(T);
            }
            catch (Exception e) {
                Crashes.TrackError(e);
                throw e;
            }
        }
        public async Task<T> PostAsync<T>(string endpoint, HttpContent content, bool authorizedEndpoint = true) {
            try {
                await AddOrRemoveAuthorization(authorizedEndpoint);
                var response = await Client.PostAsync(endpoint, content);
                return await HandleResponse<T>(response);
            }
            catch (OperationCanceledException e) {
                Crashes.TrackError(e);
                return default(T);
            }
            catch (Exception e) {
                Crashes.TrackError(e);
                throw e;
            }
        }
        public async Task<T> PutAsync<T>(string endpoint, HttpContent content, bool authorizedEndpoint = true) {
            try {
                await AddOrRemoveAuthorization(authorizedEndpoint);
                var response = await Client.PutAsync(endpoint, content);
                return await HandleResponse<T>(response);
            }
            catch (OperationCanceledException e) {
                Crashes.TrackError(e);
                return default(T);
            }
            catch (Exception e) {
                Crashes.TrackError(e);
                throw e;
            }
        }
        /// <summary>
        /// Always sends a PATCH request, whatever the name suggests.
        /// </summary>
        public async Task<T> SendAsync<T>(string endpoint, HttpContent content, bool authorizedEndpoint = true) {
            try {
                await AddOrRemoveAuthorization(authorizedEndpoint);
                var request = new HttpRequestMessage(HttpMethod.Patch, endpoint) { Content = content };
                var response = await Client.SendAsync(request);
                return await HandleResponse<T>(response);
            }
            catch (OperationCanceledException e) {
                Crashes.TrackError(e);
                return default(T);
            }
            catch (Exception e) {
                Crashes.TrackError(e);
                throw e;
            }
        }
        /// <summary>
        /// Also PATCH, but ignores the body and reports only whether the status was 2xx; any
        /// exception, not just cancellation, becomes false.
        /// </summary>
        public async Task<bool> SendAsyncWithNoDataReturn(string endpoint, HttpContent content, bool authorizedEndpoint = true) {
            try {
                await AddOrRemoveAuthorization(authorizedEndpoint);
                var request = new HttpRequestMessage(HttpMethod.Patch, endpoint) { Content = content };
                HttpResponseMessage response = await Client.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException e) {
                Crashes.TrackError(e);
                return false;
            }
            catch (Exception e) {
                Crashes.TrackError(e);
                return false;
            }
        }
        public async Task<T> DeleteAsync<T>(string endpoint, bool authorizedEndpoint = true) {
            try {
                await AddOrRemoveAuthorization(authorizedEndpoint);
                var response = await Client.DeleteAsync(endpoint);
                return await HandleResponse<T>(response);
            }
            catch (OperationCanceledException e) {
                Crashes.TrackError(e);
                return default(T);
            }
            catch (Exception e) {
                Crashes.TrackError(e);
                throw e;
            }
        }
        #endregion
        #region Private Helpers
        /// <summary>
        /// Changes the shared client's DefaultRequestHeaders, so the setting stays until the next
        /// call changes it; a call with authorizedEndpoint false clears a header a previous call
        /// set.
        /// </summary>
        private async Task AddOrRemoveAuthorization(bool authorizedEndpoint) {
            if (authorizedEndpoint) {
                // The stored value becomes the Basic credential exactly as read, so it must
                // already be in its encoded form.
                var authHeader = await SecureStorage.GetAsync("APIAuthHeader");
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);
            }
            else Client.DefaultRequestHeaders.Authorization = null;
        }
        /// <summary>
        /// Success means a 200–299 status; other statuses are not thrown but mapped to default(T),
        /// so a 404 from GetAsync&lt;SomeClass&gt; yields null.
        /// </summary>
        private async Task<T> HandleResponse<T>(HttpResponseMessage response) {
            if (response.IsSuccessStatusCode) {
                return await response.ReadAndDeserialize<T>();
            }
            return default(T);
        }
        #endregion
    }
}
