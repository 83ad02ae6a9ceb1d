// Stand-in for the outside Tools library's YYBuildUtils, which can't be had here: only the
// update channels that the updater names.
namespace Tools
{
    public static class YYBuildUtils
    {
        public enum eUpdateChannel
        {
            Stable = 1,
            Beta,
        }
    }
}
