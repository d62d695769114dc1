#pragma warning disable
namespace Refit.Implementation
{
    using global::System;
    using global::System.Net.Http;
    using global::System.Threading;
    using global::Microsoft.Extensions.Logging;
            using global::System.Threading.Tasks;
    using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::System.Net.Http.Headers;
using global::Refit;

    /// <summary>
    /// An older Refit's source generator wrote this class. Refit's generator now builds the
    /// IToolHttpApi client at compile time, so this class is compiled and not used.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::Evmevik.Application.UploadBadgeOfflineRefitInternalGenerated.Preserve]
    [global::System.Reflection.Obfuscation(Exclude = true)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal static class Generated
    {
    /// <inheritdoc />
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::Evmevik.Application.UploadBadgeOfflineRefitInternalGenerated.Preserve]
    [global::System.Reflection.Obfuscation(Exclude = true)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    private class EvmevikApplicationUploadBadgeOfflineServiceIToolHttpApi : global::Evmevik.Application.UploadBadgeOffline.Service.IToolHttpApi
    {
        /// <summary>
        /// Every request function built below sends through this client, so relative routes such as
        /// /badge-offline-api/tools/... resolve against its base address.
        /// </summary>
        public global::System.Net.Http.HttpClient Client { get; }
        /// <summary>
        /// Refit builder that turns an IToolHttpApi method, found by name and parameter types, into
        /// a function that builds and sends the HTTP request.
        /// </summary>
        readonly IRequestBuilder requestBuilder;

        /// <inheritdoc />
        public EvmevikApplicationUploadBadgeOfflineServiceIToolHttpApi(HttpClient client, IRequestBuilder requestBuilder)
        {
            Client = client;
            this.requestBuilder = requestBuilder;
        }

        
        
        /// <inheritdoc />
        public async Task<global::Evmevik.Application.UploadBadgeOffline.Dto.FurionApiResponse<global::Evmevik.Application.UploadBadgeOffline.Dto.CommonInfoDto>> GetCommonInfo(string tenantId, CancellationToken cancellationToken)
        {
            // Values must follow the order of ______typeParameters and the interface signature,
            // because the built function reads arguments by position; the CancellationToken
            // travels in this array too.
            var arguments = new object[] { tenantId, cancellationToken };
            // The null last argument means no generic type arguments are supplied, since none of
            // these interface methods is generic.
            var func = requestBuilder.BuildRestResultFuncForMethod("GetCommonInfo", ______typeParameters , null);

            try
            {
                // The returned function yields object, so this cast throws InvalidCastException if
                // the built function's task has a different result type.
                var result = (global::System.Threading.Tasks.Task<global::Evmevik.Application.UploadBadgeOffline.Dto.FurionApiResponse<global::Evmevik.Application.UploadBadgeOffline.Dto.CommonInfoDto>>)func(Client, arguments);
                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // caller's synchronization context, such as a UI thread.
                return await result.ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        
        
        /// <inheritdoc />
        public async Task<global::System.Net.Http.HttpResponseMessage> DownloadUpdateAsync()
        {
            var arguments = new object[] { };
            // An empty Type array selects the parameterless method; unlike the other methods, it
            // is allocated on each call rather than cached in a static field.
            var func = requestBuilder.BuildRestResultFuncForMethod("DownloadUpdateAsync", new global::System.Type[] {  } , null);

            try
            {
                // The raw HttpResponseMessage is handed back without deserialization, so the
                // caller reads its content and is responsible for disposing it.
                var result = (global::System.Threading.Tasks.Task<global::System.Net.Http.HttpResponseMessage>)func(Client, arguments);
                return await result.ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        

        
        /// <inheritdoc />
        public async Task<global::System.Net.Http.HttpResponseMessage> ClientLogAsync(global::Evmevik.Application.UploadBadgeOffline.Dto.ClientLogInput input)
        {
            // The single argument pairs with ______typeParameters0, which lists only
            // ClientLogInput.
            var arguments = new object[] { input };
            var func = requestBuilder.BuildRestResultFuncForMethod("ClientLogAsync", ______typeParameters0 , null);

            try
            {
                var result = (global::System.Threading.Tasks.Task<global::System.Net.Http.HttpResponseMessage>)func(Client, arguments);
                return await result.ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        
        
        
        
        /// <inheritdoc />
        async Task<global::Evmevik.Application.UploadBadgeOffline.Dto.FurionApiResponse<global::Evmevik.Application.UploadBadgeOffline.Dto.CommonInfoDto>> global::Evmevik.Application.UploadBadgeOffline.Service.IToolHttpApi.GetCommonInfo(string tenantId, CancellationToken cancellationToken)
        {
            // Calls made through an IToolHttpApi reference run this explicit implementation, not
            // the public method above, so any change to request handling must be made in both
            // copies.
            var arguments = new object[] { tenantId, cancellationToken };
            // ______typeParameters1 holds the same types as ______typeParameters, so both copies
            // resolve the same GetCommonInfo method.
            var func = requestBuilder.BuildRestResultFuncForMethod("GetCommonInfo", ______typeParameters1 , null);

            try
            {
                var result = (global::System.Threading.Tasks.Task<global::Evmevik.Application.UploadBadgeOffline.Dto.FurionApiResponse<global::Evmevik.Application.UploadBadgeOffline.Dto.CommonInfoDto>>)func(Client, arguments);
                return await result.ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        
        /// <inheritdoc />
        async Task<global::System.Net.Http.HttpResponseMessage> global::Evmevik.Application.UploadBadgeOffline.Service.IToolHttpApi.DownloadUpdateAsync()
        {
            // Same empty argument and type arrays as the public DownloadUpdateAsync.
            var arguments = new object[] { };
            var func = requestBuilder.BuildRestResultFuncForMethod("DownloadUpdateAsync", new global::System.Type[] {  } , null);

            try
            {
                var result = (global::System.Threading.Tasks.Task<global::System.Net.Http.HttpResponseMessage>)func(Client, arguments);
                return await result.ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        

        
        /// <inheritdoc />
        async Task<global::System.Net.Http.HttpResponseMessage> global::Evmevik.Application.UploadBadgeOffline.Service.IToolHttpApi.ClientLogAsync(global::Evmevik.Application.UploadBadgeOffline.Dto.ClientLogInput input)
        {
            // ______typeParameters2 matches ______typeParameters0, so both ClientLogAsync copies
            // resolve the same method.
            var arguments = new object[] { input };
            var func = requestBuilder.BuildRestResultFuncForMethod("ClientLogAsync", ______typeParameters2 , null);

            try
            {
                var result = (global::System.Threading.Tasks.Task<global::System.Net.Http.HttpResponseMessage>)func(Client, arguments);
                return await result.ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        
        
        /// <summary>
        /// Static readonly, so every lookup reuses one array. The types must stay in step with the
        /// GetCommonInfo signature (string, CancellationToken), or the lookup will not match.
        /// </summary>
        private static readonly global::System.Type[] ______typeParameters = new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) };
/// <summary>
/// Parameter types for ClientLogAsync, in signature order.
/// </summary>
private static readonly global::System.Type[] ______typeParameters0 = new global::System.Type[] { typeof(global::Evmevik.Application.UploadBadgeOffline.Dto.ClientLogInput) };
private static readonly global::System.Type[] ______typeParameters1 = new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) };
private static readonly global::System.Type[] ______typeParameters2 = new global::System.Type[] { typeof(global::Evmevik.Application.UploadBadgeOffline.Dto.ClientLogInput) };        
        }
    }
}
#pragma warning restore
