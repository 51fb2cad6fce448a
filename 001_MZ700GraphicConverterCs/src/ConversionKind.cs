/*
 * Four conversion kinds, stored in settings as the visible methods list.
 */
namespace MZ700GraphicConverterCs;

public enum ConversionKind
{
    PatternMatch,
    PatternMatchMesh,
    SemiGraphic,
    Mesh,
}
