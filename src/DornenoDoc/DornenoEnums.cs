namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Kinds of notification.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>A handler got a new activity.</summary>
        NEW_NOTIFICATION = 0,
        /// <summary>The handler of an activity changed.</summary>
        MODIFY_NOTIFICATION,
        /// <summary>An activity was assigned to a member of a user role.</summary>
        TaskAssigned,
        /// <summary>The assignment of an activity was cancelled.</summary>
        TaskCanceled,
        /// <summary>An activity was handled.</summary>
        ActionHandled,
        /// <summary>An activity was forwarded.</summary>
        ActionForwarded,
        /// <summary>A pending item was forwarded to a user.</summary>
        ForwardPendingItem,
        /// <summary>A pending item was forwarded within a user role.</summary>
        ForwardPendingItemInUserRole,
        /// <summary>The macro values of a workflow instance changed.</summary>
        WFInstanceMacroValuesChanged
    }

    /// <summary>
    /// How the hours of a wait point are counted (NUM6 of the workflow link).
    /// </summary>
    public enum WaitHoursCountInType
    {
        /// <summary>All hours of the day.</summary>
        AllHours = 0,
        /// <summary>The working hours between the begin and end time of a working day.</summary>
        WorkHoursBetwBeginAndEndTime = 1
    }
}
