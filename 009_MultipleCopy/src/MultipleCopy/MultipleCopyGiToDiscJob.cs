/*
 * Deletes a file after a five-second delay, retrying every five seconds until the delete succeeds,
 * then flags the job as finished. The constructor only configures the DispatcherTimer, so a caller
 * must set FilePath and start IntervalTimer. The Tick handler runs on the dispatcher thread that
 * created the timer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.IO;

namespace MultipleCopy
{
    public class MultipleCopyGiToDiscJob
    {
        #region field
        private List<string> _targetDevices;

        private List<string> _finishDevices;
        
        private bool _timerStop;

        private bool _jobFinish;

        private string _filePath;

        private DispatcherTimer _intervalTimer;
      
        #endregion


        #region property
        public List<string> TargetDevices
        {
            get { return _targetDevices; }
            set { _targetDevices = value; }
        }

        public DispatcherTimer IntervalTimer
        {
            get { return _intervalTimer; }
            set { _intervalTimer = value; }
        }

        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        public bool JobFinish
        {
            get { return _jobFinish; }
        }

        public List<string> FinishDevices
        {
            get { return _finishDevices; }
            set { _finishDevices = value; }
        }

        #endregion //property

        public MultipleCopyGiToDiscJob()
        {
            IntervalTimer = new DispatcherTimer();
            IntervalTimer.Interval = new TimeSpan(0, 0, 0, 0, 5000);
            IntervalTimer.Tick += CopyJobOnTimer;

            _jobFinish = false;
            _timerStop = false;
            TargetDevices = new List<string>();
            FinishDevices = new List<string>();
        }

        /// <summary>
        /// Stops the timer first, so each start gives one tick; only a thrown exception, such as a
        /// locked file, restarts it for another try. If the file is missing, or an earlier tick set
        /// _timerStop, nothing is deleted but JobFinish still becomes true.
        /// </summary>
        protected void CopyJobOnTimer(object sender, EventArgs e)
        {
            IntervalTimer.Stop();

            try
            {
                if (File.Exists(FilePath))
                {
                    if (!_timerStop)
                    {
                        // With no finished devices recorded, _timerStop latches true, so later
                        // ticks on this instance skip the delete.
                        if (FinishDevices.Count == 0)
                        {
                            _timerStop = true;
                        }

                        File.Delete(FilePath);
                    }
                }
                _jobFinish = true;
            }
            catch (Exception)
            {
                IntervalTimer.Start();
            }
        }
    }
}
