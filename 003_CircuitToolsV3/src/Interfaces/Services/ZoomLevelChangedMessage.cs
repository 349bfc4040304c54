/*
 * Carries a displayed range together with a callback; the constructor is private, so Create is the
 * only way to build one, and DisplayedRange can only be changed from inside the class.
 */
using Melmevo.DataTypes;

namespace CircuitToolsV3.Interfaces.Services;
public class ZoomLevelChangedMessage
{
    private ZoomLevelChangedMessage(Range<double> displayedRange, Action callBack)
    {
        DisplayedRange = displayedRange;
        CallBack = callBack;
    }

    public static ZoomLevelChangedMessage Create(Range<double> displayedRange, Action callBack)
    {
        return new(displayedRange, callBack);
    }

    public Range<double> DisplayedRange { get; private set; }

    public Action CallBack { get; }
}
