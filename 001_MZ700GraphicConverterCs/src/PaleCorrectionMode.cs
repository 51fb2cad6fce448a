/*
 * Two pale correction modes: one works on RGB, one on luminance.
 */
namespace MZ700GraphicConverterCs;

public enum PaleCorrectionMode { Rgb, Luminance }
