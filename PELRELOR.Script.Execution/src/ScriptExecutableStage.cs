/*
 * Checks that a managed PE image has the shape of a script the worker can run, and keeps it.
 * CreateCore finds exactly one contract class by simple name and requires one public parameterless
 * constructor and one entry method. It then parses that method's signature blob byte by byte. For
 * senders it accepts `byte[]` or `Task<byte[]>` taking one `byte[]`; for TCP tests it accepts
 * `Task` taking `(int, int, Socket)`. The result holds a private copy of the image, its SHA-256,
 * the three metadata tokens and the type's full name. It also records whether any assembly
 * reference needs packaged support.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace PELRELOR.Script.Execution;

/// <summary>An immutable, shape-validated script that can be sent to the worker.</summary>
public sealed class ScriptExecutableStage
{
    /// <summary>
    /// 16 MiB, or 16,777,216 bytes. CreateCore checks this before it copies anything.
    /// </summary>
    public const int MaximumPeBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Owned copy taken in CreateCore. It is never handed out directly, so the hash and tokens
    /// always describe these exact bytes.
    /// </summary>
    private readonly byte[] _pe;

    /// <summary>
    /// Uppercase hex, because Convert.ToHexString produces uppercase. Computed once in the
    /// constructor.
    /// </summary>
    public string PeSha256 { get; }
    public string TypeName { get; }
    /// <summary>
    /// Full metadata tokens with the table number in the high byte: 0x02 for TypeDef, 0x06 for
    /// MethodDef.
    /// </summary>
    public int TypeToken { get; }
    public int ConstructorToken { get; }
    public int MethodToken { get; }
    /// <summary>
    /// False only for a sender whose method returns `byte[]`; true for `Task&lt;byte[]&gt;` senders
    /// and every TCP script.
    /// </summary>
    public bool ReturnsTask { get; }
    public ScriptContractKind Contract { get; }
    /// <summary>
    /// Set when any assembly reference name passes PackagedScriptSupport.IsSupportedName.
    /// ScriptWorkerDeployment.ValidateSupport reads it.
    /// </summary>
    internal bool RequiresPackagedSupport { get; }
    public int PeLength => _pe.Length;

    /// <summary>
    /// Returns a clone so callers cannot change the stored image.
    /// </summary>
    public byte[] GetPeCopy() => (byte[])_pe.Clone();

    private ScriptExecutableStage(
        byte[] pe,
        string name,
        int type,
        int constructor,
        int method,
        bool returnsTask,
        bool requiresPackagedSupport,
        ScriptContractKind contract)
    {
        _pe = pe;
        TypeName = name;
        TypeToken = type;
        ConstructorToken = constructor;
        MethodToken = method;
        ReturnsTask = returnsTask;
        // The hash is taken over the same array that CreateCore parsed.
        PeSha256 = Convert.ToHexString(SHA256.HashData(pe));
        RequiresPackagedSupport = requiresPackagedSupport;
        Contract = contract;
    }

    /// <summary>Validates a byte[] emitted traffic script.</summary>
    public static ScriptExecutableStage Create(ReadOnlySpan<byte> peImage) => CreateCore(
        peImage,
        ScriptContractKind.Sender);

    /// <summary>Validates a TCP test script.</summary>
    public static ScriptExecutableStage CreateTcp(ReadOnlySpan<byte> peImage) => CreateCore(
        peImage,
        ScriptContractKind.TcpTest);

    /// <summary>
    /// Each check throws; the method never returns a partly checked stage.
    /// </summary>
    private static ScriptExecutableStage CreateCore(
        ReadOnlySpan<byte> peImage,
        ScriptContractKind kind)
    {
        if (peImage.IsEmpty || peImage.Length > MaximumPeBytes)
            throw new ArgumentException(
                "The emitted script image is empty or exceeds the 16 MiB limit.",
                nameof(peImage));
        // The span is copied once. The reader, the hash and the stored image all use this one
        // array, so later changes to the caller's buffer affect none of them.
        var owned = peImage.ToArray();
        // The reader is disposed when the method returns, but the owned array stays alive inside
        // the new stage.
        using var reader = new PEReader(new MemoryStream(owned, writable: false));
        if (!reader.HasMetadata || reader.PEHeaders.CorHeader == null)
            throw new InvalidDataException("A managed script image is required.");
        var metadata = reader.GetMetadataReader();
        var className = kind is ScriptContractKind.Sender ? "SendSerialData" : "TCPScript";
        var methodName = kind is ScriptContractKind.Sender
            ? "BeforeSendSerialData"
            : "ProcessAfterConnectAsync";
        // Matching is on the simple name only, so a match in any namespace counts, and so does a
        // nested type. Two `TCPScript` classes in different namespaces are rejected.
        var candidates = metadata.TypeDefinitions
            .Where(handle => metadata.StringComparer.Equals(
                metadata.GetTypeDefinition(handle).Name,
                className))
            .ToArray();
        if (candidates.Length != 1)
            throw new InvalidDataException($"Exactly one {className} contract class is required.");
        var typeHandle = candidates[0];
        var type = metadata.GetTypeDefinition(typeHandle);
        var visibility = type.Attributes & TypeAttributes.VisibilityMask;
        // A base type given as a TypeReference to System.ValueType or System.Enum marks the class
        // as a struct or an enum. A generic parameter on the class or on any enclosing type
        // rejects it.
        if (visibility is not TypeAttributes.Public and not TypeAttributes.NestedPublic ||
            type.Attributes.HasFlag(TypeAttributes.Interface) ||
            type.Attributes.HasFlag(TypeAttributes.Abstract) ||
            HasGenericContainer(metadata, typeHandle) ||
            IsValueType(metadata, type.BaseType))
        {
            throw new InvalidDataException("A public closed non-abstract contract class is required.");
        }
        // Reading the signature throws on any public instance `.ctor` whose blob length is outside
        // 3..256 bytes; such a constructor is not skipped.
        var constructors = type.GetMethods().Where(handle =>
        {
            var method = metadata.GetMethodDefinition(handle);
            if (!metadata.StringComparer.Equals(method.Name, ".ctor") || !IsPublicInstance(method))
                return false;
            var signature = ReadSignature(metadata, method);
            // A parameterless instance constructor encodes as exactly three bytes: 0x20
            // (has-this), 0x00 (no parameters) and 0x01 (void).
            return signature.ReadByte() == (byte)SignatureAttributes.Instance &&
                signature.ReadCompressedInteger() == 0 &&
                signature.ReadByte() == (byte)SignatureTypeCode.Void &&
                signature.RemainingBytes == 0;
        }).ToArray();
        if (constructors.Length != 1)
            throw new InvalidDataException("A public parameterless constructor is required.");
        // Overloads share a name, so two methods with this name fail the single-match check even
        // if only one has the right signature.
        var methods = type.GetMethods()
            .Where(handle => metadata.StringComparer.Equals(
                metadata.GetMethodDefinition(handle).Name,
                methodName))
            .ToArray();
        if (methods.Length != 1)
            throw new InvalidDataException(
                $"Exactly one declared {methodName} method is required.");
        var method = metadata.GetMethodDefinition(methods[0]);
        if (!IsPublicInstance(method))
            throw InvalidContract();
        var blob = ReadSignature(metadata, method);
        // The first byte must be exactly 0x20. Static, explicit-this, vararg and generic methods
        // therefore fail here. The parameter count must be 1 for a sender and 3 for a TCP test.
        if (blob.ReadByte() != (byte)SignatureAttributes.Instance ||
            blob.ReadCompressedInteger() != (kind is ScriptContractKind.Sender ? 1 : 3))
        {
            throw InvalidContract();
        }
        bool returnsTask = true;
        // Each helper takes the BlobReader by ref because it is a struct. A copy would not move
        // the caller's read position past the bytes it consumed.
        if (kind is ScriptContractKind.Sender)
        {
            returnsTask = ReadReturnType(metadata, ref blob);
            ReadByteArray(ref blob);
        }
        else
        {
            ReadClassReference(
                metadata,
                ref blob,
                "System.Threading.Tasks",
                "Task");
            if (blob.ReadByte() != (byte)SignatureTypeCode.Int32 ||
                blob.ReadByte() != (byte)SignatureTypeCode.Int32)
            {
                throw new InvalidDataException("TCP script IDs must be Int32 values.");
            }
            ReadClassReference(metadata, ref blob, "System.Net.Sockets", "Socket");
        }
        // Any byte left after the expected parameters means the signature holds more than the
        // contract allows.
        if (blob.RemainingBytes != 0)
            throw InvalidContract();
        return new ScriptExecutableStage(
            owned,
            FullName(metadata, typeHandle),
            MetadataTokens.GetToken(typeHandle),
            MetadataTokens.GetToken(constructors[0]),
            MetadataTokens.GetToken(methods[0]),
            returnsTask,
            metadata.AssemblyReferences.Any(handle => PackagedScriptSupport.IsSupportedName(
                metadata.GetString(metadata.GetAssemblyReference(handle).Name))),
            kind);
    }

    private static void ReadClassReference(
        MetadataReader metadata,
        ref BlobReader blob,
        string @namespace,
        string name)
    {
        if (blob.ReadByte() != (byte)SignatureTypeKind.Class)
            throw new InvalidDataException("Invalid TCP method type.");
        var coded = blob.ReadCompressedInteger();
        // A TypeDefOrRef coded index keeps the table tag in its low two bits, and tag 01 means
        // TypeRef. For example, 0x09 has tag 01 and points to TypeRef row 2 (0x09 >> 2). So a
        // parameter typed by a type defined in the script itself is rejected.
        if (coded <= 0 || (coded & 0b11) != 0b01)
            throw new InvalidDataException("TCP method requires framework types.");
        var type = metadata.GetTypeReference(MetadataTokens.TypeReferenceHandle(coded >> 2));
        if (!metadata.StringComparer.Equals(type.Namespace, @namespace) ||
            !metadata.StringComparer.Equals(type.Name, name))
        {
            throw new InvalidDataException(
                "TCP method requires Task ProcessAfterConnectAsync(int,int,Socket).");
        }
    }

    /// <summary>
    /// Returns the reader at offset 0. `byte[] M(byte[])` encodes as 0x20 0x01 0x1D 0x05 0x1D 0x05,
    /// which is six bytes. Three bytes is the smallest any method signature can be.
    /// </summary>
    private static BlobReader ReadSignature(MetadataReader metadata, MethodDefinition method)
    {
        var reader = metadata.GetBlobReader(method.Signature);
        var length = reader.Length;
        if (length is < 3 or > 256)
            throw new InvalidDataException("Sender signature metadata exceeds its limit.");
        return reader;
    }

    /// <summary>
    /// Accepts 0x1D 0x05 (`byte[]`) and returns false. Otherwise it needs GENERICINST, CLASS, a
    /// TypeRef to System.Threading.Tasks.Task`1, one type argument and then `byte[]`, and returns
    /// true.
    /// </summary>
    private static bool ReadReturnType(MetadataReader metadata, ref BlobReader blob)
    {
        var first = blob.ReadByte();
        if (first == (byte)SignatureTypeCode.SZArray)
        {
            RequireByte(ref blob);
            return false;
        }
        if (first != (byte)SignatureTypeCode.GenericTypeInstance ||
            blob.ReadByte() != (byte)SignatureTypeKind.Class)
        {
            throw InvalidContract();
        }
        var coded = blob.ReadCompressedInteger();
        if (coded <= 0 || (coded & 0b11) != 0b01)
            throw InvalidContract();
        var type = metadata.GetTypeReference(MetadataTokens.TypeReferenceHandle(coded >> 2));
        if (!metadata.StringComparer.Equals(type.Namespace, "System.Threading.Tasks") ||
            !metadata.StringComparer.Equals(type.Name, "Task`1") ||
            blob.ReadCompressedInteger() != 1)
        {
            throw InvalidContract();
        }
        ReadByteArray(ref blob);
        return true;
    }

    /// <summary>
    /// Consumes the two bytes 0x1D (single-dimension zero-based array) and 0x05 (byte).
    /// </summary>
    private static void ReadByteArray(ref BlobReader blob)
    {
        if (blob.ReadByte() != (byte)SignatureTypeCode.SZArray)
            throw InvalidContract();
        RequireByte(ref blob);
    }

    private static void RequireByte(ref BlobReader blob)
    {
        if (blob.ReadByte() != (byte)SignatureTypeCode.Byte)
            throw InvalidContract();
    }

    private static InvalidDataException InvalidContract() => new(
        "The sender method must return byte[] or Task<byte[]> and accept one byte[].");

    /// <summary>
    /// True only when the access bits equal Public exactly; family, assembly and private members
    /// fail.
    /// </summary>
    private static bool IsPublicInstance(MethodDefinition method) =>
        (method.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public &&
        (method.Attributes & MethodAttributes.Static) == 0;

    /// <summary>
    /// Walks outward through the declaring types. The seen set stops a cyclic nesting chain, and
    /// nesting deeper than 128 levels throws instead of looping.
    /// </summary>
    private static bool HasGenericContainer(MetadataReader metadata, TypeDefinitionHandle handle)
    {
        var seen = new HashSet<TypeDefinitionHandle>();
        while (!handle.IsNil)
        {
            if (!seen.Add(handle) || seen.Count > 128)
                throw new InvalidDataException("Invalid or excessively nested sender metadata.");
            if (metadata.GetTypeDefinition(handle).GetGenericParameters().Count != 0)
                return true;
            handle = metadata.GetTypeDefinition(handle).GetDeclaringType();
        }
        return false;
    }

    /// <summary>
    /// Only a base given as a TypeReference is inspected. A base given as a TypeDefinition or a
    /// TypeSpec always yields false.
    /// </summary>
    private static bool IsValueType(MetadataReader reader, EntityHandle handle) =>
        handle.Kind == HandleKind.TypeReference &&
        reader.GetString(reader.GetTypeReference((TypeReferenceHandle)handle).Namespace) ==
            "System" &&
        reader.GetString(reader.GetTypeReference((TypeReferenceHandle)handle).Name) is
            "ValueType" or "Enum";

    /// <summary>
    /// Names are gathered innermost first and then reversed. The namespace comes from the outermost
    /// type. For namespace A.B with Outer containing TCPScript, the result is
    /// "A.B.Outer+TCPScript".
    /// </summary>
    private static string FullName(MetadataReader metadata, TypeDefinitionHandle handle)
    {
        var parts = new List<string>();
        var seen = new HashSet<TypeDefinitionHandle>();
        var @namespace = string.Empty;
        var length = 0;
        while (!handle.IsNil)
        {
            if (!seen.Add(handle) || seen.Count > 128)
                throw new InvalidDataException("Invalid or excessively nested sender metadata.");
            var type = metadata.GetTypeDefinition(handle);
            var text = metadata.GetString(type.Name);
            parts.Add(text);
            // Sums the name lengths without separators; checked arithmetic turns an overflow into
            // an exception before the 8192 cap is tested.
            length = checked(length + text.Length);
            if (length > 8192)
                throw new InvalidDataException("Sender metadata name exceeds its limit.");
            if (type.GetDeclaringType().IsNil)
                @namespace = metadata.GetString(type.Namespace);
            handle = metadata.GetTypeDefinition(handle).GetDeclaringType();
        }
        parts.Reverse();
        var name = string.Join("+", parts);
        if (@namespace.Length > 8192)
            throw new InvalidDataException("Sender metadata namespace exceeds its limit.");
        return @namespace.Length == 0 ? name : @namespace + "." + name;
    }
}
