/*
 * Four resize modes: stretch, fit width, fit height, or original size.
 */
namespace MZ700GraphicConverterCs;

public enum ResizeMode { Stretch, FitWidth, FitHeight, OriginalSize }
