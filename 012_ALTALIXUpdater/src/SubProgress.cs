/*
 * Passes a nested operation's messages to the main progress without letting it move the main bar,
 * finish or close the log. Status text becomes a prefixed log line, while log lines and failures
 * are forwarded unchanged.
 */
using System;
using BackupLib;

namespace ALTALIXUpdater
{
    public class SubProgress : IProgress
    {
        IProgress mainprogress;
        public SubProgress(IProgress mainprogress)
        {
            this.mainprogress = mainprogress;
        }
        public void IncProgress()
        {
            // Do nothing...
        }

        public void SetStatusText(string txt)
        {
            mainprogress.Log("Sub Process STATUS: " + txt);
        }

        public void Log(string txt)
        {
            mainprogress.Log(txt);
        }

        public void Done()
        {
            // Do nothing...
        }

        public void Failure(string txt)
        {
            mainprogress.Failure(txt);
        }

        public void CloseLog()
        {
            // Do nothing...
        }
    }
}
