/*
 * Identifies one of three preview panes: source, prepared or results.
 */
namespace MZ700GraphicConverterCs;

public enum PreviewPane { Source, Prepared, Results }
