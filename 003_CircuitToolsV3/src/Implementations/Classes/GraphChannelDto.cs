/*
 * Holds a channel name with optional index, original index and merge order values, plus a merged
 * flag. Instances come only from Create, which passes its arguments unchanged to the private
 * constructor. Every property stays publicly settable afterwards.
 */
namespace CircuitToolsV3.Implementations.Classes;

public class GraphChannelDto
{
    private GraphChannelDto(
        string name, 
        int? index, 
        int? originalIndex,
        int? mergeOrder, 
        bool isMerged)
    {
        Name = name;
        Index = index;
        OriginalIndex = originalIndex;
        MergeOrder = mergeOrder;
        IsMerged = isMerged;
    }

    public string Name { get; set; }
    public int? Index { get; set; }
    public int? OriginalIndex { get; set; }
    public int? MergeOrder { get; set; }
    public bool IsMerged { get; set; }

    public static GraphChannelDto Create(
        string name, 
        int? index,
        int? originalIndex, 
        int? mergeOrder, 
        bool isMerged)
    {
        return new GraphChannelDto(name, index, originalIndex, mergeOrder, isMerged);
    }
}
