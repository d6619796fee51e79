using System;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The file (blob) services of an application.
    /// </summary>
    public class AppBlob : IAppBlob
    {
        private App m_App;

        /// <summary>
        /// Creates the file services of an application.
        /// </summary>
        public AppBlob(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public string CreateToken(int iValidMinutes)
        {
            throw new NotImplementedException("issue #10");
        }

        /// <inheritdoc/>
        public void RemoveToken(string sTokens)
        {
            throw new NotImplementedException("issue #10");
        }
    }
}
