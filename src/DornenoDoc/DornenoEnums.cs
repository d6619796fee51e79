namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Kinds of notification, one bit each: UNSUBSCRIBEDNOTIFICATIONS.UNSUBSCRIBEDNOTIFICATIONTYPE
    /// is a mask of them.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>A handler got a new activity.</summary>
        NEW_NOTIFICATION = 1,
        /// <summary>The handler of an activity changed.</summary>
        MODIFY_NOTIFICATION = 2,
        /// <summary>An activity was assigned to a member of a user role.</summary>
        TaskAssigned = 4,
        /// <summary>The assignment of an activity was cancelled.</summary>
        TaskCanceled = 8,
        /// <summary>An activity was handled.</summary>
        ActionHandled = 16,
        /// <summary>An activity was forwarded.</summary>
        ActionForwarded = 32,
        /// <summary>A pending item was forwarded to a user.</summary>
        ForwardPendingItem = 64,
        /// <summary>A pending item was forwarded within a user role.</summary>
        ForwardPendingItemInUserRole = 128,
        /// <summary>The macro values of a workflow instance changed.</summary>
        WFInstanceMacroValuesChanged = 256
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
