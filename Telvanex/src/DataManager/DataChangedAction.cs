/*
 * Internal kind of data change: Add, which is zero, Modify, or Reset.
 */
namespace Telvanex.DataManager
{
    enum DataChangedAction
    {
        Add,
        Modify,
        Reset
    }
}
