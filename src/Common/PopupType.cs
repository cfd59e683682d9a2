using System;

namespace ReminderSystem.Reminders
{
    /// <summary>
    /// The kinds of the general popup; _FIRST_ means no popup.
    /// </summary>
    [Flags]
    public enum PopupType
    {
        _FIRST_ = 0,
        _GENERAL_ = 1,
        _2GB_ = 2,
        _10PERCENT_ = 4
    }
}
