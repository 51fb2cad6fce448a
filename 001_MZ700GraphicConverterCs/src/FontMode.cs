/*
 * Two font modes, Japanese or European, chosen as a plain enum.
 */
namespace MZ700GraphicConverterCs;

public enum FontMode { Japanese, European }
