/*
 * Implements the client's HTTP API interfaces on top of Refit. Each class wraps an HttpClient and
 * a Refit IRequestBuilder. Each method hands its arguments to a request function that the builder
 * produces from the interface method's name and parameter types. Refit takes the route, verb and
 * body handling from the interface method itself, so these classes only look up, invoke and cast.
 * Initialize is a module initializer, so it runs when the module loads; its DynamicDependency on
 * Generated tells the trimmer to keep all of that type's members even though nothing calls them by
 * name.
 */
namespace Refit.Implementation
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.Specialized;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Net;
    using global::System.Net.Http;
    using global::System.Net.Http.Headers;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::System.Web;
    using global::Newtonsoft.Json;
    using global::Refit;

    /// <inheritdoc />
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    [global::Lantevel.ClientRefitInternalGenerated.Preserve]
    [global::System.Reflection.Obfuscation(Exclude=true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static partial class Generated
    {
        /// <inheritdoc />
        [ModuleInitializer]
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(global::Refit.Implementation.Generated))]
        public static void Initialize()
        {
        }

        [ExcludeFromCodeCoverage]
        [DebuggerNonUserCode]
        [global::Lantevel.ClientRefitInternalGenerated.Preserve]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated code.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Generated code.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1859:Use concrete types when possible for improved performance", Justification = "Generated code.")]
        private partial class LantevelClientApiICommonApiService : global::Lantevel.Client.Api.ICommonApiService
        {
            /// <summary>
            /// Refit's builder for ICommonApiService. Given a method name and parameter types, it
            /// returns a function that takes the HttpClient and an argument array, sends the
            /// request and returns a task.
            /// </summary>
            private readonly global::Refit.IRequestBuilder requestBuilder;

            /// <inheritdoc />
            public global::System.Net.Http.HttpClient Client { get; }

            /// <inheritdoc />
            public LantevelClientApiICommonApiService(global::System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                // All three endpoints of this class go through this HttpClient, so its BaseAddress
                // and default headers apply to each of them.
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::UserDto> SignUpAsync(global::Lantevel.Client.Auth.OAuthUserInfo request)
            {
                // Arguments are boxed into an array in declaration order. The builder's function
                // maps position i to the i-th parameter of the interface method, so this order
                // must match the interface.
                var ______arguments = new object[] { request };
                // The name and ______typeParameters together pick the interface method; the type
                // list is what separates overloads that share a name.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("SignUpAsync", ______typeParameters);
                
                // The function returns a plain object that is really a Task<UserDto>. The cast
                // must match the interface's return type or an InvalidCastException is thrown at
                // call time. ConfigureAwait(false) keeps the continuation off the caller's
                // synchronization context.
                return await ((global::System.Threading.Tasks.Task<global::UserDto>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Dtos.CashDto> SubCashInfoAsync(global::Lantevel.Client.Models.Requests.SubCashRequest request)
            {
                var ______arguments = new object[] { request };
                // Same pattern as SignUpAsync, with SubCashRequest as the only parameter type and
                // CashDto as the result.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("SubCashInfoAsync", ______typeParameters0);
                
                return await ((global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Dtos.CashDto>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Requests.RechargeResponse> RechargeAsync(global::Lantevel.Client.Models.Requests.VerifyPurchaseRequest request)
            {
                var ______arguments = new object[] { request };
                // Same pattern, with VerifyPurchaseRequest in and RechargeResponse out.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("RechargeAsync", ______typeParameters1);
                
                return await ((global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Requests.RechargeResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <summary>
            /// One static parameter-type array per method, built once for the class. The numeric
            /// suffix follows method order: no suffix for SignUpAsync, 0 for SubCashInfoAsync, 1
            /// for RechargeAsync.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters = new global::System.Type[] { typeof(global::Lantevel.Client.Auth.OAuthUserInfo) };

            private static readonly global::System.Type[] ______typeParameters0 = new global::System.Type[] { typeof(global::Lantevel.Client.Models.Requests.SubCashRequest) };

            private static readonly global::System.Type[] ______typeParameters1 = new global::System.Type[] { typeof(global::Lantevel.Client.Models.Requests.VerifyPurchaseRequest) };
        }

        [ExcludeFromCodeCoverage]
        [DebuggerNonUserCode]
        [global::Lantevel.ClientRefitInternalGenerated.Preserve]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated code.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Generated code.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1859:Use concrete types when possible for improved performance", Justification = "Generated code.")]
        private partial class LantevelClientApiIOdataApiService : global::Lantevel.Client.Api.IOdataApiService
        {
            /// <summary>
            /// Builder for IOdataApiService; it works the same way as in the class above but serves
            /// a single query method.
            /// </summary>
            private readonly global::Refit.IRequestBuilder requestBuilder;

            /// <inheritdoc />
            public global::System.Net.Http.HttpClient Client { get; }

            /// <inheritdoc />
            public LantevelClientApiIOdataApiService(global::System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Responses.ODataResponse<global::UserDto>> GetUserCashInfoAsync(string select)
            {
                // The select string is the only argument and is passed to Refit unchanged, so
                // whatever select expression the caller builds decides which fields come back.
                var ______arguments = new object[] { select };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUserCashInfoAsync", ______typeParameters);
                
                // The result is the ODataResponse wrapper around UserDto, not a bare UserDto, so
                // callers unwrap it themselves.
                return await ((global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Responses.ODataResponse<global::UserDto>>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <summary>
            /// A single-entry type list matching the one string parameter.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters = new global::System.Type[] { typeof(string) };
        }

        [ExcludeFromCodeCoverage]
        [DebuggerNonUserCode]
        [global::Lantevel.ClientRefitInternalGenerated.Preserve]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated code.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "VSTHRD200:Use \"Async\" suffix for async methods", Justification = "Generated code.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1859:Use concrete types when possible for improved performance", Justification = "Generated code.")]
        private partial class LantevelClientApiIProjectApiService : global::Lantevel.Client.Api.IProjectApiService
        {
            /// <summary>
            /// Builder for IProjectApiService, which covers configuration, sign-in, ad-based
            /// recharge, conversations, avatars and audio upload through one HttpClient.
            /// </summary>
            private readonly global::Refit.IRequestBuilder requestBuilder;

            /// <inheritdoc />
            public global::System.Net.Http.HttpClient Client { get; }

            /// <inheritdoc />
            public LantevelClientApiIProjectApiService(global::System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Responses.ConfigureResponse> GetConfigurationAsync(global::Lantevel.Client.Models.Requests.ConfigureRequest request)
            {
                // ConfigureRequest carries the app name; this is the call ConfigurationService
                // makes before any Supabase client exists.
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetConfigurationAsync", ______typeParameters);
                
                return await ((global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Responses.ConfigureResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::UserDto> SignInAsync(global::Lantevel.Client.Auth.OAuthUserInfo request)
            {
                // Takes the same OAuthUserInfo type that ICommonApiService.SignUpAsync takes. In
                // the sign-in flow both receive the same AppData.OAuthInfo object, sign-up first.
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("SignInAsync", ______typeParameters0);
                
                return await ((global::System.Threading.Tasks.Task<global::UserDto>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::UserDto> GetUserWithAdsViewAsync()
            {
                // With no parameters the argument array is empty and the lookup uses
                // Type.EmptyTypes instead of a stored array. That is why the numbered arrays skip
                // this method, and RechargeCashFromAdsAsync uses ______typeParameters1.
                var ______arguments = new object[] {  };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUserWithAdsViewAsync", global::System.Type.EmptyTypes);
                
                return await ((global::System.Threading.Tasks.Task<global::UserDto>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::UserDto> RechargeCashFromAdsAsync(global::Lantevel.Client.Models.Requests.RechargeCashRequest request)
            {
                // Same request pattern, with RechargeCashRequest in and the updated UserDto out.
                var ______arguments = new object[] { request };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("RechargeCashFromAdsAsync", ______typeParameters1);
                
                return await ((global::System.Threading.Tasks.Task<global::UserDto>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Responses.TalkGymConversationResponse> CreateConversationAsync(global::Lantevel.Client.Models.Requests.TalkGymConversationRequest request, CancellationToken cancellationToken)
            {
                // The CancellationToken travels as an ordinary argument. Refit recognises it by
                // its type and uses it to cancel the HTTP call rather than sending it as data,
                // which is why it also appears in ______typeParameters2.
                var ______arguments = new object[] { request, cancellationToken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CreateConversationAsync", ______typeParameters2);
                
                return await ((global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Responses.TalkGymConversationResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Dtos.TalkGymEndConversationResponseDto> EndConversationAsync(global::Lantevel.Client.Models.Requests.TalkGymEndConversationRequest request, CancellationToken cancellationToken)
            {
                var ______arguments = new object[] { request, cancellationToken };
                // Same pattern as CreateConversationAsync: the request comes first and the token
                // second, matching ______typeParameters3.
                var ______func = requestBuilder.BuildRestResultFuncForMethod("EndConversationAsync", ______typeParameters3);
                
                return await ((global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Dtos.TalkGymEndConversationResponseDto>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<global::Lantevel.Client.Models.Responses.TalkGymAvatarDto>> GetActiveAvatarsAsync(CancellationToken cancellationToken)
            {
                // The token is the only argument, so no other value is supplied for this request;
                // the result is deserialized as a list of avatars.
                var ______arguments = new object[] { cancellationToken };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetActiveAvatarsAsync", ______typeParameters4);
                
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<global::Lantevel.Client.Models.Responses.TalkGymAvatarDto>>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Responses.UploadResponse> UploadAudio(StreamPart file)
            {
                // StreamPart is Refit's type for a stream sent as one part of a multipart body.
                // The stream is read when the request is sent, so the caller must keep it open
                // until the returned task completes.
                var ______arguments = new object[] { file };
                var ______func = requestBuilder.BuildRestResultFuncForMethod("UploadAudio", ______typeParameters5);
                
                return await ((global::System.Threading.Tasks.Task<global::Lantevel.Client.Models.Responses.UploadResponse>)______func(Client, ______arguments)).ConfigureAwait(false);
            }

            /// <summary>
            /// Parameter-type arrays for this class follow method order, skipping the parameterless
            /// method: none for GetConfigurationAsync, then 0 for SignIn, 1 for RechargeCash, 2 and
            /// 3 for the conversation calls, 4 for avatars and 5 for upload.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters = new global::System.Type[] { typeof(global::Lantevel.Client.Models.Requests.ConfigureRequest) };

            private static readonly global::System.Type[] ______typeParameters0 = new global::System.Type[] { typeof(global::Lantevel.Client.Auth.OAuthUserInfo) };

            private static readonly global::System.Type[] ______typeParameters1 = new global::System.Type[] { typeof(global::Lantevel.Client.Models.Requests.RechargeCashRequest) };

            /// <summary>
            /// Methods that take a cancellation token list it as the last entry, so the lookup
            /// matches the full interface signature including the token.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters2 = new global::System.Type[] { typeof(global::Lantevel.Client.Models.Requests.TalkGymConversationRequest), typeof(CancellationToken) };

            private static readonly global::System.Type[] ______typeParameters3 = new global::System.Type[] { typeof(global::Lantevel.Client.Models.Requests.TalkGymEndConversationRequest), typeof(CancellationToken) };

            private static readonly global::System.Type[] ______typeParameters4 = new global::System.Type[] { typeof(CancellationToken) };

            /// <summary>
            /// StreamPart is matched by its exact type, so the interface parameter must be declared
            /// as StreamPart for this lookup to find it.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters5 = new global::System.Type[] { typeof(StreamPart) };
        }
    }
}
