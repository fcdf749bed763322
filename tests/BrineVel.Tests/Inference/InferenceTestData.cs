/*
 * Builds byte-exact ONNX models by writing protobuf fields directly, and builds JSON package files
 * whose hashes tie them together. Classifier nests nodes, an initializer and the input and output
 * shapes into a graph, and then nests the graph into a model. Package wraps a model with a class
 * map, a payload manifest and an approval that carries the manifest's hash. Every field goes
 * through Field or Varint, which write the tag (and for Field, the length) as Raw base-128
 * varints.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrineVel.Tests.Inference;

/// <summary>Tiny ONNX models written as protobuf by hand, and model packages built around them.</summary>
internal static class InferenceTestData
{
    /// <summary>Classifier [N,3,H,W] → ReduceMean(H,W) → MatMul [3,C] → Softmax: [N,C].</summary>
    public static byte[] Classifier(int classes)
    {
        // The weight at row r, column c is c - r. With 4 classes the rows are 0,1,2,3; -1,0,1,2;
        // -2,-1,0,1. Zero-valued input gives zero logits and an even softmax of 0.25 per class.
        var weights = new float[3 * classes];
        for (var index = 0; index < weights.Length; index++)
            weights[index] = (index % classes) - (index / classes);
        // GraphProto fields: 1 node, 2 name, 5 initializer, 11 input, 12 output. The initializer
        // is a TensorProto with dims 3 and classes, data type 1 (float), a name and raw_data.
        var graph = Concat(
            Node(["images"], ["mean"], "ReduceMean", Attribute("axes", [2, 3]), Attribute("keepdims", 0)),
            Node(["mean", "weights"], ["logits"], "MatMul"),
            Node(["logits"], ["probabilities"], "Softmax", Attribute("axis", 1)),
            Field(2, "classifier"),
            Field(5, Concat(Varints(1, 3, classes), Varint(2, 1), Field(8, "weights"), Field(9, MemoryToBytes(weights)))),
            Field(11, ValueInfo("images", ["batch", 3, "height", "width"])),
            Field(12, ValueInfo("probabilities", ["batch", classes])));
        // ModelProto with ir_version 8, a producer name, the graph and an opset import at version
        // 13.
        return Concat(Varint(1, 8), Field(2, "brinevel-tests"), Field(7, graph), Field(8, Concat(Field(1, ""), Varint(2, 13))));
    }

    /// <summary>Appends a metadata_props entry (ModelProto field 14) to a serialized model.</summary>
    public static byte[] WithMetadata(byte[] model, string key, string value) =>
        Concat(model, Field(14, Concat(Field(1, key), Field(2, value))));

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Files of an in-memory package (approval.json and package-manifest.json included) holding one
    /// classifier with its class map (named <paramref name="names"/>, else 物品0, 物品1, …), plus any extra files.
    /// </summary>
    public static Dictionary<string, ReadOnlyMemory<byte>> Package(string artifactId, byte[] model, int classes,
        IReadOnlyDictionary<string, byte[]>? extra = null, string[]? names = null)
    {
        // Drops as many trailing characters as "-onnx-dynamic" has, without checking them; for
        // example, "target-cls-full-onnx-dynamic" gives "target-cls-full".
        var stem = artifactId[..^"-onnx-dynamic".Length];
        var source = new string('a', 64);
        var labels = Json(new
        {
            schema_version = 1, artifact_id = stem, class_count = classes, bound_source_model_sha256 = source,
            classes = Enumerable.Range(0, classes).Select(index => new { index, name = names?[index] ?? "物品" + index }),
        });
        // Extra files go in after the model and the labels, so an extra file with the same path
        // replaces them.
        var files = new Dictionary<string, byte[]> { ["models/" + stem + ".onnx"] = model, ["labels/" + stem + ".json"] = labels };
        foreach (var (path, bytes) in extra ?? new Dictionary<string, byte[]>())
            files[path] = bytes;
        var manifest = Json(new
        {
            schema_version = 1, package_id = "test-package", status = "internal-technical-prototype-only",
            files = files.Select(file => file.Key.EndsWith(".onnx", StringComparison.Ordinal) && file.Key.StartsWith("models/", StringComparison.Ordinal)
                ? (object)new
                {
                    path = file.Key, size_bytes = file.Value.Length, sha256 = Sha256(file.Value), artifact_id = artifactId, task = "classify",
                    class_count = classes, source_model_sha256 = source, input = "float32 [batch,3,128,128]", output = $"softmax probabilities [batch,{classes}]",
                    supported_tested_sizes = Array.Empty<int>(),
                }
                : new { path = file.Key, size_bytes = file.Value.Length, sha256 = Sha256(file.Value) }),
        });
        // The approval holds the manifest's SHA-256, so the manifest bytes must be final first.
        // Appending even a space to the manifest afterwards breaks that match.
        var approval = Json(new
        {
            schema_version = 1, package_id = "test-package", status = "mac-validated-windows-pending", scope = "internal-windows-technical-prototype-only",
            models = new[]
            {
                new { artifact_id = artifactId, task = "classify", relative_path = "models/" + stem + ".onnx", size_bytes = (long)model.Length, sha256 = Sha256(model), source_model_sha256 = source, class_count = classes },
            },
            equivalence_evidence = new { payload_manifest_sha256 = Sha256(manifest) },
        });
        // Added after both are serialized, so the manifest lists neither itself nor the approval.
        files["package-manifest.json"] = manifest;
        files["approval.json"] = approval;
        return files.ToDictionary(file => file.Key, file => (ReadOnlyMemory<byte>)file.Value);
    }

    public static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>
    /// NodeProto fields: input 1, output 2, op_type 4, attribute 5. The node itself is written as
    /// GraphProto field 1.
    /// </summary>
    private static byte[] Node(string[] inputs, string[] outputs, string op, params byte[][] attributes) =>
        Field(1, Concat([.. inputs.Select(input => Field(1, input)), .. outputs.Select(output => Field(2, output)), Field(4, op), .. attributes.Select(attribute => Field(5, attribute))]));

    /// <summary>
    /// AttributeProto with a name, an integer in field 3 and type 2 (INT).
    /// </summary>
    private static byte[] Attribute(string name, long value) => Concat(Field(1, name), Varint(3, value), Varint(20, 2));

    /// <summary>
    /// Each integer is written with its own field 8 tag, unpacked, and the type is 7 (INTS).
    /// </summary>
    private static byte[] Attribute(string name, long[] values) => Concat([Field(1, name), .. values.Select(value => Varint(8, value)), Varint(20, 7)]);

    /// <summary>Float tensor value info; a string dimension is symbolic.</summary>
    private static byte[] ValueInfo(string name, object[] dimensions)
    {
        // A number becomes dim_value (field 1) and a string becomes dim_param (field 2), each
        // wrapped as a shape dim.
        var shape = Concat([.. dimensions.Select(dimension => Field(1, dimension is string symbol ? Field(2, symbol) : Varint(1, (int)dimension)))]);
        // ValueInfoProto name, then TypeProto.tensor_type with elem_type 1 (float) and the shape.
        return Concat(Field(1, name), Field(2, Field(1, Concat(Varint(1, 1), Field(2, shape)))));
    }

    private static byte[] Varints(int field, params long[] values) => Concat([.. values.Select(value => Varint(field, value))]);

    private static byte[] MemoryToBytes(float[] values)
    {
        var bytes = new byte[values.Length * 4];
        Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static byte[] Field(int field, string value) => Field(field, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Wire type 2: the tag is field &lt;&lt; 3 | 2, followed by the length, so field 2 starts with
    /// 0x12.
    /// </summary>
    private static byte[] Field(int field, byte[] value) => Concat(Raw((ulong)(field << 3 | 2)), Raw((ulong)value.Length), value);

    /// <summary>
    /// Wire type 0: the tag is field &lt;&lt; 3, so field 20 needs two tag bytes, 0xA0 0x01.
    /// </summary>
    private static byte[] Varint(int field, long value) => Concat(Raw((ulong)(field << 3)), Raw((ulong)value));

    /// <summary>
    /// Writes the low 7 bits first and sets the high bit while more bytes follow, so 300 gives 0xAC
    /// 0x02. The do-while writes a single 0x00 for zero.
    /// </summary>
    private static byte[] Raw(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            var next = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value == 0 ? next : (byte)(next | 0x80));
        }
        while (value != 0);
        return [.. bytes];
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(static part => part).ToArray();
}
