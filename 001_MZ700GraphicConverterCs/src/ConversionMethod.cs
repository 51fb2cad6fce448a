/*
 * Maps the method names pm, pmm, semi and mesh to a ConversionKind, ignoring letter case; any
 * other name throws ArgumentException.
 */
namespace MZ700GraphicConverterCs;

/// <summary>
/// 変換アルゴリズムの種類を表します。C版の文字列引数に対応する型安全な入口です。
/// </summary>
public sealed class ConversionMethod {
    /// <summary>C版の文字列引数から変換方式を解釈します。</summary>
    public static ConversionMethod Parse(string value) => value.ToLowerInvariant() switch {
        "pm" => new ConversionMethod { Kind = ConversionKind.PatternMatch },
        "pmm" => new ConversionMethod { Kind = ConversionKind.PatternMatchMesh },
        "semi" => new ConversionMethod { Kind = ConversionKind.SemiGraphic },
        "mesh" => new ConversionMethod { Kind = ConversionKind.Mesh },
        _ => throw new ArgumentException("Unsupported conversion method: " + value)
    };

    /// <summary>
    /// Defaults to PatternMatchMesh, which is what the new ConversionMethod() in ConversionOptions
    /// yields.
    /// </summary>
    public ConversionKind Kind { get; init; } = ConversionKind.PatternMatchMesh;
}
