/*
 * Remembers the document found for one window, identified by process id and title, and counts
 * jump-list retries for that window. GetOrClearFromCache must be called first for each window: on
 * a different window it resets the document and the retry count, so Cache and the counter then
 * apply to that window.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 3;

        private int? m_processId;
        private string m_windowTitle;
        private DocumentInfo m_documentInfo;
        private int m_jumpListFileRetries;

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (m_processId == application.ProcessId && m_windowTitle == application.WindowTitle)
            {
                return m_documentInfo;
            }

            m_processId = application.ProcessId;
            m_windowTitle = application.WindowTitle;
            m_documentInfo = null;
            m_jumpListFileRetries = 0;
            // Null here means either a new window or a cached null document; callers cannot tell
            // which.
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        {
            m_processId = application.ProcessId;
            m_windowTitle = application.WindowTitle;
            m_documentInfo = documentInfo;
        }

        /// <summary>
        /// With increment true on each call, the count goes 1, 2, 3, and the third call returns
        /// true; a call with false only checks.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool increment)
        {
            if (increment)
            {
                m_jumpListFileRetries++;
            }

            return m_jumpListFileRetries >= MaxJumpListFileRetries;
        }
    }
}
