/*
 * Implements IApiService on top of Refit. Each method packs its parameters into an object array
 * and asks the injected IRequestBuilder for a request function identified by method name and
 * parameter types. It then runs that function against the held HttpClient and awaits the typed
 * task it returns. Routes, verbs, headers and serialization all come from the request builder, so
 * the class keeps no state beyond the client and builder. A module initializer references
 * Generated so trimming keeps it.
 */
namespace Refit.Implementation
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Net.Http;
    using global::System.Net.Http.Headers;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text;
    using global::System.Text.Json;
    using global::System.Threading;
    using global::System.Threading.Tasks;

    using global::Refit;
    /// <summary>
    /// Container for the IApiService implementation; the attributes hide it from editors and code
    /// coverage and mark it as non-user code for the debugger.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::PELRELOR.ContractsRefitInternalGenerated.Preserve]
    [global::System.Reflection.Obfuscation(Exclude=true)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    static class Generated
    {
        /// <summary>
        /// The empty body is enough: ModuleInitializer makes the runtime call it once when the
        /// assembly's module loads, and DynamicDependency tells the trimmer to keep every member of
        /// Generated, including the nested implementation that nothing here calls directly.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        [global::System.Diagnostics.CodeAnalysis.DynamicDependency(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All, typeof(Generated))]
        public static void Initialize()
        {
        }

        /// <summary>
        /// Delegates each IApiService method to Refit's request builder; it has no logic of its own
        /// beyond packing arguments and casting the result.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::PELRELOR.ContractsRefitInternalGenerated.Preserve]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        class PELRELORContractsServicesIApiService : global::PELRELOR.Contracts.Services.IApiService
        {
            /// <inheritdoc />
            public HttpClient Client { get; }
            /// <summary>
            /// Turns each interface method into a callable request; set once in the constructor and
            /// never replaced.
            /// </summary>
            readonly global::Refit.IRequestBuilder requestBuilder;

            /// <summary>
            /// The client passed here is the one exposed through Client and used for every request
            /// this instance sends.
            /// </summary>
            public PELRELORContractsServicesIApiService(HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async Task<global::Lantevel.Client.Models.Responses.ConfigureResponse> GetConfigurationAsync(global::Lantevel.Client.Models.Requests.ConfigureRequest req, CancellationToken ct)
            {
                // Slot order must match both the declared parameter order and the type array on
                // the next line, because the builder maps array slots to parameters by position;
                // the CancellationToken travels in the array like any other argument.
                var arguments = new object[] { req, ct };
                // The name plus the exact parameter types select the interface method; renaming a
                // method or changing a parameter type without updating this string and array
                // breaks the lookup at call time.
                var func = requestBuilder.BuildRestResultFuncForMethod("GetConfigurationAsync", [typeof(global::Lantevel.Client.Models.Requests.ConfigureRequest), typeof(global::System.Threading.CancellationToken)]);
                // The function returns an untyped object that is really the Task of the declared
                // response type, so if the interface's return type changes this cast throws
                // InvalidCastException.
                var ___result = (Task<global::Lantevel.Client.Models.Responses.ConfigureResponse>)func(Client, arguments)!;
                // ConfigureAwait(false) avoids resuming on the caller's synchronization context;
                // HTTP and deserialization errors surface here as the awaited task's exception.
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::UserDto> SignInAsync(global::Lantevel.Client.Auth.OAuthUserInfo req, CancellationToken ct)
            {
                // Same pattern as GetConfigurationAsync, with the OAuth user info as the single
                // payload ahead of the token.
                var arguments = new object[] { req, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("SignInAsync", [typeof(global::Lantevel.Client.Auth.OAuthUserInfo), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::UserDto>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.AIResponse> ConsumeAiAsync(global::PELRELOR.Contracts.Services.AIRequest request, CancellationToken ct)
            {
                // Request object then token; the Task type in the cast must stay in step with the
                // interface's return type.
                var arguments = new object[] { request, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("ConsumeAiAsync", [typeof(global::PELRELOR.Contracts.Services.AIRequest), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.AIResponse>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.VerifyTransactionResponse> VerifyPayment(global::PELRELOR.Contracts.Services.VerifyTransactionRequest request)
            {
                // Only the request is passed: this method takes no CancellationToken, so callers
                // cannot cancel it and the type array has a single entry.
                var arguments = new object[] { request };
                var func = requestBuilder.BuildRestResultFuncForMethod("VerifyPayment", [typeof(global::PELRELOR.Contracts.Services.VerifyTransactionRequest)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.VerifyTransactionResponse>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.NegotiateResponse> NegotiateHostAsync(global::Lantevel.Client.PELRELOR.Dtos.CollaborationSettingsRequest request, CancellationToken ct)
            {
                // The host side sends a settings object, unlike the guest variants below, which
                // send only strings.
                var arguments = new object[] { request, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("NegotiateHostAsync", [typeof(global::Lantevel.Client.PELRELOR.Dtos.CollaborationSettingsRequest), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.NegotiateResponse>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.NegotiateResponse> NegotiateGuestAsync(string sid, string ip, CancellationToken ct)
            {
                // sid must come before ip; both are strings, so swapping them would still pass the
                // type lookup and send the values in the wrong places.
                var arguments = new object[] { sid, ip, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("NegotiateGuestAsync", [typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.NegotiateResponse>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.NegotiateResponse> NegotiateGuestAuthAsync(string sid, CancellationToken ct)
            {
                // Differs from NegotiateGuestAsync only by lacking ip; the distinct name string
                // keeps the two lookups apart.
                var arguments = new object[] { sid, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("NegotiateGuestAuthAsync", [typeof(string), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.NegotiateResponse>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.CloseSessionResult> CloseSessionAsync(string sid, CancellationToken ct)
            {
                // sid and token only; among the sid-only calls, only the name string and the
                // result type set this one apart.
                var arguments = new object[] { sid, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("CloseSessionAsync", [typeof(string), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.CloseSessionResult>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.SessionSettlementDto> GetSessionSettlementAsync(string sid, CancellationToken ct)
            {
                // sid-only lookup like CloseSessionAsync; the name string is what selects this
                // request.
                var arguments = new object[] { sid, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("GetSessionSettlementAsync", [typeof(string), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.SessionSettlementDto>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto> GetSessionSettingsAsync(string sid, CancellationToken ct)
            {
                // Read side of a pair with UpdateSessionSettingsAsync; both return the same
                // settings type.
                var arguments = new object[] { sid, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("GetSessionSettingsAsync", [typeof(string), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto> UpdateSessionSettingsAsync(string sid, global::Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto request, CancellationToken ct)
            {
                // sid comes before the settings body; the returned settings object is the
                // deserialized response, not the instance that was sent.
                var arguments = new object[] { sid, request, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("UpdateSessionSettingsAsync", [typeof(string), typeof(global::Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest> GetSerialMonitorStatusAsync(string sid, CancellationToken ct)
            {
                // Returns the same serial settings type that UpdateSerialMonitorSettingsAsync
                // sends, so one type serves as both status and request.
                var arguments = new object[] { sid, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("GetSerialMonitorStatusAsync", [typeof(string), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest> UpdateSerialMonitorSettingsAsync(string sid, global::Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest request, CancellationToken ct)
            {
                // Same sid-then-body layout as UpdateSessionSettingsAsync.
                var arguments = new object[] { sid, request, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("UpdateSerialMonitorSettingsAsync", [typeof(string), typeof(global::Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.ParticipantsListResponse> GetParticipantsAsync(string sid, CancellationToken ct)
            {
                // sid-only call returning the participant list response.
                var arguments = new object[] { sid, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("GetParticipantsAsync", [typeof(string), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.ParticipantsListResponse>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.RelayResult> RelayChatAnonymousAsync(string sid, string sender, global::PELRELOR.Contracts.Services.ChatRelayRequest request, CancellationToken ct)
            {
                // Anonymous relays put a sender string between sid and the payload; sid and sender
                // are both strings, so only their position keeps them apart.
                var arguments = new object[] { sid, sender, request, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("RelayChatAnonymousAsync", [typeof(string), typeof(string), typeof(global::PELRELOR.Contracts.Services.ChatRelayRequest), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.RelayResult>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.RelayResult> RelayChatMemberAsync(string sid, global::PELRELOR.Contracts.Services.ChatRelayRequest request, CancellationToken ct)
            {
                // Member variant drops the sender, so the array is one slot shorter than in
                // RelayChatAnonymousAsync.
                var arguments = new object[] { sid, request, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("RelayChatMemberAsync", [typeof(string), typeof(global::PELRELOR.Contracts.Services.ChatRelayRequest), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.RelayResult>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.RelayResult> RelayCmdAnonymousAsync(string sid, string sender, System.IO.Stream body, CancellationToken ct)
            {
                // The payload is a raw Stream rather than a serialized object; it must stay open
                // and readable until the awaited task finishes.
                var arguments = new object[] { sid, sender, body, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("RelayCmdAnonymousAsync", [typeof(string), typeof(string), typeof(System.IO.Stream), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.RelayResult>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.RelayResult> RelayCmdMemberAsync(string sid, System.IO.Stream body, CancellationToken ct)
            {
                // Stream variant without the sender; the stream must likewise stay open until the
                // task completes.
                var arguments = new object[] { sid, body, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("RelayCmdMemberAsync", [typeof(string), typeof(System.IO.Stream), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.RelayResult>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.RenameResult> RenameMemberAsync(string sid, global::PELRELOR.Contracts.Services.ChangeDisplayNameRequest request, CancellationToken ct)
            {
                // Member rename sends sid and the name-change request, with no sender.
                var arguments = new object[] { sid, request, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("RenameMemberAsync", [typeof(string), typeof(global::PELRELOR.Contracts.Services.ChangeDisplayNameRequest), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.RenameResult>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::PELRELOR.Contracts.Services.RenameResult> RenameGuestAsync(string sid, string sender, global::PELRELOR.Contracts.Services.ChangeDisplayNameRequest request, CancellationToken ct)
            {
                // Guest rename adds a sender string between sid and the request, mirroring the
                // anonymous relay calls.
                var arguments = new object[] { sid, sender, request, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("RenameGuestAsync", [typeof(string), typeof(string), typeof(global::PELRELOR.Contracts.Services.ChangeDisplayNameRequest), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::PELRELOR.Contracts.Services.RenameResult>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::Lantevel.Client.PELRELOR.Dtos.CreditTransactionHistoryDto> GetMyCreditHistoryAsync(int page, int pageSize, CancellationToken ct)
            {
                // page and pageSize are boxed as ints; both are int, so calling with (20, 2)
                // instead of (2, 20) would pass the lookup and ask for page 20 of size 2.
                var arguments = new object[] { page, pageSize, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("GetMyCreditHistoryAsync", [typeof(int), typeof(int), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::Lantevel.Client.PELRELOR.Dtos.CreditTransactionHistoryDto>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async Task<global::Lantevel.Client.PELRELOR.Dtos.PelrelorReleaseNotesResponseDto> GetReleaseNotesAsync(string lang, CancellationToken ct)
            {
                // lang is passed as a plain string alongside the token and is the only input
                // shaping this request.
                var arguments = new object[] { lang, ct };
                var func = requestBuilder.BuildRestResultFuncForMethod("GetReleaseNotesAsync", [typeof(string), typeof(global::System.Threading.CancellationToken)]);
                var ___result = (Task<global::Lantevel.Client.PELRELOR.Dtos.PelrelorReleaseNotesResponseDto>)func(Client, arguments)!;
                return await ___result.ConfigureAwait(false);
            }
        }
    }
}
namespace PELRELOR.ContractsRefitInternalGenerated
{
    using global::System;
    /// <summary>
    /// Marker attribute placed on Generated and its nested class; its AttributeUsage permits
    /// classes, structs, enums, interfaces, delegates and members, but not assemblies or
    /// parameters.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    sealed class PreserveAttribute : global::System.Attribute
    {
        /// <summary>
        /// Public fields so they can be set as named arguments where the attribute is applied;
        /// neither is set in the usages here, so both stay false.
        /// </summary>
        public bool AllMembers;
        public bool Conditional;
    }
}
