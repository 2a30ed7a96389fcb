/*
 * Stores, reads, updates and deletes generic-password keychain items on macOS by calling the
 * Security and Core Foundation frameworks directly. Each operation turns its managed strings and
 * bytes into Core Foundation objects and builds a query dictionary keyed by service and account.
 * It then calls one SecItem function and releases every object it created in a finally block.
 * Framework constants and the optional interaction functions are resolved once, through a lazily
 * built Symbols instance shared by all calls. Keychain calls run under one static lock, with user
 * interaction turned off for their duration and restored afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using PELRELOR.Common.Properties;

namespace PELRELOR.Platform.Desktop.Keychain;

[SupportedOSPlatform("macos")]
internal sealed class MacSecurityKeychain : IKeychainItems
{
    private const string SecurityLibrary = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Passed as the encoding to CFStringCreateWithBytes, to match the bytes that Encoding.UTF8
    /// produces in CreateString.
    /// </summary>
    private const uint Utf8 = 0x08000100;
    private const uint DefaultFlags = 0;
    /// <summary>
    /// Flag passed to SecCodeCopySigningInformation in CurrentSigner.
    /// </summary>
    private const uint SigningInformation = 1U << 1;
    /// <summary>
    /// Serializes every call that disables and restores user interaction, because that setting is
    /// shared by the whole process. Without it, one call could capture another's disabled state as
    /// its previous value and later restore interaction to off.
    /// </summary>
    private static readonly object InteractionGate = new();

    /// <summary>
    /// Built once on first use. If loading fails, for example on a missing export, Lazy caches the
    /// exception and throws it again on each later access, so every operation fails the same way.
    /// </summary>
    private static readonly Lazy<Symbols> Loaded = new(() => new Symbols(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Mirrors Core Foundation's range of two signed pointer-sized values; it is used to ask
    /// CFStringGetCharacters for a whole string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CFRange
    {
        public nint Location;
        public nint Length;
    }

    /// <summary>
    /// Bound at run time from exports that may be absent, which is why these are delegates and not
    /// DllImport declarations.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetUserInteractionAllowed(byte state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetUserInteractionAllowed(out byte state);

    /// <summary>
    /// Holds the framework constant values and the optional interaction functions, all read once in
    /// the constructor.
    /// </summary>
    private sealed class Symbols
    {
        private readonly SetUserInteractionAllowed? _setInteraction;
        private readonly GetUserInteractionAllowed? _getInteraction;

        public Symbols()
        {
            var security = NativeLibrary.Load(SecurityLibrary);
            var core = NativeLibrary.Load(CoreFoundationLibrary);
            // The callback tables are used by address and not dereferenced, because
            // CFDictionaryCreateMutable takes pointers to them.
            KeyCallBacks = NativeLibrary.GetExport(core, "kCFTypeDictionaryKeyCallBacks");
            ValueCallBacks = NativeLibrary.GetExport(core, "kCFTypeDictionaryValueCallBacks");
            True = Constant(core, "kCFBooleanTrue");
            False = Constant(core, "kCFBooleanFalse");
            Class = Constant(security, "kSecClass");
            ClassGenericPassword = Constant(security, "kSecClassGenericPassword");
            AttrService = Constant(security, "kSecAttrService");
            AttrAccount = Constant(security, "kSecAttrAccount");
            AttrLabel = Constant(security, "kSecAttrLabel");
            ValueData = Constant(security, "kSecValueData");
            ReturnData = Constant(security, "kSecReturnData");
            MatchLimit = Constant(security, "kSecMatchLimit");
            MatchLimitOne = Constant(security, "kSecMatchLimitOne");
            UseDataProtectionKeychain = Constant(security, "kSecUseDataProtectionKeychain");
            CodeInfoIdentifier = Constant(security, "kSecCodeInfoIdentifier");
            // The team identifier key is optional: if it is not exported the value stays zero, and
            // CurrentSigner skips the team lookup.
            CodeInfoTeamIdentifier = NativeLibrary.TryGetExport(
                security,
                "kSecCodeInfoTeamIdentifier",
                out var team) ? Marshal.ReadIntPtr(team) : 0;
            // Interaction control is set up only when both the setter and the getter exist, so
            // DisableInteraction can always record the previous state before changing it.
            if (NativeLibrary.TryGetExport(security, "SecKeychainSetUserInteractionAllowed", out var setAddress)
                && NativeLibrary.TryGetExport(security, "SecKeychainGetUserInteractionAllowed", out var getAddress))
            {
                _setInteraction = Marshal.GetDelegateForFunctionPointer<SetUserInteractionAllowed>(setAddress);
                _getInteraction = Marshal.GetDelegateForFunctionPointer<GetUserInteractionAllowed>(getAddress);
            }
        }

        public nint KeyCallBacks { get; }
        public nint ValueCallBacks { get; }
        public nint True { get; }
        public nint False { get; }
        public nint Class { get; }
        public nint ClassGenericPassword { get; }
        public nint AttrService { get; }
        public nint AttrAccount { get; }
        public nint AttrLabel { get; }
        public nint ValueData { get; }
        public nint ReturnData { get; }
        public nint MatchLimit { get; }
        public nint MatchLimitOne { get; }
        public nint UseDataProtectionKeychain { get; }
        public nint CodeInfoIdentifier { get; }
        public nint CodeInfoTeamIdentifier { get; }
        /// <summary>
        /// Both delegates are assigned together, so checking the setter alone is enough.
        /// </summary>
        public bool CanDisableInteraction => _setInteraction is not null;

        /// <summary>
        /// Returns the state to restore, or null when nothing was changed. If the getter fails,
        /// interaction is assumed to be allowed (1); if the setter fails, the result is null.
        /// Example: the getter reports 1 and the setter succeeds, so 1 is returned and later
        /// written back.
        /// </summary>
        public byte? DisableInteraction()
        {
            if (_setInteraction is null || _getInteraction is null)
            {
                return null;
            }

            var previous = _getInteraction(out var state) == 0 ? state : (byte)1;
            return _setInteraction(0) == 0 ? previous : null;
        }

        /// <summary>
        /// Does nothing for null, so a failed or unavailable disable is never followed by a set
        /// call; otherwise the recorded state is written back.
        /// </summary>
        public void RestoreInteraction(byte? previous)
        {
            if (previous is { } state)
            {
                _setInteraction!(state);
            }
        }

        /// <summary>
        /// Each export is the address of a variable that holds the actual object reference, so the
        /// pointer stored there is read. A zero value is treated as a missing symbol.
        /// </summary>
        private static nint Constant(nint library, string name)
        {
            var value = Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));
            if (value == 0)
            {
                throw new EntryPointNotFoundException(name + " is null.");
            }

            return value;
        }
    }

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFDictionaryCreateMutable(
        nint allocator,
        nint capacity,
        nint keyCallBacks,
        nint valueCallBacks);

    [DllImport(CoreFoundationLibrary)]
    private static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFDictionaryGetValue(nint dictionary, nint key);

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFStringCreateWithBytes(
        nint allocator,
        byte[] bytes,
        nint length,
        uint encoding,
        byte isExternalRepresentation);

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFStringGetLength(nint text);

    [DllImport(CoreFoundationLibrary)]
    private static extern void CFStringGetCharacters(nint text, CFRange range, [Out] ushort[] buffer);

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFDataGetLength(nint data);

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFDataGetBytePtr(nint data);

    [DllImport(CoreFoundationLibrary)]
    private static extern nuint CFGetTypeID(nint value);

    [DllImport(CoreFoundationLibrary)]
    private static extern nuint CFDataGetTypeID();

    [DllImport(CoreFoundationLibrary)]
    private static extern nuint CFStringGetTypeID();

    [DllImport(CoreFoundationLibrary)]
    private static extern void CFRelease(nint value);

    [DllImport(SecurityLibrary)]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    [DllImport(SecurityLibrary)]
    private static extern int SecItemAdd(nint attributes, nint result);

    [DllImport(SecurityLibrary)]
    private static extern int SecItemUpdate(nint query, nint attributesToUpdate);

    [DllImport(SecurityLibrary)]
    private static extern int SecItemDelete(nint query);

    [DllImport(SecurityLibrary)]
    private static extern nint SecCopyErrorMessageString(int status, nint reserved);

    [DllImport(SecurityLibrary)]
    private static extern int SecCodeCopySelf(uint flags, out nint self);

    [DllImport(SecurityLibrary)]
    private static extern int SecCodeCopyStaticCode(nint code, uint flags, out nint staticCode);

    [DllImport(SecurityLibrary)]
    private static extern int SecCodeCopySigningInformation(nint code, uint flags, out nint information);

    [DllImport(SecurityLibrary)]
    private static extern int SecCodeCopyDesignatedRequirement(
        nint code,
        uint flags,
        out nint requirement);

    [DllImport(SecurityLibrary)]
    private static extern int SecRequirementCopyString(nint requirement, uint flags, out nint text);

    /// <summary>
    /// True when the interaction setter was found; reading Symbols here loads the frameworks if
    /// that has not happened yet.
    /// </summary>
    public bool DisablesInteraction => Loaded.Value.CanDisableInteraction;

    /// <summary>
    /// Returns the status of the lookup, and sets data only on success. A successful match whose
    /// result is not CFData reports Decode and leaves data null.
    /// </summary>
    public int Read(string service, string account, out byte[]? data)
    {
        data = null;
        var symbols = Loaded.Value;
        var serviceValue = IntPtr.Zero;
        var accountValue = IntPtr.Zero;
        var query = IntPtr.Zero;
        var result = IntPtr.Zero;

        try
        {
            serviceValue = CreateString(service);
            accountValue = CreateString(account);
            // Checks both strings together; whichever one was created is still released in the
            // finally block.
            if (serviceValue == IntPtr.Zero || accountValue == IntPtr.Zero)
            {
                return KeychainStatus.Allocate;
            }

            query = CreateItemQuery(symbols, serviceValue, accountValue);
            if (query == IntPtr.Zero)
            {
                return KeychainStatus.Allocate;
            }

            // Asks for the item's data and at most one match, so the result is a single CFData and
            // not an array or attribute set.
            CFDictionarySetValue(query, symbols.ReturnData, symbols.True);
            CFDictionarySetValue(query, symbols.MatchLimit, symbols.MatchLimitOne);

            var status = CopyMatching(symbols, query, out result);
            if (status != KeychainStatus.Success)
            {
                return status;
            }

            if (result == IntPtr.Zero || CFGetTypeID(result) != CFDataGetTypeID())
            {
                return KeychainStatus.Decode;
            }

            data = CopyBytes(result);
            return status;
        }
        finally
        {
            // Release skips zero handles, so this cleanup is correct however far the try block
            // got; objects are released in reverse order of creation.
            Release(result);
            Release(query);
            Release(accountValue);
            Release(serviceValue);
        }
    }

    public int Add(string service, string account, string label, byte[] data)
    {
        // A null payload throws before anything is allocated; a null string throws from
        // Encoding.UTF8.GetBytes in CreateString.
        ArgumentNullException.ThrowIfNull(data);
        var symbols = Loaded.Value;
        var serviceValue = IntPtr.Zero;
        var accountValue = IntPtr.Zero;
        var labelValue = IntPtr.Zero;
        var dataValue = IntPtr.Zero;
        var attributes = IntPtr.Zero;

        try
        {
            serviceValue = CreateString(service);
            accountValue = CreateString(account);
            labelValue = CreateString(label);
            // Copies the payload into a new CFData. The dictionary keeps its own reference, so
            // releasing dataValue afterwards is still required.
            dataValue = CFDataCreate(IntPtr.Zero, data, data.Length);
            if (serviceValue == IntPtr.Zero || accountValue == IntPtr.Zero
                || labelValue == IntPtr.Zero || dataValue == IntPtr.Zero)
            {
                return KeychainStatus.Allocate;
            }

            attributes = CreateItemQuery(symbols, serviceValue, accountValue);
            if (attributes == IntPtr.Zero)
            {
                return KeychainStatus.Allocate;
            }

            // The label is written only when the item is created; Update changes the data alone.
            CFDictionarySetValue(attributes, symbols.AttrLabel, labelValue);
            CFDictionarySetValue(attributes, symbols.ValueData, dataValue);
            lock (InteractionGate)
            {
                var previous = symbols.DisableInteraction();
                try
                {
                    // The SecItemAdd status is returned unchanged. The finally block restores
                    // interaction before the lock is released.
                    return SecItemAdd(attributes, IntPtr.Zero);
                }
                finally
                {
                    symbols.RestoreInteraction(previous);
                }
            }
        }
        finally
        {
            Release(attributes);
            Release(dataValue);
            Release(labelValue);
            Release(accountValue);
            Release(serviceValue);
        }
    }

    /// <summary>
    /// The query dictionary selects the item by service and account. A separate dictionary holds
    /// only the new data, so the label and other attributes stay as they were.
    /// </summary>
    public int Update(string service, string account, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var symbols = Loaded.Value;
        var serviceValue = IntPtr.Zero;
        var accountValue = IntPtr.Zero;
        var dataValue = IntPtr.Zero;
        var query = IntPtr.Zero;
        var attributes = IntPtr.Zero;

        try
        {
            serviceValue = CreateString(service);
            accountValue = CreateString(account);
            dataValue = CFDataCreate(IntPtr.Zero, data, data.Length);
            if (serviceValue == IntPtr.Zero || accountValue == IntPtr.Zero || dataValue == IntPtr.Zero)
            {
                return KeychainStatus.Allocate;
            }

            query = CreateItemQuery(symbols, serviceValue, accountValue);
            // Created before the zero check so that one test covers both dictionaries; if one of
            // them failed, the other is still released in finally.
            attributes = CFDictionaryCreateMutable(
                IntPtr.Zero,
                0,
                symbols.KeyCallBacks,
                symbols.ValueCallBacks);
            if (query == IntPtr.Zero || attributes == IntPtr.Zero)
            {
                return KeychainStatus.Allocate;
            }

            CFDictionarySetValue(attributes, symbols.ValueData, dataValue);
            lock (InteractionGate)
            {
                var previous = symbols.DisableInteraction();
                try
                {
                    return SecItemUpdate(query, attributes);
                }
                finally
                {
                    symbols.RestoreInteraction(previous);
                }
            }
        }
        finally
        {
            Release(attributes);
            Release(query);
            Release(dataValue);
            Release(accountValue);
            Release(serviceValue);
        }
    }

    /// <summary>
    /// Deletes the items matching the class, service and account, and returns the status unchanged.
    /// </summary>
    public int Delete(string service, string account)
    {
        var symbols = Loaded.Value;
        var serviceValue = IntPtr.Zero;
        var accountValue = IntPtr.Zero;
        var query = IntPtr.Zero;

        try
        {
            serviceValue = CreateString(service);
            accountValue = CreateString(account);
            if (serviceValue == IntPtr.Zero || accountValue == IntPtr.Zero)
            {
                return KeychainStatus.Allocate;
            }

            query = CreateItemQuery(symbols, serviceValue, accountValue);
            if (query == IntPtr.Zero)
            {
                return KeychainStatus.Allocate;
            }

            lock (InteractionGate)
            {
                var previous = symbols.DisableInteraction();
                try
                {
                    return SecItemDelete(query);
                }
                finally
                {
                    symbols.RestoreInteraction(previous);
                }
            }
        }
        finally
        {
            Release(query);
            Release(accountValue);
            Release(serviceValue);
        }
    }

    /// <summary>
    /// Falls back to a localized resource text when the Security framework has no message or
    /// returns only whitespace.
    /// </summary>
    public string Describe(int status)
    {
        var value = IntPtr.Zero;
        try
        {
            value = SecCopyErrorMessageString(status, IntPtr.Zero);
            var text = value == IntPtr.Zero ? null : ToManagedString(value);
            return string.IsNullOrWhiteSpace(text) ? CommonStrings.Com_KeychainNoDescription : text;
        }
        finally
        {
            Release(value);
        }
    }

    /// <summary>
    /// Returns null only when the running code or its static code cannot be obtained. Otherwise a
    /// signature is returned, with any field that could not be read left null.
    /// </summary>
    public CodeSignature? CurrentSigner()
    {
        var symbols = Loaded.Value;
        var self = IntPtr.Zero;
        var staticCode = IntPtr.Zero;
        var information = IntPtr.Zero;
        var requirement = IntPtr.Zero;
        var requirementText = IntPtr.Zero;
        try
        {
            if (SecCodeCopySelf(DefaultFlags, out self) != KeychainStatus.Success || self == IntPtr.Zero)
            {
                return null;
            }

            // Signing details are read from the static code on disk, not from the running
            // instance.
            if (SecCodeCopyStaticCode(self, DefaultFlags, out staticCode) != KeychainStatus.Success
                || staticCode == IntPtr.Zero)
            {
                return null;
            }

            string? identifier = null;
            string? teamIdentifier = null;
            if (SecCodeCopySigningInformation(staticCode, SigningInformation, out information) == KeychainStatus.Success
                && information != IntPtr.Zero)
            {
                identifier = GetString(information, symbols.CodeInfoIdentifier);
                if (symbols.CodeInfoTeamIdentifier != IntPtr.Zero)
                {
                    teamIdentifier = GetString(information, symbols.CodeInfoTeamIdentifier);
                }
            }

            string? designated = null;
            // The four conditions are evaluated in order, so the requirement is turned into text
            // only after it was copied. Otherwise requirementText stays zero and is skipped in
            // finally.
            if (SecCodeCopyDesignatedRequirement(staticCode, DefaultFlags, out requirement) == KeychainStatus.Success
                && requirement != IntPtr.Zero
                && SecRequirementCopyString(requirement, DefaultFlags, out requirementText) == KeychainStatus.Success
                && requirementText != IntPtr.Zero)
            {
                designated = ToManagedString(requirementText);
            }

            return new CodeSignature(identifier, teamIdentifier, designated);
        }
        finally
        {
            Release(requirementText);
            Release(requirement);
            Release(information);
            Release(staticCode);
            Release(self);
        }
    }

    /// <summary>
    /// Returns an owned mutable dictionary that the caller must release, or zero if creation fails.
    /// The type-aware callbacks make the dictionary retain its keys and values, so the caller still
    /// releases the strings it passed in.
    /// </summary>
    private static nint CreateItemQuery(Symbols symbols, nint service, nint account)
    {
        var query = CFDictionaryCreateMutable(IntPtr.Zero, 0, symbols.KeyCallBacks, symbols.ValueCallBacks);
        if (query == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        CFDictionarySetValue(query, symbols.Class, symbols.ClassGenericPassword);
        CFDictionarySetValue(query, symbols.AttrService, service);
        CFDictionarySetValue(query, symbols.AttrAccount, account);
        // Sets the data protection keychain option to false on every query built here.
        CFDictionarySetValue(query, symbols.UseDataProtectionKeychain, symbols.False);
        return query;
    }

    /// <summary>
    /// Used by Read, with the same lock and interaction handling as the other operations. result
    /// stays zero if the call does not set it.
    /// </summary>
    private static int CopyMatching(Symbols symbols, nint query, out nint result)
    {
        result = IntPtr.Zero;
        lock (InteractionGate)
        {
            var previous = symbols.DisableInteraction();
            try
            {
                return SecItemCopyMatching(query, out result);
            }
            finally
            {
                symbols.RestoreInteraction(previous);
            }
        }
    }

    /// <summary>
    /// Returns zero if Core Foundation cannot build the string; callers map that to Allocate.
    /// </summary>
    private static nint CreateString(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return CFStringCreateWithBytes(IntPtr.Zero, bytes, bytes.Length, Utf8, 0);
    }

    /// <summary>
    /// CFStringGetLength counts UTF-16 units, the same unit as a .NET char, so the buffer is filled
    /// and reinterpreted without conversion. For "abc" the length is 3 and three units are copied.
    /// The checked cast throws OverflowException for lengths beyond int range.
    /// </summary>
    private static string ToManagedString(nint text)
    {
        var count = CFStringGetLength(text);
        if (count <= 0)
        {
            return string.Empty;
        }

        var chars = new ushort[checked((int)count)];
        CFStringGetCharacters(text, new CFRange { Location = 0, Length = count }, chars);
        return new string(MemoryMarshal.Cast<ushort, char>(chars));
    }

    /// <summary>
    /// Returns null when the key is absent or its value is not a CFString. The value is not owned
    /// by the caller, so it is not released.
    /// </summary>
    private static string? GetString(nint dictionary, nint key)
    {
        var value = CFDictionaryGetValue(dictionary, key);
        return value != IntPtr.Zero && CFGetTypeID(value) == CFStringGetTypeID()
            ? ToManagedString(value)
            : null;
    }

    /// <summary>
    /// Copies the CFData contents into a managed array; an empty item yields an empty array, and
    /// the checked cast guards against lengths beyond int range.
    /// </summary>
    private static byte[] CopyBytes(nint data)
    {
        var length = CFDataGetLength(data);
        if (length <= 0)
        {
            return Array.Empty<byte>();
        }

        var result = new byte[checked((int)length)];
        Marshal.Copy(CFDataGetBytePtr(data), result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Lets every finally block release its handles unconditionally, whether or not they were ever
    /// created.
    /// </summary>
    private static void Release(nint value)
    {
        if (value != IntPtr.Zero)
        {
            CFRelease(value);
        }
    }
}
