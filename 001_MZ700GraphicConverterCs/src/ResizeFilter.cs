/*
 * Six resampling filters that a resize operation can be asked to use.
 */
namespace MZ700GraphicConverterCs;

public enum ResizeFilter { Bicubic, Bilinear, Nearest, Lanczos, Area, CatmullRom }
