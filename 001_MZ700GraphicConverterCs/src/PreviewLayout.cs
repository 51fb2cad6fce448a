/*
 * Describes the preview area as a tree: a leaf names a single pane, and an inner node has a split
 * orientation, a fraction and two children. IsValid accepts only trees in which every pane appears
 * exactly once.
 */
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace MZ700GraphicConverterCs;

public sealed record PreviewLayout(PreviewPane? Pane = null, Orientation? Split = null,
    PreviewLayout? First = null, PreviewLayout? Second = null, double Fraction = .5,
    bool Compact = false)
{
    /// <summary>
    /// The property is computed, so it is kept out of the serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsValid
    {
        get
        {
            var panes = new HashSet<PreviewPane>();
            bool Visit(PreviewLayout? node, int depth)
            {
                // The root is depth 0, so at most three levels, and thus four leaves, are allowed.
                if (node is null || depth > 2) return false;
                if (node.Pane is { } pane)
                {
                    // HashSet.Add returns false for a repeated pane, so duplicates fail here.
                    return Enum.IsDefined(pane) && node.Split is null &&
                        node.First is null && node.Second is null && panes.Add(pane);
                }
                return node.Split is { } split && Enum.IsDefined(split) &&
                    double.IsFinite(node.Fraction) && node.Fraction is >= 0 and <= 1 &&
                    Visit(node.First, depth + 1) && Visit(node.Second, depth + 1);
            }
            // The count check rejects layouts that leave any pane out.
            return Visit(this, 0) && panes.Count == Enum.GetValues<PreviewPane>().Length;
        }
    }
}
