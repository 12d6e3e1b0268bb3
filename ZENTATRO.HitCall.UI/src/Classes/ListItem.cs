/*
 * Declares list column kinds and day statuses; Full, Partial and OutOfRange each have a Special
 * variant.
 */
using System.Windows;

using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.UI.Classes
{
    public enum ListColumnType { TaskList, RedialList }
    public enum DayStatus { Full, FullSpecial, Partial, PartialSpecial, OutOfRange, OutOfRangeSpecial }
}
