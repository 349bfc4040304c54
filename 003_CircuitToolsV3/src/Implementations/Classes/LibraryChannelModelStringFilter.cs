/*
 * Actipro string filter that tests a LibraryChannelModel's ChannelName against Value; items of any
 * other type always pass.
 */
using ActiproSoftware.Windows.Data.Filtering;

namespace CircuitToolsV3.Implementations.Classes;

public class LibraryChannelModelStringFilter : StringFilterBase
{
    public override DataFilterResult Filter(object item, object context)
    {
        if (item is not LibraryChannelModel vm)
            return DataFilterResult.Included;

        if (!FilterByString(vm.ChannelName, Value))
            return DataFilterResult.Excluded;

        return DataFilterResult.Included;
    }
}
