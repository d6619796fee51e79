using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Postponement of an activity (a row of POSTPONEMENT), implemented by
    /// <see cref="DornenoPostponement"/>.
    /// </summary>
    public interface IDornenoPostponement
    {
        /// <summary>
        /// The application.
        /// </summary>
        App Application { get; set; }

        /// <summary>
        /// Key of the postponed activity.
        /// </summary>
        string WFLinkInstanceKey { get; set; }

        /// <summary>
        /// Key of the main item of the activity.
        /// </summary>
        string MainItemKey { get; set; }

        /// <summary>
        /// The POSTPONEMENT row of the activity.
        /// </summary>
        DataRow PostponeDataRow { get; set; }

        /// <summary>
        /// No note is added to the activity when it is postponed.
        /// </summary>
        bool DoNotAddPostponementNote { get; set; }

        /// <summary>
        /// Postpones the activity.
        /// </summary>
        bool PostPone(PostPonementParameters oParameters);

        /// <summary>
        /// Resumes the postponed activity.
        /// </summary>
        bool Resume();

        /// <summary>
        /// True when the activity may be resumed.
        /// </summary>
        bool ShowResume();

        /// <summary>
        /// Extends the case by a number of days.
        /// </summary>
        void Extend(int iExtendUntilDays);
    }
}
